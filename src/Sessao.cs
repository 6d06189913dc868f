/*
 * Keeps the logged-in user's session as process-wide static state and answers permission checks
 * from it. LimparSessao resets identity, level, permissions and token, but keeps machine name, the
 * forced-shutdown flag and card rates.
 */
using System;
using System.Collections.Generic;

namespace Pdv_2._0
{
    public static class Sessao
    {
        public static int IdUsuario { get; set; }
        public static string NomeUsuario { get; set; } = string.Empty;
        public static int NivelUsuario { get; set; }

        /// <summary>
        /// The comparer ignores case, so "Vendas" matches "vendas" in TemPermissao.
        /// </summary>
        public static HashSet<string> Permissoes { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static string NomeMaquina { get; set; } = Environment.MachineName;
        public static string TokenSessao { get; set; } = string.Empty;

        public static bool EncerramentoForcado { get; set; }

        public static decimal TaxaCredito;
        public static decimal TaxaDebito;

        /// <summary>
        /// Alias of NivelUsuario, so both read and write one value.
        /// </summary>
        public static int NivelAcesso
        {
            get => NivelUsuario;
            set => NivelUsuario = value;
        }

        public static void LimparSessao()
        {
            IdUsuario = 0;
            NomeUsuario = string.Empty;
            NivelUsuario = 0;
            Permissoes.Clear();
            TokenSessao = string.Empty;
        }

        // Nível 3 ou superior libera tudo; lista específica caso contrário
        public static bool TemPermissao(string permissao)
        {
            // Level 3 passes even with an empty set, while level 2 needs a matching entry.
            return NivelUsuario >= 3 || Permissoes.Contains(permissao);
        }
    }
}
