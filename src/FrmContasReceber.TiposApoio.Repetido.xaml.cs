/*
 * Supports the accounts-receivable window with small nested record types for credit (fiado)
 * payments, receipts and pending sale coupons, plus helpers the rest of the partial class calls.
 * Item grids get a copied DataTable whose quantity columns become display text, while the raw
 * decimals move to added *_valor columns that ObterDecimalLinha can read back. The database
 * helpers share the form's con connection: the phone lookup opens and closes it itself, while the
 * schema check leaves an already open connection open. VerificarSenhaGerente shows a modal
 * password prompt unless the session level already allows the action.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using MySqlConnector;
using MercadoPago.Config;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using System.Windows.Media.Effects;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmContasReceber : Window, ITemaLocalAplicavel
    {
        /// <summary>
        /// One received amount paired with its payment form label; Forma defaults to empty so it is
        /// never null.
        /// </summary>
        private sealed class ParcelaRecebimentoFiado
        {
            public decimal Valor { get; init; }
            public string Forma { get; init; } = string.Empty;
        }

        /// <summary>
        /// Receipt data for one credit payment: who paid, when, the partial payments and the
        /// balance figures; Pagamentos defaults to an empty array so enumerating it never needs a
        /// null check.
        /// </summary>
        private sealed class ComprovantePagamentoFiado
        {
            public string Cliente { get; init; } = string.Empty;
            public int IdCliente { get; init; }
            public DateTime DataHora { get; init; }
            public IReadOnlyList<ParcelaRecebimentoFiado> Pagamentos { get; init; } = Array.Empty<ParcelaRecebimentoFiado>();
            public decimal SaldoAntes { get; init; }
            public decimal ValorPago { get; init; }
            public decimal Acrescimo { get; init; }
            public decimal SaldoRestante { get; init; }
        }

        /// <summary>
        /// A pending credit sale with its account and sale ids, amounts and items; each instance
        /// gets its own Itens list, and although the property is init-only, the list itself can
        /// still be filled after construction.
        /// </summary>
        private sealed class CupomFiadoPendente
        {
            public int IdConta { get; init; }
            public int IdVenda { get; init; }
            public DateTime Data { get; init; }
            public decimal ValorOriginal { get; init; }
            public decimal ValorRecebido { get; init; }
            public decimal Saldo { get; init; }
            public List<CupomFiadoItem> Itens { get; init; } = new List<CupomFiadoItem>();
        }

        /// <summary>
        /// One line of a pending credit coupon; Unidade falls back to "UN" when the initializer
        /// does not set it.
        /// </summary>
        private sealed class CupomFiadoItem
        {
            public string Produto { get; init; } = string.Empty;
            public decimal Quantidade { get; init; }
            public string Unidade { get; init; } = "UN";
            public decimal ValorUnitario { get; init; }
            public decimal Subtotal { get; init; }
        }

        /// <summary>
        /// Returns a new table with origem's columns, except that quantidade and
        /// quantidade_devolvida become string columns holding unit-formatted text; the numeric
        /// values go to quantidade_valor and quantidade_devolvida_valor, and the text is repeated
        /// in the *_formatada columns. origem must contain both quantity columns, since every row
        /// reads them by name.
        /// </summary>
        private static DataTable CriarTabelaItensFormatada(DataTable origem)
        {
            DataTable tabela = new DataTable();

            foreach (DataColumn coluna in origem.Columns)
            {
                // Only these two columns change type; every other column keeps its DataType, so
                // the per-column copy below assigns compatible values.
                Type tipoColuna = coluna.ColumnName == "quantidade" || coluna.ColumnName == "quantidade_devolvida"
                    ? typeof(string)
                    : coluna.DataType;

                tabela.Columns.Add(coluna.ColumnName, tipoColuna);
            }

            // Added only when missing; if origem already has one of these columns, the copied
            // column is reused and its value is overwritten for each row below.
            if (!tabela.Columns.Contains("quantidade_valor"))
                tabela.Columns.Add("quantidade_valor", typeof(decimal));

            if (!tabela.Columns.Contains("quantidade_devolvida_valor"))
                tabela.Columns.Add("quantidade_devolvida_valor", typeof(decimal));

            if (!tabela.Columns.Contains("quantidade_formatada"))
                tabela.Columns.Add("quantidade_formatada", typeof(string));

            if (!tabela.Columns.Contains("quantidade_devolvida_formatada"))
                tabela.Columns.Add("quantidade_devolvida_formatada", typeof(string));

            foreach (DataRow row in origem.Rows)
            {
                // Rows from a table without a unidade column are formatted as "UN".
                string unidade = row.Table.Columns.Contains("unidade")
                    ? row["unidade"]?.ToString() ?? "UN"
                    : "UN";
                // A DBNull quantity counts as 0, so it still yields formatted text instead of
                // failing in Convert.ToDecimal.
                decimal quantidadeVendida = row["quantidade"] == DBNull.Value ? 0m : Convert.ToDecimal(row["quantidade"]);
                decimal quantidadeDevolvida = row["quantidade_devolvida"] == DBNull.Value ? 0m : Convert.ToDecimal(row["quantidade_devolvida"]);

                string quantidadeFormatada = QuantidadeFormatador.ComUnidade(quantidadeVendida, unidade);
                // Zero or negative returned quantities show a plain "0" with no unit; for example,
                // 0 gives "0", while 2 goes through ComUnidade with the row's unit.
                string quantidadeDevolvidaFormatada = quantidadeDevolvida <= 0 ? "0" :
                    QuantidadeFormatador.ComUnidade(quantidadeDevolvida, unidade);

                DataRow novaLinha = tabela.NewRow();

                // Iterates origem's columns, not tabela's, so the four added columns are filled
                // separately afterwards.
                foreach (DataColumn coluna in origem.Columns)
                {
                    if (coluna.ColumnName == "quantidade")
                        novaLinha[coluna.ColumnName] = quantidadeFormatada;
                    else if (coluna.ColumnName == "quantidade_devolvida")
                        novaLinha[coluna.ColumnName] = quantidadeDevolvidaFormatada;
                    else
                        novaLinha[coluna.ColumnName] = row[coluna];
                }

                // The raw decimals stay available for arithmetic and sorting, because the original
                // quantity columns now hold text.
                novaLinha["quantidade_valor"] = quantidadeVendida;
                novaLinha["quantidade_devolvida_valor"] = quantidadeDevolvida;
                novaLinha["quantidade_formatada"] = quantidadeFormatada;
                novaLinha["quantidade_devolvida_formatada"] = quantidadeDevolvidaFormatada;

                tabela.Rows.Add(novaLinha);
            }

            return tabela;
        }

        /// <summary>
        /// Reads the preferred column when the row's table has it, otherwise the fallback column,
        /// and turns null or DBNull into 0. The fallback column must exist whenever the preferred
        /// one is absent, or the indexer throws.
        /// </summary>
        private static decimal ObterDecimalLinha(DataRowView linha, string colunaPreferida, string colunaFallback)
        {
            object? valor = linha.Row.Table.Columns.Contains(colunaPreferida)
                ? linha[colunaPreferida]
                : linha[colunaFallback];

            return valor == DBNull.Value || valor == null ? 0m : Convert.ToDecimal(valor);
        }

        /// <summary>
        /// Coupon quantities go through QuantidadeFormatador.SemUnidade, whereas the item grid
        /// built above uses ComUnidade, so the two views can show the same quantity differently.
        /// </summary>
        private static string FormatarQuantidadeCupom(decimal quantidade, string? unidade)
        {
            return QuantidadeFormatador.SemUnidade(quantidade, unidade);
        }

        /// <summary>
        /// Looks up the client's phone by id when idCliente is positive, otherwise by exact name,
        /// and returns only its digits with a 55 prefix. It returns an empty string when no row or
        /// a null phone is found, and it opens and closes con unconditionally.
        /// </summary>
        private string BuscarTelefoneCliente(int idCliente, string nomeCliente)
        {
            string telefone = string.Empty;

            try
            {
                con.AbrirConexao();

                // Because of LIMIT 1, a name shared by several clients yields whichever matching
                // row the server returns first.
                string sql = idCliente > 0
                    ? "SELECT telefone FROM cliente WHERE id = @valor LIMIT 1"
                    : "SELECT telefone FROM cliente WHERE nome = @valor LIMIT 1";

                using (MySqlCommand cmd = new MySqlCommand(sql, con.con))
                {
                    // One parameter serves both queries, as either the int id or the name string;
                    // the name is boxed to object so the conditional has a single type.
                    cmd.Parameters.AddWithValue("@valor", idCliente > 0 ? idCliente : (object)nomeCliente);
                    object? resultado = cmd.ExecuteScalar();
                    if (resultado != null && resultado != DBNull.Value)
                    {
                        // Strips every non-digit, so "(11) 98765-4321" becomes "11987654321",
                        // which then becomes "5511987654321"; digits that already start with 55
                        // are left unchanged.
                        telefone = Regex.Replace(resultado.ToString() ?? string.Empty, @"[^\d]", "");
                        if (!string.IsNullOrEmpty(telefone) && !telefone.StartsWith("55"))
                            telefone = "55" + telefone;
                    }
                }
            }
            finally
            {
                con.FecharConexao();
            }

            return telefone;
        }

        /// <summary>
        /// Makes sure the four fiado-cancellation columns exist on itens_venda. It opens con only
        /// if it was closed and closes only what it opened, so a caller already holding con open
        /// keeps it open.
        /// </summary>
        private void GarantirColunasCancelamentoFiado()
        {
            bool abriuConexao = con.con.State != ConnectionState.Open;
            try
            {
                if (abriuConexao)
                    con.AbrirConexao();

                // Each call does nothing when the column already exists, so repeating this is
                // harmless.
                GarantirColunaTabela("itens_venda", "cancelado_fiado", "TINYINT(1) NOT NULL DEFAULT 0");
                GarantirColunaTabela("itens_venda", "quantidade_cancelada_fiado", "DECIMAL(10,3) NOT NULL DEFAULT 0");
                GarantirColunaTabela("itens_venda", "data_cancelamento_fiado", "DATETIME NULL");
                GarantirColunaTabela("itens_venda", "motivo_cancelamento_fiado", "VARCHAR(255) NULL");
            }
            finally
            {
                if (abriuConexao)
                    con.FecharConexao();
            }
        }

        /// <summary>
        /// Requires con to be open. It counts the column in information_schema for the current
        /// database and, if the count is zero, runs ALTER TABLE ... ADD COLUMN with the given
        /// definition.
        /// </summary>
        private void GarantirColunaTabela(string tabela, string coluna, string definicao)
        {
            string sqlVerificar = @"
                SELECT COUNT(*)
                FROM information_schema.COLUMNS
                WHERE TABLE_SCHEMA = DATABASE()
                  AND TABLE_NAME = @tabela
                  AND COLUMN_NAME = @coluna";

            using (MySqlCommand cmdVerificar = new MySqlCommand(sqlVerificar, con.con))
            {
                cmdVerificar.Parameters.AddWithValue("@tabela", tabela);
                cmdVerificar.Parameters.AddWithValue("@coluna", coluna);

                int existe = Convert.ToInt32(cmdVerificar.ExecuteScalar());
                if (existe > 0)
                    return;
            }

            // Table and column names cannot be SQL parameters, so they are interpolated inside
            // backticks; every call in this class passes fixed literals.
            string sqlAlterar = $"ALTER TABLE `{tabela}` ADD COLUMN `{coluna}` {definicao}";
            using (MySqlCommand cmdAlterar = new MySqlCommand(sqlAlterar, con.con))
            {
                cmdAlterar.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns true at once for session levels 2 and 3. Other users get a modal prompt, and the
        /// result is true only if the level-2 password check succeeded before the dialog closed.
        /// </summary>
        private bool VerificarSenhaGerente()
        {
            if (Sessao.NivelUsuario == 2 || Sessao.NivelUsuario == 3) return true;

            // Captured by the AUTORIZAR handler; it stays false when the dialog is cancelled,
            // closed with Escape, or never validated.
            bool acessoLiberado = false;

            Window popupSenha = new Window
            {
                Width = 380,
                Height = 230,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this
            };

            Border borderMain = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(20)
            };

            StackPanel stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = "AUTORIZACAO DE GARANTIA", FontSize = 16, FontWeight = FontWeights.Black, Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38)), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) });
            stack.Children.Add(new TextBlock { Text = "Digite a senha de gerente para devolver ao estoque:", FontSize = 13, Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 15) });

            PasswordBox txtSenha = new PasswordBox { Height = 40, FontSize = 22, HorizontalContentAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 18) };
            stack.Children.Add(txtSenha);

            UniformGrid gridBotoes = new UniformGrid { Columns = 2 };
            Button btnCancelar = new Button { Content = "Cancelar", Height = 40, Margin = new Thickness(0, 0, 5, 0) };
            Button btnAutorizar = new Button { Content = "AUTORIZAR", Height = 40, Margin = new Thickness(5, 0, 0, 0), Background = new SolidColorBrush(Color.FromRgb(220, 38, 38)), Foreground = Brushes.White, FontWeight = FontWeights.Bold };

            btnCancelar.Click += (s, args) => popupSenha.Close();

            btnAutorizar.Click += (s, args) =>
            {
                // Empty or whitespace passwords are ignored, and the prompt stays open without a
                // message.
                if (string.IsNullOrWhiteSpace(txtSenha.Password)) return;
                try
                {
                    // Uses its own Conexao rather than the form's con, so con's state is
                    // untouched.
                    Conexao modConn = new Conexao();
                    modConn.AbrirConexao();
                    // On failure the box is cleared and refocused so the user can retry in the
                    // same dialog.
                    if (UsuarioSenhaService.ValidarSenhaNivel(modConn.con, txtSenha.Password, 2, out _, out _))
                    {
                        acessoLiberado = true;
                        popupSenha.Close();
                    }
                    else
                    {
                        MensagemBox.Show("Senha invalida ou usuario sem permissao.", "Acesso negado", MessageBoxButton.OK, MessageBoxImage.Error);
                        txtSenha.Clear(); txtSenha.Focus();
                    }
                    modConn.FecharConexao();
                }
                catch (Exception ex) { MensagemBox.Show("Erro ao validar senha: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error); }
            };

            popupSenha.KeyDown += (s, ev) =>
            {
                if (ev.Key == Key.Escape) popupSenha.Close();
                // Enter raises the AUTORIZAR click, so the keyboard follows the same validation
                // path as the mouse.
                if (ev.Key == Key.Enter) btnAutorizar.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            };

            gridBotoes.Children.Add(btnCancelar);
            gridBotoes.Children.Add(btnAutorizar);
            stack.Children.Add(gridBotoes);

            borderMain.Child = stack;
            popupSenha.Content = borderMain;
            // Focus is set on Loaded because the PasswordBox cannot take keyboard focus before the
            // window is shown.
            popupSenha.Loaded += (s, args) => txtSenha.Focus();
            // ShowDialog blocks until the window closes, so acessoLiberado holds its final value
            // when it is returned.
            popupSenha.ShowDialog();

            return acessoLiberado;
        }

        /// <summary>
        /// Builds the receipt description: (12, " CLIENTE A ") gives "Recebimento Fiado - CLIENTE A
        /// [ID:12]", and (0, "") gives "Recebimento Fiado - CLIENTE NAO INFORMADO".
        /// </summary>
        private static string MontarDescricaoRecebimentoFiado(int idCliente, string cliente)
        {
            string nomeCliente = string.IsNullOrWhiteSpace(cliente) ? "CLIENTE NAO INFORMADO" : cliente.Trim();
            return idCliente > 0
                ? $"Recebimento Fiado - {nomeCliente} [ID:{idCliente}]"
                : $"Recebimento Fiado - {nomeCliente}";
        }
    }
}
