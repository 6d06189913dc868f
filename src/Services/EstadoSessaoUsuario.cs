/*
 * Holds one user row's session columns as filled by LerEstadoSessao, with a nullable update time.
 */
using System;

namespace Pdv_2._0.Services
{
    internal sealed class EstadoSessaoUsuario
    {
        public int StatusLogado { get; set; }

        public string UltimaMaquina { get; set; } = string.Empty;

        public string TokenSessao { get; set; } = string.Empty;

        public DateTime? SessaoAtualizadaEm { get; set; }
    }
}
