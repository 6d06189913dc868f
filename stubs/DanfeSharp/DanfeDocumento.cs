// Part of the DanfeSharp stand-in (stubs/DanfeSharp): draws the A4 portrait DANFE of an NF-e with
// PDFsharp: receipt stub, issuer, DANFE box with the CODE-128C bar code of the access key,
// authorisation protocol, recipient, tax totals, carrier, items (continued on further pages,
// which repeat the issuer block) and additional information.
using System.Globalization;
using DanfeSharp.Drawing;
using DanfeSharp.Model;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace DanfeSharp
{
    /// <summary>
    /// Offers no way to add an issuer logo, so the issuer block holds text only; DanfeSharp's Danfe
    /// class takes a logo through AdicionarLogoImagem or AdicionarLogoPdf before Gerar.
    /// </summary>
    public sealed class DanfeDocumento : IDisposable
    {
        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
        private const double Margem = 14;
        private const double LarguraPagina = 595.28, AlturaPagina = 841.89;
        private const double Largura = LarguraPagina - 2 * Margem;
        private const double AlturaCampo = 20;
        private const double AlturaDadosAdicionais = 80;

        private readonly DanfeViewModel modelo;
        private PdfDocument? pdf;
        private bool descartado;

        private readonly Dictionary<(double, bool), XFont> fontes = new();

        public DanfeDocumento(DanfeViewModel model)
        {
            modelo = model ?? throw new ArgumentNullException(nameof(model));
        }

        /// <summary>Draws the DANFE pages in memory; Salvar writes them.</summary>
        public void Gerar()
        {
            ObjectDisposedException.ThrowIf(descartado, this);
            QuestPDF.Internal.FontesDoSistema.Registrar();
            pdf?.Dispose();
            pdf = new PdfDocument();
            pdf.Info.Title = "DANFE " + modelo.ChaveAcesso;

            var colunas = ColunasItens();
            var medidor = XGraphics.CreateMeasureContext(new XSize(LarguraPagina, AlturaPagina), XGraphicsUnit.Point, XPageDirection.Downwards);
            var alturas = modelo.Produtos.Select(p => AlturaItem(medidor, p, colunas)).ToList();

            // Items go on the first page between the carrier block and the additional information,
            // and on the next pages below the repeated issuer block.
            double inicioPrimeira = Margem + AlturaCanhoto + AlturaCabecalho + AlturaDadosPrimeiraPagina + AlturaTituloItens;
            double fimPrimeira = AlturaPagina - Margem - AlturaDadosAdicionais - 4;
            double inicioOutras = Margem + AlturaCabecalho + AlturaTituloItens;
            double fimOutras = AlturaPagina - Margem;

            var paginas = new List<List<int>> { new() };
            double y = inicioPrimeira;
            for (int i = 0; i < alturas.Count; i++)
            {
                double fim = paginas.Count == 1 ? fimPrimeira : fimOutras;
                if (y + alturas[i] > fim && paginas[^1].Count > 0)
                {
                    paginas.Add(new List<int>());
                    y = inicioOutras;
                }
                paginas[^1].Add(i);
                y += alturas[i];
            }

            for (int p = 0; p < paginas.Count; p++)
            {
                var pagina = pdf.AddPage();
                pagina.Width = XUnit.FromPoint(LarguraPagina);
                pagina.Height = XUnit.FromPoint(AlturaPagina);
                using var g = XGraphics.FromPdfPage(pagina);

                double topo = Margem;
                if (p == 0)
                {
                    DesenharCanhoto(g, topo);
                    topo += AlturaCanhoto;
                }
                DesenharCabecalho(g, topo, p + 1, paginas.Count);
                topo += AlturaCabecalho;
                if (p == 0)
                {
                    DesenharDadosPrimeiraPagina(g, topo);
                    topo += AlturaDadosPrimeiraPagina;
                }
                topo = DesenharItens(g, topo, paginas[p], alturas, colunas, p == 0 ? fimPrimeira : fimOutras);
                if (p == 0) DesenharDadosAdicionais(g, AlturaPagina - Margem - AlturaDadosAdicionais);
                if (modelo.Ambiente == 2) DesenharHomologacao(g);
            }
        }

        public void Salvar(string path)
        {
            ObjectDisposedException.ThrowIf(descartado, this);
            if (pdf == null) throw new InvalidOperationException("Chame Gerar antes de Salvar.");
            string? pasta = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(pasta)) Directory.CreateDirectory(pasta);
            pdf.Save(path);
        }

        public void Dispose()
        {
            if (descartado) return;
            descartado = true;
            pdf?.Dispose();
            pdf = null;
        }

        // ---- blocks ----

        private const double AlturaCanhoto = 44;
        private const double AlturaCabecalho = 110 + 2 * AlturaCampo;
        private const double AlturaDadosPrimeiraPagina = 3 * 10 + 3 * AlturaCampo + 2 * AlturaCampo + AlturaCampo;
        private const double AlturaTituloItens = 10;

        private void DesenharCanhoto(XGraphics g, double y)
        {
            double larguraNf = 100;
            double l = Largura - larguraNf;
            var emit = modelo.Emitente;
            Caixa(g, Margem, y, l, 18);
            TextoQuebrado(g, $"RECEBEMOS DE {emit.Nome} OS PRODUTOS E/OU SERVIÇOS CONSTANTES DA NOTA FISCAL ELETRÔNICA INDICADA AO LADO. " +
                $"EMISSÃO: {Data(modelo.DataEmissao)} - VALOR TOTAL: R$ {Moeda(modelo.ValorNota)} - DESTINATÁRIO: {modelo.Destinatario.Nome}",
                Fonte(5.5), Margem + 2, y + 2, l - 4, 2);
            Campo(g, Margem, y + 18, 110, AlturaCampo, "DATA DE RECEBIMENTO", "");
            Campo(g, Margem + 110, y + 18, l - 110, AlturaCampo, "IDENTIFICAÇÃO E ASSINATURA DO RECEBEDOR", "");
            Caixa(g, Margem + l, y, larguraNf, 38);
            Centralizado(g, "NF-e", Fonte(10, true), Margem + l, y + 4, larguraNf);
            Centralizado(g, "Nº " + NumeroFormatado(), Fonte(8, true), Margem + l, y + 17, larguraNf);
            Centralizado(g, "SÉRIE " + modelo.Serie, Fonte(8, true), Margem + l, y + 27, larguraNf);
            var tracejado = new XPen(XColors.Black, 0.5) { DashStyle = XDashStyle.Dash };
            g.DrawLine(tracejado, Margem, y + 41, Margem + Largura, y + 41);
        }

        private void DesenharCabecalho(XGraphics g, double y, int pagina, int paginas)
        {
            const double altura = 110;
            double lEmit = 220, lDanfe = 100, lChave = Largura - lEmit - lDanfe;
            var emit = modelo.Emitente;

            // Issuer.
            Caixa(g, Margem, y, lEmit, altura);
            Rotulo(g, "IDENTIFICAÇÃO DO EMITENTE", Margem, y, lEmit);
            double ty = y + 12;
            foreach (string linha in Linhas(g, emit.Nome, Fonte(10, true), lEmit - 8).Take(3))
            {
                Centralizado(g, linha, Fonte(10, true), Margem, ty, lEmit);
                ty += 12;
            }
            ty += 4;
            string endereco = string.Join("\n", new[]
            {
                emit.EnderecoLinha,
                string.Join(" - ", new[] { emit.Bairro, Cep(emit.Cep) }.Where(s => s.Length > 0)),
                string.Join(" - ", new[] { emit.Municipio, emit.Uf }.Where(s => s.Length > 0)),
                emit.Fone.Length > 0 ? "Fone: " + emit.Fone : ""
            }.Where(s => s.Length > 0));
            foreach (string linha in Linhas(g, endereco, Fonte(7), lEmit - 8))
            {
                if (ty > y + altura - 9) break;
                Centralizado(g, linha, Fonte(7), Margem, ty, lEmit);
                ty += 9;
            }

            // DANFE box.
            double x = Margem + lEmit;
            Caixa(g, x, y, lDanfe, altura);
            Centralizado(g, "DANFE", Fonte(13, true), x, y + 4, lDanfe);
            Centralizado(g, "DOCUMENTO AUXILIAR DA", Fonte(6.5), x, y + 22, lDanfe);
            Centralizado(g, "NOTA FISCAL ELETRÔNICA", Fonte(6.5), x, y + 30, lDanfe);
            g.DrawString("0 - ENTRADA", Fonte(7), XBrushes.Black, x + 8, y + 48, XStringFormats.TopLeft);
            g.DrawString("1 - SAÍDA", Fonte(7), XBrushes.Black, x + 8, y + 57, XStringFormats.TopLeft);
            Caixa(g, x + lDanfe - 26, y + 47, 16, 18);
            Centralizado(g, modelo.TipoNF.ToString(CultureInfo.InvariantCulture), Fonte(11, true), x + lDanfe - 26, y + 49, 16);
            Centralizado(g, "Nº " + NumeroFormatado(), Fonte(8, true), x, y + 72, lDanfe);
            Centralizado(g, "SÉRIE " + modelo.Serie, Fonte(8, true), x, y + 83, lDanfe);
            Centralizado(g, $"FOLHA {pagina}/{paginas}", Fonte(7), x, y + 95, lDanfe);

            // Bar code and access key.
            x += lDanfe;
            Caixa(g, x, y, lChave, 44);
            CodigoBarras128.Desenhar(g, modelo.ChaveAcesso, x + 4, y + 6, lChave - 8, 32);
            Campo(g, x, y + 44, lChave, 24, "CHAVE DE ACESSO", ChaveFormatada(), alinhamento: XStringAlignment.Center, negrito: true, tamanho: 8);
            Caixa(g, x, y + 68, lChave, altura - 68);
            TextoQuebrado(g, "Consulta de autenticidade no portal nacional da NF-e www.nfe.fazenda.gov.br/portal ou no site da Sefaz Autorizadora",
                Fonte(7), x + 6, y + 74, lChave - 12, 4, centralizar: true);

            // Nature of the operation and authorisation.
            y += altura;
            double lNat = Largura * 0.55;
            Campo(g, Margem, y, lNat, AlturaCampo, "NATUREZA DA OPERAÇÃO", modelo.NaturezaOperacao);
            string protocolo = modelo.Protocolo.Length == 0 ? ""
                : modelo.Protocolo + (modelo.DataAutorizacao.HasValue ? " - " + modelo.DataAutorizacao.Value.ToString("dd/MM/yyyy HH:mm:ss", PtBr) : "");
            Campo(g, Margem + lNat, y, Largura - lNat, AlturaCampo, "PROTOCOLO DE AUTORIZAÇÃO DE USO", protocolo,
                alinhamento: XStringAlignment.Center, negrito: true);

            y += AlturaCampo;
            double terco = Largura / 3;
            Campo(g, Margem, y, terco, AlturaCampo, "INSCRIÇÃO ESTADUAL", emit.Ie);
            Campo(g, Margem + terco, y, terco, AlturaCampo, "INSCRIÇÃO ESTADUAL DO SUBST. TRIBUTÁRIO", emit.Iest);
            Campo(g, Margem + 2 * terco, y, terco, AlturaCampo, "CNPJ", Documento(emit.CnpjCpf));
        }

        private void DesenharDadosPrimeiraPagina(XGraphics g, double y)
        {
            var dest = modelo.Destinatario;
            Titulo(g, "DESTINATÁRIO / REMETENTE", y);
            y += 10;
            Campo(g, Margem, y, Largura - 220, AlturaCampo, "NOME / RAZÃO SOCIAL", dest.Nome);
            Campo(g, Margem + Largura - 220, y, 130, AlturaCampo, "CNPJ / CPF", Documento(dest.CnpjCpf));
            Campo(g, Margem + Largura - 90, y, 90, AlturaCampo, "DATA DA EMISSÃO", Data(modelo.DataEmissao), XStringAlignment.Center);
            y += AlturaCampo;
            Campo(g, Margem, y, Largura - 290, AlturaCampo, "ENDEREÇO", dest.EnderecoLinha);
            Campo(g, Margem + Largura - 290, y, 130, AlturaCampo, "BAIRRO / DISTRITO", dest.Bairro);
            Campo(g, Margem + Largura - 160, y, 70, AlturaCampo, "CEP", Cep(dest.Cep), XStringAlignment.Center);
            Campo(g, Margem + Largura - 90, y, 90, AlturaCampo, "DATA DA SAÍDA/ENTRADA", Data(modelo.DataSaida), XStringAlignment.Center);
            y += AlturaCampo;
            Campo(g, Margem, y, Largura - 320, AlturaCampo, "MUNICÍPIO", dest.Municipio);
            Campo(g, Margem + Largura - 320, y, 100, AlturaCampo, "FONE / FAX", dest.Fone);
            Campo(g, Margem + Largura - 220, y, 30, AlturaCampo, "UF", dest.Uf, XStringAlignment.Center);
            Campo(g, Margem + Largura - 190, y, 100, AlturaCampo, "INSCRIÇÃO ESTADUAL", dest.Ie);
            Campo(g, Margem + Largura - 90, y, 90, AlturaCampo, "HORA DA SAÍDA/ENTRADA",
                modelo.DataSaida.HasValue ? modelo.DataSaida.Value.ToString("HH:mm:ss", PtBr) : "", XStringAlignment.Center);
            y += AlturaCampo;

            Titulo(g, "CÁLCULO DO IMPOSTO", y);
            y += 10;
            LinhaDeValores(g, y, ("BASE DE CÁLC. DO ICMS", modelo.BaseIcms), ("VALOR DO ICMS", modelo.ValorIcms),
                ("BASE DE CÁLC. ICMS S.T.", modelo.BaseIcmsSt), ("VALOR DO ICMS SUBST.", modelo.ValorIcmsSt),
                ("V. APROX. TRIBUTOS", modelo.ValorTributos), ("VALOR TOTAL DOS PRODUTOS", modelo.ValorProdutos));
            y += AlturaCampo;
            LinhaDeValores(g, y, ("VALOR DO FRETE", modelo.ValorFrete), ("VALOR DO SEGURO", modelo.ValorSeguro),
                ("DESCONTO", modelo.ValorDesconto), ("OUTRAS DESPESAS", modelo.ValorOutros),
                ("VALOR TOTAL DO IPI", modelo.ValorIpi), ("VALOR TOTAL DA NOTA", modelo.ValorNota));
            y += AlturaCampo;

            Titulo(g, "TRANSPORTADOR / VOLUMES TRANSPORTADOS", y);
            y += 10;
            var transp = modelo.Transportadora;
            Campo(g, Margem, y, Largura - 310, AlturaCampo, "RAZÃO SOCIAL", transp.Nome);
            Campo(g, Margem + Largura - 310, y, 110, AlturaCampo, "FRETE POR CONTA", Frete(modelo.ModalidadeFrete));
            Campo(g, Margem + Largura - 200, y, 110, AlturaCampo, "CNPJ / CPF", Documento(transp.CnpjCpf));
            Campo(g, Margem + Largura - 90, y, 30, AlturaCampo, "UF", transp.Uf, XStringAlignment.Center);
            Campo(g, Margem + Largura - 60, y, 60, AlturaCampo, "INSCRIÇÃO ESTADUAL", transp.Ie);
        }

        private readonly record struct ColunaItem(string Titulo, double Largura, XStringAlignment Alinhamento);

        private static List<ColunaItem> ColunasItens()
        {
            var colunas = new List<ColunaItem>
            {
                new("CÓDIGO", 48, XStringAlignment.Near),
                new("DESCRIÇÃO DO PRODUTO / SERVIÇO", 0, XStringAlignment.Near),
                new("NCM/SH", 38, XStringAlignment.Center),
                new("O/CST", 24, XStringAlignment.Center),
                new("CFOP", 24, XStringAlignment.Center),
                new("UN", 22, XStringAlignment.Center),
                new("QUANT.", 40, XStringAlignment.Far),
                new("V. UNIT.", 42, XStringAlignment.Far),
                new("V. TOTAL", 44, XStringAlignment.Far),
                new("BC ICMS", 40, XStringAlignment.Far),
                new("V. ICMS", 36, XStringAlignment.Far),
                new("V. IPI", 32, XStringAlignment.Far),
                new("ALÍQ. ICMS", 24, XStringAlignment.Far),
                new("ALÍQ. IPI", 22, XStringAlignment.Far)
            };
            double fixas = colunas.Sum(c => c.Largura);
            colunas[1] = colunas[1] with { Largura = Largura - fixas };
            return colunas;
        }

        private const double LinhaItem = 7.5;

        private double AlturaItem(XGraphics g, DanfeViewModel.Produto produto, List<ColunaItem> colunas) =>
            Math.Max(1, Linhas(g, produto.Descricao, Fonte(6), colunas[1].Largura - 4).Count) * LinhaItem + 4;

        private static string[] ValoresItem(DanfeViewModel.Produto p) => new[]
        {
            p.Codigo, p.Descricao, p.Ncm, p.Cst, p.Cfop, p.Unidade,
            p.Quantidade.ToString("#,##0.0000", PtBr), p.ValorUnitario.ToString("#,##0.00##", PtBr),
            Moeda(p.ValorTotal), Moeda(p.BaseIcms), Moeda(p.ValorIcms), Moeda(p.ValorIpi),
            p.AliquotaIcms.ToString("0.##", PtBr), p.AliquotaIpi.ToString("0.##", PtBr)
        };

        private double DesenharItens(XGraphics g, double y, List<int> indices, List<double> alturas, List<ColunaItem> colunas, double fim)
        {
            Titulo(g, "DADOS DOS PRODUTOS / SERVIÇOS", y);
            y += AlturaTituloItens;
            const double alturaTitulos = 16;
            double x = Margem;
            foreach (var coluna in colunas)
            {
                Caixa(g, x, y, coluna.Largura, alturaTitulos);
                TextoQuebrado(g, coluna.Titulo, Fonte(5), x + 1, y + 2, coluna.Largura - 2, 2, centralizar: true);
                x += coluna.Largura;
            }
            double topoCorpo = y + alturaTitulos;
            y = topoCorpo;
            foreach (int i in indices)
            {
                string[] valores = ValoresItem(modelo.Produtos[i]);
                x = Margem;
                for (int c = 0; c < colunas.Count; c++)
                {
                    if (c == 1)
                        TextoQuebrado(g, valores[c], Fonte(6), x + 2, y + 2, colunas[c].Largura - 4, int.MaxValue, LinhaItem);
                    else
                        TextoNaLinha(g, valores[c], Fonte(6), x + 2, y + 2, colunas[c].Largura - 4, colunas[c].Alinhamento);
                    x += colunas[c].Largura;
                }
                y += alturas[i];
                g.DrawLine(new XPen(XColors.Gray, 0.3), Margem, y, Margem + Largura, y);
            }

            // Column lines down to the end of the item area.
            double baseArea = Math.Max(y, fim);
            x = Margem;
            var caneta = new XPen(XColors.Black, 0.5);
            foreach (var coluna in colunas)
            {
                g.DrawLine(caneta, x, topoCorpo, x, baseArea);
                x += coluna.Largura;
            }
            g.DrawLine(caneta, x, topoCorpo, x, baseArea);
            g.DrawLine(caneta, Margem, baseArea, Margem + Largura, baseArea);
            return baseArea;
        }

        private void DesenharDadosAdicionais(XGraphics g, double y)
        {
            Titulo(g, "DADOS ADICIONAIS", y);
            y += 10;
            double altura = AlturaDadosAdicionais - 10;
            double lFisco = 170;
            Caixa(g, Margem, y, Largura - lFisco, altura);
            Rotulo(g, "INFORMAÇÕES COMPLEMENTARES", Margem, y, Largura - lFisco);
            string complementares = modelo.InformacoesComplementares;
            if (modelo.Duplicatas.Count > 0)
            {
                complementares = "DUPLICATAS: " + string.Join("; ", modelo.Duplicatas.Select(d =>
                    $"{d.Numero} venc. {(d.Vencimento.HasValue ? d.Vencimento.Value.ToString("dd/MM/yyyy", PtBr) : "-")} R$ {Moeda(d.Valor)}"))
                    + (complementares.Length > 0 ? "\n" + complementares : "");
            }
            TextoQuebrado(g, complementares, Fonte(6), Margem + 2, y + 9, Largura - lFisco - 4, (int)((altura - 10) / 7.5), 7.5);
            Caixa(g, Margem + Largura - lFisco, y, lFisco, altura);
            Rotulo(g, "RESERVADO AO FISCO", Margem + Largura - lFisco, y, lFisco);
            TextoQuebrado(g, modelo.InformacoesFisco, Fonte(6), Margem + Largura - lFisco + 2, y + 9, lFisco - 4, (int)((altura - 10) / 7.5), 7.5);
        }

        private void DesenharHomologacao(XGraphics g)
        {
            var estado = g.Save();
            g.TranslateTransform(LarguraPagina / 2, AlturaPagina / 2);
            g.RotateTransform(-35);
            var pincel = new XSolidBrush(XColor.FromArgb(70, 160, 160, 160));
            var fonte = Fonte(24, true);
            g.DrawString("SEM VALOR FISCAL", fonte, pincel, 0, -14, XStringFormats.Center);
            g.DrawString("EMITIDA EM AMBIENTE DE HOMOLOGAÇÃO", Fonte(14, true), pincel, 0, 14, XStringFormats.Center);
            g.Restore(estado);
        }

        // ---- drawing helpers ----

        private XFont Fonte(double tamanho, bool negrito = false)
        {
            if (!fontes.TryGetValue((tamanho, negrito), out var fonte))
            {
                fonte = new XFont("Arial", tamanho, negrito ? XFontStyleEx.Bold : XFontStyleEx.Regular,
                    new XPdfFontOptions(PdfFontEncoding.Unicode));
                fontes[(tamanho, negrito)] = fonte;
            }
            return fonte;
        }

        private static void Caixa(XGraphics g, double x, double y, double l, double a) =>
            g.DrawRectangle(new XPen(XColors.Black, 0.5), x, y, l, a);

        private void Rotulo(XGraphics g, string texto, double x, double y, double l) =>
            TextoNaLinha(g, texto, Fonte(5), x + 2, y + 1.5, l - 4, XStringAlignment.Near);

        private void Titulo(XGraphics g, string texto, double y) =>
            g.DrawString(texto, Fonte(6.5, true), XBrushes.Black, Margem, y + 2, XStringFormats.TopLeft);

        /// <summary>A labelled box: label small at the top, value below; a value too wide is made smaller, then cut.</summary>
        private void Campo(XGraphics g, double x, double y, double l, double a, string rotulo, string valor,
            XStringAlignment alinhamento = XStringAlignment.Near, bool negrito = false, double tamanho = 7.5)
        {
            Caixa(g, x, y, l, a);
            Rotulo(g, rotulo, x, y, l);
            if (string.IsNullOrEmpty(valor)) return;
            double t = tamanho;
            while (t > 5 && g.MeasureString(valor, Fonte(t, negrito)).Width > l - 4) t -= 0.5;
            TextoNaLinha(g, valor, Fonte(t, negrito), x + 2, y + a - t - 3.5, l - 4, alinhamento);
        }

        private void LinhaDeValores(XGraphics g, double y, params (string Rotulo, decimal Valor)[] campos)
        {
            double l = Largura / campos.Length;
            for (int i = 0; i < campos.Length; i++)
                Campo(g, Margem + i * l, y, l, AlturaCampo, campos[i].Rotulo, Moeda(campos[i].Valor), XStringAlignment.Far,
                    negrito: i == campos.Length - 1);
        }

        private static void TextoNaLinha(XGraphics g, string texto, XFont fonte, double x, double y, double l, XStringAlignment alinhamento)
        {
            if (string.IsNullOrEmpty(texto)) return;
            string cabe = texto;
            while (cabe.Length > 1 && g.MeasureString(cabe, fonte).Width > l) cabe = cabe[..^1];
            double w = g.MeasureString(cabe, fonte).Width;
            double dx = alinhamento switch { XStringAlignment.Center => (l - w) / 2, XStringAlignment.Far => l - w, _ => 0 };
            g.DrawString(cabe, fonte, XBrushes.Black, x + dx, y, XStringFormats.TopLeft);
        }

        private static void Centralizado(XGraphics g, string texto, XFont fonte, double x, double y, double l) =>
            TextoNaLinha(g, texto, fonte, x + 2, y, l - 4, XStringAlignment.Center);

        private static void TextoQuebrado(XGraphics g, string texto, XFont fonte, double x, double y, double l, int maxLinhas,
            double? entrelinha = null, bool centralizar = false)
        {
            double passo = entrelinha ?? fonte.GetHeight();
            foreach (string linha in Linhas(g, texto, fonte, l).Take(maxLinhas))
            {
                TextoNaLinha(g, linha, fonte, x, y, l, centralizar ? XStringAlignment.Center : XStringAlignment.Near);
                y += passo;
            }
        }

        /// <summary>Breaks text at spaces (and inside words longer than the width) into lines that fit.</summary>
        private static List<string> Linhas(XGraphics g, string texto, XFont fonte, double largura)
        {
            var linhas = new List<string>();
            foreach (string paragrafo in (texto ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                string atual = "";
                foreach (string palavra in paragrafo.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    string tentativa = atual.Length == 0 ? palavra : atual + " " + palavra;
                    if (g.MeasureString(tentativa, fonte).Width <= largura) { atual = tentativa; continue; }
                    if (atual.Length > 0) linhas.Add(atual);
                    atual = palavra;
                    while (atual.Length > 1 && g.MeasureString(atual, fonte).Width > largura)
                    {
                        int n = atual.Length - 1;
                        while (n > 1 && g.MeasureString(atual[..n], fonte).Width > largura) n--;
                        linhas.Add(atual[..n]);
                        atual = atual[n..];
                    }
                }
                if (atual.Length > 0) linhas.Add(atual);
            }
            return linhas;
        }

        // ---- formatting ----

        private string NumeroFormatado() =>
            long.TryParse(modelo.Numero, out long n) ? n.ToString("000000000", CultureInfo.InvariantCulture).Insert(6, ".").Insert(3, ".") : modelo.Numero;

        private string ChaveFormatada() =>
            string.Join(" ", Enumerable.Range(0, 11).Select(i => modelo.ChaveAcesso.Substring(i * 4, 4)));

        private static string Moeda(decimal valor) => valor.ToString("#,##0.00", PtBr);

        private static string Data(DateTimeOffset? data) => data.HasValue ? data.Value.ToString("dd/MM/yyyy", PtBr) : "";

        private static string Cep(string cep) => cep.Length == 8 ? cep[..5] + "-" + cep[5..] : cep;

        private static string Documento(string doc) => doc.Length switch
        {
            14 => $"{doc[..2]}.{doc[2..5]}.{doc[5..8]}/{doc[8..12]}-{doc[12..]}",
            11 => $"{doc[..3]}.{doc[3..6]}.{doc[6..9]}-{doc[9..]}",
            _ => doc
        };

        private static string Frete(int modalidade) => modalidade switch
        {
            0 => "0 - Emitente",
            1 => "1 - Destinatário",
            2 => "2 - Terceiros",
            3 => "3 - Próprio Remetente",
            4 => "4 - Próprio Destinatário",
            9 => "9 - Sem Frete",
            _ => modalidade.ToString(CultureInfo.InvariantCulture)
        };
    }
}
