/*
 * Keeps product barcode, description, NCM and CEST data in step with a cloud catalogue and with
 * the margin and currency fields on the product form. A fire-and-forget send pushes one product to
 * the cloud, while a batch scan reads products with missing fiscal data and looks each up in the
 * cloud. The batch scan asks per product before writing only the confirmed columns. The
 * normalisers in the middle turn raw NCM and CEST text into the digit-only forms that those
 * comparisons and the IBPT lookup rely on. The margin and sale-price handlers detach each other's
 * TextChanged events while they write, so the two fields can drive each other without looping.
 */
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Pdv_2._0.Services;
using System.Windows.Input;
using System.Windows.Media;
using System.Data;

namespace Pdv_2._0
{
    public partial class FrmProduto : Window
    {
        private void SincronizarComNuvemSilencioso(string ean, string desc, string ncm, string cest)
        {
            // These guards mirror the batch SELECT filter (length of at least 4, not starting with
            // "2"), plus the literal "SEM GTIN", so both paths skip the same codes.
            if (string.IsNullOrWhiteSpace(ean)) return;
            if (ean.StartsWith("2")) return;
            if (ean.Length < 4) return;
            if (ean.Equals("SEM GTIN", StringComparison.OrdinalIgnoreCase)) return;

            // Runs on the thread pool and is not awaited, so the caller returns at once; the
            // closure must not touch UI controls, and every exception is discarded inside the
            // task.
            _ = Task.Run(async () => 
            {
                try 
                {
                    var apiService = new Pdv_2._0.Services.ApiNuvemService();
                    var dados = new Pdv_2._0.Services.ProdutoNuvem 
                    { 
                        Ean = ean, 
                        Descricao = desc.ToUpper().Trim(),
                        Ncm = ncm?.Replace(".", "").Trim() ?? string.Empty,
                        Cest = NormalizarCestProduto(cest)
                    };
                    await apiService.EnviarProdutoParaNuvem(dados);
                }
                catch { }
            });
        }

        // SINCRONIZAÇÃO MANUAL EM LOTE (TURBO)
        private async void btnSincronizarNuvem_Click(object sender, RoutedEventArgs e)
        {
            // Batch scan: one cloud lookup per pending product, with a confirmation dialog for
            // each product that has different values; the four counters feed the final summary.
            var conf = MensagemBox.Show("Deseja iniciar a varredura inteligente?\n\n" +
                                      "O sistema buscará os dados faltantes e perguntará antes de alterar cada produto.", 
                                      "Sincronização Turbo", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (conf == MessageBoxResult.No) return;

            int produtosAtualizados = 0;
            int ignorados = 0;
            int naoEncontrados = 0;
            int semNovidades = 0;

            Mouse.OverrideCursor = Cursors.Wait;

            try 
            {
                // The connection is closed again right after the fill, because the loop reopens it
                // only for the updates the user confirms.
                con.AbrirConexao();
                // Busca id também para poder atualizar o registro depois
                string sqlSelect = @"SELECT id, codigo_barras, descricao, ncm, cest FROM produtos 
                                    WHERE LENGTH(codigo_barras) >= 4 
                                    AND codigo_barras NOT LIKE '2%'
                                    AND (ncm IS NULL OR ncm = '' OR ncm = '0'
                                         OR descricao IS NULL OR descricao = ''
                                         OR cest IS NULL OR cest = '' OR cest = '0')";
                
                MySqlDataAdapter adapter = new MySqlDataAdapter(new MySqlCommand(sqlSelect, con.con));
                DataTable dtProdutos = new DataTable();
                adapter.Fill(dtProdutos);
                con.FecharConexao();

                int total = dtProdutos.Rows.Count;
                if (total == 0) { MensagemBox.Show("Seu banco não possui produtos pendentes de sincronização."); return; }

                painelProgresso.Visibility = Visibility.Visible;
                pbSincronizacao.Value = 0;

                var apiService = new Pdv_2._0.Services.ApiNuvemService();
                int atual = 0;

                foreach (DataRow row in dtProdutos.Rows)
                {
                    atual++;
                    string idProd = row["id"].ToString();
                    string ean = row["codigo_barras"].ToString();
                    // Database values and cloud values pass through the same normalisers, so
                    // formatting alone (dots, spaces, a stored "0") never counts as a difference.
                    string descAtual = NormalizarDescricao(row["descricao"]?.ToString());
                    string ncmAtual = NormalizarCampoFiscal(row["ncm"]?.ToString());
                    string cestAtual = NormalizarCestProduto(row["cest"]?.ToString());

                    lblProgresso.Text = $"[{atual}/{total}] Analisando: {ean}";
                    // Integer percentage: at product 3 of 8 the bar shows 300 / 8 = 37.
                    pbSincronizacao.Value = (atual * 100) / total;

                    // Busca dados na nuvem
                    var dadosNuvem = await apiService.BuscarProdutoEmCascata(ean);

                    // A result with no description counts as not found, even if it carries an NCM
                    // or CEST.
                    if (dadosNuvem != null && !string.IsNullOrEmpty(dadosNuvem.Descricao))
                    {
                        string descNuvem = NormalizarDescricao(dadosNuvem.Descricao).ToUpper();
                        string ncmNuvem = NormalizarCampoFiscal(dadosNuvem.Ncm);
                        string cestNuvem = NormalizarCestProduto(dadosNuvem.Cest);
                        // When the cloud gives no NCM, one is guessed from the cloud description,
                        // and that guess is compared and offered like a cloud value.
                        if (string.IsNullOrEmpty(ncmNuvem))
                        {
                            ncmNuvem = NormalizarCampoFiscal(SugerirNcmPorDescricao(descNuvem));
                        }

                        // A field is proposed only when the new value is non-empty and differs
                        // ignoring case; the cloud never blanks out an existing value.
                        bool deveAtualizarDescricao = !string.IsNullOrWhiteSpace(descNuvem)
                            && !string.Equals(descAtual, descNuvem, StringComparison.OrdinalIgnoreCase);
                        bool deveAtualizarNcm = !string.IsNullOrWhiteSpace(ncmNuvem)
                            && !string.Equals(ncmAtual, ncmNuvem, StringComparison.OrdinalIgnoreCase);
                        bool deveAtualizarCest = !string.IsNullOrWhiteSpace(cestNuvem)
                            && !string.Equals(cestAtual, cestNuvem, StringComparison.OrdinalIgnoreCase);

                        // Nothing to propose: this branch waits its own 500 ms and skips the wait
                        // at the bottom, so every non-cancelled product waits exactly once.
                        if (!deveAtualizarDescricao && !deveAtualizarNcm && !deveAtualizarCest)
                        {
                            semNovidades++;
                            await Task.Delay(500);
                            continue;
                        }

                        // The wait cursor is cleared while the modal dialog is open and set again
                        // once it closes.
                        Mouse.OverrideCursor = null;
                        // Empty current values show "VAZIO"; missing cloud values show "SEM NOVO
                        // VALOR" or "NAO ENCONTRADO". The three flags pre-set which fields the
                        // dialog offers.
                        var confirmacao = new FrmConfirmarAtualizacaoProduto(
                            ean,
                            TextoOuVazio(descAtual),
                            TextoOuVazio(descNuvem, "SEM NOVO VALOR"),
                            TextoOuVazio(ncmAtual),
                            TextoOuVazio(ncmNuvem, "NAO ENCONTRADO"),
                            TextoOuVazio(cestAtual),
                            TextoOuVazio(cestNuvem, "NAO ENCONTRADO"),
                            deveAtualizarDescricao,
                            deveAtualizarNcm,
                            deveAtualizarCest)
                        {
                            Owner = this
                        };

                        bool? confirmado = confirmacao.ShowDialog();
                        Mouse.OverrideCursor = Cursors.Wait;

                        if (confirmado == true)
                        {
                            // The SET list is built only from the fields the dialog still marks,
                            // which may be fewer than the ones proposed; column names are fixed
                            // text and all values go in as parameters.
                            var camposParaAtualizar = new List<string>();
                            con.AbrirConexao();
                            var cmdUpdate = new MySqlCommand();
                            cmdUpdate.Connection = con.con;

                            if (confirmacao.AtualizarDescricao)
                            {
                                camposParaAtualizar.Add("descricao = UPPER(@desc)");
                                cmdUpdate.Parameters.AddWithValue("@desc", descNuvem);
                            }

                            if (confirmacao.AtualizarNcm)
                            {
                                camposParaAtualizar.Add("ncm = @ncm");
                                cmdUpdate.Parameters.AddWithValue("@ncm", ncmNuvem);
                            }

                            if (confirmacao.AtualizarCest)
                            {
                                camposParaAtualizar.Add("cest = @cest");
                                cmdUpdate.Parameters.AddWithValue("@cest", cestNuvem);
                            }

                            // If the user confirmed but unticked every field, no UPDATE runs and
                            // the product is not counted as updated.
                            if (camposParaAtualizar.Count > 0)
                            {
                                cmdUpdate.CommandText = "UPDATE produtos SET " + string.Join(", ", camposParaAtualizar) + " WHERE id = @id";
                                cmdUpdate.Parameters.AddWithValue("@id", idProd);
                                cmdUpdate.ExecuteNonQuery();
                                produtosAtualizados++;
                            }

                            con.FecharConexao();
                        }
                        else
                        {
                            // Cancel stops the loop at once; the summary and grid refresh still
                            // run with the counts gathered so far.
                            if (confirmacao.CancelouVarredura)
                            {
                                MensagemBox.Show("Varredura cancelada pelo usuário.", "Cancelado", MessageBoxButton.OK, MessageBoxImage.Warning);
                                break;
                            }

                            ignorados++;
                        }
                    }
                    else
                    {
                        naoEncontrados++;
                    }

                    await Task.Delay(500); 
                }

                // Shown after a cancel as well, so the counts cover only the products processed
                // before it.
                MensagemBox.Show($"Varredura Concluída!\n\n" +
                               $"✅ Atualizados: {produtosAtualizados}\n" +
                               $"⏭️ Ignorados: {ignorados}\n" +
                               $"🔎 Sem novidades: {semNovidades}\n" +
                               $"❌ Não encontrados: {naoEncontrados}", 
                               "Resultado", MessageBoxButton.OK, MessageBoxImage.Information);
                
                Listar(); 
            }
            catch (Exception ex) { Pdv_2._0.Services.MensagemErroService.Mostrar("FrmProduto.SincronizarNuvem", ex, "sincronizar os produtos com a nuvem", "Sincronizacao Online"); }
            finally 
            {
                // Runs on success, error or early return (no pending products), so the panel and
                // cursor are always reset.
                painelProgresso.Visibility = Visibility.Collapsed;
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Null becomes empty and surrounding spaces are removed; case is left as is, and callers
        /// upper-case where needed.
        /// </summary>
        private static string NormalizarDescricao(string? valor)
        {
            return (valor ?? string.Empty).Trim();
        }

        /// <summary>
        /// Dots, hyphens and spaces are removed, e.g. "1234.56.78" becomes "12345678"; only an
        /// exact "0" is treated as empty, so "00" is kept.
        /// </summary>
        private static string NormalizarCampoFiscal(string? valor)
        {
            string texto = (valor ?? string.Empty).Replace(".", "").Replace("-", "").Replace(" ", "").Trim();
            return texto == "0" ? string.Empty : texto;
        }

        private static string NormalizarCestProduto(string? valor)
        {
            // Keeps digits only, cuts them to the first seven, and accepts nothing shorter:
            // "12.345.67" gives "1234567", "12345678" gives "1234567", "12345" gives "".
            string digitos = new string((valor ?? string.Empty).Where(char.IsDigit).ToArray());
            if (digitos.Length > 7)
            {
                digitos = digitos.Substring(0, 7);
            }

            return digitos.Length == 7 ? digitos : string.Empty;
        }

        /// <summary>
        /// Same CEST rule, but for a database parameter: an invalid or empty CEST is written as
        /// NULL instead of an empty string.
        /// </summary>
        private static object ValorDbCest(string? valor)
        {
            string cest = NormalizarCestProduto(valor);
            return string.IsNullOrWhiteSpace(cest) ? DBNull.Value : cest;
        }

        /// <summary>
        /// Placeholder text for the confirmation dialog, so a blank value shows as a word rather
        /// than as nothing.
        /// </summary>
        private static string TextoOuVazio(string? valor, string textoPadrao = "VAZIO")
        {
            return string.IsNullOrWhiteSpace(valor) ? textoPadrao : valor;
        }



        /// <summary>
        /// Fills the NCM and CEST boxes from the first sugestoes_fiscais row whose keyword appears
        /// inside the upper-cased description; fixed rules are used only when no row matches or the
        /// query fails.
        /// </summary>
        private void SugerirDadosFiscais(string descricao)
        {
            if (string.IsNullOrWhiteSpace(descricao)) return;

            string desc = descricao.ToUpper();

            try
            {
                con.AbrirConexao();
                // Busca dinâmica no banco de dados
                string sqlSugestao = "SELECT ncm, cest FROM sugestoes_fiscais WHERE @desc LIKE CONCAT('%', palavra_chave, '%') LIMIT 1";
                MySqlCommand cmd = new MySqlCommand(sqlSugestao, con.con);
                cmd.Parameters.AddWithValue("@desc", desc);

                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    txtNcm.Text = reader["ncm"]?.ToString();
                    txtCest.Text = reader["cest"]?.ToString();
                    // Returning inside try still runs the finally, so the connection is closed on
                    // this path too.
                    return;
                }
            }
            catch { }
            finally { con.FecharConexao(); }

            // Fallback para regras fixas se não encontrar no banco
            string ncmFixo = SugerirNcmPorDescricao(desc);
            if (!string.IsNullOrEmpty(ncmFixo))
            {
                txtNcm.Text = ncmFixo;
                if (ncmFixo == "23091000") txtCest.Text = "1709500"; // CEST Ração Gato/Cachorro
            }
        }


        // --- MENU PRINCIPAL (BuscarProduto e outros) ---
        private void BuscarProdutoPorCodigo(string codigo)
        {
            // Loads an already registered product by exact barcode into the form in view mode;
            // when no row matches, the form is left untouched and no message is shown.
            if (string.IsNullOrWhiteSpace(codigo)) return;

            try
            {
                con.AbrirConexao();
                // Uses the form's shared sql and cmd fields, so it replaces whatever they held
                // before.
                sql = "SELECT p.*, f.nome AS fornecedor_nome FROM produtos p LEFT JOIN fornecedores f ON p.fornecedor_id = f.id WHERE p.codigo_barras = @barra";
                cmd = new MySqlCommand(sql, con.con);
                cmd.Parameters.AddWithValue("@barra", codigo);

                MySqlDataAdapter adapter = new MySqlDataAdapter(cmd);
                DataTable dt = new DataTable();
                adapter.Fill(dt);

                if (dt.Rows.Count > 0)
                {
                    var row = dt.Rows[0];

                    // idSelecionado marks the loaded product for later edit, delete and stock
                    // actions; stock movement is enabled only when an id was read.
                    idSelecionado = row["id"].ToString();
                    btnMovimentarEstoque.IsEnabled = !string.IsNullOrWhiteSpace(idSelecionado);
                    txtDescricao.Text = row["descricao"].ToString();
                    cbCategoria.Text = row["categoria"].ToString();
                    txtMarca.Text = row["marca"].ToString();
                    if (row["fornecedor_id"] != DBNull.Value)
                        cbFornecedor.SelectedValue = row["fornecedor_id"].ToString();
                    else
                        cbFornecedor.SelectedIndex = -1;

                    cbUnidade.Text = row["unidade"].ToString();

                    // NULL prices and stock are shown as zero rather than left blank.
                    decimal custoBase = (row["preco_custo"] != DBNull.Value) ? Convert.ToDecimal(row["preco_custo"]) : 0;
                    decimal vendaBase = (row["preco_venda"] != DBNull.Value) ? Convert.ToDecimal(row["preco_venda"]) : 0;
                    decimal estoque = row["estoque"] != DBNull.Value ? Convert.ToDecimal(row["estoque"]) : 0;
                    int estoqueMin = (row["estoque_minimo"] != DBNull.Value) ? Convert.ToInt32(row["estoque_minimo"]) : 0;

                    txtCusto.Text = custoBase.ToString("N2");
                    txtVenda.Text = vendaBase.ToString("N2");
                    txtEstoque.Text = FormatarQuantidadeEstoque(estoque, row["unidade"]?.ToString());
                    txtEstmin.Text = estoqueMin.ToString();
                    txtNcm.Text = row["ncm"].ToString();
                    txtCest.Text = row["cest"].ToString();

                    PreencherCamposOpcionais(row);
                    PreencherDadosFiscais(row);
                    // The margin is worked out from the loaded prices before the fields are
                    // locked; the buttons then switch to view mode, where Editar and Excluir act
                    // on this product.
                    CalcularMargem();
                    DesabilitarCampos();

                    Novo.IsEnabled = true;
                    Salvar.IsEnabled = false;
                    Editar.IsEnabled = true;
                    Excluir.IsEnabled = true;
                    Cancelar.IsEnabled = false;
                    Editar.Content = "✏️ Editar";

                    AtualizarBotaoEditarPremiumSeAtivo();

                    MensagemBox.Show("Este produto já está cadastrado!\nOs dados foram carregados para visualização.", "Aviso", MessageBoxButton.OK, MessageBoxImage.None);
                }
            }
            catch (Exception ex) { Pdv_2._0.Services.MensagemErroService.Mostrar("FrmProduto.BuscarProdutoFiscal", ex, "buscar o produto", "Busca de Produto"); }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// Recomputes the sale price only while the user is typing in the margin box; writes made
        /// by code happen without focus and do not trigger it.
        /// </summary>
        private void txtMargem_TextChanged(object sender, TextChangedEventArgs e) { if (txtMargem.IsFocused) CalcularVendaPelaMargem(); }

        /// <summary>
        /// Treats every digit typed as cents shifted left: "5" becomes 0.05, then typing "3" gives
        /// "0053" → "53" → "053" → 0.53; "1.234,5" strips to "12345" → 123.45.
        /// </summary>
        private void FormatarMoeda_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox campo = sender as TextBox;
            if (campo == null) return;
            // Detached during the rewrite so setting campo.Text does not call this handler again;
            // it is re-attached after the catch even when parsing fails.
            campo.TextChanged -= FormatarMoeda_TextChanged;
            try
            {
                // Leading zeros are trimmed first and padded back to at least three digits, so
                // there are always two decimal digits and at least one integer digit.
                string textoPuro = campo.Text.Replace(",", "").Replace(".", "").Replace("R$", "").Trim().TrimStart('0');
                if (string.IsNullOrEmpty(textoPuro)) textoPuro = "0";
                textoPuro = textoPuro.PadLeft(3, '0');
                double valorDecimal = Convert.ToDouble(textoPuro) / 100;
                campo.Text = valorDecimal.ToString("N2");
                // Puts the caret at the end so the next digit typed is appended in the cents
                // position.
                campo.SelectionStart = campo.Text.Length;
                CalcularMargem();
            }
            catch { }
            campo.TextChanged += FormatarMoeda_TextChanged;
        }

        /// <summary>
        /// Margin is markup over cost: cost 10.00 and sale 15.00 give ((15 − 10) / 10) × 100 =
        /// 50,00%; a sale below cost gives a negative margin shown in red.
        /// </summary>
        private void CalcularMargem()
        {
            // These controls can still be null while the window is being built, when TextChanged
            // can fire early.
            if (txtCusto == null || txtVenda == null || txtMargem == null) return;
            if (decimal.TryParse(txtCusto.Text.Replace("R$", "").Trim(), out decimal custo) && decimal.TryParse(txtVenda.Text.Replace("R$", "").Trim(), out decimal venda))
            {
                if (custo > 0)
                {
                    decimal margem = ((venda - custo) / custo) * 100;
                    // The margin handler is detached so writing the margin text cannot start
                    // CalcularVendaPelaMargem.
                    txtMargem.TextChanged -= txtMargem_TextChanged;
                    txtMargem.Text = margem.ToString("N2") + "%";
                    txtMargem.Foreground = (margem < 0) ? System.Windows.Media.Brushes.Red : System.Windows.Media.Brushes.Green;
                    txtMargem.TextChanged += txtMargem_TextChanged;
                }
                else { txtMargem.TextChanged -= txtMargem_TextChanged; txtMargem.Text = "0,00%"; txtMargem.TextChanged += txtMargem_TextChanged; }
            }
        }

        /// <summary>
        /// Reverse of CalcularMargem: cost 10.00 and margin 50 give 10 + 10 × 0.5 = 15.00 as the
        /// sale price.
        /// </summary>
        private void CalcularVendaPelaMargem()
        {
            if (txtCusto == null || txtVenda == null || txtMargem == null) return;
            if (decimal.TryParse(txtCusto.Text.Replace("R$", "").Trim(), out decimal custo) && decimal.TryParse(txtMargem.Text.Replace("%", "").Trim(), out decimal margem))
            {
                if (custo > 0)
                {
                    decimal preco = custo + (custo * (margem / 100));
                    // The currency handler is detached so this write is not reformatted and does
                    // not call CalcularMargem, which would overwrite the margin the user is
                    // typing.
                    txtVenda.TextChanged -= FormatarMoeda_TextChanged;
                    txtVenda.Text = preco.ToString("N2");
                    txtVenda.TextChanged += FormatarMoeda_TextChanged;
                }
            }
        }

        // --- CONTROLES DE TELA ---
        private void BtnCategoria_Click(object sender, RoutedEventArgs e)
        {
            // The category list is reloaded on both outcomes; only a confirmed dialog selects the
            // returned name and moves focus to the brand.
            FrmCategoria frmCat = new FrmCategoria();
            frmCat.Owner = this;
            bool? resultado = frmCat.ShowDialog();

            if (resultado == true)
            {
                ListarCategorias();
                cbCategoria.SelectedValue = frmCat.NomeCategoriaSelecionada;
                txtMarca.Focus();
            }
            else
            {
                ListarCategorias();
            }
        }



        private void BtnNovaMarca_Click(object sender, RoutedEventArgs e)
        {
            FrmMarca frm = new FrmMarca();
            frm.Owner = this;
            if (frm.ShowDialog() == true)
            {
                // The brand box is reloaded before selection so the new name is among its items;
                // Text is also set so the name shows even if SelectedItem does not match.
                CarregarMarcasAutoComplete();
                txtMarca.SelectedItem = frm.NomeMarcaSelecionada;
                txtMarca.Text = frm.NomeMarcaSelecionada;
                cbUnidade.Focus();
            }
        }

        private void BtnFornecedor_Click(object sender, RoutedEventArgs e)
        {
            // The supplier dialog opens in the mode chosen by true, and its returned id is matched
            // against the combo's SelectedValue.
            FrmFornecedor frm = new FrmFornecedor(true);
            frm.Owner = this;
            if (frm.ShowDialog() == true)
            {
                ListarFornecedores();
                cbFornecedor.SelectedValue = frm.IdFornecedorSelecionado;
                cbUnidade.Focus();
            }
            else { ListarFornecedores(); }
        }

        private void BtnPesquisaNcm_Click(object sender, RoutedEventArgs e)
        {
            // An existing CEST is replaced only when the search dialog returns a non-empty one.
            FrmPesquisaNCM frm = new FrmPesquisaNCM(null);
            frm.Owner = this;
            if (frm.ShowDialog() == true)
            {
                txtNcm.Text = frm.NcmSelecionado;
                if (!string.IsNullOrWhiteSpace(frm.CestSelecionado))
                {
                    txtCest.Text = frm.CestSelecionado;
                }
                AtualizarInfoIbptNcm();
                cbOrigem.Focus();
            }
        }

        private void txtNcm_TextChanged(object sender, TextChangedEventArgs e)
        {
            AtualizarInfoIbptNcm();
        }

        private void txtNcm_LostFocus(object sender, RoutedEventArgs e)
        {
            // Rewrites the box only when cleaning yields exactly 8 digits, so partial or longer
            // entries stay as typed; that write also fires txtNcm_TextChanged.
            string ncmLimpo = NormalizarCampoFiscal(txtNcm.Text);
            if (ncmLimpo.Length == 8 && txtNcm.Text != ncmLimpo)
            {
                txtNcm.Text = ncmLimpo;
            }

            AtualizarInfoIbptNcm();
        }

        /// <summary>
        /// Three states after normalising: empty clears the label and background, fewer than 8
        /// digits asks for more, and 8 or more digits are looked up in the IBPT table.
        /// </summary>
        private void AtualizarInfoIbptNcm()
        {
            // TextChanged can fire before the label exists during window load, so the method does
            // nothing until both controls are present.
            if (lblNcmIbpt == null || txtNcm == null)
                return;

            string ncm = NormalizarCampoFiscal(txtNcm.Text);
            if (string.IsNullOrWhiteSpace(ncm))
            {
                lblNcmIbpt.Text = "";
                lblNcmIbpt.ToolTip = null;
                txtNcm.Background = System.Windows.Media.Brushes.White;
                return;
            }

            // Label colours depend on whether the neon theme is active.
            bool temaNeon = AppTemaService.TemaNeonAtivo();
            if (ncm.Length < 8)
            {
                lblNcmIbpt.Text = "Digite 8 numeros para validar na tabela IBPT.";
                lblNcmIbpt.Foreground = AppTemaService.Brush(temaNeon ? "#C4CFD1" : "#808080");
                return;
            }

            var item = Pdv_2._0.Services.IbptService.ObterPorNcm(ncm);
            if (item == null)
            {
                lblNcmIbpt.Text = "NCM nao encontrado na tabela IBPT vigente.";
                lblNcmIbpt.Foreground = AppTemaService.Brush(temaNeon ? "#FFD18A" : "#B45309");
                lblNcmIbpt.ToolTip = null;
                return;
            }

            // Only the visible label is shortened; the tooltip keeps the full description and the
            // source.
            string descricaoCurta = LimitarTexto(item.Descricao, 90);
            lblNcmIbpt.Text = $"{item.Codigo} - {descricaoCurta} · {item.AliquotasResumo}";
            lblNcmIbpt.Foreground = AppTemaService.Brush(temaNeon ? "#C4CFD1" : "#64748B");
            lblNcmIbpt.ToolTip = $"{item.Descricao}\n{item.AliquotasResumo}\nFonte: {item.FonteResumo}";
            // The light cyan background marks an NCM that was found; the empty branch above puts
            // it back to white.
            txtNcm.Background = System.Windows.Media.Brushes.LightCyan;
        }

        /// <summary>
        /// Cuts to the given length with an ellipsis inside it: 120 characters and size 90 give 87
        /// characters plus "..." = 90.
        /// </summary>
        private static string LimitarTexto(string texto, int tamanho)
        {
            string normalizado = (texto ?? string.Empty).Trim();
            if (normalizado.Length <= tamanho)
                return normalizado;

            // Math.Max keeps the cut from going negative when the size is below 3.
            return normalizado.Substring(0, Math.Max(0, tamanho - 3)) + "...";
        }


        /// <summary>
        /// Prints a stock count sheet of every product sorted by description; the data is read only
        /// after a printer is chosen, so cancelling the dialog touches nothing.
        /// </summary>
        private void ImprimirEstoque_Click(object sender, RoutedEventArgs e)
        {
            PrintDialog printDialog = new PrintDialog();
            if (printDialog.ShowDialog() == true)
            {
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    con.AbrirConexao();
                    // All products are listed, including ones with zero stock; a NULL stock makes
                    // Convert.ToDecimal throw, which stops the print and goes to the error
                    // handler.
                    MySqlCommand cmdRel = new MySqlCommand("SELECT descricao, unidade, estoque FROM produtos ORDER BY descricao", con.con);
                    MySqlDataAdapter adapter = new MySqlDataAdapter(cmdRel);
                    DataTable dt = new DataTable();
                    adapter.Fill(dt);

                    FlowDocument doc = new FlowDocument();
                    doc.PagePadding = new Thickness(40);
                    doc.FontFamily = new FontFamily("Segoe UI");

                    Paragraph p = new Paragraph(new Run("Relatório de Contagem de Estoque"));
                    p.FontSize = 20;
                    p.FontWeight = FontWeights.Bold;
                    p.TextAlignment = System.Windows.TextAlignment.Center;
                    p.Margin = new Thickness(0, 0, 0, 20);
                    doc.Blocks.Add(p);

                    Table table = new Table();
                    table.CellSpacing = 0;
                    table.BorderBrush = System.Windows.Media.Brushes.Black;
                    table.BorderThickness = new Thickness(1);
                    // Star widths split the page 4:1 between description and quantity.
                    table.Columns.Add(new TableColumn() { Width = new GridLength(4, GridUnitType.Star) });
                    table.Columns.Add(new TableColumn() { Width = new GridLength(1, GridUnitType.Star) });

                    TableRowGroup headerGroup = new TableRowGroup();
                    TableRow headerRow = new TableRow();
                    headerRow.Background = System.Windows.Media.Brushes.LightGray;
                    headerRow.FontWeight = FontWeights.Bold;
                    TableCell thDesc = new TableCell(new Paragraph(new Run("DESCRIÇÃO DO PRODUTO"))); thDesc.Padding = new Thickness(5);
                    headerRow.Cells.Add(thDesc);
                    TableCell th2 = new TableCell(new Paragraph(new Run("QUANTIDADE"))); th2.Padding = new Thickness(5); th2.TextAlignment = System.Windows.TextAlignment.Right;
                    headerRow.Cells.Add(th2);
                    headerGroup.Rows.Add(headerRow);

                    foreach (DataRow row in dt.Rows)
                    {
                        TableRow tr = new TableRow();
                        TableCell td1 = new TableCell(new Paragraph(new Run(row["descricao"].ToString()))); td1.Padding = new Thickness(5); td1.BorderBrush = System.Windows.Media.Brushes.LightGray; td1.BorderThickness = new Thickness(0, 0, 0, 1);
                        tr.Cells.Add(td1);
                        TableCell td2 = new TableCell(new Paragraph(new Run(FormatarQuantidadeEstoque(Convert.ToDecimal(row["estoque"]), row["unidade"]?.ToString())))); td2.Padding = new Thickness(5); td2.BorderBrush = System.Windows.Media.Brushes.LightGray; td2.BorderThickness = new Thickness(0, 0, 0, 1); td2.TextAlignment = System.Windows.TextAlignment.Right;
                        tr.Cells.Add(td2);
                        // Data rows go into the same row group as the header row, so header and
                        // lines form one group in the order added.
                        headerGroup.Rows.Add(tr);
                    }
                    table.RowGroups.Add(headerGroup);
                    doc.Blocks.Add(table);

                    // FlowDocument is printed through its paginator, which splits the table across
                    // pages.
                    IDocumentPaginatorSource idp = doc;
                    printDialog.PrintDocument(idp.DocumentPaginator, "Impressão de Estoque");
                    MensagemBox.Show("Relatório enviado para a impressora com sucesso!", "Sucesso", MessageBoxButton.OK, MessageBoxImage.None);
                }
                catch (Exception ex) { Pdv_2._0.Services.MensagemErroService.Mostrar("FrmProduto.ImprimirEtiquetas", ex, "imprimir as etiquetas", "Impressao"); }
                finally { con.FecharConexao(); Mouse.OverrideCursor = null; }
            }
        }

        /// <summary>
        /// Bulk fill without per-product confirmation: each product with an empty or "0" NCM gets
        /// the description-based suggestion written directly, and only the NCM column changes.
        /// </summary>
        private void AtualizarNcm_Click(object sender, RoutedEventArgs e)
        {
            var resp = MensagemBox.Show("Deseja verificar todos os produtos sem NCM e tentar preencher automaticamente baseado na descrição?", "Atualização em Massa", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (resp == MessageBoxResult.No) return;

            int atualizados = 0;
            try
            {
                con.AbrirConexao();
                // Busca produtos sem NCM
                string sqlSelectNull = "SELECT id, descricao FROM produtos WHERE ncm IS NULL OR ncm = '' OR ncm = '0'";
                // The connection stays open for the whole loop, and each UPDATE reuses it while
                // the adapter's data is already in memory.
                MySqlDataAdapter adapter = new MySqlDataAdapter(new MySqlCommand(sqlSelectNull, con.con));
                DataTable dt = new DataTable();
                adapter.Fill(dt);

                foreach (DataRow row in dt.Rows)
                {
                    string id = row["id"].ToString();
                    string desc = row["descricao"].ToString();
                    string sugestao = SugerirNcmPorDescricao(desc);

                    // Products with no suggestion are skipped and left unchanged, so they are not
                    // counted.
                    if (!string.IsNullOrEmpty(sugestao))
                    {
                        MySqlCommand cmdUpd = new MySqlCommand("UPDATE produtos SET ncm = @ncm WHERE id = @id", con.con);
                        cmdUpd.Parameters.AddWithValue("@ncm", sugestao);
                        cmdUpd.Parameters.AddWithValue("@id", id);
                        // Each update is sent on its own; if one fails, the loop stops and the
                        // rows already updated keep their new NCM.
                        cmdUpd.ExecuteNonQuery();
                        atualizados++;
                    }
                }
                MensagemBox.Show($"Processo concluído!\n{atualizados} produtos foram atualizados com sucesso.", "Auto-Preencher NCM", MessageBoxButton.OK, MessageBoxImage.None);
                Listar(); // Atualiza a grid
            }
            catch (Exception ex) { Pdv_2._0.Services.MensagemErroService.Mostrar("FrmProduto.VarreduraNcm", ex, "fazer a varredura de NCM", "Conferencia Fiscal"); }
            finally { con.FecharConexao(); }
        }
    }
}
