/*
 * Handles the payment and customer side of the sale screen: removing cart items, the card and Pix
 * payment dialogs, surcharge bookkeeping, computing a weight from a money amount, linking a
 * customer, and product credit. txtAcrescimo holds one combined surcharge: a manual part plus the
 * card fee (acrescimoTaxaCartaoAplicado) and the delivery fee (acrescimoTaxaEntregaAplicado). Each
 * helper recovers the manual part by subtracting the tracked fees before writing the field back.
 * When a payment field is written from code, Moeda_TextChanged is usually detached first and
 * reattached after. The caller then runs CalcularTrocoUnificado or AtualizarTotalVenda once
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmPdv : Window
    {
        /// <summary>
        /// Removes the selected cart row only after a Yes confirmation. Nothing changes when no row
        /// is selected or the user answers No.
        /// </summary>
        private void RemoverItem()
        {
            if (gridCarrinho.SelectedItem is DataRowView row)
            {
                if (MensagemBox.Show($"Remover '{row["descricao"]}' do carrinho?", "Excluir Item", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Log de exclusão de item
                    LogService.Registrar(Sessao.NomeUsuario, "EXCLUIR", $"Item removido: {row["descricao"]} | Valor: {Convert.ToDecimal(row["subtotal"]):C2}");
                    carrinho.Rows.Remove(row.Row);
                    // Renumbers the "item" column so it runs 1..n again. For example, removing
                    // item 2 of 3 turns the old item 3 into item 2.
                    for (int i = 0; i < carrinho.Rows.Count; i++) { carrinho.Rows[i]["item"] = i + 1; }
                    AtualizarTotalVenda();
                    txtCodigoBarra.Focus();
                }
            }
            else
            {
                MensagemBox.Show("Clique em um item na lista de produtos para excluí-lo.", "Aviso", MessageBoxButton.OK, MessageBoxImage.None);
                txtCodigoBarra.Focus();
            }
        }

        private void BtnCartao_Click(object? sender, RoutedEventArgs e)
        {
            // Sales whose delivery is charged at the customer's door take no payment here. The
            // same check guards the Pix path.
            if (entregaCobrarNoCliente)
            {
                MostrarAvisoPagamentoNaEntrega();
                return;
            }

            if (!CarrinhoPossuiItensParaPagamento()) return;

            decimal totalBaseCartao = ParseMoeda(lblTotalVenda.Text);

            decimal pagoFisico = ParseMoeda(txtDinheiro.Text) + ParseMoeda(txtPix.Text);

            // The card fee already added to the total is taken out, so reopening the dialog does
            // not charge the fee on top of itself. Example: total 103,00 with a 3,00 card fee and
            // 20,00 in cash leaves 80,00 for the card.
            decimal valorParaCartao = totalBaseCartao - acrescimoTaxaCartaoAplicado - pagoFisico;

            if (valorParaCartao <= 0 && totalBaseCartao > 0)
            {
                MensagemBox.Show("A venda já está totalmente coberta!");
                return;
            }

            // A zero total ends silently. The check above only reports full coverage when the
            // total is positive.
            if(totalBaseCartao == 0)
                return;

            // Cards already used are passed in, so the dialog starts from the previous card split.
            FrmPagamentoCartao frmCartao = new FrmPagamentoCartao(valorParaCartao, cartoesUsados);
            frmCartao.Owner = this;

            if (frmCartao.ShowDialog() == true)
            {
                valorLiquidoRecebido = frmCartao.ValorLiquido;

                // Only cards with a positive gross value are kept, sorted by their sequence
                // number. Both the receipt summary and the fee sum come from this list.
                cartoesUsados = frmCartao.CartoesAprovados
                    .Where(c => c.ValorBruto > 0)
                    .OrderBy(c => c.Sequencia)
                    .ToList();
                tipoCartaoUsado = MontarResumoCartoes(cartoesUsados);
                // The sum of the per-card customer surcharges replaces the previous card fee
                // rather than adding to it.
                AtualizarAcrescimoTaxaCartao(cartoesUsados.Sum(c => c.AcrescimoCliente));

                txtValorCartao.TextChanged -= Moeda_TextChanged;
                // The approved amount is written with the currency handler detached. The change
                // calculation then runs once, explicitly, on the next line.
                txtValorCartao.Text = frmCartao.ValorAprovado.ToString("N2");
                txtValorCartao.TextChanged += Moeda_TextChanged;

                CalcularTrocoUnificado();
            }
            else
            {
                // On cancel, every piece of card state is reset together: field, net value, card
                // type, card list and card fee.
                txtValorCartao.Text = "0,00";
                valorLiquidoRecebido = 0;
                tipoCartaoUsado = "";
                cartoesUsados.Clear();
                AtualizarAcrescimoTaxaCartao(0m);
                CalcularTrocoUnificado();
                txtCodigoBarra.Focus();
            }
        }

        /// <summary>
        /// Builds the receipt label for the card payment. No cards gives an empty string and
        /// several give "MULTIPLO CARTAO". A single card gives "C" plus its sequence and coupon
        /// description, so the join only ever receives one element.
        /// </summary>
        private static string MontarResumoCartoes(IEnumerable<PagamentoCartaoInfo> cartoes)
        {
            var cartoesAtivos = cartoes
                .Where(c => c.ValorBruto > 0)
                .OrderBy(c => c.Sequencia)
                .ToList();

            if (cartoesAtivos.Count == 0) return string.Empty;
            if (cartoesAtivos.Count > 1) return "MULTIPLO CARTAO";

            return string.Join(" + ", cartoesAtivos.Select(c => $"C{c.Sequencia} {c.DescricaoCupom}"));
        }

        private void AtualizarAcrescimoTaxaCartao(decimal novoAcrescimo)
        {
            // Negative fees are clamped to zero.
            novoAcrescimo = Math.Max(0m, novoAcrescimo);
            decimal totalAtual = ParseMoeda(txtAcrescimo.Text);
            // Recovers the manual surcharge by removing both tracked fees. Example: field 15,00
            // with card fee 3,00 and delivery fee 5,00 gives a base of 7,00; a new card fee of
            // 4,00 then writes 16,00.
            decimal acrescimoBase = Math.Max(0m, totalAtual - acrescimoTaxaCartaoAplicado - acrescimoTaxaEntregaAplicado);
            // The stored fee changes only after the base was computed with the old value.
            // Reversing the order would subtract the new fee instead.
            acrescimoTaxaCartaoAplicado = novoAcrescimo;

            txtAcrescimo.TextChanged -= Moeda_TextChanged;
            txtAcrescimo.Text = (acrescimoBase + novoAcrescimo + acrescimoTaxaEntregaAplicado).ToString("N2");
            txtAcrescimo.TextChanged += Moeda_TextChanged;

            // The flag is raised only while AtualizarTotalVenda runs, and the finally block lowers
            // it even if that call throws.
            preservandoPagamentosDuranteRecalculo = true;
            try
            {
                AtualizarTotalVenda();
            }
            finally
            {
                preservandoPagamentosDuranteRecalculo = false;
            }
        }
        /// <summary>
        /// Same approach as the card fee, but only the delivery fee is removed from the base, so
        /// the card fee stays inside it. Example: field 10,00 with delivery 4,00 gives a base of
        /// 6,00; a new fee of 6,00 writes 12,00.
        /// </summary>
        private void AplicarTaxaEntregaNoTotal(decimal taxa)
        {
            decimal totalAtual = ParseMoeda(txtAcrescimo.Text);
            decimal acrescimoBase = Math.Max(0m, totalAtual - acrescimoTaxaEntregaAplicado);
            acrescimoTaxaEntregaAplicado = Math.Max(0m, taxa);

            txtAcrescimo.TextChanged -= Moeda_TextChanged;
            txtAcrescimo.Text = (acrescimoBase + acrescimoTaxaEntregaAplicado).ToString("N2");
            txtAcrescimo.TextChanged += Moeda_TextChanged;

            AtualizarTotalVenda();
        }
        private void BtnPix_Click(object? sender, RoutedEventArgs e)
        {
            AbrirPagamentoPix();
        }

        /// <summary>
        /// Returns true only when the Pix dialog is approved. That lets callers chain other steps
        /// on success.
        /// </summary>
        private bool AbrirPagamentoPix()
        {
            if (entregaCobrarNoCliente)
            {
                MostrarAvisoPagamentoNaEntrega();
                return false;
            }

            if (!CarrinhoPossuiItensParaPagamento()) return false;

            decimal totalBaseVenda = ParseMoeda(lblTotalVenda.Text);
            if (totalBaseVenda <= 0) return false;

            decimal pixJaRegistrado = ParseMoeda(txtPix.Text);
            decimal valorPreenchidoOutrosCampos = ParseMoeda(txtDinheiro.Text) + ParseMoeda(txtValorCartao.Text);
            // The remaining balance ignores any Pix already entered and counts only the cash and
            // card fields.
            decimal saldoRestante = Math.Max(0m, totalBaseVenda - valorPreenchidoOutrosCampos);
            // An existing Pix amount is suggested again for editing; otherwise the uncovered
            // remainder is suggested. Example: total 100 with cash 30 and card 20 suggests 50. If
            // Pix already holds 40, it suggests 40 and still passes 50 as the balance.
            decimal valorSugeridoPix = pixJaRegistrado > 0 ? pixJaRegistrado : Math.Max(0m, totalBaseVenda - valorPreenchidoOutrosCampos);

            if (valorSugeridoPix <= 0)
            {
                MensagemBox.Show("A venda ja esta totalmente coberta!", "Pix", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            // The previous origin and the automatic-charge choice are passed in so the dialog
            // reopens with them.
            FrmPagamentoPix frmPix = new FrmPagamentoPix(valorSugeridoPix, tipoPixUsado, pixCobrancaAutomatica, saldoRestante)
            {
                Owner = this
            };

            if (frmPix.ShowDialog() == true)
            {
                tipoPixUsado = frmPix.OrigemPixSelecionada;
                pixCobrancaAutomatica = frmPix.GerarCobrancaAutomatica;

                txtPix.TextChanged -= Moeda_TextChanged;
                txtPix.Text = frmPix.ValorAprovado.ToString("N2");
                txtPix.TextChanged += Moeda_TextChanged;

                AtualizarIndicadorPix();
                CalcularTrocoUnificado();
                txtCodigoBarra.Focus();
                return true;
            }

            // Cancelling clears the Pix field and its origin, so no stale origin stays shown or
            // printed.
            LimparCampoPagamento(txtPix);
            txtCodigoBarra.Focus();
            return false;
        }

        private void LimparSelecaoPix()
        {
            tipoPixUsado = "";
            pixCobrancaAutomatica = false;
            AtualizarIndicadorPix();
        }

        private void AtualizarIndicadorPix()
        {
            // Does nothing when the label is null. The Pix field is also read with ?. below.
            if (lblTipoPixSelecionado == null) return;

            decimal valorPix = ParseMoeda(txtPix?.Text);
            // The label is hidden unless there is both a positive Pix amount and a chosen origin.
            if (valorPix <= 0 || string.IsNullOrWhiteSpace(tipoPixUsado))
            {
                lblTipoPixSelecionado.Text = string.Empty;
                lblTipoPixSelecionado.Visibility = Visibility.Collapsed;
                return;
            }

            string origem = DescreverOrigemPix(tipoPixUsado);
            lblTipoPixSelecionado.Text = pixCobrancaAutomatica ? $"Origem PIX: {origem} | Automatico" : $"Origem PIX: {origem}";
            lblTipoPixSelecionado.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Receipt text for the Pix origin in upper case, with " AUTOMATICO" appended for automatic
        /// charges. An empty origin yields an empty string.
        /// </summary>
        private string MontarDetalhePixCupom()
        {
            if (string.IsNullOrWhiteSpace(tipoPixUsado)) return string.Empty;
            string detalhe = DescreverOrigemPix(tipoPixUsado).ToUpperInvariant();
            if (pixCobrancaAutomatica) detalhe += " AUTOMATICO";
            return detalhe;
        }

        /// <summary>
        /// Origins are compared after trimming and upper-casing, so "maquininha " matches. Both
        /// spellings of the system origin map to "Sistema/ML". Unknown values come back exactly as
        /// given, and null becomes empty.
        /// </summary>
        private static string DescreverOrigemPix(string origem) => (origem ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "MAQUININHA" => "Maquininha",
            "TELEFONE" => "Telefone",
            "SISTEMA/ML" => "Sistema/ML",
            "SISTEMA / ML" => "Sistema/ML",
            _ => origem ?? string.Empty
        };

        private void AtualizarCampoValorDesejadoPeso()
        {
            // O campo de valor desejado só funciona quando o produto será cobrado por KG.
            // Em outros casos ele fica bloqueado para evitar cálculos incorretos.
            bool venderPorKg = string.Equals(unidadeSelecionadaAtual?.Trim(), "KG", StringComparison.OrdinalIgnoreCase);
            // Every call also clears any earlier value-based result. Changing the selected
            // product's unit therefore discards a computed weight.
            txtValorDesejadoPeso.IsEnabled = venderPorKg;
            txtValorDesejadoPeso.Clear();
            subtotalCalculadoPorValor = 0;
            quantidadeCalculadaPorValor = 0;
        }

        /// <summary>
        /// Checks, in order, that a product is loaded and that it sells by KG. Only then does it
        /// enable the field and select its text for typing.
        /// </summary>
        private void FocarCampoValorDesejadoPeso()
        {
                if (string.IsNullOrWhiteSpace(txtIdProd.Text))
                {
                    MensagemBox.Show("Selecione um produto vendido por KG antes de informar o valor desejado.", "Calcular peso", MessageBoxButton.OK, MessageBoxImage.Information);
                    txtCodigoBarra.Focus();
                    return;
                }

                if (!string.Equals(unidadeSelecionadaAtual?.Trim(), "KG", StringComparison.OrdinalIgnoreCase))
                {
                    MensagemBox.Show("O cálculo por valor está disponível somente para produtos vendidos por KG.", "Calcular peso", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                txtValorDesejadoPeso.IsEnabled = true;
                txtValorDesejadoPeso.Focus();
                txtValorDesejadoPeso.SelectAll();
        }

        private void CalcularQuantidadePeloValorDesejado()
        {
                // Without a valid KG product, control goes to FocarCampoValorDesejadoPeso, which
                // shows the matching message.
                if (string.IsNullOrWhiteSpace(txtIdProd.Text) || !string.Equals(unidadeSelecionadaAtual?.Trim(), "KG", StringComparison.OrdinalIgnoreCase))
                {
                    FocarCampoValorDesejadoPeso();
                    return;
                }

                decimal valorKg = ParseMoeda(txtPrecoUnitario.Text);
                if (valorKg <= 0)
                {
                    MensagemBox.Show("O produto precisa ter preço por KG maior que zero.", "Calcular peso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                decimal valorDesejado = ParseMoeda(txtValorDesejadoPeso.Text);
                if (valorDesejado <= 0)
                {
                    MensagemBox.Show("Informe um valor desejado maior que zero.", "Calcular peso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtValorDesejadoPeso.Focus();
                    txtValorDesejadoPeso.SelectAll();
                    return;
                }

                // Converte o dinheiro informado em KG usando o mesmo preço exibido no campo/carrinho.
                // $98,00 ÷ $98,00/kg = 1,000 kg. Valores menores geram a fração equivalente, como 0,069 kg.
                decimal quantidadeKg = Math.Round(valorDesejado / valorKg, 3, MidpointRounding.AwayFromZero);
                // Rounding to three decimals can reach zero. Example: 0,04 at 98,00/kg is
                // 0,000408, which rounds to 0,000 and lands here.
                if (quantidadeKg <= 0)
                {
                    MensagemBox.Show("O valor informado resulta em uma quantidade menor que 1 grama.", "Calcular peso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The typed amount is rewritten in N2 form, and the quantity is written with
                // exactly three decimals.
                txtValorDesejadoPeso.Text = valorDesejado.ToString("N2");
                txtQuantidade.Text = quantidadeKg.ToString("0.000");
                // The computed quantity and the exact money amount are both kept for use when the
                // item is added.
                quantidadeCalculadaPorValor = quantidadeKg;
                // Atualiza o visor com esse valor exato em vez de recalcular via ParseMoeda(txtPrecoUnitario)*qtd.
                subtotalCalculadoPorValor = valorDesejado;
                if (lblVisorTotalItem != null)
                {
                    lblVisorTotalItem.Text = valorDesejado.ToString("C2");
                }
                // Focus moves to the add button so the next key press adds the item.
                Lancar.Focus();
        }

        private void BtnProcurarCliente_Click(object? sender, RoutedEventArgs e)
        {
            // Without the "vincular_cliente" permission the search form is never opened.
            if (!PermissaoService.Exigir("vincular_cliente", "Vincular cliente"))
                return;

            FrmCliente frmPesquisa = new FrmCliente();
            frmPesquisa.Owner = this;
            frmPesquisa.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            frmPesquisa.ModoBusca = true;

            if (frmPesquisa.ShowDialog() == true)
            {
                idClienteSelecionado = frmPesquisa.IdClienteCadastrado;

                lblNomeCliente.Text = frmPesquisa.NomeClienteCadastrado.ToUpper();
                lblNomeCliente.Foreground = (Brush)Brush("#FFD27A");

                // The pending autocomplete search is stopped and its term cleared, so a delayed
                // search cannot reopen results after a customer was chosen.
                timerBuscaClientes.Stop();
                termoClientePendente = string.Empty;

                // The flag is raised only around the programmatic CPF write and lowered right
                // after it.
                confirmandoClienteAutocomplete = true;
                txtCpfCliente.Text = frmPesquisa.CpfSelecionado;
                confirmandoClienteAutocomplete = false;

                popupClientes.IsOpen = false;
                listaClientesBusca.SelectedItem= null;
                listaClientesBusca.ItemsSource = null;
                // After linking, the customer's existing credit and any pending exchange credit
                // are checked in turn.
                AvisarCreditoClienteSeExistir();
                VerificarCreditoTrocaPendente();
                txtCodigoBarra.Focus();
            }
        }
        private void FocarCampoCliente()
        {
            txtCpfCliente.Focus();
            txtCpfCliente.SelectAll();

            // The suggestion popup reopens only when at least 3 characters are typed and earlier
            // results are still listed.
            if (txtCpfCliente.Text.Trim().Length >= 3 && listaClientesBusca.Items.Count > 0)
            {
                popupClientes.IsOpen = true;
            }
        }

        // ====================================================================
        // Créditos do cliente na tela do caixa
        // ====================================================================

        private void BtnCreditosCliente_Click(object? sender, RoutedEventArgs e)
        {
            if (!PermissaoService.Exigir("retirar_credito_produto", "Retirar crédito do cliente"))
                return;

            // A customer counts as missing when the id is not positive or the label still reads
            // "CONSUMIDOR FINAL".
            if (idClienteSelecionado <= 0 || lblNomeCliente.Text == "CONSUMIDOR FINAL")
            {
                MensagemBox.Show("Selecione o cliente primeiro para consultar ou retirar créditos.", "Créditos do Cliente", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            FrmCreditosCliente frmCreditos = new FrmCreditosCliente(idClienteSelecionado, lblNomeCliente.Text)
            {
                Owner = this
            };

            if (frmCreditos.ShowDialog() == true)
            {
                // After a confirmed credit operation the product cache is reloaded. If the cart is
                // empty, the whole screen is reset.
                CarregarCacheProdutos();
                if (carrinho.Rows.Count == 0) LimparTudo();
            }
            txtCodigoBarra.Focus();
        }
        private void BtnCreditoProduto_Click(object? sender, RoutedEventArgs e)
        {
            if (!PermissaoService.Exigir("guardar_credito_produto", "Guardar produto em crédito"))
                return;

            // Stops unless a single cart row was obtained. With several rows the user is first
            // asked to pick one.
            if (!TentarObterItemCarrinhoParaCredito(out DataRowView? row) || row == null) return;

            string descricao = row["descricao"]?.ToString() ?? "PRODUTO";
            // The unit defaults to "UN" when the column is absent or the value is null. The
            // current credit defaults to 0 when its column is absent or holds DBNull.
            string unidade = row.Row.Table.Columns.Contains("unidade") ? (row["unidade"]?.ToString() ?? "UN") : "UN";
            decimal qtd = Convert.ToDecimal(row["qtd"]);
            decimal creditoAtual = row.Row.Table.Columns.Contains("qtd_credito") && row["qtd_credito"] != DBNull.Value
                ? Convert.ToDecimal(row["qtd_credito"])
                : 0m;

            decimal credito = SolicitarQuantidadeCreditoProduto(descricao, qtd, creditoAtual, unidade);
            // A negative value from the quantity prompt means the operation was abandoned, so the
            // row stays unchanged.
            if (credito < 0) return;

            int idProd = Convert.ToInt32(row["id"]);
            decimal retiradoNoCarrinho = ObterQuantidadeRetiradaCarrinho(idProd, row.Row);
            // Only the part not kept as credit leaves stock now. It is added to the same product's
            // quantity in other cart rows. Example: qtd 5 with credit 2 and 1 elsewhere validates
            // 4.
            decimal retiradoSeAplicarCredito = Math.Round(Math.Max(0m, qtd - credito), 3);
            decimal quantidadeConsiderarEstoque = Math.Round(retiradoNoCarrinho + retiradoSeAplicarCredito, 3);
            if (!ValidarEstoqueProdutoParaRetirada(idProd, descricao, unidade, quantidadeConsiderarEstoque, out decimal estoqueAtual, true))
                return;

            // The credit is written only after the stock check passes. The row's stock column is
            // then refreshed with the value the check returned.
            row["qtd_credito"] = credito;
            if (row.Row.Table.Columns.Contains("estoque"))
                row["estoque"] = estoqueAtual;

            MensagemBox.Show(
                credito > 0
                    ? $"Este item ficará com {FormatarQuantidadePorUnidade(credito, unidade)} em crédito. O estoque dessa parte só será baixado quando o cliente retirar."
                    : "Crédito removido deste item. Toda a quantidade será baixada do estoque ao finalizar a venda.",
                "Crédito de Produto",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            txtCodigoBarra.Focus();
        }

        private bool TentarObterItemCarrinhoParaCredito(out DataRowView? linha)
        {
            // A row already selected is returned at once.
            linha = gridCarrinho.SelectedItem as DataRowView;
            if (linha != null) return true;

            if (carrinho.Rows.Count == 0 || gridCarrinho.Items.Count == 0)
            {
                MensagemBox.Show("Adicione um produto ao carrinho antes de guardar crédito.", "Crédito de Produto", MessageBoxButton.OK, MessageBoxImage.Information);
                txtCodigoBarra.Focus();
                return false;
            }

            gridCarrinho.Focus();
            Keyboard.Focus(gridCarrinho);
            // Keeps an existing index, otherwise selects the first row.
            gridCarrinho.SelectedIndex = gridCarrinho.SelectedIndex >= 0 ? gridCarrinho.SelectedIndex : 0;
            gridCarrinho.ScrollIntoView(gridCarrinho.SelectedItem);
            linha = gridCarrinho.SelectedItem as DataRowView;

            // With more than one item the user must choose, so this returns false after showing
            // instructions. With exactly one item, that row is returned.
            if (gridCarrinho.Items.Count > 1)
            {
                lblVisorProduto.Text = "SELECIONE O ITEM";
                lblVisorDetalhes.Text = "Use ↑/↓ no carrinho e pressione Enter ou Ctrl+G para guardar crédito.";
                return false;
            }

            return linha != null;
        }

        /// <summary>
        /// Walks up from the focused element until it reaches the cart grid or runs out of parents.
        /// </summary>
        private bool FocoEstaNoCarrinho(object? foco)
        {
            if (foco == null) return false;
            if (ReferenceEquals(foco, gridCarrinho)) return true;

            DependencyObject? atual = foco as DependencyObject;
            while (atual != null)
            {
                if (ReferenceEquals(atual, gridCarrinho)) return true;
                DependencyObject? pai = null;
                try
                {
                    // VisualTreeHelper.GetParent throws for elements that are not visuals. The
                    // exception is swallowed and the logical parent is used instead.
                    pai = VisualTreeHelper.GetParent(atual);
                }
                catch
                {
                }
                atual = pai ?? LogicalTreeHelper.GetParent(atual);
            }

            return false;
        }

        /// <summary>
        /// Covers discount and surcharge as well as the three payment amounts.
        /// </summary>
        private bool FocoEstaEmCampoPagamento(object? foco)
        {
            return ReferenceEquals(foco, txtDinheiro) ||
                   ReferenceEquals(foco, txtPix) ||
                   ReferenceEquals(foco, txtValorCartao) ||
                   ReferenceEquals(foco, txtDesconto) ||
                   ReferenceEquals(foco, txtAcrescimo);
        }

        private void LimparCampoPagamento(TextBox campo)
        {
            // Clearing the card field resets all card state and removes the card fee from the
            // surcharge, the same as cancelling the card dialog.
            if (ReferenceEquals(campo, txtValorCartao))
            {
                txtValorCartao.Text = "0,00";
                valorLiquidoRecebido = 0;
                tipoCartaoUsado = string.Empty;
                cartoesUsados.Clear();
                AtualizarAcrescimoTaxaCartao(0m);
                CalcularTrocoUnificado();
            }
            else if (ReferenceEquals(campo, txtPix))
            {
                // Pix is zeroed with the handler detached and its origin cleared. The change is
                // then recalculated once.
                txtPix.TextChanged -= Moeda_TextChanged;
                txtPix.Text = "0,00";
                txtPix.TextChanged += Moeda_TextChanged;
                LimparSelecaoPix();
                CalcularTrocoUnificado();
            }
            else if (ReferenceEquals(campo, txtAcrescimo))
            {
                // Clearing the surcharge drops only the manual part; the card and delivery fees
                // stay. It is formatted explicitly in pt-BR.
                campo.Text = (acrescimoTaxaCartaoAplicado + acrescimoTaxaEntregaAplicado).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
            }
            else
            {
                campo.Text = "0,00";
            }

            // The field's text is selected, so typing replaces it directly.
            campo.SelectAll();
        }

        private bool FocarCarrinhoParaNavegacao()
        {
            // Returns false with a message when there are no cart rows or no grid items.
            if (carrinho == null || carrinho.Rows.Count == 0 || gridCarrinho.Items.Count == 0)
            {
                MensagemBox.Show("Adicione um produto antes de acessar o carrinho.", "Carrinho Vazio", MessageBoxButton.OK, MessageBoxImage.Information);
                txtCodigoBarra.Focus();
                return false;
            }

            if (gridCarrinho.SelectedItem == null)
            {
                // With nothing selected, the last row (usually the most recent item) is selected.
                gridCarrinho.SelectedIndex = gridCarrinho.Items.Count - 1;
            }

            gridCarrinho.Focus();
            Keyboard.Focus(gridCarrinho);
            gridCarrinho.ScrollIntoView(gridCarrinho.SelectedItem);
            lblVisorProduto.Text = "CARRINHO SELECIONADO";
            lblVisorDetalhes.Text = string.Empty;
            return true;
        }
    }
}
