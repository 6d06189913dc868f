/*
 * Draws two kinds of thermal-printer receipt onto a GDI+ Graphics surface: a cash movement voucher
 * built from loose parameters, and a full consumer sales receipt built from a CupomDanfeModel.
 * Both public drawing methods move an integer cursor y down the page. Each helper takes the
 * current y, draws its text, and returns the y just below it, so sections stack in call order and
 * the final return value is the total height used. Page width comes from the Graphics clip bounds,
 * and the compacto flag shrinks fonts, margins and gaps together. Wrapping, centering, separators
 * and label/value rows go through ThermalPrintHelper, quantity text through QuantidadeFormatador,
 * and QR images through QRCoder.
 */
using QRCoder;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace Pdv_2._0.Services;

/// <summary>
/// Stateless helper class: the culture below is its only field, and every method works only on its
/// arguments and the Graphics it is given.
/// </summary>
internal static class CupomDanfeLayout
{
    /// <summary>
    /// Fixed pt-BR culture for every amount, count and date, so output does not depend on machine
    /// settings; "N2" renders 1234.5m as "1.234,50".
    /// </summary>
    private static readonly CultureInfo Brasil = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Draws the voucher from top to bottom: upper-cased company and optional CNPJ, the
    /// "COMPROVANTE DE" title and non-fiscal notice, then number, cash register and timestamp, the
    /// value in the large font, destination and reason, the responsible user, and finally a
    /// signature line. Returns the y after the bottom padding, which is the height consumed.
    /// empresa, tipo, destino, motivo and usuario are upper-cased directly, so none of them may be
    /// null; cnpj may be null because FormatCpfCnpj handles it.
    /// </summary>
    public static int DrawMovimentacaoCaixa(
        Graphics g,
        bool compacto,
        string empresa,
        string cnpj,
        string tipo,
        long numero,
        int caixa,
        DateTime dataHora,
        decimal valor,
        string destino,
        string motivo,
        string usuario)
    {
        // Fonts are disposed when the method returns; the compact sizes are roughly 80–85% of the
        // normal ones.
        using var titulo = new Font("Arial", compacto ? 7.3f : 8.8f, FontStyle.Bold);
        using var subtitulo = new Font("Arial", compacto ? 6.5f : 7.4f, FontStyle.Bold);
        using var legal = new Font("Arial", compacto ? 5.6f : 6.3f, FontStyle.Bold);
        using var fonte = new Font("Consolas", compacto ? 6.5f : 7.2f, FontStyle.Bold);
        using var total = new Font("Arial", compacto ? 8.4f : 10.2f, FontStyle.Bold);

        // Width is the clip width rounded and kept at least 1. With a 280 px clip and margin 12,
        // the usable width is 280 - 24 = 256.
        var larguraCupom = Math.Max(1, (int)Math.Round(g.VisibleClipBounds.Width));
        var margem = compacto ? 8 : 12;
        var larguraUtil = Math.Max(1, larguraCupom - (margem * 2));
        // Each row step is the font height rounded up plus a small gap, for example 11.3 px + 5 =
        // 17.
        var alturaLinha = LineHeight(g, titulo, compacto ? 4 : 5);
        var alturaSubtitulo = LineHeight(g, subtitulo, compacto ? 4 : 5);
        var alturaLegal = LineHeight(g, legal, compacto ? 4 : 5);
        var alturaFonte = LineHeight(g, fonte, compacto ? 4 : 5);
        var alturaTotal = LineHeight(g, total, compacto ? 5 : 6);

        var y = compacto ? 8 : 10;
        y = DrawCenteredWrapped(g, empresa.ToUpperInvariant(), titulo, y, larguraCupom, larguraUtil, margem, alturaLinha);
        var cnpjFormatado = FormatCpfCnpj(cnpj);
        // Formatting blank or null input gives an empty string, so the CNPJ row is skipped instead
        // of printing "CNPJ: ".
        if (!string.IsNullOrWhiteSpace(cnpjFormatado))
        {
            y = DrawCenteredWrapped(g, $"CNPJ: {cnpjFormatado}", subtitulo, y, larguraCupom, larguraUtil, margem, alturaSubtitulo);
        }

        // DrawSeparator does not return a position, so after each separator the cursor is moved by
        // hand, by one body line plus 1 px.
        y += compacto ? 3 : 5;
        DrawSeparator(g, fonte, margem, y, larguraUtil);
        y += alturaFonte + 1;
        y = DrawCenteredWrapped(g, $"COMPROVANTE DE {tipo.ToUpperInvariant()}", subtitulo, y, larguraCupom, larguraUtil, margem, alturaSubtitulo);
        y = DrawCenteredWrapped(g, "DOCUMENTO NAO FISCAL", legal, y, larguraCupom, larguraUtil, margem, alturaLegal);
        DrawSeparator(g, fonte, margem, y, larguraUtil);
        y += alturaFonte + 1;

        y = DrawWrappedLeft(g, $"NUMERO: {numero}", fonte, margem, larguraUtil, y, alturaFonte);
        y = DrawWrappedLeft(g, $"CAIXA: {caixa}", fonte, margem, larguraUtil, y, alturaFonte);
        y = DrawWrappedLeft(g, $"DATA/HORA: {dataHora.ToString("dd/MM/yyyy HH:mm:ss", Brasil)}", fonte, margem, larguraUtil, y, alturaFonte);
        DrawSeparator(g, fonte, margem, y, larguraUtil);
        y += alturaFonte + 1;
        y = DrawValueLine(g, "VALOR", $"R$ {Amount(valor)}", total, margem, larguraUtil, y, alturaTotal);
        DrawSeparator(g, fonte, margem, y, larguraUtil);
        y += alturaFonte + 1;
        y = DrawWrappedLeft(g, $"DESTINO: {destino.ToUpperInvariant()}", fonte, margem, larguraUtil, y, alturaFonte);
        y = DrawWrappedLeft(g, $"MOTIVO: {motivo.ToUpperInvariant()}", fonte, margem, larguraUtil, y, alturaFonte);
        DrawSeparator(g, fonte, margem, y, larguraUtil);
        y += alturaFonte + 1;
        y = DrawWrappedLeft(g, $"USUARIO RESPONSAVEL: {usuario.ToUpperInvariant()}", subtitulo, margem, larguraUtil, y, alturaSubtitulo);

        // Leaves room for a handwritten signature, then draws a rule inset from both margins; with
        // width 280 in normal mode it runs from x 77 to x 203.
        y += compacto ? 30 : 38;
        g.DrawLine(Pens.Black, margem + (compacto ? 45 : 65), y, larguraCupom - margem - (compacto ? 45 : 65), y);
        y += compacto ? 5 : 7;
        y = DrawCenteredWrapped(g, "ASSINATURA", legal, y, larguraCupom, larguraUtil, margem, alturaLegal);
        return y + (compacto ? 12 : 16);
    }

    /// <summary>
    /// Draws the consumer receipt, with each section shown only when its model fields are filled:
    /// header, document title, items table, totals, optional fiado balance, payments, change,
    /// access key, consumer, document number/protocol, QR code, messages and footer. imagemWhatsApp
    /// caps the QR code at a smaller size and adds more bottom padding. Returns the total height
    /// drawn.
    /// </summary>
    public static int Draw(Graphics g, CupomDanfeModel model, bool compacto, bool imagemWhatsApp = false)
    {
        using var titulo = new Font("Arial", compacto ? 7.3f : 8.8f, FontStyle.Bold);
        using var subtitulo = new Font("Arial", compacto ? 6.5f : 7.4f, FontStyle.Bold);
        using var legal = new Font("Arial", compacto ? 5.6f : 6.3f, FontStyle.Bold);
        using var fonte = new Font("Consolas", compacto ? 6.5f : 7.2f, FontStyle.Bold);
        using var fonteItens = new Font("Consolas", compacto ? 6.7f : 7.5f, FontStyle.Bold);
        using var fonteDocumento = new Font("Arial", compacto ? 6.8f : 7.8f, FontStyle.Bold);
        using var total = new Font("Arial", compacto ? 8.4f : 10.2f, FontStyle.Bold);
        using var fonteMenor = new Font("Arial", compacto ? 5.3f : 5.9f, FontStyle.Bold);
        var larguraCupom = Math.Max(1, (int)Math.Round(g.VisibleClipBounds.Width));
        var margem = compacto ? 8 : 12;
        var larguraUtil = Math.Max(1, larguraCupom - (margem * 2));
        var alturaLinha = LineHeight(g, titulo, compacto ? 4 : 5);
        var alturaSubtitulo = LineHeight(g, subtitulo, compacto ? 4 : 5);
        var alturaLegal = LineHeight(g, legal, compacto ? 4 : 5);
        var alturaFonte = LineHeight(g, fonte, compacto ? 4 : 5);
        var alturaFonteItens = LineHeight(g, fonteItens, compacto ? 4 : 5);
        var alturaTotal = LineHeight(g, total, compacto ? 5 : 6);
        var alturaMenor = LineHeight(g, fonteMenor, compacto ? 4 : 5);

        var y = compacto ? 8 : 10;
        // Optional status banner, printed above the company name.
        if (!string.IsNullOrWhiteSpace(model.FaixaStatus))
        {
            y = DrawCenteredWrapped(g, model.FaixaStatus.ToUpperInvariant(), subtitulo, y, larguraCupom, larguraUtil, margem, alturaSubtitulo);
        }

        y = DrawCenteredWrapped(g, model.Empresa.ToUpperInvariant(), titulo, y, larguraCupom, larguraUtil, margem, alturaLinha);
        // CNPJ and state registration are merged into a single line; the line is skipped when both
        // are empty.
        var cnpjIe = MontarCnpjIe(model.Cnpj, model.InscricaoEstadual);
        if (!string.IsNullOrWhiteSpace(cnpjIe))
        {
            y = DrawCenteredWrapped(g, cnpjIe, subtitulo, y, larguraCupom, larguraUtil, margem, alturaSubtitulo);
        }

        if (!string.IsNullOrWhiteSpace(model.Endereco))
        {
            y = DrawCenteredWrapped(g, model.Endereco.ToUpperInvariant(), subtitulo, y, larguraCupom, larguraUtil, margem, alturaSubtitulo);
        }

        if (!string.IsNullOrWhiteSpace(model.CidadeUf))
        {
            y = DrawCenteredWrapped(g, model.CidadeUf.ToUpperInvariant(), subtitulo, y, larguraCupom, larguraUtil, margem, alturaSubtitulo);
        }

        y += compacto ? 3 : 5;
        DrawSeparator(g, fonte, margem, y, larguraUtil);
        y += alturaFonte + 1;
        y = DrawCenteredWrapped(g, model.DocumentoTitulo, fonteDocumento, y, larguraCupom, larguraUtil, margem, alturaSubtitulo);
        // Blank subtitles are skipped so they do not take up empty rows.
        foreach (var subtitulo2 in model.DocumentoSubtitulos.Where(s => !string.IsNullOrWhiteSpace(s)))
        {
            y = DrawCenteredWrapped(g, subtitulo2, legal, y, larguraCupom, larguraUtil, margem, alturaLegal);
        }

        DrawSeparator(g, fonte, margem, y, larguraUtil);
        y += alturaFonte + 1;
        y = DrawCenteredWrapped(g, model.SecaoItensTitulo.ToUpperInvariant(), fonteDocumento, y, larguraCupom, larguraUtil, margem, alturaSubtitulo);
        // Item rows step by the item font's height, not by the body font used for the summary rows
        // that follow.
        y = DrawItens(g, model.Itens, legal, fonte, fonteItens, margem, larguraUtil, y, alturaFonteItens, compacto);
        DrawSeparator(g, fonte, margem, y, larguraUtil);
        y += alturaFonte + 1;
        // An explicit QuantidadeTotalItens replaces the row count; if it is null and there are 3
        // items, "3" is printed.
        y = DrawValueLine(g, "QTD. TOTAL DE ITENS", (model.QuantidadeTotalItens ?? model.Itens.Count).ToString(Brasil), fonte, margem, larguraUtil, y, alturaFonte);
        y = DrawValueLine(g, "VALOR DOS PRODUTOS", Amount(model.ValorProdutos), fonte, margem, larguraUtil, y, alturaFonte);
        y = DrawValueLine(g, "DESCONTO", Amount(model.Desconto), fonte, margem, larguraUtil, y, alturaFonte);
        y = DrawValueLine(g, "OUTRAS DESPESAS", Amount(model.OutrasDespesas), fonte, margem, larguraUtil, y, alturaFonte);
        y += 1;
        // The grand total is drawn without a helper: the label at the margin and the amount
        // right-aligned in a box spanning the usable width. Because plain DrawString does not move
        // the cursor, y is moved by alturaTotal only after both strings are drawn.
        using (var formatoDireita = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Near })
        {
            var bounds = new RectangleF(margem, y, larguraUtil, alturaTotal + 2);
            g.DrawString("VALOR TOTAL R$", total, Brushes.Black, margem, y);
            g.DrawString(Amount(model.ValorTotal), total, Brushes.Black, bounds, formatoDireita);
        }

        y += alturaTotal;
        // The fiado block appears only when an amount already paid is given; a null remaining
        // balance prints as 0,00.
        if (model.ValorPagoFiado is not null)
        {
            y += compacto ? 2 : 3;
            y = DrawValueLine(g, "JA PAGO NO FIADO", Amount(model.ValorPagoFiado.Value), fonteItens, margem, larguraUtil, y, alturaFonte);
            y = DrawValueLine(g, "SALDO RESTANTE", Amount(model.SaldoRestanteFiado ?? 0m), fonteItens, margem, larguraUtil, y, alturaFonte);
        }

        DrawSeparator(g, fonte, margem, y, larguraUtil);
        y += alturaFonte + 1;
        // Payments header with the label on the left and "Valor Pago" on the right, drawn in the
        // same way as the total; it steps by the subtitle height even though the smaller legal
        // font is used.
        using (var formato = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Near })
        {
            var bounds = new RectangleF(margem, y, larguraUtil, alturaSubtitulo + 2);
            g.DrawString("FORMAS DE PAGAMENTO", legal, Brushes.Black, margem, y);
            g.DrawString("Valor Pago", legal, Brushes.Black, bounds, formato);
        }

        y += alturaSubtitulo;
        // Payments with zero or negative value are left out; false keeps each description's
        // original case.
        foreach (var pagamento in model.Pagamentos.Where(p => p.Valor > 0))
        {
            y = DrawValueLine(g, pagamento.Descricao, Amount(pagamento.Valor), fonte, margem, larguraUtil, y, alturaFonte, false);
        }

        // The change line is printed only for a positive amount.
        if (model.Troco > 0)
        {
            y = DrawValueLine(g, "TROCO", Amount(model.Troco), fonteItens, margem, larguraUtil, y, alturaFonte);
        }

        // The access key block appears only when a key is present. The lookup URL inside it is
        // optional, and the key is printed in groups of four digits.
        if (!string.IsNullOrWhiteSpace(model.ChaveAcesso))
        {
            DrawSeparator(g, fonte, margem, y, larguraUtil);
            y += alturaFonte + 1;
            y = DrawCenteredWrapped(g, "CONSULTA PELA CHAVE DE ACESSO:", fonteDocumento, y, larguraCupom, larguraUtil, margem, alturaSubtitulo);
            if (!string.IsNullOrWhiteSpace(model.UrlConsulta))
            {
                y = DrawCenteredWrapped(g, model.UrlConsulta, fonteMenor, y, larguraCupom, larguraUtil, margem, alturaMenor);
            }

            y = DrawCenteredWrapped(g, "CHAVE DE ACESSO", fonteDocumento, y, larguraCupom, larguraUtil, margem, alturaSubtitulo);
            y = DrawCenteredWrapped(g, FormatAccessKey(model.ChaveAcesso), fonte, y, larguraCupom, larguraUtil, margem, alturaFonte);
        }

        DrawSeparator(g, fonte, margem, y, larguraUtil);
        y += alturaFonte + 1;

        y = DrawCenteredWrapped(g, "CONSUMIDOR", fonteDocumento, y, larguraCupom, larguraUtil, margem, alturaSubtitulo);
        // A blank consumer name is printed as "NAO IDENTIFICADO".
        var consumidor = string.IsNullOrWhiteSpace(model.ConsumidorNome) ? "NAO IDENTIFICADO" : model.ConsumidorNome;
        y = DrawCenteredWrapped(g, $"NOME: {consumidor.ToUpperInvariant()}", subtitulo, y, larguraCupom, larguraUtil, margem, alturaSubtitulo);
        if (!string.IsNullOrWhiteSpace(model.ConsumidorDocumento))
        {
            y = DrawCenteredWrapped(g, $"DOC: {FormatCpfCnpj(model.ConsumidorDocumento)}", subtitulo, y, larguraCupom, larguraUtil, margem, alturaSubtitulo);
        }

        // The document block needs a number or a date; a series alone does not open it.
        if (!string.IsNullOrWhiteSpace(model.NumeroDocumento) ||
            model.DataHoraDocumento.HasValue)
        {
            DrawSeparator(g, fonte, margem, y, larguraUtil);
            y += alturaFonte + 1;
            // Builds the heading from number and series: number 123 with series 1 gives "No 123
            // Serie 1", series 1 alone gives "SERIE 1", and number 123 alone gives "No 123".
            var cabecalhoDocumento = string.Empty;
            if (!string.IsNullOrWhiteSpace(model.NumeroDocumento))
            {
                cabecalhoDocumento = $"No {model.NumeroDocumento}";
            }

            if (!string.IsNullOrWhiteSpace(model.Serie))
            {
                cabecalhoDocumento = string.IsNullOrWhiteSpace(cabecalhoDocumento)
                    ? $"SERIE {model.Serie}"
                    : $"{cabecalhoDocumento} Serie {model.Serie}";
            }

            if (!string.IsNullOrWhiteSpace(cabecalhoDocumento))
            {
                y = DrawCenteredWrapped(g, cabecalhoDocumento, total, y, larguraCupom, larguraUtil, margem, alturaTotal);
            }

            if (model.DataHoraDocumento.HasValue)
            {
                y = DrawCenteredWrapped(
                    g,
                    $"{model.DataHoraDocumento.Value.ToString("dd/MM/yyyy HH:mm:ss", Brasil)} - Via Consumidor",
                    fonteDocumento,
                    y,
                    larguraCupom,
                    larguraUtil,
                    margem,
                    alturaSubtitulo);
            }

            // The authorization protocol prints on its own line after its label, followed by its
            // timestamp when one is set.
            if (!string.IsNullOrWhiteSpace(model.Protocolo))
            {
                y = DrawCenteredWrapped(g, "PROTOCOLO DE AUTORIZACAO", legal, y, larguraCupom, larguraUtil, margem, alturaLegal);
                var complemento = model.Protocolo;
                if (model.DataHoraProtocolo.HasValue)
                {
                    complemento = $"{complemento} - {model.DataHoraProtocolo.Value.ToString("dd/MM/yyyy HH:mm:ss", Brasil)}";
                }

                y = DrawCenteredWrapped(g, complemento, legal, y, larguraCupom, larguraUtil, margem, alturaLegal);
            }
        }

        // QR section; DrawQrCode returns a float, which is rounded up so the integer cursor never
        // moves back into the image.
        if (!string.IsNullOrWhiteSpace(model.QrCodePayload))
        {
            DrawSeparator(g, fonte, margem, y, larguraUtil);
            y += alturaFonte + 1;
            y = DrawCenteredWrapped(g, "Consulta via leitor de QR Code", subtitulo, y, larguraCupom, larguraUtil, margem, alturaSubtitulo);
            y = (int)Math.Ceiling(DrawQrCode(g, model.QrCodePayload, larguraCupom, larguraUtil, y, compacto, imagemWhatsApp));
        }

        y += compacto ? 4 : 6;
        // When no message is given, a fixed placeholder is printed so this area is never empty.
        var mensagemInteresse = string.IsNullOrWhiteSpace(model.MensagemInteresse)
            ? "AREA DE MENSAGEM DE INTERESSE DO CONTRIBUINTE"
            : model.MensagemInteresse.ToUpperInvariant();
        y = DrawCenteredWrapped(g, mensagemInteresse, fonteMenor, y, larguraCupom, larguraUtil, margem, alturaMenor);
        // The tax total line appears only for a positive amount.
        if (model.ValorTributos > 0)
        {
            y = DrawCenteredWrapped(
                g,
                $"Inf. dos Tributos Totais Incidentes (Lei Federal): {Amount(model.ValorTributos)}",
                fonteMenor,
                y,
                larguraCupom,
                larguraUtil,
                margem,
                alturaMenor);
        }

        // Marks the receipt as a test print when the model flags the homologation environment.
        if (model.AmbienteHomologacao)
        {
            y = DrawCenteredWrapped(g, "NFC-E EMITIDO PARA TESTE DE IMPRESSAO", fonteDocumento, y, larguraCupom, larguraUtil, margem, alturaSubtitulo);
        }

        if (!string.IsNullOrWhiteSpace(model.RodapeLivre))
        {
            y = DrawCenteredWrapped(g, model.RodapeLivre, fonteMenor, y, larguraCupom, larguraUtil, margem, alturaMenor);
        }

        // Extra bottom padding is added last; it is part of the returned height.
        return y + (imagemWhatsApp ? 24 : 10);
    }

    /// <summary>
    /// Keeps only characters accepted by char.IsDigit; null, empty or whitespace input returns an
    /// empty string. "12.345-6" gives "123456".
    /// </summary>
    public static string OnlyDigits(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : new string(value.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Masks by digit count: 11 digits use the CPF pattern and 14 use the CNPJ pattern, for example
    /// "12345678000195" becomes "12.345.678/0001-95". The escaped punctuation is literal, and the
    /// "0" placeholders keep leading zeros, so 01234567890 becomes "012.345.678-90". Any other
    /// length returns the input trimmed, and null returns an empty string.
    /// </summary>
    public static string FormatCpfCnpj(string? value)
    {
        var digits = OnlyDigits(value);
        return digits.Length switch
        {
            11 => Convert.ToUInt64(digits).ToString(@"000\.000\.000\-00", Brasil),
            14 => Convert.ToUInt64(digits).ToString(@"00\.000\.000\/0000\-00", Brasil),
            _ => value?.Trim() ?? string.Empty
        };
    }

    /// <summary>
    /// Lays out the items table. Each numeric column is as wide as its widest cell plus 6 px, but
    /// never below a fixed floor; DefaultIfEmpty lets an empty list fall back to those floors
    /// instead of throwing. The description column gets whatever width remains, at least 90. With
    /// usable width 256 in normal mode and all floors used, 256 - 254 - 12 is negative, so 90 is
    /// taken. Returns y below the last row.
    /// </summary>
    private static int DrawItens(
        Graphics g,
        IReadOnlyList<CupomDanfeItem> itens,
        Font fonteCabecalho,
        Font fonteCorpo,
        Font fonteCorpoForte,
        int margem,
        int larguraUtil,
        int y,
        int linhaItem,
        bool compacto)
    {
        var padding = compacto ? 2f : 3f;
        var larguraCodigo = Math.Max(compacto ? 50f : 64f, itens
            .Select(i => g.MeasureString(FormatQuantity(i.Quantidade, i.Unidade), fonteCorpo).Width)
            .DefaultIfEmpty(0f)
            .Max() + 6f);
        var larguraUnidade = Math.Max(compacto ? 30f : 38f, itens
            .Select(i => g.MeasureString(string.IsNullOrWhiteSpace(i.Unidade) ? "UN" : i.Unidade.ToUpperInvariant(), fonteCorpo).Width)
            .DefaultIfEmpty(0f)
            .Max() + 6f);
        var larguraUnitario = Math.Max(compacto ? 58f : 74f, itens
            .Select(i => g.MeasureString(i.ValorUnitario.ToString("N2", Brasil), fonteCorpo).Width)
            .DefaultIfEmpty(0f)
            .Max() + 6f);
        var larguraTotal = Math.Max(compacto ? 60f : 78f, itens
            .Select(i => g.MeasureString(i.ValorTotal.ToString("N2", Brasil), fonteCorpoForte).Width)
            .DefaultIfEmpty(0f)
            .Max() + 6f);
        var larguraCodigoDescricao = Math.Max(90f, larguraUtil - larguraCodigo - larguraUnidade - larguraUnitario - larguraTotal - (padding * 4));

        // Each column starts where the previous one ends, plus the padding, moving left to right
        // from the margin.
        var xCodigo = (float)margem;
        var xQtd = xCodigo + larguraCodigoDescricao + padding;
        var xUn = xQtd + larguraCodigo + padding;
        var xVlrUn = xUn + larguraUnidade + padding;
        var xVlrTot = xVlrUn + larguraUnitario + padding;

        // NoWrap keeps each numeric cell on one line inside its fixed-width box.
        using var formatoDireita = new StringFormat
        {
            Alignment = StringAlignment.Far,
            LineAlignment = StringAlignment.Near,
            FormatFlags = StringFormatFlags.NoWrap
        };
        using var formatoCentro = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Near,
            FormatFlags = StringFormatFlags.NoWrap
        };

        // The header row uses the same x positions and formats as the data cells, so the labels
        // line up with their columns.
        g.DrawString(compacto ? "COD/DESCRICAO" : "CODIGO DESCRICAO", fonteCabecalho, Brushes.Black, xCodigo, y);
        g.DrawString("QTD", fonteCabecalho, Brushes.Black, new RectangleF(xQtd, y, larguraCodigo, linhaItem), formatoDireita);
        g.DrawString("UN", fonteCabecalho, Brushes.Black, new RectangleF(xUn, y, larguraUnidade, linhaItem), formatoCentro);
        g.DrawString(compacto ? "V.UN" : "VLUN", fonteCabecalho, Brushes.Black, new RectangleF(xVlrUn, y, larguraUnitario, linhaItem), formatoDireita);
        g.DrawString(compacto ? "TOTAL" : "VLTOT", fonteCabecalho, Brushes.Black, new RectangleF(xVlrTot, y, larguraTotal, linhaItem), formatoDireita);
        y += linhaItem;

        foreach (var item in itens)
        {
            // Code and description are joined, then wrapped to the description column's width. The
            // quantity, unit and amount cells are drawn only on the first wrapped line, and every
            // wrapped line moves y by one item row.
            var codigo = string.IsNullOrWhiteSpace(item.Codigo) ? string.Empty : item.Codigo.Trim();
            var descricao = (item.Descricao ?? string.Empty).Trim().ToUpperInvariant();
            var linhaDescricao = string.IsNullOrWhiteSpace(codigo) ? descricao : $"{codigo} {descricao}";
            var linhas = ThermalPrintHelper.WrapText(g, linhaDescricao, fonteCorpoForte, larguraCodigoDescricao);
            for (var i = 0; i < linhas.Count; i++)
            {
                g.DrawString(linhas[i], fonteCorpoForte, Brushes.Black, xCodigo, y);

                if (i == 0)
                {
                    g.DrawString(FormatQuantity(item.Quantidade, item.Unidade), fonteCorpo, Brushes.Black, new RectangleF(xQtd, y, larguraCodigo, linhaItem + 2), formatoDireita);
                    g.DrawString(string.IsNullOrWhiteSpace(item.Unidade) ? "UN" : item.Unidade.ToUpperInvariant(), fonteCorpo, Brushes.Black, new RectangleF(xUn, y, larguraUnidade, linhaItem + 2), formatoCentro);
                    g.DrawString(item.ValorUnitario.ToString("N2", Brasil), fonteCorpo, Brushes.Black, new RectangleF(xVlrUn, y, larguraUnitario, linhaItem + 2), formatoDireita);
                    g.DrawString(item.ValorTotal.ToString("N2", Brasil), fonteCorpoForte, Brushes.Black, new RectangleF(xVlrTot, y, larguraTotal, linhaItem + 2), formatoDireita);
                }

                y += linhaItem;
            }
        }

        return y;
    }

    /// <summary>
    /// Wraps text to the usable width and centers each line across the full receipt width. The
    /// helper's returned position becomes the next y, rounded up. Null text is treated as an empty
    /// string.
    /// </summary>
    private static int DrawCenteredWrapped(Graphics g, string text, Font font, int y, int larguraCupom, int larguraUtil, int margem, int alturaLinha)
    {
        foreach (var linha in ThermalPrintHelper.WrapText(g, text ?? string.Empty, font, larguraUtil))
        {
            y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, linha, font, y, larguraCupom, alturaLinha));
        }

        return y;
    }

    /// <summary>
    /// Left-aligned counterpart: each wrapped line is drawn at the margin, and y moves by a fixed
    /// row height per line.
    /// </summary>
    private static int DrawWrappedLeft(Graphics g, string text, Font font, int margem, int larguraUtil, int y, int alturaLinha)
    {
        foreach (var linha in ThermalPrintHelper.WrapText(g, text ?? string.Empty, font, larguraUtil))
        {
            g.DrawString(linha, font, Brushes.Black, margem, y);
            y += alturaLinha;
        }

        return y;
    }

    /// <summary>
    /// Rounds the font height up before adding the gap, and never returns less than 1, so every row
    /// advances the cursor.
    /// </summary>
    private static int LineHeight(Graphics g, Font font, int padding)
    {
        return Math.Max(1, (int)Math.Ceiling(font.GetHeight(g)) + padding);
    }

    /// <summary>
    /// Passes the call to ThermalPrintHelper with 0 as the extra numeric argument, and rounds the
    /// returned float position up to an integer.
    /// </summary>
    private static int DrawValueLine(Graphics g, string titulo, string valor, Font fonte, int margem, int larguraUtil, int y, int alturaLinha, bool uppercaseTitle = true)
    {
        return (int)Math.Ceiling(ThermalPrintHelper.DrawValueLine(g, titulo, valor, fonte, margem, larguraUtil, y, alturaLinha, 0f, uppercaseTitle));
    }

    /// <summary>
    /// Draws only; callers move y themselves afterwards.
    /// </summary>
    private static void DrawSeparator(Graphics g, Font fonte, int margem, int y, int larguraUtil)
    {
        ThermalPrintHelper.DrawSeparator(g, fonte, margem, y, larguraUtil);
    }

    /// <summary>
    /// Encodes the payload with error correction level M and renders it at 4 px per module, then
    /// scales the image into a square. The side is 230 px (210 with imagemWhatsApp), limited to the
    /// usable width minus 70 and never below 120. For usable width 256 and page width 280, that
    /// gives min(230, 186) = 186 at x = 47. Returns the y below the image plus a gap.
    /// </summary>
    private static float DrawQrCode(Graphics g, string qrCode, int larguraCupom, int larguraUtil, float y, bool compacto, bool imagemWhatsApp)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(qrCode, QRCodeGenerator.ECCLevel.M);
        using var qrImage = new QRCode(data);
        using var bitmap = qrImage.GetGraphic(4);

        var tamanho = imagemWhatsApp ? 210 : 230;
        var qrSize = Math.Max(120, Math.Min(tamanho, larguraUtil - 70));
        var x = Math.Max(0, (larguraCupom - qrSize) / 2);
        g.DrawImage(bitmap, new Rectangle(x, (int)Math.Round(y), qrSize, qrSize));
        return y + qrSize + (compacto ? 14 : 18);
    }

    /// <summary>
    /// Formats amounts with two decimals and pt-BR separators, without a currency symbol.
    /// </summary>
    private static string Amount(decimal value) => value.ToString("N2", Brasil);

    private static string FormatQuantity(decimal value, string? unidade)
    {
        return QuantidadeFormatador.SemUnidade(value, unidade);
    }

    /// <summary>
    /// Groups the key's digits in blocks of four, for example "12345678901" gives "1234 5678 901".
    /// When the key has no digits, it is returned trimmed.
    /// </summary>
    private static string FormatAccessKey(string chave)
    {
        var digits = OnlyDigits(chave);
        if (digits.Length == 0)
        {
            return chave.Trim();
        }

        return string.Join(" ",
            Enumerable.Range(0, (int)Math.Ceiling(digits.Length / 4d))
                .Select(i => digits.Substring(i * 4, Math.Min(4, digits.Length - (i * 4)))));
    }

    /// <summary>
    /// Returns "CNPJ x I.E. y" when both values are present, otherwise only the one that exists, or
    /// an empty string. The state registration is reduced to digits only, while the CNPJ is masked.
    /// </summary>
    private static string MontarCnpjIe(string? cnpj, string? inscricaoEstadual)
    {
        var cnpjFormatado = FormatCpfCnpj(cnpj);
        var ie = OnlyDigits(inscricaoEstadual);
        if (!string.IsNullOrWhiteSpace(cnpjFormatado) && !string.IsNullOrWhiteSpace(ie))
        {
            return $"CNPJ {cnpjFormatado} I.E. {ie}";
        }

        if (!string.IsNullOrWhiteSpace(cnpjFormatado))
        {
            return $"CNPJ {cnpjFormatado}";
        }

        return string.IsNullOrWhiteSpace(ie) ? string.Empty : $"I.E. {ie}";
    }
}
