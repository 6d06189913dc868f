using System.Globalization;
using System.Text;
using DanfeSharp;
using DanfeSharp.Model;
using UglyToad.PdfPig;
using Xunit;

namespace Pdv.Tests.Pdf;

/// <summary>
/// The DANFE that FrmNfeModelo55 and FrmConsultarNotas open: an authorised nfeProc XML read by
/// DanfeViewModel.CreateFromXmlString and written by DanfeDocumento (Gerar, Salvar).
/// </summary>
public class DanfeTests
{
    private const string Cnpj = "12345678000195";

    /// <summary>Access key cUF+AAMM+CNPJ+mod+serie+nNF+tpEmis+cNF with its modulo-11 check digit.</summary>
    private static string Chave(int numero)
    {
        string semDv = "35" + "2501" + Cnpj + "55" + "001" + numero.ToString("000000000") + "1" + "12345678";
        int soma = 0, peso = 2;
        for (int i = semDv.Length - 1; i >= 0; i--)
        {
            soma += (semDv[i] - '0') * peso;
            peso = peso == 9 ? 2 : peso + 1;
        }
        int dv = 11 - soma % 11;
        return semDv + (dv >= 10 ? 0 : dv);
    }

    private static string NfeProc(string chave, int itens)
    {
        var det = new StringBuilder();
        for (int i = 1; i <= itens; i++)
        {
            det.Append($"<det nItem=\"{i}\"><prod><cProd>P{i:0000}</cProd><cEAN>SEM GTIN</cEAN>" +
                $"<xProd>PRODUTO {i} REFRIGERANTE LATA 350ML SABOR COLA GELADO</xProd><NCM>22021000</NCM><CFOP>5102</CFOP>" +
                "<uCom>UN</uCom><qCom>2.0000</qCom><vUnCom>3.50</vUnCom><vProd>7.00</vProd></prod>" +
                "<imposto><ICMS><ICMSSN102><orig>0</orig><CSOSN>102</CSOSN></ICMSSN102></ICMS></imposto></det>");
        }
        string total = (7m * itens).ToString("0.00", CultureInfo.InvariantCulture);
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
            "<nfeProc versao=\"4.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\"><NFe>" +
            $"<infNFe Id=\"NFe{chave}\" versao=\"4.00\"><ide><cUF>35</cUF><natOp>VENDA DE MERCADORIA</natOp><mod>55</mod>" +
            $"<serie>1</serie><nNF>{int.Parse(chave.Substring(25, 9))}</nNF><dhEmi>2025-01-15T10:30:00-03:00</dhEmi><tpNF>1</tpNF><tpAmb>2</tpAmb></ide>" +
            $"<emit><CNPJ>{Cnpj}</CNPJ><xNome>MERCADO EXEMPLO LTDA</xNome><enderEmit><xLgr>RUA DAS FLORES</xLgr><nro>100</nro>" +
            "<xBairro>CENTRO</xBairro><xMun>SAO PAULO</xMun><UF>SP</UF><CEP>01001000</CEP></enderEmit><IE>123456789012</IE></emit>" +
            "<dest><CPF>12345678909</CPF><xNome>JOAO DA SILVA</xNome><enderDest><xLgr>AV BRASIL</xLgr><nro>5</nro>" +
            "<xBairro>JARDIM</xBairro><xMun>CAMPINAS</xMun><UF>SP</UF><CEP>13010000</CEP></enderDest></dest>" +
            det +
            $"<total><ICMSTot><vBC>0.00</vBC><vICMS>0.00</vICMS><vProd>{total}</vProd><vNF>{total}</vNF></ICMSTot></total>" +
            "<transp><modFrete>9</modFrete></transp></infNFe></NFe>" +
            $"<protNFe versao=\"4.00\"><infProt><tpAmb>2</tpAmb><chNFe>{chave}</chNFe><dhRecbto>2025-01-15T10:30:05-03:00</dhRecbto>" +
            "<nProt>135250000012345</nProt><cStat>100</cStat><xMotivo>Autorizado o uso da NF-e</xMotivo></infProt></protNFe></nfeProc>";
    }

    private static List<string> GerarEPaginas(string xml)
    {
        string caminho = Path.Combine(Path.GetTempPath(), "danfe-teste-" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            using (var danfe = new DanfeDocumento(DanfeViewModel.CreateFromXmlString(xml)))
            {
                danfe.Gerar();
                danfe.Salvar(caminho);
            }

            byte[] bytes = File.ReadAllBytes(caminho);
            Assert.Equal("%PDF-", Encoding.ASCII.GetString(bytes, 0, 5));
            Assert.Contains("%%EOF", Encoding.ASCII.GetString(bytes, bytes.Length - 32, 32));
            using var pdf = PdfDocument.Open(bytes);
            return pdf.GetPages().Select(p => string.Concat(p.Text.Where(c => !char.IsWhiteSpace(c)))).ToList();
        }
        finally
        {
            File.Delete(caminho);
        }
    }

    [Fact]
    public void Danfe_de_nfe_autorizada_traz_chave_partes_total_e_todos_os_itens()
    {
        string chave = Chave(1234);
        var paginas = GerarEPaginas(NfeProc(chave, 40));

        // 40 items do not fit on the first sheet: the rest goes on the next one, each sheet
        // repeating the issuer block with the access key and its sheet number.
        Assert.Equal(2, paginas.Count);
        for (int p = 0; p < paginas.Count; p++)
        {
            Assert.Contains(chave, paginas[p]);
            Assert.Contains($"FOLHA{p + 1}/{paginas.Count}", paginas[p]);
        }
        Assert.Contains("MERCADOEXEMPLOLTDA", paginas[0]);
        Assert.Contains("JOAODASILVA", paginas[0]);
        Assert.Contains("135250000012345", paginas[0]);
        Assert.Contains("280,00", paginas[0]);
        Assert.Contains("Nº000.001.234", paginas[0]);
        string todas = string.Concat(paginas);
        for (int i = 1; i <= 40; i++)
        {
            Assert.Equal(1, CountOf(todas, $"P{i:0000}PRODUTO{i}REFRIGERANTE"));
        }
    }

    [Fact]
    public void Xml_malformado_falha_ao_montar_o_danfe()
    {
        // FrmConsultarNotas relies on this throwing, to report the stored XML as unreadable.
        Assert.ThrowsAny<Exception>(() =>
            DanfeViewModel.CreateFromXmlString("<nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\"><NFe>"));
    }

    private static int CountOf(string texto, string trecho)
    {
        int n = 0;
        for (int i = texto.IndexOf(trecho, StringComparison.Ordinal); i >= 0; i = texto.IndexOf(trecho, i + 1, StringComparison.Ordinal)) n++;
        return n;
    }
}
