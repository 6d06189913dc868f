/*
 * Supports the product registration window with barcode generation, loading of fiscal and optional
 * fields, number formatting and category-based fiscal suggestions. Each database step opens the
 * shared `con` connection, uses `con.con`, and closes it in a `finally` block. Loading a product
 * row goes through `PreencherCamposOpcionais` and `PreencherDadosFiscais`, which read each column
 * through tolerant helpers. Decimals are written in the current culture. Typed input is parsed
 * with the form's `cultura` field. Selection handlers call the shared
 * `ComboPesquisa_SelectionChanged` first and then add their own behaviour.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmProduto : System.Windows.Window
    {
        /// <summary>
        /// Loads every existing barcode starting with 04, then asks the service for candidates
        /// seeded with seed S, S+1, S+2 and so on, where S is the current Unix time in
        /// milliseconds. It returns the first candidate not already in use and tries at most 100000
        /// before throwing.
        /// </summary>
        private string GerarCodigoBarrasInterno()
        {
            // Ordinal comparison means a candidate counts as taken only when it is an exact
            // character match for a stored, trimmed code.
            var ativos = new HashSet<string>(StringComparer.Ordinal);
            // The `finally` block closes the connection even if the query fails, before the
            // generation loop starts, because that loop needs no database.
            try
            {
                con.AbrirConexao();
                using (MySqlCommand cmd = new MySqlCommand("SELECT codigo_barras FROM produtos WHERE codigo_barras LIKE '04%'", con.con))
                using (MySqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        var codigo = dr[0]?.ToString()?.Trim() ?? string.Empty;
                        // Null or blank codes are skipped, so they never block a candidate.
                        if (codigo.Length > 0) ativos.Add(codigo);
                    }
                }
            }
            finally
            {
                con.FecharConexao();
            }
            long seed = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            for (int i = 0; i < 100000; i++)
            {
                var proposto = CodigoBarrasInternoService.Gerar(seed + i);
                if (!ativos.Contains(proposto)) return proposto;
            }
            // This line is reached only when all 100000 candidates collide with existing codes.
            throw new InvalidOperationException("Não foi possível gerar um código de barras interno livre na faixa 04.");
        }

        /// <summary>
        /// Opens the NCM search as a modal dialog pre-filled with the current NCM. The chosen CEST
        /// is copied only when the dialog returns true, and focus then moves to the origin combo.
        /// Cancelling leaves the fields untouched.
        /// </summary>
        private void btnBuscarCest_Click(object sender, RoutedEventArgs e)
        {
            var frm = new FrmPesquisaNCM(txtNcm.Text ?? "") { Owner = this };
            if (frm.ShowDialog() == true)
            {
                txtCest.Text = frm.CestSelecionado;
                cbOrigem.Focus();
            }
        }

        /// <summary>
        /// After the shared handler runs, this method reformats the stock already typed to suit the
        /// new unit. For example, 2,5 becomes 2 for a whole unit (truncated, not rounded) and 2,500
        /// for KG. Text that fails to parse is left as it is.
        /// </summary>
        private void cbUnidade_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboPesquisa_SelectionChanged(sender, e);
            // This guard covers the event firing before the stock text box exists or while the box
            // is empty.
            if (txtEstoque == null || string.IsNullOrWhiteSpace(txtEstoque.Text)) return;
            if (decimal.TryParse(txtEstoque.Text.Trim(), NumberStyles.Any, cultura, out var quantidade))
            {
                txtEstoque.Text = FormatarQuantidadeEstoque(quantidade, cbUnidade.Text);
            }
        }

        /// <summary>
        /// Delegates creation of the IBS/CBS columns to the migration service. A failure is shown
        /// to the user instead of being rethrown, and the connection is closed either way.
        /// </summary>
        private void GarantirEstruturaProdutos()
        {
            try
            {
                con.AbrirConexao();
                DatabaseMigrationService.GarantirEstruturaIbsCbs(con.con);
            }
            catch (Exception ex)
            {
                MensagemErroService.Mostrar("FrmProduto.GarantirCamposProdutos", ex, "preparar os campos de produtos", "Cadastro de Produto");
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Every column here is optional, and a missing or DBNull column gives empty text. `ativo`
        /// and `permite_desconto` default to checked and are checked only when the value converts
        /// to 1. Lot control defaults to unchecked and uses `Convert.ToBoolean`, so any nonzero
        /// number checks it.
        /// </summary>
        private void PreencherCamposOpcionais(DataRow row)
        {
            txtPluBalanca.Text = row.Table.Columns.Contains("plu_balanca") && row["plu_balanca"] != DBNull.Value ? row["plu_balanca"]?.ToString() ?? "" : "";
            txtValidadeDiasBalanca.Text = row.Table.Columns.Contains("validade_dias_balanca") && row["validade_dias_balanca"] != DBNull.Value ? row["validade_dias_balanca"]?.ToString() ?? "" : "";
            txtSetorBalanca.Text = row.Table.Columns.Contains("setor_balanca") && row["setor_balanca"] != DBNull.Value ? row["setor_balanca"]?.ToString() ?? "" : "";
            chkAtivo.IsChecked = row.Table.Columns.Contains("ativo") && row["ativo"] != DBNull.Value ? Convert.ToInt32(row["ativo"]) == 1 : true;
            chkPermiteDesconto.IsChecked = row.Table.Columns.Contains("permite_desconto") && row["permite_desconto"] != DBNull.Value ? Convert.ToInt32(row["permite_desconto"]) == 1 : true;
            chkControlarLote.IsChecked = row.Table.Columns.Contains("controla_lote_validade") && row["controla_lote_validade"] != DBNull.Value && Convert.ToBoolean(row["controla_lote_validade"]);
        }

        private void PreencherDadosFiscais(DataRow row)
        {
            // These combos are cleared first so that a previous product's selection does not
            // remain when this row has no value for them.
            cbCfop.SelectedIndex = -1;
            cbOrigem.SelectedIndex = -1;
            cbCsosn.SelectedIndex = -1;

            string cfop = TextoColuna(row, "cfop");
            if (!string.IsNullOrWhiteSpace(cfop))
            {
                // Selection is by `SelectedValue`, so a CFOP that is not in the combo's list
                // leaves it unselected.
                cbCfop.SelectedValue = cfop;
            }

            SelecionarComboPorCodigo(cbOrigem, TextoColuna(row, "icms_origem"));

            string csosn = TextoColuna(row, "csosn");
            // When `csosn` is empty, the code falls back to the `icms_csosn` column.
            if (string.IsNullOrWhiteSpace(csosn))
            {
                csosn = TextoColuna(row, "icms_csosn");
            }
            SelecionarComboPorCodigo(cbCsosn, csosn);

            // The PIS CST defaults to code 49 when the column is blank or absent, and COFINS does
            // the same below.
            SelecionarComboPorCodigo(cbCstPis, string.IsNullOrWhiteSpace(TextoColuna(row, "cst_pis")) ? "49" : TextoColuna(row, "cst_pis"));
            SelecionarComboPorCodigo(cbCstIcmsNormal, TextoColuna(row, "cst_icms_normal"));
            // The OuZero helpers show 0 for empty ICMS, FCP, IPI and conversion-factor values.
            // PIS, COFINS and IBS/CBS rates use the plain helper and stay blank.
            txtIcmsAliquotaDestino.Text = FormatarDecimalFiscalOuZero(row, "icms_aliquota_destino");
            txtIcmsAliquotaInterestadual.Text = FormatarDecimalFiscalOuZero(row, "icms_aliquota_interestadual");
            txtFcpAliquotaDestino.Text = FormatarDecimalFiscalOuZero(row, "fcp_aliquota_destino");
            SelecionarComboPorCodigo(cbCstCofins, string.IsNullOrWhiteSpace(TextoColuna(row, "cst_cofins")) ? "49" : TextoColuna(row, "cst_cofins"));
            txtPisAliquota.Text = FormatarDecimalFiscal(row, "pis_aliquota");
            txtCofinsAliquota.Text = FormatarDecimalFiscal(row, "cofins_aliquota");
            txtIcmsAliquota.Text = FormatarDecimalFiscalOuZero(row, "icms_aliquota");
            txtIcmsReducaoBase.Text = FormatarDecimalFiscalOuZero(row, "icms_reducao_base");
            txtIcmsStBaseRetida.Text = FormatarDecimalFiscalOuZero(row, "icms_st_base_retida");
            txtIcmsStAliquotaRetida.Text = FormatarDecimalFiscalOuZero(row, "icms_st_aliquota_retida");
            txtIcmsStValorRetido.Text = FormatarDecimalFiscalOuZero(row, "icms_st_valor_retido");
            txtFcpStBaseRetida.Text = FormatarDecimalFiscalOuZero(row, "fcp_st_base_retida");
            txtFcpStAliquotaRetida.Text = FormatarDecimalFiscalOuZero(row, "fcp_st_aliquota_retida");
            txtFcpStValorRetido.Text = FormatarDecimalFiscalOuZero(row, "fcp_st_valor_retido");
            txtIcmsCreditoSn.Text = FormatarDecimalFiscalOuZero(row, "icms_credito_sn_aliquota");
            txtGtinTributavel.Text = TextoColuna(row, "gtin_tributavel");
            txtUnidadeTributavel.Text = TextoColuna(row, "unidade_tributavel");
            txtFatorConversaoTributavel.Text = FormatarDecimalFiscalOuZero(row, "fator_conversao_tributavel");
            SelecionarComboPorCodigo(cbCstIpi, TextoColuna(row, "cst_ipi"));
            txtIpiAliquota.Text = FormatarDecimalFiscalOuZero(row, "ipi_aliquota");
            txtCodigoBeneficioFiscal.Text = TextoColuna(row, "codigo_beneficio_fiscal");
            txtNve.Text = TextoColuna(row, "nve");
            txtInformacoesAdicionaisFiscais.Text = TextoColuna(row, "informacoes_adicionais_fiscais");
            // The IBS/CBS CST is matched against item tags by its own helper rather than by
            // `SelecionarComboPorCodigo`.
            SelecionarComboIbsCbs(TextoColuna(row, "ibs_cbs_cst"));
            txtIbsCbsClassTrib.Text = TextoColuna(row, "ibs_cbs_class_trib");
            txtIbsUfAliquota.Text = FormatarDecimalFiscal(row, "ibs_uf_aliquota");
            txtIbsMunAliquota.Text = FormatarDecimalFiscal(row, "ibs_mun_aliquota");
            txtCbsAliquota.Text = FormatarDecimalFiscal(row, "cbs_aliquota");
        }

        /// <summary>
        /// Clears the selection, then selects the first `ComboBoxItem` whose `Tag` text equals the
        /// code exactly (ordinal, case-sensitive). With no match, nothing stays selected.
        /// </summary>
        private void SelecionarComboIbsCbs(string codigo)
        {
            cbIbsCbsCst.SelectedIndex = -1;
            foreach (var item in cbIbsCbsCst.Items)
            {
                if (item is ComboBoxItem combo && string.Equals(combo.Tag?.ToString(), codigo, StringComparison.Ordinal))
                {
                    cbIbsCbsCst.SelectedItem = combo;
                    return;
                }
            }
        }

        /// <summary>
        /// Reads the stored value with the invariant culture and writes it with at most four
        /// decimals, dropping trailing zeros, in the current culture. For example, 18.5000 shows as
        /// 18,5 in a comma-decimal culture and 12.0000 shows as 12.
        /// </summary>
        private static string FormatarDecimalFiscal(DataRow row, string coluna)
        {
            if (!row.Table.Columns.Contains(coluna) || row[coluna] == DBNull.Value) return string.Empty;
            return Convert.ToDecimal(row[coluna], CultureInfo.InvariantCulture).ToString("0.####", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Same as `FormatarDecimalFiscal`, but a missing or null value yields "0" instead of an
        /// empty string.
        /// </summary>
        private static string FormatarDecimalFiscalOuZero(DataRow row, string coluna)
        {
            var formatado = FormatarDecimalFiscal(row, coluna);
            return string.IsNullOrWhiteSpace(formatado) ? "0" : formatado;
        }

        /// <summary>
        /// Lazily yields the nine advanced ICMS/FCP text boxes in a fixed order, so callers can
        /// loop over them as a group.
        /// </summary>
        private IEnumerable<TextBox> CamposIcmsAvancado()
        {
            yield return txtIcmsAliquota;
            yield return txtIcmsReducaoBase;
            yield return txtIcmsStBaseRetida;
            yield return txtIcmsStAliquotaRetida;
            yield return txtIcmsStValorRetido;
            yield return txtFcpStBaseRetida;
            yield return txtFcpStAliquotaRetida;
            yield return txtFcpStValorRetido;
            yield return txtIcmsCreditoSn;
        }

        private object ValorDecimalFiscalOuDbNull(string texto)
        {
            // Blank or unparsable text, such as "abc", gives `DBNull.Value` so the database
            // receives NULL. Surrounding spaces are trimmed, and thousands separators are accepted
            // by `NumberStyles.Number`.
            return decimal.TryParse(texto?.Trim(), NumberStyles.Number, cultura, out var valor) ? valor : DBNull.Value;
        }

        /// <summary>
        /// Returns the trimmed text of the column, or an empty string when the column is absent or
        /// null.
        /// </summary>
        private static string TextoColuna(DataRow row, string coluna)
        {
            return row.Table.Columns.Contains(coluna) && row[coluna] != DBNull.Value
                ? row[coluna]?.ToString()?.Trim() ?? string.Empty
                : string.Empty;
        }

        private static bool UnidadeFracionada(string unidade)
        {
            // Null becomes empty, and case and spaces are ignored, so " kg " counts as fractional
            // while UN does not.
            var u = (unidade ?? string.Empty).Trim().ToUpperInvariant();
            return u == "KG" || u == "LT" || u == "L" || u == "MT" || u == "M";
        }

        private static string FormatarQuantidadeEstoque(decimal quantidade, string unidade)
        {
            // Fractional units show three decimals and all other units show the truncated whole
            // number, both with group separators in the current culture.
            return UnidadeFracionada(unidade)
                ? quantidade.ToString("N3")
                : decimal.Truncate(quantidade).ToString("N0");
        }

        /// <summary>
        /// After the shared handler, the upper-cased category name is looked up as a keyword. The
        /// first matching suggestion fills NCM, CEST and, when present, CFOP, and highlights the
        /// fields. With no match the fields stay unchanged, and any exception is ignored.
        /// </summary>
        private void cbCategoria_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboPesquisa_SelectionChanged(sender, e);
            if (!cbCategoria.IsEnabled || cbCategoria.SelectedItem == null) return;

            string nomeCategoria = "";
            // The name is read only when the item is a `DataRowView`. Otherwise the keyword stays
            // empty.
            if (cbCategoria.SelectedItem is DataRowView drv)
            {
                nomeCategoria = drv["nome"].ToString().ToUpper();
            }

            try
            {
                con.AbrirConexao();
                // Busca a sugestão pela palavra-chave da categoria
                string sql = "SELECT ncm, cest, cfop_padrao FROM sugestoes_fiscais WHERE palavra_chave = @cat";
                using (MySqlCommand cmd = new MySqlCommand(sql, con.con))
                {
                    cmd.Parameters.AddWithValue("@cat", nomeCategoria);
                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                        // Only the first row returned is used, even if the keyword appears several
                        // times.
                        if (dr.Read())
                        {
                            txtNcm.Text = dr["ncm"]?.ToString();
                            txtCest.Text = dr["cest"]?.ToString();
                            // Sugestão de CFOP só se estiver no combo
                            if (cbCfop != null && dr["cfop_padrao"] != DBNull.Value)
                                cbCfop.SelectedValue = dr["cfop_padrao"].ToString();

                            // Efeito visual de brilho
                            txtNcm.Background = System.Windows.Media.Brushes.LightCyan;
                            txtCest.Background = System.Windows.Media.Brushes.LightCyan;
                        }
                    }
                }
            }
            catch { /* Falha silenciosa */ }
            finally { con.FecharConexao(); }
        }

        private void BtnNovoCest_Click(object sender, RoutedEventArgs e)
        {
            // Opens the CEST form as a modal window owned by this one. Its result is not read.
            new FrmCest { Owner = this }.ShowDialog();
        }
    }
}
