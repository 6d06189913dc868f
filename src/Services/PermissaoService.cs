/*
 * Defines the catalogue of permission keys, stores each user's grants in the usuarios_permissoes
 * MySQL table and checks them at run time with a manager-password override. Loading goes through
 * ObterPermissoesUsuario, which creates the table if needed and then reads the stored rows. When a
 * user has no rows, it falls back to the level defaults from CriarPadraoNivel.
 * SalvarPermissoesUsuario rewrites every catalogue key for a user inside one transaction. Exigir
 * is the run-time gate: it clears the last-authorizer state, accepts the session's own permission,
 * and otherwise asks for a manager password on the UI thread, logging any override.
 * ObterNivelOperacaoAtual reads that shared static state, so it reflects only the most recent
 * Exigir call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using MySqlConnector;

namespace Pdv_2._0.Services
{
    public static class PermissaoService
    {
        /// <summary>
        /// Handed to FrmSenhaGerente as its first constructor argument whenever the override dialog
        /// is built.
        /// </summary>
        private const int NivelMinimoAutorizacaoGerente = 2;
        /// <summary>
        /// Set only by a successful manager override inside Exigir and reset to 0 at the start of
        /// every Exigir call, so it describes the latest check only.
        /// </summary>
        public static int UltimoNivelAutorizador { get; private set; }
        public static string UltimoNomeAutorizador { get; private set; } = string.Empty;

        /// <summary>
        /// The 49 keys here are the full catalogue: saving writes exactly one row per entry, and
        /// the level defaults are built from it.
        /// </summary>
        private static readonly IReadOnlyList<PermissaoDefinicao> permissoes = new[]
        {
            new PermissaoDefinicao("acessar_pdv", "Acessar PDV", "PDV"),
            new PermissaoDefinicao("acessar_painel_principal", "Acessar painel principal", "Sistema"),
            new PermissaoDefinicao("finalizar_venda", "Finalizar venda", "PDV"),
            new PermissaoDefinicao("vincular_cliente", "Vincular cliente", "PDV"),
            new PermissaoDefinicao("vender_fiado", "Vender fiado", "PDV"),
            new PermissaoDefinicao("dar_desconto", "Dar desconto", "PDV"),
            new PermissaoDefinicao("ajustar_item", "Ajustar item", "PDV"),
            new PermissaoDefinicao("vender_sem_estoque", "Vender sem estoque", "PDV"),
            new PermissaoDefinicao("guardar_credito_produto", "Guardar produto em crédito", "PDV"),
            new PermissaoDefinicao("retirar_credito_produto", "Retirar crédito do cliente", "PDV"),
            new PermissaoDefinicao("enviar_entrega", "Enviar entrega", "PDV"),
            new PermissaoDefinicao("gerar_orcamento", "Gerar orçamento", "PDV"),
            new PermissaoDefinicao("receber_fiado_pdv", "Receber fiado no PDV", "PDV"),
            new PermissaoDefinicao("abrir_sangria", "Abrir sangria/suprimento", "Caixa"),
            new PermissaoDefinicao("fechar_caixa", "Fechar caixa", "Caixa"),
            new PermissaoDefinicao("abrir_gaveta", "Abrir gaveta", "Caixa"),
            new PermissaoDefinicao("cancelar_venda", "Cancelar venda", "Vendas"),
            new PermissaoDefinicao("troca_garantia", "Troca/garantia", "Vendas"),
            new PermissaoDefinicao("reimprimir_cupom", "Reimprimir cupom", "Vendas"),
            new PermissaoDefinicao("produtos", "Produtos/estoque", "Cadastros"),
            new PermissaoDefinicao("clientes", "Clientes", "Cadastros"),
            new PermissaoDefinicao("fornecedores", "Fornecedores", "Cadastros"),
            new PermissaoDefinicao("relatorio_vendas", "Relatório de vendas", "Relatórios"),
            new PermissaoDefinicao("resumo_financeiro", "Resumo financeiro", "Relatórios"),
            new PermissaoDefinicao("contas_receber", "Contas a receber", "Financeiro"),
            new PermissaoDefinicao("contas_pagar", "Contas a pagar", "Financeiro"),
            new PermissaoDefinicao("setup", "Painel de controle", "Sistema"),
            new PermissaoDefinicao("usuarios", "Usuários", "Setup"),
            new PermissaoDefinicao("funcionarios", "Funcionários", "Setup"),
            new PermissaoDefinicao("cargos", "Cargos", "Setup"),
            new PermissaoDefinicao("config_empresa", "Configuração da empresa", "Setup"),
            new PermissaoDefinicao("taxas_cartao", "Taxas de cartão", "Setup"),
            new PermissaoDefinicao("conciliar_cartao", "Conciliar cartão", "Setup"),
            new PermissaoDefinicao("movimentacao_caixa", "Movimentação de caixa", "Setup"),
            new PermissaoDefinicao("historico_fechamento", "Histórico de fechamento", "Setup"),
            new PermissaoDefinicao("fechamento_fiscal", "Fechamento NFC-e", "Setup"),
            new PermissaoDefinicao("nfe_modelo_55", "Emitir e gerenciar NF-e modelo 55", "Fiscal"),
            new PermissaoDefinicao("dashboard_operador", "Dashboard operador", "Setup"),
            new PermissaoDefinicao("sincronizar_sefaz", "Sincronizar SEFAZ", "Setup"),
            new PermissaoDefinicao("estoque_baixo", "Relatório estoque baixo", "Setup"),
            new PermissaoDefinicao("desconto_nivel", "Desconto por nível", "Setup"),
            new PermissaoDefinicao("importar_xml", "Importar XML", "Setup"),
            new PermissaoDefinicao("importar_ncm", "Importar NCM", "Setup"),
            new PermissaoDefinicao("alimentar_nuvem", "Alimentar nuvem", "Setup"),
            new PermissaoDefinicao("auditoria", "Auditoria", "Setup"),
            new PermissaoDefinicao("config_rede", "Configuração de rede", "Setup"),
            new PermissaoDefinicao("backup", "Gerar backup", "Setup"),
            new PermissaoDefinicao("restaurar_backup", "Restaurar backup", "Setup"),
            new PermissaoDefinicao("controle_estoque", "Travar/liberar estoque", "Setup")
        };

        public static IReadOnlyList<PermissaoDefinicao> Todas => permissoes;

        /// <summary>
        /// CREATE TABLE IF NOT EXISTS makes this repeatable on every load and save. The unique key
        /// on (id_usuario, permissao) allows one row per user and key. Expects an open connection.
        /// </summary>
        public static void GarantirEstrutura(MySqlConnection conexao)
        {
            using MySqlCommand cmd = new(@"
CREATE TABLE IF NOT EXISTS usuarios_permissoes (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    id_usuario INT NOT NULL,
    permissao VARCHAR(80) NOT NULL,
    permitido TINYINT(1) NOT NULL DEFAULT 0,
    data_atualizacao DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
    UNIQUE KEY uk_usuario_permissao (id_usuario, permissao),
    KEY idx_permissao_usuario (id_usuario)
)", conexao);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Public entry that guarantees the table exists before reading, unlike the session
        /// refresh, which reads directly.
        /// </summary>
        public static HashSet<string> ObterPermissoesUsuario(MySqlConnection conexao, int idUsuario, int nivel)
        {
            GarantirEstrutura(conexao);
            return LerPermissoesUsuario(conexao, idUsuario, nivel);
        }

        /// <summary>
        /// Having no rows at all means the user was never saved, which is different from having
        /// rows that are all zero.
        /// </summary>
        private static HashSet<string> LerPermissoesUsuario(MySqlConnection conexao, int idUsuario, int nivel)
        {
            using MySqlCommand countCmd = new("SELECT COUNT(*) FROM usuarios_permissoes WHERE id_usuario = @id", conexao);
            countCmd.Parameters.AddWithValue("@id", idUsuario);
            int total = Convert.ToInt32(countCmd.ExecuteScalar());

            // Example: a level-1 user never edited gets the six PDV defaults, but once saved with
            // nothing ticked they have 49 rows with permitido 0 and get an empty set instead.
            if (total == 0)
                return CriarPadraoNivel(nivel);

            // The case-insensitive comparer means later lookups such as "ACESSAR_PDV" still match
            // stored lowercase keys.
            HashSet<string> liberadas = new(StringComparer.OrdinalIgnoreCase);
            using MySqlCommand cmd = new("SELECT permissao FROM usuarios_permissoes WHERE id_usuario = @id AND permitido = 1", conexao);
            cmd.Parameters.AddWithValue("@id", idUsuario);
            using MySqlDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Null or blank keys are skipped, so a bad row cannot add an empty permission.
                string chave = reader["permissao"]?.ToString() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(chave))
                    liberadas.Add(chave);
            }
            return liberadas;
        }

        public static void CarregarPermissoesSessao(MySqlConnection conexao, int idUsuario, int nivel)
        {
            Sessao.Permissoes = ObterPermissoesUsuario(conexao, idUsuario, nivel);
        }

        /// <summary>
        /// Returns false without touching the session when no user is logged in. Otherwise it
        /// returns true only when the reloaded set differs from the current one, letting callers
        /// rebuild the UI only on change.
        /// </summary>
        public static bool AtualizarPermissoesSessao(MySqlConnection conexao)
        {
            if (Sessao.IdUsuario <= 0)
                return false;

            HashSet<string> novasPermissoes = LerPermissoesUsuario(conexao, Sessao.IdUsuario, Sessao.NivelUsuario);
            bool alterou = !Sessao.Permissoes.SetEquals(novasPermissoes);
            Sessao.Permissoes = novasPermissoes;
            return alterou;
        }

        /// <summary>
        /// Keys selected but absent from the catalogue are silently dropped, because rows are
        /// written by walking the catalogue and not the selection.
        /// </summary>
        public static void SalvarPermissoesUsuario(MySqlConnection conexao, int idUsuario, IEnumerable<string> permissoesSelecionadas)
        {
            GarantirEstrutura(conexao);
            // The selection is matched case-insensitively against catalogue keys.
            HashSet<string> selecionadas = new(permissoesSelecionadas, StringComparer.OrdinalIgnoreCase);

            using MySqlTransaction tx = conexao.BeginTransaction();
            // The delete and the inserts share one transaction, so a failure midway rolls back to
            // the user's previous rows instead of leaving a partial set.
            try
            {
                using MySqlCommand deleteCmd = new("DELETE FROM usuarios_permissoes WHERE id_usuario = @id", conexao, tx);
                deleteCmd.Parameters.AddWithValue("@id", idUsuario);
                deleteCmd.ExecuteNonQuery();

                using MySqlCommand insertCmd = new(@"
INSERT INTO usuarios_permissoes (id_usuario, permissao, permitido)
VALUES (@id, @permissao, @permitido)", conexao, tx);
                // Parameters are created once and only their values change per row, reusing a
                // single command for all 49 inserts.
                insertCmd.Parameters.Add("@id", MySqlDbType.Int32);
                insertCmd.Parameters.Add("@permissao", MySqlDbType.VarChar);
                insertCmd.Parameters.Add("@permitido", MySqlDbType.Int32);

                foreach (PermissaoDefinicao item in permissoes)
                {
                    insertCmd.Parameters["@id"].Value = idUsuario;
                    insertCmd.Parameters["@permissao"].Value = item.Chave;
                    // Unticked keys are still stored with 0, so the user keeps having rows and
                    // never drops back to level defaults.
                    insertCmd.Parameters["@permitido"].Value = selecionadas.Contains(item.Chave) ? 1 : 0;
                    insertCmd.ExecuteNonQuery();
                }

                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Levels 3 and above get every key, level 2 gets all but two, and any other value (1, 0 or
        /// negative) gets the fixed cashier set.
        /// </summary>
        public static HashSet<string> CriarPadraoNivel(int nivel)
        {
            if (nivel >= 3)
                return permissoes.Select(p => p.Chave).ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (nivel == 2)
            {
                // Level 2 receives 47 of the 49 keys, losing only backup restore and network
                // configuration.
                return permissoes.Where(p => p.Chave != "restaurar_backup" && p.Chave != "config_rede").Select(p => p.Chave).ToHashSet(StringComparer.OrdinalIgnoreCase);
            }

            return new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "acessar_pdv",
                "finalizar_venda",
                "vincular_cliente",
                "gerar_orcamento",
                "receber_fiado_pdv",
                "enviar_entrega"
            };
        }

        /// <summary>
        /// Returns true when the session has the permission or a manager authorizes it. On refusal
        /// it shows a warning and returns false, so callers simply abort on false.
        /// </summary>
        public static bool Exigir(string permissao, string nomeAcao)
        {
            // Clearing first stops an earlier override from raising ObterNivelOperacaoAtual for an
            // action the user performs on their own rights.
            UltimoNivelAutorizador = 0;
            UltimoNomeAutorizador = string.Empty;

            if (Sessao.TemPermissao(permissao))
                return true;

            // Audit logging happens only on this override path; actions the user is already
            // allowed to do are not logged here.
            if (SolicitarAutorizacaoGerente(nomeAcao, out int nivelAutorizador, out string nomeAutorizador))
            {
                UltimoNivelAutorizador = nivelAutorizador;
                UltimoNomeAutorizador = nomeAutorizador;
                RegistrarAutorizacao(nomeAcao, permissao, nomeAutorizador, nivelAutorizador);
                return true;
            }

            MensagemBox.Show(
                $"Acesso negado.\n\nEste usuário não tem permissão para: {nomeAcao}.",
                "Permissão necessária",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// Example: a level-1 operator whose action a level-3 manager just authorized yields 3; if
        /// the operator had the permission, the authorizer level is 0 and the operator's own level
        /// is returned.
        /// </summary>
        public static int ObterNivelOperacaoAtual()
        {
            return Math.Max(Sessao.NivelUsuario, UltimoNivelAutorizador);
        }

        private static bool SolicitarAutorizacaoGerente(string nomeAcao, out int nivelAutorizador, out string nomeAutorizador)
        {
            nivelAutorizador = 0;
            nomeAutorizador = string.Empty;

            Application? app = Application.Current;
            (bool autorizado, int nivel, string nome) resultado;
            // WPF windows must be created on the UI thread, so calls from a background thread are
            // marshalled through Dispatcher.Invoke. With no Application or when already on that
            // thread, the dialog is shown directly.
            if (app?.Dispatcher != null && !app.Dispatcher.CheckAccess())
                resultado = app.Dispatcher.Invoke(() => ExibirSenhaGerente(nomeAcao));
            else
                resultado = ExibirSenhaGerente(nomeAcao);

            if (!resultado.autorizado)
                return false;

            nivelAutorizador = resultado.nivel;
            nomeAutorizador = resultado.nome;
            return true;
        }

        private static (bool autorizado, int nivel, string nome) ExibirSenhaGerente(string nomeAcao)
        {
            Window? owner = ObterJanelaAtiva();
            FrmSenhaGerente senhaGerente = new(
                NivelMinimoAutorizacaoGerente,
                "LIBERACAO DE ACESSO",
                $"Sem permissao para {nomeAcao}. Digite a senha do gerente:");

            // Owning the dialog to the active window keeps it in front of that window. The
            // reference check avoids making a window its own owner; when there is no owner, the
            // dialog is centred on screen.
            if (owner != null && !ReferenceEquals(owner, senhaGerente))
                senhaGerente.Owner = owner;
            else
                senhaGerente.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // ShowDialog returns a nullable bool, so both false and null count as a refusal.
            if (senhaGerente.ShowDialog() != true)
                return (false, 0, string.Empty);

            return (true, senhaGerente.NivelAutorizador, senhaGerente.NomeAutorizador);
        }

        private static Window? ObterJanelaAtiva()
        {
            Application? app = Application.Current;
            if (app == null)
                return null;

            // Prefers a visible, active window; when none is active, it uses MainWindow, which may
            // itself be null.
            return app.Windows
                .OfType<Window>()
                .Where(w => w.IsVisible)
                .FirstOrDefault(w => w.IsActive)
                ?? app.MainWindow;
        }

        private static void RegistrarAutorizacao(string nomeAcao, string permissao, string nomeAutorizador, int nivelAutorizador)
        {
            // Any logging failure is swallowed so that an authorization already granted still
            // returns true to Exigir.
            try
            {
                // A blank authorizer name is logged as "Gerente" so the audit line is never
                // missing a name.
                string autorizador = string.IsNullOrWhiteSpace(nomeAutorizador) ? "Gerente" : nomeAutorizador;
                LogService.Registrar(Sessao.NomeUsuario, "AUTORIZACAO_GERENTE", $"Acao liberada: {nomeAcao} ({permissao}) | Autorizador: {autorizador} | Nivel: {nivelAutorizador}");
            }
            catch { }
        }
    }
}
