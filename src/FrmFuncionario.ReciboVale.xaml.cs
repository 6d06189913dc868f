/*
 * Builds an employee vale or payment receipt from one movement row in two forms: a GDI+ drawing on
 * a thermal-printer Graphics surface, and a WPF FlowDocument for page output. Both read the row
 * through TextoMovimento, DecimalMovimento and DataMovimento, which return defaults when a column
 * is missing or null. Both take the employee's name and role from the form's controls and the
 * company header from config_fiscal, using a fixed fallback when the query fails. The thermal
 * drawing passes a running y coordinate through every drawing helper, and each helper returns the
 * advanced value, so the order of the calls is the vertical order on the paper. The amount in
 * words comes from ValorPorExtenso, which splits the number into groups of thousands and spells
 * each group in Portuguese.
 */
using MySqlConnector;
using Pdv_2._0.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Brushes = System.Drawing.Brushes;
using FontStyle = System.Drawing.FontStyle;
using PrintDocument = System.Drawing.Printing.PrintDocument;

namespace Pdv_2._0
{
    public partial class FrmFuncionario : Window
    {
        /// <summary>
        /// Draws the whole receipt from top to bottom onto g and returns the height it used: the
        /// final y plus a bottom margin, rounded up. compacto switches fonts, margins and gaps to
        /// smaller values. pagamento picks payment wording over vale wording for the titles, the
        /// value label, the declaration, the date line and the series.
        /// </summary>
        private int DesenharCupomValeFuncionario(Graphics g, DataRowView movimento, bool compacto)
        {
            // Runs a database query on every call; on any failure a fallback tuple comes back, so
            // the drawing still goes ahead without company data.
            var empresa = ObterDadosEmpresaCupomVale();

            string tipo = TextoMovimento(movimento, "tipo").Trim().ToUpperInvariant();
            bool pagamento = EhPagamentoPago(movimento);
            string descricao = TextoMovimento(movimento, "descricao").Trim();
            decimal valor = DecimalMovimento(movimento, "valor");
            DateTime dataMovimento = DataMovimento(movimento, "data_movimento");
            // The reference is normalised by FormatarReferenciaVale; when the competencia text is
            // empty or cannot be parsed, the month and year of the movement date are used instead.
            string competencia = FormatarReferenciaVale(
                TextoMovimento(movimento, "competencia"),
                dataMovimento);
            string forma = TextoMovimento(movimento, "forma_pagamento").Trim().ToUpperInvariant();
            string usuario = TextoMovimento(movimento, "usuario").Trim().ToUpperInvariant();
            string idMovimento = TextoMovimento(movimento, "id").Trim();

            // The name and role come from the form's controls, not from the movement row, so the
            // receipt shows whatever the form currently displays.
            string funcionario = string.IsNullOrWhiteSpace(txtNome.Text)
                ? "FUNCIONARIO"
                : txtNome.Text.Trim().ToUpperInvariant();

            string cargo = string.IsNullOrWhiteSpace(cbCargo.Text)
                ? "NAO INFORMADO"
                : cbCargo.Text.Trim().ToUpperInvariant();

            // The registration number is idSelecionado left-padded to four digits, so "7" becomes
            // "0007"; ids of four or more characters are printed unchanged.
            string matricula = string.IsNullOrWhiteSpace(idSelecionado)
                ? "NAO INFORMADA"
                : idSelecionado.PadLeft(4, '0');

            // Each font is disposed when the method returns, through using var; the first size of
            // each pair is the compact variant.
            using var fonteEmpresa = new Font("Arial", compacto ? 7.0f : 8.8f, System.Drawing.FontStyle.Bold);
            using var fonteDocumento = new Font("Arial", compacto ? 6.2f : 7.4f, System.Drawing.FontStyle.Bold);
            using var fonteSecundaria = new Font("Arial", compacto ? 5.7f : 6.5f, System.Drawing.FontStyle.Bold);
            using var fonteItem = new Font("Consolas", compacto ? 6.2f : 7.2f, System.Drawing.FontStyle.Bold);
            using var fonteBloco = new Font("Consolas", compacto ? 6.5f : 7.7f, System.Drawing.FontStyle.Bold);
            using var fonteVia = new Font("Arial", compacto ? 6.7f : 8.0f, System.Drawing.FontStyle.Bold);
            using var fonteTitulo = new Font("Arial", compacto ? 8.2f : 10.2f, System.Drawing.FontStyle.Bold);

            // Width is taken from the visible clip bounds and kept at 1 or more, so the usable
            // width below never drops to zero. For example, a width of 280 with margin 12 gives
            // larguraUtil 256.
            int larguraCupom = Math.Max(
                1,
                (int)Math.Round(g.VisibleClipBounds.Width));

            int margem = compacto ? 5 : 12;
            int larguraUtil = Math.Max(1, larguraCupom - (margem * 2));

            // hEmpresa is measured with fonteDocumento rather than fonteEmpresa, so the
            // company-name lines also advance by the document font's line height.
            int hEmpresa = AlturaLinha(g, fonteDocumento, compacto ? 4 : 5);
            int hEmpresaSecundaria = AlturaLinha(g, fonteSecundaria, compacto ? 4 : 5);
            int hItem = AlturaLinha(g, fonteItem, compacto ? 4 : 5);
            int hBloco = AlturaLinha(g, fonteBloco, compacto ? 4 : 5);
            int hVia = AlturaLinha(g, fonteVia, compacto ? 4 : 5);
            int hTitulo = AlturaLinha(g, fonteTitulo, compacto ? 5 : 6);

            // y is the running top coordinate. Every helper below receives it and returns the new
            // position, and y must be reassigned after each call, otherwise the next block is
            // drawn over the previous one.
            float y = compacto ? 8 : 10;

            string documentoEmpresa = MontarDocumentoEmpresa(
    empresa.Cnpj,
    empresa.InscricaoEstadual);

            // A long company name wraps onto several centred lines, and each line moves y down by
            // hEmpresa.
            y = DesenharCentralizadoQuebrado(
                g,
                empresa.NomeEmpresa,
                fonteEmpresa,
                y,
                larguraCupom,
                larguraUtil,
                margem,
                hEmpresa);

            // The optional header lines are skipped completely when they are blank, so no empty
            // gap is left in the header.
            if (!string.IsNullOrWhiteSpace(documentoEmpresa))
            {
                y = DesenharCentralizadoQuebrado(
                    g,
                    documentoEmpresa,
                    fonteDocumento,
                    y,
                    larguraCupom,
                    larguraUtil,
                    margem,
                    hEmpresa);
            }

            if (!string.IsNullOrWhiteSpace(empresa.LinhaEndereco))
            {
                y = DesenharCentralizadoQuebrado(
                    g,
                    empresa.LinhaEndereco,
                    fonteDocumento,
                    y,
                    larguraCupom,
                    larguraUtil,
                    margem,
                    hEmpresa);
            }

            if (!string.IsNullOrWhiteSpace(empresa.LinhaCidade))
            {
                y = DesenharCentralizadoQuebrado(
                    g,
                    empresa.LinhaCidade,
                    fonteDocumento,
                    y,
                    larguraCupom,
                    larguraUtil,
                    margem,
                    hEmpresa);
            }

            y += compacto ? 3 : 5;

            // DrawSeparator's result is not used to move y; the line after each separator advances
            // y by hItem by hand.
            Pdv_2._0.Services.ThermalPrintHelper.DrawSeparator(
                g,
                fonteItem,
                margem,
                y,
                larguraUtil);

            y += hItem;

            // The title and subtitle below both depend on pagamento.
            y = DesenharCentralizadoQuebrado(
                g,
                pagamento ? "*** RECIBO DE PAGAMENTO ***" : "*** RECIBO DE VALE ***",
                fonteTitulo,
                y,
                larguraCupom,
                larguraUtil,
                margem,
                hTitulo);

            y = DesenharCentralizadoQuebrado(
                g,
                pagamento ? "COMPROVANTE DE QUITACAO" : "COMPROVANTE PARA ASSINATURA",
                fonteVia,
                y,
                larguraCupom,
                larguraUtil,
                margem,
                hVia);

            Pdv_2._0.Services.ThermalPrintHelper.DrawSeparator(
                g,
                fonteItem,
                margem,
                y,
                larguraUtil);

            y += hItem;

            y = DesenharCentralizadoQuebrado(
                g,
                "DADOS DO FUNCIONARIO",
                fonteVia,
                y,
                larguraCupom,
                larguraUtil,
                margem,
                hVia);

            y = DesenharLinhaTexto(
                g,
                "NOME: " + funcionario,
                fonteBloco,
                margem,
                y,
                larguraUtil,
                hBloco);

            // DrawValueLine returns the next y, which is assigned back exactly as with the local
            // helpers.
            y = Pdv_2._0.Services.ThermalPrintHelper.DrawValueLine(
                g,
                "MATRICULA",
                matricula,
                fonteItem,
                margem,
                larguraUtil,
                y,
                hItem,
                0,
                true);

            y = DesenharLinhaTexto(
                g,
                "CARGO: " + cargo,
                fonteItem,
                margem,
                y,
                larguraUtil,
                hItem);

            Pdv_2._0.Services.ThermalPrintHelper.DrawSeparator(
                g,
                fonteItem,
                margem,
                y,
                larguraUtil);

            y += hItem;

            y = DesenharCentralizadoQuebrado(
                g,
                "REFERENCIA",
                fonteVia,
                y,
                larguraCupom,
                larguraUtil,
                margem,
                hVia);

            y = Pdv_2._0.Services.ThermalPrintHelper.DrawValueLine(
                g,
                "MES/ANO",
                competencia,
                fonteItem,
                margem,
                larguraUtil,
                y,
                hItem,
                0,
                true);

            // A blank movement type is printed as VALE.
            y = Pdv_2._0.Services.ThermalPrintHelper.DrawValueLine(
                g,
                "TIPO",
                string.IsNullOrWhiteSpace(tipo) ? "VALE" : tipo,
                fonteItem,
                margem,
                larguraUtil,
                y,
                hItem,
                0,
                true);

            if (!string.IsNullOrWhiteSpace(forma))
            {
                y = Pdv_2._0.Services.ThermalPrintHelper.DrawValueLine(
                    g,
                    "FORMA",
                    forma,
                    fonteItem,
                    margem,
                    larguraUtil,
                    y,
                    hItem,
                    0,
                    true);
            }

            Pdv_2._0.Services.ThermalPrintHelper.DrawSeparator(
                g,
                fonteItem,
                margem,
                y,
                larguraUtil);

            y += hItem;

            y = DesenharCentralizadoQuebrado(
                g,
                "VALORES",
                fonteVia,
                y,
                larguraCupom,
                larguraUtil,
                margem,
                hVia);

            // The value line uses the larger block font and its own line height, so the amount
            // stands out from the item lines.
            y = Pdv_2._0.Services.ThermalPrintHelper.DrawValueLine(
                g,
                pagamento ? "VALOR PAGO" : "VALOR SOLICITADO",
                Moeda(valor),
                fonteBloco,
                margem,
                larguraUtil,
                y,
                hBloco,
                0,
                true);

            // ValorPorExtenso produces lowercase text, which is uppercased here to match the rest
            // of the receipt.
            y = DesenharLinhaTexto(
                g,
                "POR EXTENSO: " + ValorPorExtenso(valor).ToUpperInvariant(),
                fonteSecundaria,
                margem,
                y,
                larguraUtil,
                hEmpresaSecundaria);

            if (!string.IsNullOrWhiteSpace(descricao))
            {
                // The two extra units passed as y leave a small gap between the amount in words
                // and the observation.
                y = DesenharLinhaTexto(
                    g,
                    "OBS: " + descricao.ToUpperInvariant(),
                    fonteSecundaria,
                    margem,
                    y + 2,
                    larguraUtil,
                    hEmpresaSecundaria);
            }

            Pdv_2._0.Services.ThermalPrintHelper.DrawSeparator(
                g,
                fonteItem,
                margem,
                y,
                larguraUtil);

            y += hItem;

            // The declaration repeats the formatted amount, and its wording switches between
            // payment and advance.
            y = DesenharLinhaTexto(
                g,
                pagamento
                    ? "DECLARO TER RECEBIDO O VALOR DE " + Moeda(valor) + " REFERENTE AO PAGAMENTO ACIMA."
                    : "DECLARO TER RECEBIDO O VALOR DE " + Moeda(valor) + " REFERENTE AO ADIANTAMENTO ACIMA.",
                fonteSecundaria,
                margem,
                y,
                larguraUtil,
                hEmpresaSecundaria);

            // Gaps like this one are fixed offsets added to y, so they are smaller in compact
            // mode.
            y += compacto ? 8 : 12;

            // A payment prints the actual movement date; a vale prints a blank date to be filled
            // in by hand when the money is received.
            y = DesenharLinhaTexto(
                g,
                pagamento
                    ? $"DATA DO PAGAMENTO: {dataMovimento:dd/MM/yyyy}"
                    : "DATA DO RECEBIMENTO: ____/____/________",
                fonteItem,
                margem,
                y,
                larguraUtil,
                hItem);

            // This larger gap leaves room for the handwritten signature above the underscore line.
            y += compacto ? 18 : 26;

            y = DesenharCentralizadoQuebrado(
                g,
                "________________________________",
                fonteItem,
                y,
                larguraCupom,
                larguraUtil,
                margem,
                hItem);

            y = DesenharCentralizadoQuebrado(
                g,
                "ASSINATURA DO FUNCIONARIO",
                fonteSecundaria,
                y,
                larguraCupom,
                larguraUtil,
                margem,
                hEmpresaSecundaria);

            // The final separator is drawn 2 units below y, which is why y then advances by hItem
            // plus 4 rather than hItem alone.
            Pdv_2._0.Services.ThermalPrintHelper.DrawSeparator(
                g,
                fonteItem,
                margem,
                y + 2,
                larguraUtil);

            y += hItem + 4;

            // The id is left-padded to six digits and given a series suffix; for example, id "42"
            // on a vale gives "No 000042 Serie VALE". A blank id prints no number line.
            string numeroMovimento = string.IsNullOrWhiteSpace(idMovimento)
                ? string.Empty
                : "No " + idMovimento.PadLeft(6, '0') +
                  (pagamento ? " Serie PAGTO" : " Serie VALE");

            if (!string.IsNullOrWhiteSpace(numeroMovimento))
            {
                y = DesenharCentralizadoQuebrado(
                    g,
                    numeroMovimento,
                    fonteVia,
                    y,
                    larguraCupom,
                    larguraUtil,
                    margem,
                    hVia);
            }

            // The timestamp is the time of printing, not of the movement, and it is formatted with
            // the form's cultura.
            y = DesenharCentralizadoQuebrado(
                g,
                DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", cultura) + " - Via Empresa",
                fonteSecundaria,
                y,
                larguraCupom,
                larguraUtil,
                margem,
                hEmpresaSecundaria);

            if (!string.IsNullOrWhiteSpace(usuario))
            {
                y = DesenharCentralizadoQuebrado(
                    g,
                    "LANCADO POR: " + usuario,
                    fonteSecundaria,
                    y,
                    larguraCupom,
                    larguraUtil,
                    margem,
                    hEmpresaSecundaria);
            }

            // Adds a bottom margin of 12, or 8… no: of 18 in normal mode and 12 in compact mode,
            // then rounds up to a whole unit so a caller can size the receipt to hold everything
            // drawn.
            return (int)Math.Ceiling(y + (compacto ? 12 : 18));
        }

        /// <summary>
        /// The line height is the measured height of "Ag", rounded up, plus the extra padding. For
        /// example, a measured 11.3 becomes 12, and with extra 5 the result is 17. The result is
        /// never below 1.
        /// </summary>
        private static int AlturaLinha(
    Graphics g,
    Font fonte,
    int extra)
        {
            return Math.Max(
                1,
                (int)Math.Ceiling(g.MeasureString("Ag", fonte).Height) + extra);
        }

        /// <summary>
        /// Wraps the text to larguraUtil and draws each wrapped line centred in a rectangle between
        /// the margins. The rectangle is 4 units taller than the line step. It returns y advanced
        /// by one step per wrapped line, so if nothing is yielded y comes back unchanged. Null text
        /// is treated as empty.
        /// </summary>
        private static float DesenharCentralizadoQuebrado(
            Graphics g,
            string texto,
            Font fonte,
            float y,
            int larguraCupom,
            int larguraUtil,
            int margem,
            int alturaLinha)
        {
            using var formato = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Near
            };

            foreach (string? linha in Pdv_2._0.Services.ThermalPrintHelper.WrapText(
                g,
                texto ?? string.Empty,
                fonte,
                larguraUtil))
            {
                // The rectangle width is worked out the same way larguraUtil is in the caller: the
                // receipt width minus both margins, with a minimum of 1.
                var area = new RectangleF(
                    margem,
                    y,
                    Math.Max(1, larguraCupom - (margem * 2)),
                    alturaLinha + 4);

                g.DrawString(
                    linha,
                    fonte,
                    Brushes.Black,
                    area,
                    formato);

                y += alturaLinha;
            }

            return y;
        }

        /// <summary>
        /// The left-aligned counterpart of DesenharCentralizadoQuebrado: each wrapped line is drawn
        /// at the margin at the current y, and y then moves down by alturaLinha.
        /// </summary>
        private static float DesenharLinhaTexto(
    Graphics g,
    string texto,
    Font fonte,
    float margem,
    float y,
    float larguraUtil,
    float alturaLinha)
        {
            foreach (string? linha in Pdv_2._0.Services.ThermalPrintHelper.WrapText(
                g,
                texto ?? string.Empty,
                fonte,
                larguraUtil))
            {
                g.DrawString(
                    linha,
                    fonte,
                    Brushes.Black,
                    margem,
                    y);

                y += alturaLinha;
            }

            return y;
        }

        /// <summary>
        /// Reads the company header for the thermal receipt from the first row config_fiscal
        /// returns. The query has no WHERE or ORDER BY, so the row used is whichever one the server
        /// returns first. If there is no row or an exception occurs, the fixed fallback name and
        /// empty strings are returned.
        /// </summary>
        private static (
            string NomeEmpresa,
            string Cnpj,
            string InscricaoEstadual,
            string LinhaEndereco,
            string LinhaCidade
        ) ObterDadosEmpresaCupomVale()
        {
            // Uses its own Conexao instance rather than the form's con field, and closes it in
            // finally whether or not the query succeeds.
            var con = new Conexao();

            try
            {
                con.AbrirConexao();

                using var cmd = new MySqlCommand(
                    @"SELECT
                        nome_fantasia,
                        razao_social,
                        cnpj,
                        inscricao_estadual,
                        logradouro,
                        numero,
                        bairro,
                        cidade,
                        uf
                      FROM config_fiscal
                      LIMIT 1",
                    con.con);

                using var rd = cmd.ExecuteReader();

                if (rd.Read())
                {
                    // The trade name is preferred; the legal name is used only when the trade name
                    // is blank.
                    string nomeEmpresa = rd["nome_fantasia"]?.ToString() ?? string.Empty;

                    if (string.IsNullOrWhiteSpace(nomeEmpresa))
                    {
                        nomeEmpresa = rd["razao_social"]?.ToString() ?? string.Empty;
                    }

                    // Trimming removes separators left dangling by empty parts. For example,
                    // street "RUA A" with no number and no district gives "RUA A,  - ", which
                    // becomes "RUA A". Separators between filled parts are kept.
                    string linhaEndereco =
                        $"{rd["logradouro"]}, {rd["numero"]} - {rd["bairro"]}"
                            .Trim(' ', '-', ',');

                    // A missing state leaves "CITY / ", which is trimmed to "CITY"; if both parts
                    // are empty the result is an empty string.
                    string linhaCidade =
                        $"{rd["cidade"]} / {rd["uf"]}"
                            .Trim(' ', '/', '-');

                    // The CNPJ is returned raw here and is formatted later by
                    // MontarDocumentoEmpresa.
                    return (
                        string.IsNullOrWhiteSpace(nomeEmpresa)
                            ? "SELVINIA GESTOR"
                            : nomeEmpresa.Trim().ToUpperInvariant(),
                        rd["cnpj"]?.ToString() ?? string.Empty,
                        rd["inscricao_estadual"]?.ToString() ?? string.Empty,
                        linhaEndereco.ToUpperInvariant(),
                        linhaCidade.ToUpperInvariant()
                    );
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, and execution falls through to the
                // fallback tuple.
                ErroTecnicoService.Registrar(
                    "FrmFuncionario.ObterDadosEmpresaCupomVale",
                    ex);
            }
            finally
            {
                con.FecharConexao();
            }

            return (
                "SELVINIA GESTOR",
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty
            );
        }

        /// <summary>
        /// Combines the formatted CNPJ with the state registration. The registration appears only
        /// next to a CNPJ, so a registration without a CNPJ gives an empty string and the header
        /// line is skipped.
        /// </summary>
        private static string MontarDocumentoEmpresa(
    string cnpj,
    string inscricaoEstadual)
        {
            string cnpjFormatado =
                DocumentoService.FormatarCpfCnpj(cnpj);

            string ie = (inscricaoEstadual ?? string.Empty).Trim();

            if (!string.IsNullOrWhiteSpace(cnpjFormatado) &&
                !string.IsNullOrWhiteSpace(ie))
            {
                return "CNPJ " + cnpjFormatado + " I.E. " + ie;
            }

            if (!string.IsNullOrWhiteSpace(cnpjFormatado))
            {
                return "CNPJ " + cnpjFormatado;
            }

            return string.Empty;
        }

        /// <summary>
        /// Tries these interpretations in order: a full date through TryDataAvulso, shown as
        /// dd/MM/yyyy; text starting with "SEMANA ", returned as is; the listed month/year
        /// patterns; a general date parse; and finally the month of dataMovimento. Every branch
        /// except the first two produces MM/yyyy, so a yyyy-MM value comes back as MM/yyyy.
        /// </summary>
        private string FormatarReferenciaVale(string competencia, DateTime dataMovimento)
        {
            string valor = (competencia ?? string.Empty).Trim();

            if (TryDataAvulso(valor, out DateTime dataAvulso))
            {
                return dataAvulso.ToString("dd/MM/yyyy", cultura);
            }

            if (valor.StartsWith("SEMANA ", StringComparison.OrdinalIgnoreCase))
            {
                return valor;
            }

            string[] formatos =
            {
                "MM/yyyy", "M/yyyy",
                "yyyy-MM", "yyyy/MM",
                "MM-yyyy", "M-yyyy"
            };

            if (DateTime.TryParseExact(
                    valor,
                    formatos,
                    cultura,
                    DateTimeStyles.None,
                    out DateTime competenciaData))
            {
                return competenciaData.ToString("MM/yyyy", cultura);
            }

            // The general parse keeps only the month and year, so a full date in another layout
            // still yields a month reference.
            if (DateTime.TryParse(
                    valor,
                    cultura,
                    DateTimeStyles.None,
                    out competenciaData))
            {
                return competenciaData.ToString("MM/yyyy", cultura);
            }

            // Reached for empty or unparseable input.
            return dataMovimento.ToString("MM/yyyy", cultura);
        }

        /// <summary>
        /// Spells a money amount in Portuguese. For example, 1234.56 gives reais 1234 and centavos
        /// 56, producing "mil e duzentos e trinta e quatro reais e cinquenta e seis centavos". Zero
        /// gives "zero real", and negative values get the prefix "menos".
        /// </summary>
        private static string ValorPorExtenso(decimal valor)
        {
            bool negativo = valor < 0m;
            // Decimal Math.Round defaults to banker's rounding, so 0.125 becomes 0.12 before the
            // amount is split into reais and centavos.
            valor = Math.Round(Math.Abs(valor), 2);

            long reais = (long)Math.Floor(valor);
            int centavos = (int)Math.Round((valor - reais) * 100m);

            if (centavos == 100)
            {
                reais++;
                centavos = 0;
            }

            var partes = new List<string>();

            partes.Add(
                reais == 0
                    ? "zero real"
                    : NumeroInteiroPorExtenso(reais) + (reais == 1 ? " real" : " reais"));

            if (centavos > 0)
            {
                partes.Add(
                    NumeroInteiroPorExtenso(centavos) +
                    (centavos == 1 ? " centavo" : " centavos"));
            }

            string texto = string.Join(" e ", partes);

            return negativo ? "menos " + texto : texto;
        }

        /// <summary>
        /// Splits the number into base-1000 groups, starting from the least significant. Zero
        /// groups are skipped, and each group is given its scale word by position: index 1 is
        /// thousand, 2 million, 3 billion. For example, 2000000 skips two zero groups and gives
        /// "dois milhões".
        /// </summary>
        private static string NumeroInteiroPorExtenso(long numero)
        {
            if (numero == 0) return "zero";

            string[] escalaSingular = { "", "mil", "milhão", "bilhão" };
            string[] escalaPlural = { "", "mil", "milhões", "bilhões" };

            var grupos = new List<string>();
            int indice = 0;

            while (numero > 0)
            {
                int grupo = (int)(numero % 1000);

                if (grupo > 0)
                {
                    string texto = TextoGrupoExtenso(grupo, indice, escalaSingular, escalaPlural);
                    // Inserting at the front puts the most significant group first in the final
                    // text.
                    grupos.Insert(0, texto);
                }

                numero /= 1000;
                indice++;
            }

            return UnirPartesExtenso(grupos);
        }

        /// <summary>
        /// Index 0 has no scale word. A lone thousand is written "mil" rather than "um mil".
        /// Otherwise a group of 1 takes the singular ("um milhão") and any other group the plural
        /// ("tres milhões").
        /// </summary>
        private static string TextoGrupoExtenso(
    int grupo,
    int indiceGrupo,
    string[] singular,
    string[] plural)
        {
            string texto = GrupoAte999PorExtenso(grupo);

            if (indiceGrupo == 0)
            {
                return texto;
            }

            if (indiceGrupo == 1 && grupo == 1)
            {
                return "mil";
            }

            return texto + " " + (grupo == 1 ? singular[indiceGrupo] : plural[indiceGrupo]);
        }

        /// <summary>
        /// Every group is joined with " e ", so 1001 becomes "mil e um".
        /// </summary>
        private static string UnirPartesExtenso(List<string> partes)
        {
            return string.Join(" e ", partes);
        }

        /// <summary>
        /// Spells 1 to 999. 100 is the special case "cem"; other values combine the hundreds word
        /// with either a 10-19 word or a tens word plus a units word, all joined with " e ". For
        /// example, 115 gives "cento e quinze" and 200 gives "duzentos". Zero gives an empty
        /// string, but every caller passes a value above zero.
        /// </summary>
        private static string GrupoAte999PorExtenso(int numero)
        {
            string[] unidades =
            {
                "", "um", "dois", "tres", "quatro",
                "cinco", "seis", "sete", "oito", "nove"
            };

            string[] dezenasEspeciais =
            {
                "dez", "onze", "doze", "treze", "quatorze",
                "quinze", "dezesseis", "dezessete",
                "dezoito", "dezenove"
            };

            string[] dezenas =
            {
                "", "", "vinte", "trinta", "quarenta",
                "cinquenta", "sessenta", "setenta",
                "oitenta", "noventa"
            };

            string[] centenas =
            {
                "", "cento", "duzentos", "trezentos", "quatrocentos",
                "quinhentos", "seiscentos", "setecentos",
                "oitocentos", "novecentos"
            };

            if (numero == 100) return "cem";

            var partes = new List<string>();

            int centena = numero / 100;
            int resto = numero % 100;

            if (centena > 0)
            {
                partes.Add(centenas[centena]);
            }

            if (resto >= 10 && resto < 20)
            {
                partes.Add(dezenasEspeciais[resto - 10]);
            }
            else
            {
                int dezena = resto / 10;
                int unidade = resto % 10;

                if (dezena > 0)
                    partes.Add(dezenas[dezena]);

                if (unidade > 0)
                    partes.Add(unidades[unidade]);
            }

            return string.Join(" e ", partes);
        }

        /// <summary>
        /// Builds the page version of the receipt as a FlowDocument with a header, a two-column
        /// field table, a declaration and two signature lines. Unlike the thermal drawing, it gets
        /// the company data from a separate query and decides the vale wording from the movement
        /// type text.
        /// </summary>
        private FlowDocument CriarDocumentoValeFuncionario(DataRowView movimento)
        {
            var empresa = ObterDadosEmpresaParaRecibo();

            string tipo = TextoMovimento(movimento, "tipo").Trim().ToUpperInvariant();
            string descricao = TextoMovimento(movimento, "descricao").Trim();
            decimal valor = DecimalMovimento(movimento, "valor");
            DateTime data = DataMovimento(movimento, "data_movimento");
            string competencia = TextoMovimento(movimento, "competencia").Trim();
            string forma = TextoMovimento(movimento, "forma_pagamento").Trim();
            string usuario = TextoMovimento(movimento, "usuario").Trim();
            string idMovimento = TextoMovimento(movimento, "id").Trim();

            string funcionario = string.IsNullOrWhiteSpace(txtNome.Text)
                ? "FUNCIONARIO"
                : txtNome.Text.Trim().ToUpperInvariant();

            // The CPF is read from the form's control and formatted; when the result is blank, the
            // CPF row is left out of the table.
            string cpf = DocumentoService.FormatarCpfCnpj(txtCpf.Text);
            // A blank role leaves the Cargo row out entirely, whereas the thermal receipt prints
            // NAO INFORMADO.
            string cargo = cbCargo.Text.Trim().ToUpperInvariant();

            var doc = new FlowDocument
            {
                PagePadding = new Thickness(45),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 12
            };

            Paragraph tituloEmpresa = new Paragraph(new Run(empresa.Nome))
            {
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 2)
            };
            doc.Blocks.Add(tituloEmpresa);

            if (!string.IsNullOrWhiteSpace(empresa.Cnpj))
            {
                Paragraph cnpj = new Paragraph(new Run("CNPJ: " + empresa.Cnpj))
                {
                    FontSize = 10,
                    TextAlignment = TextAlignment.Center,
                    Foreground = System.Windows.Media.Brushes.DimGray,
                    Margin = new Thickness(0, 0, 0, 14)
                };
                doc.Blocks.Add(cnpj);
            }

            // Any type whose text contains VALE, in any letter case, gets the advance title and
            // declaration; every other type gets the generic financial-movement wording.
            bool vale = tipo.Contains("VALE", StringComparison.OrdinalIgnoreCase);

            string tituloRecibo = vale
                ? "RECIBO DE VALE / ADIANTAMENTO"
                : "RECIBO DE MOVIMENTO FINANCEIRO";

            Paragraph titulo = new Paragraph(new Run(tituloRecibo))
            {
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 4, 0, 16)
            };
            doc.Blocks.Add(titulo);

            Table tabela = CriarTabelaRecibo();

            // Rows appear in the order they are added. Movement, employee, type, value and date
            // are always present; the other rows appear only when their value is non-blank.
            AdicionarLinhaRecibo(tabela, "Movimento No", string.IsNullOrWhiteSpace(idMovimento) ? "-" : idMovimento);
            AdicionarLinhaRecibo(tabela, "Funcionario", funcionario);
            if (!string.IsNullOrWhiteSpace(cpf)) AdicionarLinhaRecibo(tabela, "CPF", cpf);
            if (!string.IsNullOrWhiteSpace(cargo)) AdicionarLinhaRecibo(tabela, "Cargo", cargo);
            AdicionarLinhaRecibo(tabela, "Tipo", tipo);
            AdicionarLinhaRecibo(tabela, "Valor", Moeda(valor));
            // With no culture given, the "/" in the format is replaced by the current culture's
            // date separator.
            AdicionarLinhaRecibo(tabela, "Data", data.ToString("dd/MM/yyyy"));
            // The period is shown through FormatarCompetenciaExibicao, not through the
            // FormatarReferenciaVale normalisation used by the thermal receipt.
            if (!string.IsNullOrWhiteSpace(competencia)) AdicionarLinhaRecibo(tabela, "Período", FormatarCompetenciaExibicao(competencia));
            if (!string.IsNullOrWhiteSpace(forma)) AdicionarLinhaRecibo(tabela, "Forma", forma);
            if (!string.IsNullOrWhiteSpace(descricao)) AdicionarLinhaRecibo(tabela, "Descricao", descricao);
            if (!string.IsNullOrWhiteSpace(usuario)) AdicionarLinhaRecibo(tabela, "Lancado por", usuario);

            doc.Blocks.Add(tabela);

            string textoDeclaracao = vale
                ? $"Declaro que recebi de {empresa.Nome} o valor de {Moeda(valor)} referente a vale/adiantamento, autorizando o controle e desconto conforme combinado."
                : "Declaro ciencia e concordancia com o movimento financeiro acima, no valor de " + Moeda(valor) + ".";

            Paragraph declaracao = new Paragraph(new Run(textoDeclaracao))
            {
                TextAlignment = TextAlignment.Justify,
                Margin = new Thickness(0, 18, 0, 30)
            };
            doc.Blocks.Add(declaracao);

            // The emission time is the moment the document is built.
            Paragraph dataEmissao = new Paragraph(new Run($"Emitido em {DateTime.Now:dd/MM/yyyy HH:mm}"))
            {
                FontSize = 10,
                Foreground = System.Windows.Media.Brushes.DimGray,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0, 0, 0, 44)
            };
            doc.Blocks.Add(dataEmissao);

            doc.Blocks.Add(CriarLinhaAssinatura("Assinatura do funcionario"));
            doc.Blocks.Add(CriarLinhaAssinatura("Assinatura do responsavel"));

            return doc;
        }

        /// <summary>
        /// Uses the form's shared con field and the config_fiscal row with id 1. In the SQL, NULLIF
        /// turns empty names into NULL so COALESCE moves on to the legal name and then to the fixed
        /// fallback. The CNPJ is returned already formatted. A missing row or an error returns the
        /// fallback name with an empty CNPJ.
        /// </summary>
        private (string Nome, string Cnpj) ObterDadosEmpresaParaRecibo()
        {
            try
            {
                con.AbrirConexao();

                string sql = @"
SELECT COALESCE(NULLIF(nome_fantasia, ''), NULLIF(razao_social, ''), 'SELVINIA GESTOR') AS nome,
       IFNULL(cnpj, '') AS cnpj
FROM config_fiscal
WHERE id = 1
LIMIT 1";

                using MySqlCommand cmd = new MySqlCommand(sql, con.con);
                using MySqlDataReader rd = cmd.ExecuteReader();

                if (rd.Read())
                {
                    string nome = rd["nome"]?.ToString() ?? "SELVINIA GESTOR";
                    string cnpj = DocumentoService.FormatarCpfCnpj(rd["cnpj"]?.ToString());

                    return (nome.Trim().ToUpperInvariant(), cnpj);
                }
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("FrmFuncionario.ObterDadosEmpresaParaRecibo", ex);
            }
            finally
            {
                con.FecharConexao();
            }

            return ("SELVINIA GESTOR", string.Empty);
        }

        /// <summary>
        /// Two columns: a fixed 145-unit label column and a star-sized value column that takes the
        /// rest of the page width.
        /// </summary>
        private static Table CriarTabelaRecibo()
        {
            Table tabela = new Table
            {
                CellSpacing = 0,
                Margin = new Thickness(0, 0, 0, 12)
            };

            tabela.Columns.Add(new TableColumn { Width = new GridLength(145) });
            tabela.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });

            return tabela;
        }

        /// <summary>
        /// Puts every row into a single row group, created on the first call. The label is bold and
        /// followed by a colon, and both cells get the same padding and a thin light-grey bottom
        /// border. A null value is shown as empty.
        /// </summary>
        private static void AdicionarLinhaRecibo(Table tabela, string campo, string valor)
        {
            TableRowGroup grupo;

            if (tabela.RowGroups.Count == 0)
            {
                grupo = new TableRowGroup();
                tabela.RowGroups.Add(grupo);
            }
            else
            {
                grupo = tabela.RowGroups[0];
            }

            TableRow linha = new TableRow();

            linha.Cells.Add(new TableCell(new Paragraph(new Run(campo + ":")))
            {
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(6),
                BorderBrush = System.Windows.Media.Brushes.LightGray,
                BorderThickness = new Thickness(0, 0, 0, .5)
            });

            linha.Cells.Add(new TableCell(new Paragraph(new Run(valor ?? string.Empty)))
            {
                Padding = new Thickness(6),
                BorderBrush = System.Windows.Media.Brushes.LightGray,
                BorderThickness = new Thickness(0, 0, 0, .5)
            });

            grupo.Rows.Add(linha);
        }

        /// <summary>
        /// A centred paragraph holding an underscore line, a line break and a smaller caption, with
        /// margins that keep space for a handwritten signature.
        /// </summary>
        private static Paragraph CriarLinhaAssinatura(string legenda)
        {
            Paragraph paragrafo = new Paragraph
            {
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 12, 0, 26)
            };

            paragrafo.Inlines.Add(new Run("____________________________________________"));
            paragrafo.Inlines.Add(new LineBreak());
            paragrafo.Inlines.Add(new Run(legenda)
            {
                FontSize = 10
            });

            return paragrafo;
        }

        /// <summary>
        /// A missing column or DBNull gives an empty string, so callers can call Trim and
        /// ToUpperInvariant without null checks.
        /// </summary>
        private string TextoMovimento(DataRowView linha, string coluna)
        {
            if (!linha.Row.Table.Columns.Contains(coluna) || linha[coluna] == DBNull.Value)
            {
                return string.Empty;
            }

            return linha[coluna]?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// A missing column or DBNull gives 0. String values are converted using cultura, and text
        /// that is not numeric makes Convert throw a FormatException.
        /// </summary>
        private decimal DecimalMovimento(DataRowView linha, string coluna)
        {
            if (!linha.Row.Table.Columns.Contains(coluna) || linha[coluna] == DBNull.Value)
            {
                return 0m;
            }

            return Convert.ToDecimal(linha[coluna], cultura);
        }

        /// <summary>
        /// A missing column or DBNull gives today's date. String values are converted using
        /// cultura, so the receipt date and the fallback reference month both come from here.
        /// </summary>
        private DateTime DataMovimento(DataRowView linha, string coluna)
        {
            if (!linha.Row.Table.Columns.Contains(coluna) || linha[coluna] == DBNull.Value)
            {
                return DateTime.Today;
            }

            return Convert.ToDateTime(linha[coluna], cultura);
        }
    }
}
