/*
 * Serves the product form's save paths. ValidarIbsCbs checks the IBS/CBS group and stops with a
 * message on the first problem. MontarParametros binds the screen fields to the named parameters
 * of a MySqlCommand, and TextoOuNulo turns blank text into DBNull. Prices and stock come in as
 * arguments, and every other value is read straight from the controls when the method runs.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    // The snapshot normaliser, the IBS/CBS check before saving, and the parameters of the product
    // INSERT (Salvar_Click) and UPDATE (Editar_Click).
    public partial class FrmProduto
    {
        /// <summary>
        /// This only forwards to NormalizarTexto, so both give the same result for the same input.
        /// </summary>
        private static string NormalizarCampo(string? valor) => NormalizarTexto(valor);

        /// <summary>
        /// A product may have no IBS/CBS at all. Once anything is filled, the CST and cClassTrib
        /// must form a pair of the official table in force today, and the rates must be numbers.
        /// </summary>
        private bool ValidarIbsCbs()
        {
            // The CST code is the Tag of the selected ComboBoxItem, not its shown text. With no
            // selection or no Tag, it is an empty string.
            string cst = (cbIbsCbsCst.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? string.Empty;
            string classe = txtIbsCbsClassTrib.Text?.Trim() ?? string.Empty;
            var aliquotas = new[] { txtIbsUfAliquota, txtIbsMunAliquota, txtCbsAliquota };

            // The |= keeps the flag true once any entry is filled. For example, typing only the
            // CBS rate makes the CST and class pair required too.
            bool algumPreenchido = cst.Length > 0 || classe.Length > 0;
            foreach (var campo in aliquotas)
                algumPreenchido |= !string.IsNullOrWhiteSpace(campo.Text);
            if (!algumPreenchido)
                return true;

            // The lookup gets the moment of saving. Its result object is discarded, and only the
            // error text it returns is shown.
            if (!IbsCbsClassificacaoService.TentarObter(cst, classe, DateTime.Now, out _, out string erro))
            {
                MensagemBox.Show(erro, "IBS/CBS", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Opens the IBS/CBS section before the focus call, so the field being focused can
                // be seen.
                expIbsCbsNfe.IsExpanded = true;
                txtIbsCbsClassTrib.Focus();
                return false;
            }

            foreach (var campo in aliquotas)
            {
                // Blank rates pass. A filled rate must parse as a number in the form's culture and
                // must not be negative. For example, "abc" or "-0,5" stops the save with focus on
                // that field.
                if (!string.IsNullOrWhiteSpace(campo.Text) &&
                    (!decimal.TryParse(campo.Text.Trim(), NumberStyles.Number, cultura, out decimal valor) || valor < 0))
                {
                    MensagemBox.Show("Informe as alíquotas de IBS e CBS como números (ex.: 0,10).", "IBS/CBS",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    expIbsCbsNfe.IsExpanded = true;
                    campo.Focus();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Adds every parameter the product INSERT and UPDATE name. Values are read from the
        /// screen as ValidarProduto left them; the two prices and the stock come in already parsed.
        /// </summary>
        private void MontarParametros(MySqlCommand cmd, decimal custo, decimal venda, decimal estoque, int estoqueMin)
        {
            // PLU, NCM, CEST and CFOP are normalised before binding. An empty normalised PLU is
            // stored as NULL.
            string plu = EtiquetaBalancaService.NormalizarPlu(txtPluBalanca.Text);
            string ncm = NormalizarCampoFiscal(txtNcm.Text);
            string cest = NormalizarCestProduto(txtCest.Text);
            // The CFOP uses the combo's SelectedValue and falls back to its typed Text when
            // nothing is selected.
            string cfop = NormalizarCfopFiscal(cbCfop.SelectedValue?.ToString() ?? cbCfop.Text);
            string origem = ObterCodigoComboSelecionado(cbOrigem);
            string csosn = ObterCodigoComboSelecionado(cbCsosn);

            cmd.Parameters.AddWithValue("@barra", txtCodigoBarra.Text.Trim());
            cmd.Parameters.AddWithValue("@pluBalanca", string.IsNullOrEmpty(plu) ? DBNull.Value : plu);
            // A day count that isn't an integer, blank included, is stored as NULL rather than
            // zero.
            cmd.Parameters.AddWithValue("@validadeDiasBalanca",
                int.TryParse(txtValidadeDiasBalanca.Text.Trim(), out int validadeDias) ? validadeDias : DBNull.Value);
            cmd.Parameters.AddWithValue("@setorBalanca", TextoOuNulo(txtSetorBalanca.Text));
            // Description, category, brand and unit are trimmed and upper-cased with the invariant
            // culture, so "Arroz" and " ARROZ " are stored alike.
            cmd.Parameters.AddWithValue("@desc", txtDescricao.Text.Trim().ToUpperInvariant());
            cmd.Parameters.AddWithValue("@cat", cbCategoria.Text.Trim().ToUpperInvariant());
            cmd.Parameters.AddWithValue("@marca", txtMarca.Text.Trim().ToUpperInvariant());
            // Only a positive supplier id is stored. No selection, a non-number or 0 becomes NULL.
            cmd.Parameters.AddWithValue("@forn",
                int.TryParse(cbFornecedor.SelectedValue?.ToString(), out int fornecedorId) && fornecedorId > 0 ? fornecedorId : DBNull.Value);
            cmd.Parameters.AddWithValue("@un", cbUnidade.Text.Trim().ToUpperInvariant());
            cmd.Parameters.AddWithValue("@custo", custo);
            cmd.Parameters.AddWithValue("@venda", venda);
            cmd.Parameters.AddWithValue("@est", estoque);
            cmd.Parameters.AddWithValue("@min", estoqueMin);
            // The screen has no notes field; the column keeps an empty text.
            cmd.Parameters.AddWithValue("@obs", string.Empty);

            cmd.Parameters.AddWithValue("@ncm", ncm);
            cmd.Parameters.AddWithValue("@cest", cest);
            cmd.Parameters.AddWithValue("@cfop", cfop);
            cmd.Parameters.AddWithValue("@origem", TextoOuNulo(origem));
            cmd.Parameters.AddWithValue("@csosn", csosn);
            cmd.Parameters.AddWithValue("@cstIcmsNormal", TextoOuNulo(NormalizarCodigoCurto(cbCstIcmsNormal.SelectedValue?.ToString(), 2)));
            // With no selection, the PIS and COFINS CST are bound as "49".
            cmd.Parameters.AddWithValue("@pis", cbCstPis.SelectedValue?.ToString() ?? "49");
            cmd.Parameters.AddWithValue("@cofins", cbCstCofins.SelectedValue?.ToString() ?? "49");
            AdicionarParametroDecimalFiscal(cmd, "@pisAliquota", txtPisAliquota.Text);
            AdicionarParametroDecimalFiscal(cmd, "@cofinsAliquota", txtCofinsAliquota.Text);
            cmd.Parameters.AddWithValue("@ativo", chkAtivo.IsChecked == true ? 1 : 0);
            cmd.Parameters.AddWithValue("@permiteDesconto", chkPermiteDesconto.IsChecked == true ? 1 : 0);
            cmd.Parameters.AddWithValue("@controlaLote", chkControlarLote.IsChecked == true ? 1 : 0);

            // This value does not pass through TextoOuNulo. It is NULL only when there is no
            // selected item or no Tag; otherwise the Tag text is bound as it is.
            cmd.Parameters.AddWithValue("@ibsCbsCst",
                (cbIbsCbsCst.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@ibsCbsClassTrib", TextoOuNulo(txtIbsCbsClassTrib.Text));
            cmd.Parameters.AddWithValue("@ibsUfAliquota", ValorDecimalFiscalOuDbNull(txtIbsUfAliquota.Text));
            cmd.Parameters.AddWithValue("@ibsMunAliquota", ValorDecimalFiscalOuDbNull(txtIbsMunAliquota.Text));
            cmd.Parameters.AddWithValue("@cbsAliquota", ValorDecimalFiscalOuDbNull(txtCbsAliquota.Text));

            AdicionarParametroDecimalFiscal(cmd, "@icmsAliquota", txtIcmsAliquota.Text);
            AdicionarParametroDecimalFiscal(cmd, "@icmsAliquotaDestino", txtIcmsAliquotaDestino.Text);
            AdicionarParametroDecimalFiscal(cmd, "@icmsAliquotaInterestadual", txtIcmsAliquotaInterestadual.Text);
            AdicionarParametroDecimalFiscal(cmd, "@fcpAliquotaDestino", txtFcpAliquotaDestino.Text);
            AdicionarParametroDecimalFiscal(cmd, "@icmsReducaoBase", txtIcmsReducaoBase.Text);
            AdicionarParametroDecimalFiscal(cmd, "@icmsStBaseRetida", txtIcmsStBaseRetida.Text);
            AdicionarParametroDecimalFiscal(cmd, "@icmsStAliquotaRetida", txtIcmsStAliquotaRetida.Text);
            AdicionarParametroDecimalFiscal(cmd, "@icmsStValorRetido", txtIcmsStValorRetido.Text);
            AdicionarParametroDecimalFiscal(cmd, "@fcpStBaseRetida", txtFcpStBaseRetida.Text);
            AdicionarParametroDecimalFiscal(cmd, "@fcpStAliquotaRetida", txtFcpStAliquotaRetida.Text);
            AdicionarParametroDecimalFiscal(cmd, "@fcpStValorRetido", txtFcpStValorRetido.Text);
            AdicionarParametroDecimalFiscal(cmd, "@icmsCreditoSn", txtIcmsCreditoSn.Text);

            cmd.Parameters.AddWithValue("@gtinTrib", TextoOuNulo(txtGtinTributavel.Text));
            cmd.Parameters.AddWithValue("@unTrib", TextoOuNulo(txtUnidadeTributavel.Text?.Trim().ToUpperInvariant()));
            // A conversion factor that doesn't parse or isn't positive is stored as 1. For
            // example, "0", "-2" and blank all give 1.
            cmd.Parameters.AddWithValue("@fatorTrib",
                decimal.TryParse(txtFatorConversaoTributavel.Text?.Trim(), NumberStyles.Number, cultura, out decimal fator) && fator > 0 ? fator : 1m);
            cmd.Parameters.AddWithValue("@cstIpi", TextoOuNulo(NormalizarCodigoCurto(cbCstIpi.SelectedValue?.ToString(), 2)));
            AdicionarParametroDecimalFiscal(cmd, "@ipiAliquota", txtIpiAliquota.Text);
            // NormalizarCodigoCurto gets 10 here and 2 for the CST fields. Its result still passes
            // through TextoOuNulo, so blank becomes NULL.
            cmd.Parameters.AddWithValue("@cBenef", TextoOuNulo(NormalizarCodigoCurto(txtCodigoBeneficioFiscal.Text, 10)));
            cmd.Parameters.AddWithValue("@nve", TextoOuNulo(txtNve.Text));
            cmd.Parameters.AddWithValue("@infAdProd", TextoOuNulo(txtInformacoesAdicionaisFiscais.Text));
        }

        /// <summary>
        /// The return type is object so that DBNull and a string both fit one AddWithValue
        /// argument. For example, "  12 " is bound as "12", and "   " is bound as NULL.
        /// </summary>
        private static object TextoOuNulo(string? valor)
            => string.IsNullOrWhiteSpace(valor) ? DBNull.Value : valor.Trim();
    }
}
