/*
 * Backs the product form: validation before saving, enabling and clearing fields, barcode lookup,
 * scale PLU checks, and uploading the local catalog. A barcode entered by Enter or by leaving the
 * field goes through ProcessarBuscaCodigoBarras, which first searches the local database and then
 * the cloud service. Other methods read the form state held in the shared fields idSelecionado,
 * combosPesquisaPendentes, isBuscandoProduto and the PLU warning flags. ValidarProduto must return
 * true before a save; it can rewrite some text boxes with normalized values. Database work goes
 * through the shared connection object con, except the Elgin L42 background refresh, which opens
 * its own connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MySqlConnector;
using Pdv_2._0.Services; // Importa o sugador

namespace Pdv_2._0
{
    public partial class FrmProduto : Window
    {
        private void AtualizarSugestaoPluBalanca()
        {
            try
            {
                // Reads every numeric PLU already stored and shows the lowest free positive value
                // as a hint. The finally block closes the connection whether the query succeeds or
                // throws.
                con.AbrirConexao();

                // REGEXP keeps only all-digit values, so the long.TryParse below only has to drop
                // zero and values too large for long.
                using var cmd = new MySqlCommand(@"
SELECT plu_balanca
FROM produtos
WHERE plu_balanca IS NOT NULL
  AND plu_balanca REGEXP '^[0-9]+$'", con.con);

                using var reader = cmd.ExecuteReader();

                var ocupados = new HashSet<long>();
                while (reader.Read())
                {
                    if (long.TryParse(reader[0]?.ToString(), out var plu) && plu > 0)
                    {
                        ocupados.Add(plu);
                    }
                }

                // Scans upward from 1 until a value is free. With 1, 2 and 4 taken, the loop stops
                // at 3. The 9999999999 ceiling is the largest 10-digit PLU, the same limit
                // ValidarProduto enforces.
                long sugestao = 1;
                while (ocupados.Contains(sugestao) && sugestao < 9999999999)
                {
                    sugestao++;
                }

                txtSugestaoPluBalanca.Text = sugestao <= 9999999999
                    ? $"Sugestão: {sugestao}"
                    : "Sugestão: limite atingido";
            }
            catch
            {
                // Any database or parse error leaves only this hint text; the form itself keeps
                // working.
                txtSugestaoPluBalanca.Text = "Sugestão: indisponível";
            }
            finally
            {
                con.FecharConexao();
            }
        }

        private void AtualizarCargaAutomaticaL42dt()
        {
            // The refresh runs on a thread-pool task that is not awaited, so the caller returns at
            // once. It opens its own connection from CriarConexaoSecundaria, so it does not touch
            // the form's shared con.
            _ = Task.Run(async () =>
            {
                try
                {
                    await using var conexaoSecundaria = con.CriarConexaoSecundaria();
                    await conexaoSecundaria.OpenAsync();
                    // A blank session user name is recorded as "SISTEMA".
                    await BalancaIntegracaoService.AtualizarCargasAutomaticasElginL42Async(
                        conexaoSecundaria,
                        string.IsNullOrWhiteSpace(Sessao.NomeUsuario) ? "SISTEMA" : Sessao.NomeUsuario);
                }
                catch (Exception ex)
                {
                    // Carga TXT é recurso complementar: nunca pode atrasar o cadastro do produto.
                    Debug.WriteLine("[ELGIN L42DT AUTO] " + ex.Message);
                }
            });
        }

        // ====================================================================
        // MOTOR DE VALIDAÇÃO (Centralizado)
        // ====================================================================
        private bool ValidarProduto(out decimal custo, out decimal venda, out decimal estoque, out int estoqueMin)
        {
            // Every out parameter must be set before the early returns below, so all four start at
            // zero. A caller that gets false must not use them.
            custo = 0; venda = 0; estoque = 0; estoqueMin = 0;

            // A combo whose search text has not been confirmed with Enter blocks the save. The
            // matching combo is focused and its drop-down opened so the user can pick an item.
            var pesquisaPendente = combosPesquisaPendentes.FirstOrDefault();
            if (pesquisaPendente != null)
            {
                // Only the four combos named here get a specific label; any other pending combo is
                // reported as "unidade".
                string nome = pesquisaPendente == cbCategoria ? "categoria"
                    : pesquisaPendente == txtMarca ? "marca"
                    : pesquisaPendente == cbFornecedor ? "fornecedor padrão" : "unidade";
                MensagemBox.Show("Confirme a " + nome + " encontrada pressionando Enter antes de salvar.", "Confirmação pendente", MessageBoxButton.OK, MessageBoxImage.Information);
                pesquisaPendente.Focus();
                pesquisaPendente.IsDropDownOpen = true;
                return false;
            }

            if (string.IsNullOrWhiteSpace(txtDescricao.Text))
            {
                MensagemBox.Show("Informe a descrição do produto antes de salvar!", "Campo Obrigatório", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtDescricao.Focus();
                return false;
            }

            // Limpa prefixos monetários (como 'R$') e espaços antes de validar
            string custoTxt = txtCusto.Text.Replace("R$", "").Trim();
            // Empty price text counts as zero. Empty stock boxes are filled with "0" in the form
            // itself, so the user sees the value that will be saved.
            string vendaTxt = txtVenda.Text.Replace("R$", "").Trim();

            if (string.IsNullOrEmpty(custoTxt)) custoTxt = "0";
            if (string.IsNullOrEmpty(vendaTxt)) vendaTxt = "0";
            if (string.IsNullOrWhiteSpace(txtEstoque.Text)) txtEstoque.Text = "0";
            if (string.IsNullOrWhiteSpace(txtEstmin.Text)) txtEstmin.Text = "0";

            // The four numeric parses return false without showing a message. Prices and stock are
            // parsed with the form's cultura; minimum stock uses the thread's current culture.
            if (!decimal.TryParse(custoTxt, NumberStyles.Any, cultura, out custo))
            {
                return false;
            }

            if (!decimal.TryParse(vendaTxt, NumberStyles.Any, cultura, out venda))
            {
                return false;
            }

            if (!decimal.TryParse(txtEstoque.Text.Trim(), NumberStyles.Any, cultura, out estoque))
            {
                return false;
            }

            if (!int.TryParse(txtEstmin.Text.Trim(), out estoqueMin))
            {
                return false;
            }

            // Negative stock is rejected only for a new product (idSelecionado empty). For an
            // existing product the stock box is read-only (see HabilitarCampos), so this check
            // does not apply there.
            if (string.IsNullOrWhiteSpace(idSelecionado) && estoque < 0)
            {
                MensagemBox.Show("O estoque inicial não pode ser negativo.", "Estoque Inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtEstoque.Focus();
                return false;
            }

            // After NormalizarCampoFiscal, NCM may be empty, or it must be exactly 8 characters
            // long.
            string ncmNormalizado = NormalizarCampoFiscal(txtNcm.Text);
            if (!string.IsNullOrWhiteSpace(ncmNormalizado) && ncmNormalizado.Length != 8)
            {
                MensagemBox.Show("O NCM deve ter exatamente 8 numeros.", "NCM Invalido", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtNcm.Focus();
                return false;
            }

            // The IBPT lookup runs only when the local IBPT table has rows. With an empty table
            // every NCM would be unknown, and every save would be asked about it. The user can
            // still save a code the table does not contain.
            if (ncmNormalizado.Length == 8 && IbptService.ContarRegistros() > 0 && IbptService.ObterPorNcm(ncmNormalizado) == null)
            {
                var resposta = MensagemBox.Show(
                    "Este NCM nao foi encontrado na tabela IBPT vigente.\n\nDeseja salvar mesmo assim?",
                    "NCM nao encontrado na IBPT",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (resposta == MessageBoxResult.No)
                {
                    txtNcm.Focus();
                    return false;
                }
            }

            // The negative-margin prompt needs a cost above zero. With cost 0 and sale 0 nothing
            // is asked; with cost 10 and sale 8 the user must confirm.
            if (venda < custo && custo > 0)
            {
                var resposta = MensagemBox.Show("Atenção: O preço de VENDA está menor que o preço de CUSTO.\nDeseja salvar assim mesmo?", "Alerta de Margem Negativa", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (resposta == MessageBoxResult.No)
                {
                    txtVenda.Focus();
                    return false;
                }
            }

            // Scale rules apply only when a PLU is typed. The PLU must have 1 to 10 digits after
            // normalization, the unit must be KG (case-insensitive), and the sale price must be
            // above zero. The normalized PLU is then written back so that this is the value saved.
            if (!string.IsNullOrWhiteSpace(txtPluBalanca.Text))
            {
                string plu = EtiquetaBalancaService.NormalizarPlu(txtPluBalanca.Text);
                if (string.IsNullOrWhiteSpace(plu) || plu.Length > 10)
                {
                    MensagemBox.Show("O PLU da balança deve conter de 1 a 10 números.", "PLU Inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtPluBalanca.Focus();
                    return false;
                }

                if (!string.Equals(cbUnidade.Text?.Trim(), "KG", StringComparison.OrdinalIgnoreCase))
                {
                    MensagemBox.Show("Produtos com PLU de balança devem usar a unidade KG.", "Unidade da Balança", MessageBoxButton.OK, MessageBoxImage.Warning);
                    cbUnidade.Focus();
                    return false;
                }

                if (venda <= 0)
                {
                    MensagemBox.Show("Produtos com PLU de balança precisam ter preço de venda maior que zero.", "Preço da Balança", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtVenda.Focus();
                    return false;
                }

                // Grava o PLU já normalizado no campo.
                txtPluBalanca.Text = plu;
            }

            if (!string.IsNullOrWhiteSpace(txtValidadeDiasBalanca.Text))
            {
                // Accepts 0 to 999 days and writes the parsed number back. For example, " 030"
                // becomes "30".
                if (!int.TryParse(txtValidadeDiasBalanca.Text.Trim(), out int diasValidade) || diasValidade < 0 || diasValidade > 999)
                {
                    MensagemBox.Show("A validade da balança deve ser um número entre 0 e 999 dias.", "Validade da Balança", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtValidadeDiasBalanca.Focus();
                    return false;
                }
                txtValidadeDiasBalanca.Text = diasValidade.ToString();
            }

            // The sector is checked after trimming, so spaces around the text do not count toward
            // the 20-character limit.
            if (txtSetorBalanca.Text.Trim().Length > 20)
            {
                MensagemBox.Show("O setor da balança deve ter no máximo 20 caracteres.", "Setor da Balança", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtSetorBalanca.Focus();
                return false;
            }

            return true;
        }

        // ====================================================================
        // AUXILIARES DE UI E CAMPOS
        // ====================================================================
        private void HabilitarCampos()
        {
            // Enables the whole form for input. Unlike DesabilitarCampos, it also enables Salvar.
            txtCodigoBarra.IsEnabled = true;
            txtPluBalanca.IsEnabled = true;
            txtValidadeDiasBalanca.IsEnabled = true;
            txtSetorBalanca.IsEnabled = true;
            txtDescricao.IsEnabled = true;
            txtMarca.IsEnabled = true;
            txtCusto.IsEnabled = true;
            txtVenda.IsEnabled = true;
            txtMargem.IsEnabled = true;
            txtEstoque.IsEnabled = true;
            // An existing product (idSelecionado set) gets a read-only stock box with a grey-blue
            // background, so stock cannot be typed over here. A new product gets an editable white
            // box.
            txtEstoque.IsReadOnly = !string.IsNullOrWhiteSpace(idSelecionado);
            txtEstoque.Background = txtEstoque.IsReadOnly
                ? new SolidColorBrush(Color.FromRgb(238, 242, 247))
                : Brushes.White;
            txtEstmin.IsEnabled = true;
            txtNcm.IsEnabled = true;
            txtCest.IsEnabled = true;
            chkAtivo.IsEnabled = true;
            chkPermiteDesconto.IsEnabled = true;
            chkControlarLote.IsEnabled = true;
            cbUnidade.IsEnabled = true;
            cbCategoria.IsEnabled = true;
            cbFornecedor.IsEnabled = true;
            cbCsosn.IsEnabled = true;
            cbOrigem.IsEnabled = true;
            cbCfop.IsEnabled = true;
            cbCstPis.IsEnabled = true;
            cbCstIcmsNormal.IsEnabled = true;
            txtIcmsAliquotaDestino.IsEnabled = true;
            txtIcmsAliquotaInterestadual.IsEnabled = true;
            txtFcpAliquotaDestino.IsEnabled = true;
            cbCstCofins.IsEnabled = true;
            txtPisAliquota.IsEnabled = true;
            txtCofinsAliquota.IsEnabled = true;
            // CamposIcmsAvancado groups the advanced ICMS controls so they are enabled, disabled
            // and reset in the same way as the named fields.
            foreach (var campo in CamposIcmsAvancado()) campo.IsEnabled = true;
            txtGtinTributavel.IsEnabled = true;
            txtUnidadeTributavel.IsEnabled = true;
            txtFatorConversaoTributavel.IsEnabled = true;
            cbCstIpi.IsEnabled = true;
            txtIpiAliquota.IsEnabled = true;
            txtCodigoBeneficioFiscal.IsEnabled = true;
            txtNve.IsEnabled = true;
            txtInformacoesAdicionaisFiscais.IsEnabled = true;
            cbIbsCbsCst.IsEnabled = true;
            txtIbsCbsClassTrib.IsEnabled = true;
            txtIbsUfAliquota.IsEnabled = true;
            txtIbsMunAliquota.IsEnabled = true;
            txtCbsAliquota.IsEnabled = true;
            NovaMarca.IsEnabled = true;
            NovaCat.IsEnabled = true;
            NovoForn.IsEnabled = true;
            Salvar.IsEnabled = true;
        }

        private void DesabilitarCampos()
        {
            // Locks every input that HabilitarCampos enables, plus the quick-add buttons. The
            // search box is left enabled.
            txtCodigoBarra.IsEnabled = false;
            txtPluBalanca.IsEnabled = false;
            txtValidadeDiasBalanca.IsEnabled = false;
            txtSetorBalanca.IsEnabled = false;
            txtDescricao.IsEnabled = false;
            txtMarca.IsEnabled = false;
            txtCusto.IsEnabled = false;
            txtVenda.IsEnabled = false;
            txtMargem.IsEnabled = false;
            txtEstoque.IsEnabled = false;
            txtEstmin.IsEnabled = false;
            txtNcm.IsEnabled = false;
            txtCest.IsEnabled = false;
            chkAtivo.IsEnabled = false;
            chkPermiteDesconto.IsEnabled = false;
            chkControlarLote.IsEnabled = false;
            cbUnidade.IsEnabled = false;
            cbCategoria.IsEnabled = false;
            cbFornecedor.IsEnabled = false;
            cbCsosn.IsEnabled = false;
            cbOrigem.IsEnabled = false;
            cbCfop.IsEnabled = false;
            cbCstPis.IsEnabled = false;
            cbCstIcmsNormal.IsEnabled = false;
            txtIcmsAliquotaDestino.IsEnabled = false;
            txtIcmsAliquotaInterestadual.IsEnabled = false;
            txtFcpAliquotaDestino.IsEnabled = false;
            cbCstCofins.IsEnabled = false;
            txtPisAliquota.IsEnabled = false;
            txtCofinsAliquota.IsEnabled = false;
            foreach (var campo in CamposIcmsAvancado()) campo.IsEnabled = false;
            txtGtinTributavel.IsEnabled = false;
            txtUnidadeTributavel.IsEnabled = false;
            txtFatorConversaoTributavel.IsEnabled = false;
            cbCstIpi.IsEnabled = false;
            txtIpiAliquota.IsEnabled = false;
            txtCodigoBeneficioFiscal.IsEnabled = false;
            txtNve.IsEnabled = false;
            txtInformacoesAdicionaisFiscais.IsEnabled = false;
            cbIbsCbsCst.IsEnabled = false;
            txtIbsCbsClassTrib.IsEnabled = false;
            txtIbsUfAliquota.IsEnabled = false;
            txtIbsMunAliquota.IsEnabled = false;
            txtCbsAliquota.IsEnabled = false;
            NovaMarca.IsEnabled = false;
            NovaCat.IsEnabled = false;
            NovoForn.IsEnabled = false;
            txtBuscar.IsEnabled = true; // Deixamos a busca sempre livre
        }

        private void LimparCampos()
        {
            // Clearing idSelecionado puts the form back into new-product mode. This turns on the
            // negative-stock check in ValidarProduto and the local and cloud lookup in
            // ProcessarBuscaCodigoBarras.
            idSelecionado = "";
            btnMovimentarEstoque.IsEnabled = false;
            // Resets the read-only stock state set by HabilitarCampos, so a new product can
            // receive an initial stock.
            txtEstoque.IsReadOnly = false;
            txtEstoque.Background = Brushes.White;
            txtCodigoBarra.Clear();
            txtPluBalanca.Clear();
            txtValidadeDiasBalanca.Clear();
            txtSetorBalanca.Clear();
            txtDescricao.Clear();
            txtCusto.Text = "0,00";
            txtVenda.Text = "0,00";
            txtMargem.Text = "0,00%";
            txtEstoque.Text = "0";
            txtEstmin.Text = "0";
            // Removing the brand from both pending-search collections stops ValidarProduto from
            // blocking the next save over an old, unconfirmed brand search.
            combosPesquisaPendentes.Remove(txtMarca);
            sugestoesComboPesquisa.Remove(txtMarca);
            txtMarca.SelectedIndex = -1;
            txtMarca.Text = "";
            txtNcm.Clear();
            txtCest.Clear();
            chkAtivo.IsChecked = true;
            chkPermiteDesconto.IsChecked = true;
            chkControlarLote.IsChecked = false;
            cbCategoria.SelectedIndex = -1;
            cbUnidade.SelectedIndex = -1;
            cbFornecedor.SelectedIndex = -1;
            cbOrigem.SelectedIndex = -1;
            cbCsosn.SelectedIndex = -1;
            cbCfop.SelectedIndex = -1;
            // The PIS and COFINS CST default to "49" instead of being left empty. IPI selects its
            // first entry, while the other fiscal combos are cleared to -1.
            cbCstPis.SelectedValue = "49";
            cbCstIcmsNormal.SelectedIndex = -1;
            txtIcmsAliquotaDestino.Text = "0";
            txtIcmsAliquotaInterestadual.Text = "0";
            txtFcpAliquotaDestino.Text = "0";
            cbCstCofins.SelectedValue = "49";
            txtPisAliquota.Text = "0";
            txtCofinsAliquota.Text = "0";
            foreach (var campo in CamposIcmsAvancado()) campo.Text = "0";
            txtGtinTributavel.Clear();
            txtUnidadeTributavel.Clear();
            // The taxable conversion factor starts at 1, not 0.
            txtFatorConversaoTributavel.Text = "1";
            cbCstIpi.SelectedIndex = 0;
            txtIpiAliquota.Text = "0";
            txtCodigoBeneficioFiscal.Clear();
            txtNve.Clear();
            txtInformacoesAdicionaisFiscais.Clear();
            cbIbsCbsCst.SelectedIndex = -1;
            txtIbsCbsClassTrib.Clear();
            txtIbsUfAliquota.Clear();
            txtIbsMunAliquota.Clear();
            txtCbsAliquota.Clear();
        }

        // ====================================================================
        // FUNÇÃO DE BUSCA INTELIGENTE (LOCAL + API)
        // ====================================================================
        private async Task ProcessarBuscaCodigoBarras()
        {
            // Both Enter and leaving the field start this lookup. The isBuscandoProduto flag makes
            // a second call return at once while one is running. For example, focus moves away
            // during an Enter lookup and the LostFocus handler calls in again.
            if (isBuscandoProduto) return;

            string ean = txtCodigoBarra.Text.Trim();
            if (string.IsNullOrWhiteSpace(ean)) return;

            try
            {
                isBuscandoProduto = true;

                // Lookup happens only in new-product mode with the form enabled, so scanning a
                // barcode while editing an existing product never replaces its data.
                if (string.IsNullOrEmpty(idSelecionado) && txtDescricao.IsEnabled)
                {
                    // 1. Busca no banco local do PDV
                    BuscarProdutoPorCodigo(ean);

                    // 2. Se não achou, aciona a nuvem imediatamente
                    if (string.IsNullOrEmpty(idSelecionado) && !ean.StartsWith("2") && ean.Length >= 4 && ean != "SEM GTIN" && string.IsNullOrWhiteSpace(txtDescricao.Text))
                    {
                        // The cloud is queried only if the local search found nothing and the
                        // description is still empty. Codes that start with "2" are skipped, as
                        // are codes shorter than 4 characters and the literal "SEM GTIN". The bulk
                        // upload applies the same length and prefix filter.
                        Mouse.OverrideCursor = Cursors.Wait;
                        await ConsultarProdutoOnline(ean);
                    }
                }
            }
            finally
            {
                // Runs even when the cloud lookup throws, so the flag and the wait cursor never
                // stay stuck. The cursor is also reset when it was never set.
                isBuscandoProduto = false;
                Mouse.OverrideCursor = null;
            }
        }

        // Eventos do Teclado e Foco
        private async void txtCodigoBarra_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Marking the key as handled stops Enter from being processed further by the
                // control.
                e.Handled = true;
                // Aguardamos o processamento da busca completa (Cascata) 
                await ProcessarBuscaCodigoBarras();

                // O foco só sai da caixa depois que a busca terminou
                if (txtDescricao.IsEnabled)
                {
                    // Focus moves only after the awaited lookup has finished. Moving it earlier
                    // would fire LostFocus while the lookup was still running.
                    FocarProximoCampoProduto(txtCodigoBarra);
                }
            }
        }

        private async void txtCodigoBarra_LostFocus(object sender, RoutedEventArgs e)
        {
            await ProcessarBuscaCodigoBarras();
        }

        private void txtPluBalanca_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Marca apenas mudança vinda do usuário. Assim o aviso não dispara quando o código de balança
            // aparece sozinho durante a digitação do EAN pelo leitor.
            if (txtPluBalanca.IsKeyboardFocusWithin)
            {
                // IsKeyboardFocusWithin separates typing by the user from text set in code.
                // Clearing the last warning signature lets the barcode-conflict question be asked
                // again for the new PLU.
                pluBalancaAlteradoPeloUsuario = true;
                ultimoAvisoConflitoBalanca = string.Empty;
            }
        }

        private void txtPluBalanca_LostFocus(object sender, RoutedEventArgs e)
        {
            var plu = EtiquetaBalancaService.NormalizarPlu(txtPluBalanca.Text);
            // A duplicate PLU is checked first, and only after the user has changed the field. The
            // flag is cleared so this warning is not shown again on the next focus change.
            if (pluBalancaAlteradoPeloUsuario && !string.IsNullOrWhiteSpace(plu) && PluBalancaExiste())
            {
                MensagemBox.Show(
                    "O PLU " + plu + " já está cadastrado em outro produto. Informe outro PLU ou use a sugestão exibida.",
                    "PLU já cadastrado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                pluBalancaAlteradoPeloUsuario = false;
                // The focus and selection are queued on the Dispatcher so they run after the
                // current focus change finishes. A Focus call made directly inside LostFocus can
                // be undone by that focus change.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    txtPluBalanca.Focus();
                    txtPluBalanca.SelectAll();
                }));
                return;
            }

            // Se o cadastro foi aberto a partir de um EAN novo, este é o momento em que o PLU informado
            // pelo usuário fica conhecido. Antes disso, a tela ainda estava preenchendo os campos da consulta.
            if (!pluBalancaAlteradoPeloUsuario ||
                !txtPluBalanca.IsEnabled ||
                string.IsNullOrWhiteSpace(plu) ||
                string.IsNullOrWhiteSpace(txtCodigoBarra.Text))
            {
                return;
            }

            string ean = txtCodigoBarra.Text.Trim();
            // The signature pairs PLU and barcode, for example "123|7891234567890". The same pair
            // is asked about only once until the user edits the PLU or accepts clearing the
            // barcode.
            string assinatura = plu + "|" + ean;
            if (string.Equals(ultimoAvisoConflitoBalanca, assinatura, StringComparison.Ordinal))
            {
                // Mudanças de foco acontecem em cascata (leitura, salvar, limpar e foco).
                // Esta assinatura evita avisos idênticos na mesma etapa do cadastro.
                return;
            }
            ultimoAvisoConflitoBalanca = assinatura;

            var resposta = MensagemBox.Show(
                "Este produto possui PLU de balança e também um código de barras fixo.\n\n" +
                "Se o código impresso pela balança coincidir com esse código, o PDV o tratará como produto comum e não calculará o peso/valor da etiqueta.\n\n" +
                "Deseja limpar o código de barras para usar somente o PLU da balança?",
                "Produto da Balança",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Answering Yes clears the barcode, so the product is identified only by its PLU.
            // Answering No keeps both, and the signature stays stored.
            if (resposta == MessageBoxResult.Yes)
            {
                txtCodigoBarra.Clear();
                ultimoAvisoConflitoBalanca = string.Empty;
            }

            // Clearing the flag means the warning appears again only after another edit by the
            // user.
            pluBalancaAlteradoPeloUsuario = false;
        }

        // Mantemos o Leave antigo para compatibilidade
        private void txtCodigoBarra_Leave(object sender, RoutedEventArgs e) => txtCodigoBarra_LostFocus(sender, e);

        private string SugerirNcmPorDescricao(string descricao)
        {
            // ToUpper uses the current culture. The keyword checks run in order and the first
            // match wins. A description containing both "RAÇÃO" and "SHAMPOO" therefore gets the
            // pet-food code.
            string desc = descricao.ToUpper();

            // Pet Shop e Alimentos
            if (desc.Contains("RAÇÃO") || desc.Contains("DOG") || desc.Contains("CAT"))
                return "23091000"; // Alimento para cães e gatos
            // "CAT" and "DOG" are plain substring tests, so they also match inside longer words.
            if (desc.Contains("PETISCO") || desc.Contains("BIFINHO"))
                return "23091000";

            // Higiene e Beleza
            if (desc.Contains("SHAMPOO") || desc.Contains("CONDICIONADOR"))
                return "33051000"; // Xampu e condicionadores

            // Industriais
            if (desc.Contains("BRINQUEDO"))
                return "95030099"; // Brinquedos em geral
            if (desc.Contains("COLEIRA") || desc.Contains("GUIA"))
                return "42010000"; // Artigos de correaria / coleiras
            if (desc.Contains("AREIA") && desc.Contains("GATO"))
                return "25081000"; // Areia para gatos
            if (desc.Contains("AQUARIO"))
                return "70139900"; // Recipientes de vidro para uso doméstico

            // When no keyword matches, the IBPT description search is used. An empty string means
            // no suggestion, which ValidarProduto accepts as an empty NCM.
            var sugestao = IbptService.SugerirPorDescricao(descricao);
            return sugestao?.Codigo ?? "";
        }

        // ====================================================================
        // MOTOR DE CONSULTA ONLINE (SÓ O QUE PRECISA DAQUI PRA BAIXO)
        // ====================================================================
        private async Task ConsultarProdutoOnline(string ean)
        {
            if (string.IsNullOrWhiteSpace(ean)) return;

            // descAntiga only decides whether the placeholder text is shown. A description the
            // user already typed is never replaced by the placeholder.
            string descAntiga = txtDescricao.Text;

            try
            {
                if (string.IsNullOrWhiteSpace(descAntiga))
                {
                    // The placeholder text is checked again on failure. Only this exact text is
                    // cleared, so anything else in the box is kept.
                    txtDescricao.Text = "Buscando na Nuvem...";
                }

                ApiNuvemService api = new ApiNuvemService();

                var produto = await api.BuscarProdutoEmCascata(ean); // Consulta EAN na Nuvem

                if (produto != null && !string.IsNullOrWhiteSpace(produto.Descricao))
                {
                    // A cloud result is used only when it has a description. A missing NCM falls
                    // back to the keyword suggestion, and a missing CEST leaves the field as it
                    // was.
                    txtDescricao.Text = produto.Descricao.ToUpper();

                    if (!string.IsNullOrWhiteSpace(produto.Ncm))
                    {
                        txtNcm.Text = produto.Ncm;
                    }
                    else
                    {
                        txtNcm.Text = SugerirNcmPorDescricao(produto.Descricao);
                    }

                    if (!string.IsNullOrWhiteSpace(produto.Cest))
                    {
                        txtCest.Text = produto.Cest;
                    }

                    // The light-cyan background marks NCM and CEST as filled from the lookup and
                    // not typed by the user.
                    txtNcm.Background = Brushes.LightCyan;
                    txtCest.Background = Brushes.LightCyan;
                }
                else
                {
                    // Reached when the service returns nothing or a result with a blank
                    // description.
                    if (txtDescricao.Text == "Buscando na Nuvem...")
                    {
                        txtDescricao.Clear();
                    }

                    MensagemBox.Show("O código chegou na Hostinger, mas ela não encontrou este produto lá dentro.", "Aviso da Nuvem", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                if (txtDescricao.Text == "Buscando na Nuvem...")
                {
                    txtDescricao.Clear();
                }

                // Lookup errors are shown through the central error service under this context
                // key; the form stays usable.
                MensagemErroService.Mostrar("FrmProduto.BuscarProdutoNuvem", ex, "consultar o produto na nuvem", "Consulta Online");
            }
        }

        // ====================================================================
        // BOTÃO OCULTO: SUGADOR DE BLINDAGEM TOTAL
        // ====================================================================

        private async void btnEnviarLocalParaNuvem_Click(object sender, RoutedEventArgs e)
        {
            // The upload goes ahead only when the user confirms.
            var resposta = MensagemBox.Show("Deseja enviar todo o seu catálogo local para a nuvem?\n\nIsso pode demorar alguns minutos.",
                                    "Sincronização em Massa",
                                    MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (resposta == MessageBoxResult.No) return;

            int totalEnviados = 0;
            int falhasEnvio = 0;
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                con.AbrirConexao();

                // The query uses the same filter as the single-product lookup: barcodes of at
                // least 4 characters that do not start with "2". NULL barcodes are excluded by
                // LENGTH.
                MySqlDataAdapter da = new MySqlDataAdapter(
                    "SELECT codigo_barras, descricao, ncm, cest FROM produtos \r\n" +
                    "                                    WHERE LENGTH(codigo_barras) >= 4 \r\n" +
                    "                                    AND codigo_barras NOT LIKE '2%'", con.con);

                DataTable dtLocal = new DataTable();
                da.Fill(dtLocal);
                // The connection is closed as soon as the rows are in memory, so it is not held
                // open during the long upload loop.
                con.FecharConexao();

                if (dtLocal.Rows.Count == 0)
                {
                    MensagemBox.Show("Nenhum produto válido encontrado para sincronizar.");
                    // Returns before the progress panel is shown; the finally block still restores
                    // the cursor.
                    return;
                }

                painelProgresso.Visibility = Visibility.Visible;
                pbSincronizacao.Value = 0;
                lblProgresso.Text = "Preparando catálogo...";

                ApiNuvemService api = new ApiNuvemService();

                for (int i = 0; i < dtLocal.Rows.Count; i++)
                {
                    DataRow linha = dtLocal.Rows[i];

                    // Atualiza a barra de progresso
                    pbSincronizacao.Value = ((i + 1) * 100.0 / dtLocal.Rows.Count);
                    lblProgresso.Text = $"[{i + 1}/{dtLocal.Rows.Count}] {totalEnviados} enviados | {falhasEnvio} falhas";

                    // DBNull turns into an empty string through ToString. Descriptions are sent in
                    // upper case, the same form the cloud lookup writes into the form.
                    ProdutoNuvem p = new ProdutoNuvem
                    {
                        Ean = linha["codigo_barras"]?.ToString() ?? string.Empty,
                        Descricao = (linha["descricao"]?.ToString() ?? string.Empty).ToUpper(),
                        Ncm = linha["ncm"]?.ToString() ?? "",
                        Cest = linha["cest"]?.ToString() ?? ""
                    };

                    // Uploads run one at a time. A false result counts as a failure and the loop
                    // goes on, so one bad product does not stop the batch.
                    bool enviado = await api.EnviarProdutoParaNuvem(p);
                    if (enviado)
                    {
                        totalEnviados++; // Adiciona na contagem real do sucesso
                    }
                    else
                    {
                        falhasEnvio++;
                    }

                    // Pauses 100 ms after every 10 products to slow the rate of requests. The
                    // await also gives the UI thread time to redraw the progress bar.
                    if ((i + 1) % 10 == 0) await Task.Delay(100);
                }

                pbSincronizacao.Value = 100;
                lblProgresso.Text = $"{totalEnviados} enviados | {falhasEnvio} falhas";
                MensagemBox.Show($"Sincronização concluída!\n\n✅ Enviados: {totalEnviados}\n⚠️ Falhas de envio: {falhasEnvio}\n📦 Total analisado: {dtLocal.Rows.Count} produtos.", "Sucesso");
            }
            catch (Exception ex)
            {
                // An exception from the query or the loop ends the batch early; products sent
                // before it stay sent.
                MensagemErroService.Mostrar("FrmProduto.MigrarCatalogo", ex, "enviar o catalogo para a nuvem", "Catalogo Online");
            }
            finally
            {
                // Hides the panel and restores the cursor on success, error and the empty-catalog
                // early return.
                painelProgresso.Visibility = Visibility.Collapsed;
                Mouse.OverrideCursor = null;
            }
        }
    }
}
