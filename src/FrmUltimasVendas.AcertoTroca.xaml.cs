/*
 * Provides the exchange and warranty dialogs for the recent-sales window, plus helpers for item
 * tables shown in it. CriarTabelaItensFormatada copies an item table so its quantity columns hold
 * display text, and keeps the raw numbers in added columns that ObterDecimalLinha can read back.
 * SolicitarAcertoFinanceiroTroca first loads the sale's refundable balances through
 * ObterSaldosEstornoVenda, then builds a modal window in code and returns an AcertoFinanceiroTroca
 * only when it is confirmed; it calls CadastrarClienteParaGuardarCredito when a credit needs a
 * customer. SolicitarQuantidadeGarantia asks for a quantity no larger than what is available and
 * returns 0 on cancel. Both dialogs are owned by this window and hand back their result through
 * local variables set by their button handlers.
 */
using Microsoft.VisualBasic;
using MySqlConnector;
using Pdv_2._0.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Pdv_2._0
{
    public partial class FrmUltimasVendas : Window
    {
        /// <summary>
        /// Builds a new table instead of changing origem, because a DataColumn's type can't be
        /// changed once the table holds rows. The three quantity columns must become text to hold
        /// the formatted value with its unit. Each row needs "quantidade" and
        /// "quantidade_devolvida", which are read without checking; "quantidade_disponivel" and
        /// "unidade" are optional.
        /// </summary>
        private static DataTable CriarTabelaItensFormatada(DataTable origem)
        {
            var tabela = new DataTable();
            foreach (DataColumn coluna in origem.Columns)
            {
                // Only the three quantity columns switch to string. Every other column keeps the
                // type it has in the source.
                var tipo = coluna.ColumnName is "quantidade" or "quantidade_disponivel" or "quantidade_devolvida"
                    ? typeof(string)
                    : coluna.DataType;
                tabela.Columns.Add(coluna.ColumnName, tipo);
            }

            // Each companion column is added only when missing. If the source already has one of
            // these names, the existing column and its type are kept, and its value is still
            // overwritten with the computed one for every row.
            if (!tabela.Columns.Contains("quantidade_valor"))
                tabela.Columns.Add("quantidade_valor", typeof(decimal));
            if (!tabela.Columns.Contains("quantidade_disponivel_valor"))
                tabela.Columns.Add("quantidade_disponivel_valor", typeof(decimal));
            if (!tabela.Columns.Contains("quantidade_devolvida_valor"))
                tabela.Columns.Add("quantidade_devolvida_valor", typeof(decimal));
            if (!tabela.Columns.Contains("quantidade_formatada"))
                tabela.Columns.Add("quantidade_formatada", typeof(string));
            if (!tabela.Columns.Contains("quantidade_disponivel_formatada"))
                tabela.Columns.Add("quantidade_disponivel_formatada", typeof(string));
            if (!tabela.Columns.Contains("quantidade_devolvida_formatada"))
                tabela.Columns.Add("quantidade_devolvida_formatada", typeof(string));

            foreach (DataRow origemRow in origem.Rows)
            {
                // The unit falls back to "UN" when the source has no unidade column or the value
                // is null.
                var unidade = origem.Columns.Contains("unidade") ? origemRow["unidade"]?.ToString() ?? "UN" : "UN";
                decimal quantidade = origemRow["quantidade"] == DBNull.Value ? 0m : Convert.ToDecimal(origemRow["quantidade"]);
                // Available quantity falls back to the sold quantity when the column is missing or
                // null. For example, quantidade 3 with no quantidade_disponivel column gives
                // disponivel 3.
                decimal disponivel = origem.Columns.Contains("quantidade_disponivel") && origemRow["quantidade_disponivel"] != DBNull.Value
                    ? Convert.ToDecimal(origemRow["quantidade_disponivel"])
                    : quantidade;
                decimal devolvida = origemRow["quantidade_devolvida"] == DBNull.Value ? 0m : Convert.ToDecimal(origemRow["quantidade_devolvida"]);
                string quantidadeFormatada = QuantidadeFormatador.ComUnidade(quantidade, unidade);
                // Zero or negative available and returned amounts are shown as a bare "0" without
                // a unit. The sold quantity always goes through the formatter, even when it is 0.
                string disponivelFormatado = disponivel <= 0 ? "0" : QuantidadeFormatador.ComUnidade(disponivel, unidade);
                string devolvidaFormatada = devolvida <= 0 ? "0" : QuantidadeFormatador.ComUnidade(devolvida, unidade);

                var nova = tabela.NewRow();
                // Columns are copied by name, so a source column that is not one of the three
                // quantity columns keeps its value unchanged.
                foreach (DataColumn coluna in origem.Columns)
                {
                    if (coluna.ColumnName == "quantidade")
                        nova[coluna.ColumnName] = quantidadeFormatada;
                    else if (coluna.ColumnName == "quantidade_disponivel")
                        nova[coluna.ColumnName] = disponivelFormatado;
                    else if (coluna.ColumnName == "quantidade_devolvida")
                        nova[coluna.ColumnName] = devolvidaFormatada;
                    else
                        nova[coluna.ColumnName] = origemRow[coluna];
                }

                // The raw decimals are kept alongside the text, because the original quantity
                // columns now hold strings and can no longer be used in calculations.
                nova["quantidade_valor"] = quantidade;
                nova["quantidade_disponivel_valor"] = disponivel;
                nova["quantidade_devolvida_valor"] = devolvida;
                nova["quantidade_formatada"] = quantidadeFormatada;
                nova["quantidade_disponivel_formatada"] = disponivelFormatado;
                nova["quantidade_devolvida_formatada"] = devolvidaFormatada;
                tabela.Rows.Add(nova);
            }

            return tabela;
        }

        /// <summary>
        /// Prefers colunaPreferida when the row's table has it, for example a "_valor" column added
        /// by CriarTabelaItensFormatada, and otherwise reads colunaFallback. DBNull becomes 0. This
        /// lets the same caller work with formatted tables and with raw ones.
        /// </summary>
        private static decimal ObterDecimalLinha(DataRowView linha, string colunaPreferida, string colunaFallback)
        {
            var valor = linha.Row.Table.Columns.Contains(colunaPreferida)
                ? linha[colunaPreferida]
                : linha[colunaFallback];

            return valor == DBNull.Value ? 0m : Convert.ToDecimal(valor);
        }

        /// <summary>
        /// Returns null when the dialog is cancelled or closed without confirmation. idCliente and
        /// nomeCliente are captured by ConfirmarAcerto, so a customer registered there carries into
        /// the returned acerto.
        /// </summary>
        private AcertoFinanceiroTroca? SolicitarAcertoFinanceiroTroca(int idVenda, string produto, decimal valorReferencia, int idCliente, string nomeCliente)
        {
            AcertoFinanceiroTroca? acerto = null;
            bool confirmou = false;
            // Balances are loaded before the window is built, because the presence of an
            // electronic parcel changes the window height, the list of options and the default
            // selection.
            var saldosEstorno = ObterSaldosEstornoVenda(idVenda);
            // With no balances the split is empty, so possuiEstornoEletronico is false and the
            // original-form refund option is not offered.
            IReadOnlyList<ParcelaEstorno> rateioEstorno = saldosEstorno.Count > 0 ? EstornoPagamentoService.Ratear(saldosEstorno, valorReferencia) : Array.Empty<ParcelaEstorno>();
            bool possuiEstornoEletronico = rateioEstorno.Any(p => p.Eletronico);

            // A borderless, transparent window lets the Border below draw the rounded frame. The
            // window is taller when the extra refund option is present.
            var janela = new Window
            {
                Width = 520,
                Height = possuiEstornoEletronico ? 540 : 475,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                FontFamily = new System.Windows.Media.FontFamily("./LatoFont/#Lato"),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Tag = "IgnorarTemaGenerico"
            };

            var border = new Border
            {
                Background = AppTemaService.Brush("#F1F5F4"),
                BorderBrush = AppTemaService.Brush("#AFC0C0"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(20)
            };

            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = "ACERTO FINANCEIRO DA TROCA", FontSize = 15, FontWeight = FontWeights.Black, Foreground = AppTemaService.Brush("#F18420"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 10) });
            stack.Children.Add(new TextBlock { Text = $"Cupom #{idVenda} - {produto}\nValor do produto devolvido: {valorReferencia:C2}", TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
            stack.Children.Add(new TextBlock { Text = "Motivo / defeito informado pelo cliente:", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            var txtMotivo = new TextBox { Height = 54, FontSize = 13, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 0, 10) };
            stack.Children.Add(txtMotivo);

            // Each item's Tag must match a TipoAcertoTroca member name, because ConfirmarAcerto
            // passes the tag to Enum.Parse.
            var cb = new ComboBox { Height = 34, FontSize = 14, Margin = new Thickness(0, 0, 0, 10) };
            cb.Items.Add(new ComboBoxItem { Content = "Gerar credito para usar agora no PDV", Tag = "CREDITO_AGORA" });
            cb.Items.Add(new ComboBoxItem { Content = "Guardar credito no cadastro do cliente", Tag = "CREDITO_CLIENTE" });
            cb.Items.Add(new ComboBoxItem { Content = "Troca pelo mesmo valor / sem caixa", Tag = "SEM_CAIXA" });
            if (possuiEstornoEletronico)
                cb.Items.Add(new ComboBoxItem { Content = "Estornar na forma original (recomendado)", Tag = "ESTORNO_ORIGINAL" });
            cb.Items.Add(new ComboBoxItem { Content = "Devolver via PIX (saida bancaria)", Tag = "PIX" });
            cb.Items.Add(new ComboBoxItem { Content = "Devolver em dinheiro ao cliente (sangria)", Tag = "DINHEIRO" });
            // Index 3 is ESTORNO_ORIGINAL only when that item was inserted; otherwise index 0
            // selects CREDITO_AGORA. Reordering the items changes which option is preselected.
            cb.SelectedIndex = possuiEstornoEletronico ? 3 : 0;
            stack.Children.Add(cb);

            var lblValorNovo = new TextBlock { Text = "Valor do novo produto:", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4), Visibility = Visibility.Collapsed };
            stack.Children.Add(lblValorNovo);
            // Starts at the returned value formatted with N2, which may include group separators.
            // That is why ConfirmarAcerto tries a parse that accepts them as its last attempt.
            var txtValorNovo = new TextBox { Text = valorReferencia.ToString("N2"), Height = 34, FontSize = 16, HorizontalContentAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
            stack.Children.Add(txtValorNovo);
            var lblResumo = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(75, 85, 99)), Margin = new Thickness(0, 0, 0, 14) };
            stack.Children.Add(lblResumo);
            var lblComprovante = new TextBlock { Text = "NSU / codigo / comprovante do estorno:", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4), Visibility = Visibility.Collapsed };
            stack.Children.Add(lblComprovante);
            var txtComprovante = new TextBox { Height = 34, FontSize = 14, Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed };
            stack.Children.Add(txtComprovante);

            // Shows the value field for SEM_CAIXA, ESTORNO_ORIGINAL, PIX and DINHEIRO, and the
            // receipt field only for PIX and DINHEIRO. The summary falls through to the
            // operational-credit text for CREDITO_AGORA or when nothing is selected.
            void AtualizarTela()
            {
                var tag = (cb.SelectedItem as ComboBoxItem)?.Tag?.ToString();
                bool cliente = tag == "CREDITO_CLIENTE";
                bool troca = tag == "SEM_CAIXA";
                bool estorno = tag == "ESTORNO_ORIGINAL";
                bool pagar = tag == "PIX" || tag == "DINHEIRO";
                bool alterar = troca || pagar || estorno;
                lblValorNovo.Visibility = alterar ? Visibility.Visible : Visibility.Collapsed;
                txtValorNovo.Visibility = alterar ? Visibility.Visible : Visibility.Collapsed;
                txtComprovante.Visibility = pagar ? Visibility.Visible : Visibility.Collapsed;
                lblComprovante.Visibility = pagar ? Visibility.Visible : Visibility.Collapsed;
                lblResumo.Text = cliente
                    ? $"O cliente recebera credito de {valorReferencia:C2} no cadastro para usar em compra futura."
                    : estorno
                        ? $"Valor de abertura: {valorReferencia:C2}. O PDV faz o estorno na forma paga na venda original; valor diferente fica no credito do cliente."
                    : troca
                        ? $"Valor de abertura: {valorReferencia:C2}. Use apenas se o cliente ficou sem produto a frente e nao ha novo pagamento."
                        : pagar
                            ? $"Valor de referencia: {valorReferencia:C2}. A saida bancaria/sangria sera registrada no caixa atual."
                            : $"O cliente recebera credito operacional de {valorReferencia:C2} para usar neste PDV.";
            }

            // Any early return leaves the dialog open for correction. Only a full pass sets
            // confirmou and closes the window.
            void ConfirmarAcerto()
            {
                var selecionado = cb.SelectedItem as ComboBoxItem;
                // When nothing is selected, the tag defaults to CREDITO_AGORA.
                var tipo = selecionado?.Tag?.ToString() ?? "CREDITO_AGORA";
                // Keeping credit on file needs a real customer. If registration is declined or
                // fails, the dialog stays open and idCliente stays at or below zero.
                if (tipo == "CREDITO_CLIENTE" && idCliente <= 0)
                {
                    if (!CadastrarClienteParaGuardarCredito(janela, ref idCliente, ref nomeCliente))
                        return;

                    // After the customer window closes, the credit-to-customer item is selected
                    // again, and tipo is then re-read from the combo.
                    selecionado = cb.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag?.ToString() == "CREDITO_CLIENTE");
                    if (selecionado != null)
                        cb.SelectedItem = selecionado;
                }

                tipo = (cb.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? tipo;
                // The credit options keep valorReferencia. Only the four options that show the
                // value field parse a new amount.
                decimal valorNovo = valorReferencia;
                string comprovante = txtComprovante.Text.Trim();

                if (tipo == "SEM_CAIXA" || tipo == "PIX" || tipo == "DINHEIRO" || tipo == "ESTORNO_ORIGINAL")
                {
                    string bruto = txtValorNovo.Text.Trim();
                    // Tries the current culture without group separators, then pt-BR with dots
                    // turned into commas, then the current culture with group separators, as the
                    // N2 text the field starts with. Empty or unparsable input keeps the dialog open.
                    if (!decimal.TryParse(bruto, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out valorNovo) &&
                        !decimal.TryParse(bruto.Replace(".", ","), System.Globalization.NumberStyles.Number, new System.Globalization.CultureInfo("pt-BR"), out valorNovo) &&
                        !decimal.TryParse(bruto, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out valorNovo))
                    {
                        MensagemBox.Show("Informe o valor do novo produto.", "Valor invalido", MessageBoxButton.OK, MessageBoxImage.Warning);
                        txtValorNovo.Focus();
                        return;
                    }
                    // Zero passes this check; only negative amounts are rejected.
                    if (valorNovo < 0)
                    {
                        MensagemBox.Show("O valor do novo produto nao pode ser negativo.", "Valor invalido", MessageBoxButton.OK, MessageBoxImage.Warning);
                        txtValorNovo.Focus();
                        return;
                    }
                    // For PIX or cash with a positive reference and a positive typed value, the
                    // operator must confirm a payout of the full returned value. Answering Yes
                    // forces the new value to 0. For example, reference 50 and typed 50 give
                    // ValorNovo 0 after confirmation. A typed 0 skips the question.
                    if ((tipo == "PIX" || tipo == "DINHEIRO") && valorReferencia > 0m && valorNovo > 0m)
                    {
                        if (MensagemBox.Show("Pagamento/sangria sem novo produto levara o valor completo da devolucao.\n\nUse produto substituto diferente de zero somente quando o cliente deve definir o novo item.\n\nContinuar com a saida do valor devolvido?",
                            "Confirmar sangria de devolucao",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning,
                            MessageBoxResult.No) != MessageBoxResult.Yes)
                        {
                            txtValorNovo.Focus();
                            return;
                        }
                        valorNovo = 0m;
                        txtValorNovo.Text = BalancaService.FormatarValor(0m);
                    }
                    // Refuses the original-form refund when the sale's split has no electronic
                    // parcel.
                    if (tipo == "ESTORNO_ORIGINAL")
                    {
                        if (!possuiEstornoEletronico)
                        {
                            MensagemBox.Show("Esta venda nao possui comprovante eletronico disponivel para estorno automatico nesta forma.", "Estorno pendente", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        // A value below the opening one leaves the difference as customer credit,
                        // which needs a customer.
                        if (valorNovo < valorReferencia && idCliente <= 0 && !CadastrarClienteParaGuardarCredito(janela, ref idCliente, ref nomeCliente))
                            return;
                    }
                }

                // ValorNovo comes from the field only for the four value-entry options; the credit
                // options use the reference value. ParcelasOriginais holds the split of the full
                // reference value made when the dialog opened.
                acerto = new AcertoFinanceiroTroca
                {
                    Tipo = Enum.Parse<TipoAcertoTroca>(tipo),
                    ValorOrigem = valorReferencia,
                    ValorNovo = tipo == "SEM_CAIXA" || tipo == "PIX" || tipo == "DINHEIRO" || tipo == "ESTORNO_ORIGINAL" ? valorNovo : valorReferencia,
                    ComprovanteSaida = comprovante,
                    MotivoOcorrencia = txtMotivo.Text.Trim(),
                    IdCliente = idCliente,
                    NomeCliente = nomeCliente,
                    ParcelasOriginais = rateioEstorno
                };
                // The refund split is recomputed from the same balances. When acerto.EhCredito is
                // true, the amount passed to Ratear is ValorOrigem minus ValorDiferencia;
                // otherwise it is the full ValorOrigem.
                if (tipo == "ESTORNO_ORIGINAL")
                {
                    acerto.RateioEstorno = EstornoPagamentoService.Ratear(saldosEstorno, acerto.ValorOrigem - (acerto.EhCredito ? acerto.ValorDiferencia : 0m)).ToList();
                }
                // confirmou is set just before Close, so the check after ShowDialog can tell a
                // confirmation from Cancel or any other close.
                confirmou = true;
                janela.Close();
            }

            // The handler is attached and then run once, so the preselected option's fields and
            // summary are correct before the window first shows.
            cb.SelectionChanged += (_, _) => AtualizarTela();
            AtualizarTela();

            var botoes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var btnCancelar = new Button { Content = "Cancelar", Width = 95, Height = 32, Margin = new Thickness(0, 0, 8, 0) };
            // Cancel closes without setting confirmou, so the method returns null.
            btnCancelar.Click += (_, _) => janela.Close();
            var btnOk = new Button { Content = "Confirmar", Width = 105, Height = 32, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11)), Foreground = System.Windows.Media.Brushes.White, FontWeight = FontWeights.SemiBold };
            btnOk.Click += (_, _) => ConfirmarAcerto();
            botoes.Children.Add(btnCancelar);
            botoes.Children.Add(btnOk);
            stack.Children.Add(botoes);

            border.Child = stack;
            janela.Content = border;
            // ShowDialog blocks until the window closes. Only after that are confirmou and acerto
            // read.
            janela.ShowDialog();
            return confirmou ? acerto : null;
        }

        /// <summary>
        /// Opens the shared connection only when it is not already open, and closes it only in that
        /// case. A caller that holds it open keeps it open, even if the query throws.
        /// </summary>
        private IReadOnlyList<SaldoFormaEstorno> ObterSaldosEstornoVenda(int idVenda)
        {
            bool abriuAqui = con.con.State != System.Data.ConnectionState.Open;
            try
            {
                if (abriuAqui)
                    con.AbrirConexao();
                // Runs on the same connection before the balances are read.
                DatabaseMigrationService.GarantirEstruturaBase(con.con);
                return EstornoPagamentoService.ObterSaldos(con.con, idVenda, null, false);
            }
            finally
            {
                if (abriuAqui)
                    con.FecharConexao();
            }
        }

        /// <summary>
        /// Asks first, then opens FrmCliente in search mode. The ref parameters are written only on
        /// success. Returns false when the user answers No, or when the form is not confirmed or
        /// yields no positive id; the latter case also shows a notice.
        /// </summary>
        private bool CadastrarClienteParaGuardarCredito(Window owner, ref int idCliente, ref string nomeCliente)
        {
            var resp = MensagemBox.Show(
                "Esta venda esta como CONSUMIDOR FINAL.\n\nPara guardar credito, e preciso cadastrar ou selecionar um cliente.\n\nDeseja abrir a tela de clientes agora?",
                "Credito do Cliente",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (resp == MessageBoxResult.No)
                return false;

            var frm = new FrmCliente
            {
                Owner = owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ModoBusca = true,
                IniciarNovoAoAbrir = false
            };

            // Both a confirmed dialog and a positive id are required; confirming without selecting
            // a customer counts as failure.
            bool ok = frm.ShowDialog() == true && frm.IdClienteCadastrado > 0;
            if (!ok)
            {
                MensagemBox.Show(
                    "Credito nao foi guardado porque nenhum cliente foi cadastrado/selecionado.",
                    "Credito do Cliente",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return false;
            }

            idCliente = frm.IdClienteCadastrado;
            nomeCliente = frm.NomeClienteCadastrado;
            return true;
        }

        /// <summary>
        /// Returns 0 on cancel. A confirmed value is always greater than zero, so callers can treat
        /// 0 as cancelled.
        /// </summary>
        private decimal SolicitarQuantidadeGarantia(string produto, decimal quantidadeDisponivel, string unidade)
        {
            decimal quantidadeInformada = 0m;
            bool confirmado = false;

            var janela = new Window
            {
                Width = 390,
                Height = 245,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                FontFamily = new System.Windows.Media.FontFamily("./LatoFont/#Lato"),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Tag = "IgnorarTemaGenerico"
            };

            var border = new Border
            {
                Background = AppTemaService.Brush("#F1F5F4"),
                BorderBrush = AppTemaService.Brush("#AFC0C0"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(20)
            };

            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = "QUANTIDADE PARA TROCA/GARANTIA",
                FontSize = 15,
                FontWeight = FontWeights.Black,
                Foreground = AppTemaService.Brush("#F18420"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            });
            stack.Children.Add(new TextBlock
            {
                Text = produto,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold,
                Foreground = AppTemaService.Brush("#263238"),
                Margin = new Thickness(0, 0, 0, 8)
            });
            stack.Children.Add(new TextBlock
            {
                Text = "Disponivel: " + QuantidadeFormatador.ComUnidade(quantidadeDisponivel, unidade),
                Foreground = AppTemaService.Brush("#64748B"),
                Margin = new Thickness(0, 0, 0, 6)
            });

            var txtQuantidade = new TextBox
            {
                Text = QuantidadeFormatador.SemUnidade(Math.Min(1m, quantidadeDisponivel), unidade),
                Height = 38,
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Background = System.Windows.Media.Brushes.White,
                Foreground = AppTemaService.Brush("#111827"),
                CaretBrush = AppTemaService.Brush("#111827"),
                SelectionBrush = AppTemaService.Brush("#BFDBFE"),
                SelectionTextBrush = AppTemaService.Brush("#111827"),
                BorderBrush = AppTemaService.Brush("#3B82F6"),
                BorderThickness = new Thickness(1.5),
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 0, 14)
            };
            stack.Children.Add(txtQuantidade);

            var botoes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var btnCancelar = new Button
            {
                Content = "Cancelar",
                Width = 95,
                Height = 32,
                Background = AppTemaService.Brush("#F43F5E"),
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = FontWeights.SemiBold,
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 0, 8, 0)
            };
            btnCancelar.Click += (_, _) => janela.Close();

            var btnOk = new Button
            {
                Content = "Confirmar",
                Width = 105,
                Height = 32,
                Background = AppTemaService.Brush("#12B886"),
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = FontWeights.SemiBold,
                BorderThickness = new Thickness(0)
            };
            btnOk.Click += (_, _) =>
            {
                // Two-step parsing: current culture without group separators, then pt-BR with
                // dots turned into commas.
                if (!decimal.TryParse(txtQuantidade.Text, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out var quantidade) &&
                    !decimal.TryParse(txtQuantidade.Text.Replace(".", ","), System.Globalization.NumberStyles.Number, new System.Globalization.CultureInfo("pt-BR"), out quantidade))
                {
                    MensagemBox.Show("Informe uma quantidade valida.", "Quantidade invalida", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtQuantidade.Focus();
                    txtQuantidade.SelectAll();
                    return;
                }

                // The value is rounded to three decimals before the range check. For example,
                // 2.0004 becomes 2.000, and 0.0004 becomes 0 and is rejected.
                quantidade = Math.Round(quantidade, 3);
                // The accepted range is greater than zero and at most the available quantity.
                if (quantidade <= 0 || quantidade > quantidadeDisponivel)
                {
                    MensagemBox.Show("A quantidade deve ser maior que zero e no maximo " + QuantidadeFormatador.ComUnidade(quantidadeDisponivel, unidade) + ".", "Quantidade invalida", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtQuantidade.Focus();
                    txtQuantidade.SelectAll();
                    return;
                }

                quantidadeInformada = quantidade;
                confirmado = true;
                janela.Close();
            };

            botoes.Children.Add(btnCancelar);
            botoes.Children.Add(btnOk);
            stack.Children.Add(botoes);

            border.Child = stack;
            janela.Content = border;
            // After loading, the frame and field colours are set again, and the field gets focus
            // with its text selected so that typing replaces the prefilled quantity.
            janela.Loaded += (_, _) =>
            {
                border.Background = AppTemaService.Brush("#F1F5F4");
                txtQuantidade.Background = System.Windows.Media.Brushes.White;
                txtQuantidade.Foreground = AppTemaService.Brush("#111827");
                txtQuantidade.CaretBrush = AppTemaService.Brush("#111827");
                txtQuantidade.BorderBrush = AppTemaService.Brush("#3B82F6");
                txtQuantidade.Focus();
                txtQuantidade.SelectAll();
            };
            janela.ShowDialog();

            // A closed or cancelled window leaves confirmado false, so 0 is returned even though a
            // value may have been typed.
            return confirmado ? quantidadeInformada : 0m;
        }
    }
}
