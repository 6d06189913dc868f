// Part of the QuestPDF stand-in (stubs/QuestPDF): the layout engine behind the fluent API.
// Every element is measured against the space left on the page (fits whole, fits in part, does
// not fit) and then drawn with PDFsharp; columns, tables and text keep where they stopped, so that
// a long report goes on on the next page (tables repeat their header there).
using System.Globalization;
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Internal
{
    internal enum Ajuste { Completo, Parcial, NaoCabe }

    internal readonly record struct Medida(Ajuste Tipo, float Largura, float Altura)
    {
        public static Medida Completo(float largura, float altura) => new(Ajuste.Completo, largura, altura);
        public static Medida Parcial(float largura, float altura) => new(Ajuste.Parcial, largura, altura);
        public static readonly Medida NaoCabe = new(Ajuste.NaoCabe, 0, 0);
    }

    /// <summary>What a page's elements share while measuring and drawing: the graphics and the default style.</summary>
    internal sealed class Contexto
    {
        private readonly Dictionary<(string, float, bool), XFont> fontes = new();

        public Contexto(XGraphics medidor) { Medidor = medidor; }

        public XGraphics Medidor { get; }
        public XGraphics? Pagina { get; set; }
        public TextStyle EstiloPadrao { get; set; } = new TextStyle();

        public XFont Fonte(TextStyle estilo)
        {
            // A weight of 600 or more picks the bold face and anything lower picks the regular
            // face, so SemiBold and Bold draw the same here. QuestPDF asks the font for each
            // weight on its own.
            var chave = (estilo.Familia ?? "Arial", estilo.Tamanho ?? 12f, (estilo.Peso ?? 400) >= 600);
            if (!fontes.TryGetValue(chave, out var fonte))
            {
                fonte = new XFont(chave.Item1, chave.Item2, chave.Item3 ? XFontStyleEx.Bold : XFontStyleEx.Regular,
                    new XPdfFontOptions(PdfSharp.Pdf.PdfFontEncoding.Unicode));
                fontes[chave] = fonte;
            }
            return fonte;
        }

        public static XColor Cor(string? cor, XColor padrao)
        {
            if (string.IsNullOrWhiteSpace(cor)) return padrao;
            string hex = cor.Trim().TrimStart('#');
            if (hex.Length == 3) hex = string.Concat(hex.Select(c => new string(c, 2)));
            if (hex.Length == 6) hex = "FF" + hex;
            if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint argb))
                throw new ArgumentException("Cor inválida: " + cor);
            return XColor.FromArgb((int)(argb >> 24), (int)(argb >> 16 & 0xFF), (int)(argb >> 8 & 0xFF), (int)(argb & 0xFF));
        }
    }

    internal abstract class Elemento
    {
        public abstract Medida Medir(Contexto ctx, float largura, float altura);
        public abstract void Desenhar(Contexto ctx, float x, float y, float largura, float altura);
        public virtual void Reiniciar() { }
    }

    /// <summary>A slot that holds one element: every IContainer the fluent API hands out.</summary>
    internal class Recipiente : Elemento, IContainer
    {
        private Elemento? filho;

        public Elemento? Filho
        {
            get => filho;
            set
            {
                if (filho != null)
                    throw new InvalidOperationException("Este container já tem conteúdo; cada container recebe um único elemento.");
                filho = value;
            }
        }

        public override Medida Medir(Contexto ctx, float largura, float altura) =>
            Filho == null ? Medida.Completo(0, 0) : Filho.Medir(ctx, largura, altura);

        public override void Desenhar(Contexto ctx, float x, float y, float largura, float altura) =>
            Filho?.Desenhar(ctx, x, y, largura, altura);

        public override void Reiniciar() => Filho?.Reiniciar();
    }

    internal sealed class Espacamento : Recipiente
    {
        public float Esquerda, Topo, Direita, Base;

        public override Medida Medir(Contexto ctx, float largura, float altura)
        {
            float l = largura - Esquerda - Direita, a = altura - Topo - Base;
            if (l < 0 || a < 0) return Medida.NaoCabe;
            var m = base.Medir(ctx, l, a);
            return m.Tipo == Ajuste.NaoCabe ? m : m with { Largura = m.Largura + Esquerda + Direita, Altura = m.Altura + Topo + Base };
        }

        public override void Desenhar(Contexto ctx, float x, float y, float largura, float altura) =>
            base.Desenhar(ctx, x + Esquerda, y + Topo, Math.Max(0, largura - Esquerda - Direita), Math.Max(0, altura - Topo - Base));
    }

    /// <summary>Lines along the edges of the space the element is given; they take no space.</summary>
    internal sealed class Borda : Recipiente
    {
        public float Esquerda, Topo, Direita, Base;
        public string? Cor;

        public override void Desenhar(Contexto ctx, float x, float y, float largura, float altura)
        {
            base.Desenhar(ctx, x, y, largura, altura);
            var caneta = new XPen(Contexto.Cor(Cor, XColors.Black), 1);
            var g = ctx.Pagina!;
            if (Topo > 0) g.DrawLine(new XPen(caneta.Color, Topo), x, y, x + largura, y);
            if (Base > 0) g.DrawLine(new XPen(caneta.Color, Base), x, y + altura, x + largura, y + altura);
            if (Esquerda > 0) g.DrawLine(new XPen(caneta.Color, Esquerda), x, y, x, y + altura);
            if (Direita > 0) g.DrawLine(new XPen(caneta.Color, Direita), x + largura, y, x + largura, y + altura);
        }
    }

    internal sealed class Fundo : Recipiente
    {
        public string Cor = "#FFFFFF";

        public override void Desenhar(Contexto ctx, float x, float y, float largura, float altura)
        {
            ctx.Pagina!.DrawRectangle(new XSolidBrush(Contexto.Cor(Cor, XColors.White)), x, y, largura, altura);
            base.Desenhar(ctx, x, y, largura, altura);
        }
    }

    internal enum Horizontal { Esquerda, Centro, Direita }

    /// <summary>The content takes the width it needs and is placed at one side or in the middle.</summary>
    internal sealed class Alinhamento : Recipiente
    {
        public Horizontal Lado;

        public override void Desenhar(Contexto ctx, float x, float y, float largura, float altura)
        {
            var m = base.Medir(ctx, largura, altura);
            float l = Math.Min(largura, m.Largura);
            float dx = Lado switch { Horizontal.Direita => largura - l, Horizontal.Centro => (largura - l) / 2, _ => 0 };
            base.Desenhar(ctx, x + dx, y, l, altura);
        }
    }

    internal sealed class Coluna : Elemento
    {
        public readonly List<Recipiente> Itens = new();
        private int atual;

        public override Medida Medir(Contexto ctx, float largura, float altura)
        {
            float usado = 0, maior = 0;
            for (int i = atual; i < Itens.Count; i++)
            {
                var m = Itens[i].Medir(ctx, largura, altura - usado);
                if (m.Tipo == Ajuste.NaoCabe)
                    return i == atual ? Medida.NaoCabe : Medida.Parcial(maior, usado);
                usado += m.Altura;
                maior = Math.Max(maior, m.Largura);
                if (m.Tipo == Ajuste.Parcial) return Medida.Parcial(maior, usado);
            }
            return Medida.Completo(maior, usado);
        }

        public override void Desenhar(Contexto ctx, float x, float y, float largura, float altura)
        {
            float usado = 0;
            while (atual < Itens.Count)
            {
                var m = Itens[atual].Medir(ctx, largura, altura - usado);
                if (m.Tipo == Ajuste.NaoCabe) return;
                Itens[atual].Desenhar(ctx, x, y + usado, largura, m.Altura);
                usado += m.Altura;
                if (m.Tipo == Ajuste.Parcial) return;
                atual++;
            }
        }

        public override void Reiniciar()
        {
            atual = 0;
            foreach (var item in Itens) item.Reiniciar();
        }
    }

    /// <summary>Items side by side: constant widths first, the rest shared by weight. A row is never split.</summary>
    internal sealed class Linha : Elemento
    {
        public readonly List<(float? Constante, float Peso, Recipiente Item)> Itens = new();

        private float[] Larguras(float largura)
        {
            float constantes = Itens.Sum(i => i.Constante ?? 0);
            float pesos = Itens.Where(i => i.Constante == null).Sum(i => i.Peso);
            float resto = Math.Max(0, largura - constantes);
            return Itens.Select(i => i.Constante ?? (pesos > 0 ? resto * i.Peso / pesos : 0)).ToArray();
        }

        public override Medida Medir(Contexto ctx, float largura, float altura)
        {
            float[] larguras = Larguras(largura);
            float maior = 0;
            for (int i = 0; i < Itens.Count; i++)
            {
                var m = Itens[i].Item.Medir(ctx, larguras[i], altura);
                // If any item does not fit whole, the whole row counts as not fitting, so a row is
                // never split across pages. QuestPDF's Row can carry its items over to the next
                // page in part.
                if (m.Tipo != Ajuste.Completo) return Medida.NaoCabe;
                maior = Math.Max(maior, m.Altura);
            }
            return Medida.Completo(larguras.Sum(), maior);
        }

        public override void Desenhar(Contexto ctx, float x, float y, float largura, float altura)
        {
            float[] larguras = Larguras(largura);
            for (int i = 0; i < Itens.Count; i++)
            {
                Itens[i].Item.Desenhar(ctx, x, y, larguras[i], altura);
                x += larguras[i];
            }
        }

        public override void Reiniciar()
        {
            foreach (var item in Itens) item.Item.Reiniciar();
        }
    }

    /// <summary>
    /// Cells fill the columns left to right, row after row. The body is split between pages by
    /// whole rows, and the header rows are drawn again at the top of each page.
    /// </summary>
    internal sealed class Tabela : Elemento
    {
        public readonly List<(float? Constante, float Peso)> Colunas = new();
        public readonly List<Recipiente> CelulasCabecalho = new();
        public readonly List<Recipiente> Celulas = new();
        private int linhaAtual;

        private float[] Larguras(float largura)
        {
            float constantes = Colunas.Sum(c => c.Constante ?? 0);
            float pesos = Colunas.Where(c => c.Constante == null).Sum(c => c.Peso);
            float resto = Math.Max(0, largura - constantes);
            return Colunas.Select(c => c.Constante ?? (pesos > 0 ? resto * c.Peso / pesos : 0)).ToArray();
        }

        private List<List<Recipiente>> Linhas(List<Recipiente> celulas)
        {
            int n = Math.Max(1, Colunas.Count);
            var linhas = new List<List<Recipiente>>();
            for (int i = 0; i < celulas.Count; i += n) linhas.Add(celulas.Skip(i).Take(n).ToList());
            return linhas;
        }

        /// <summary>Height of a row, or null when one of its cells does not fit whole.</summary>
        private static float? AlturaLinha(Contexto ctx, List<Recipiente> linha, float[] larguras, float altura)
        {
            float maior = 0;
            for (int i = 0; i < linha.Count; i++)
            {
                var m = linha[i].Medir(ctx, larguras[i], altura);
                if (m.Tipo != Ajuste.Completo) return null;
                maior = Math.Max(maior, m.Altura);
            }
            return maior;
        }

        private (float Cabecalho, List<float> Corpo, bool Completo)? Planejar(Contexto ctx, float largura, float altura)
        {
            if (Colunas.Count == 0) throw new InvalidOperationException("A tabela precisa de ColumnsDefinition.");
            float[] larguras = Larguras(largura);
            foreach (var celula in CelulasCabecalho) celula.Reiniciar();
            float cabecalho = 0;
            foreach (var linha in Linhas(CelulasCabecalho))
            {
                float? h = AlturaLinha(ctx, linha, larguras, altura - cabecalho);
                if (h == null || cabecalho + h > altura) return null;
                cabecalho += h.Value;
            }

            var linhas = Linhas(Celulas);
            var corpo = new List<float>();
            float usado = cabecalho;
            for (int i = linhaAtual; i < linhas.Count; i++)
            {
                float? h = AlturaLinha(ctx, linhas[i], larguras, altura - usado);
                if (h == null || usado + h > altura) return corpo.Count == 0 ? null : (cabecalho, corpo, false);
                corpo.Add(h.Value);
                usado += h.Value;
            }
            return (cabecalho, corpo, true);
        }

        public override Medida Medir(Contexto ctx, float largura, float altura)
        {
            var plano = Planejar(ctx, largura, altura);
            if (plano == null) return Medida.NaoCabe;
            float total = plano.Value.Cabecalho + plano.Value.Corpo.Sum();
            return plano.Value.Completo ? Medida.Completo(largura, total) : Medida.Parcial(largura, total);
        }

        public override void Desenhar(Contexto ctx, float x, float y, float largura, float altura)
        {
            var plano = Planejar(ctx, largura, altura);
            if (plano == null) return;
            float[] larguras = Larguras(largura);

            float topo = y;
            foreach (var linha in Linhas(CelulasCabecalho))
            {
                float h = AlturaLinha(ctx, linha, larguras, float.MaxValue) ?? 0;
                DesenharLinha(ctx, linha, larguras, x, topo, h);
                topo += h;
            }

            var linhas = Linhas(Celulas);
            foreach (float h in plano.Value.Corpo)
            {
                DesenharLinha(ctx, linhas[linhaAtual], larguras, x, topo, h);
                topo += h;
                linhaAtual++;
            }
        }

        private static void DesenharLinha(Contexto ctx, List<Recipiente> linha, float[] larguras, float x, float y, float altura)
        {
            for (int i = 0; i < linha.Count; i++)
            {
                linha[i].Desenhar(ctx, x, y, larguras[i], altura);
                x += larguras[i];
            }
        }

        public override void Reiniciar()
        {
            linhaAtual = 0;
            foreach (var celula in CelulasCabecalho.Concat(Celulas)) celula.Reiniciar();
        }
    }

    internal sealed class Trecho
    {
        public string Conteudo = string.Empty;
        public TextStyle Estilo = new TextStyle();
    }

    /// <summary>Text broken into lines at spaces (and inside words longer than a line); split between pages by lines.</summary>
    internal sealed class Texto : Elemento
    {
        public readonly List<Trecho> Trechos = new();
        private int linhaInicial;

        private sealed record Pedaco(string Conteudo, XFont Fonte, TextStyle Estilo, float Largura);

        private sealed class LinhaTexto
        {
            public readonly List<Pedaco> Pedacos = new();
            public float Largura => Pedacos.Sum(p => p.Largura);
            public float Altura, Ascendente;
        }

        private List<LinhaTexto> Quebrar(Contexto ctx, float largura)
        {
            var linhas = new List<LinhaTexto> { new LinhaTexto() };
            XFont? ultimaFonte = null;

            void Fechar(LinhaTexto linha, XFont? fonteVazia)
            {
                while (linha.Pedacos.Count > 0 && string.IsNullOrWhiteSpace(linha.Pedacos[^1].Conteudo))
                    linha.Pedacos.RemoveAt(linha.Pedacos.Count - 1);
                var fontes = linha.Pedacos.Select(p => p.Fonte).ToList();
                if (fontes.Count == 0 && fonteVazia != null) fontes.Add(fonteVazia);
                foreach (var f in fontes)
                {
                    linha.Altura = Math.Max(linha.Altura, (float)f.GetHeight());
                    linha.Ascendente = Math.Max(linha.Ascendente, (float)(f.Size * f.Metrics.Ascent / f.Metrics.UnitsPerEm));
                }
            }

            foreach (var trecho in Trechos)
            {
                var estilo = ctx.EstiloPadrao.Combinar(trecho.Estilo);
                var fonte = ctx.Fonte(estilo);
                ultimaFonte = fonte;
                foreach (string token in Tokens(trecho.Conteudo))
                {
                    var linha = linhas[^1];
                    if (token == "\n")
                    {
                        Fechar(linha, fonte);
                        linhas.Add(new LinhaTexto());
                        continue;
                    }
                    bool espaco = string.IsNullOrWhiteSpace(token);
                    if (espaco && linha.Pedacos.Count == 0 && linhas.Count > 1) continue;
                    float w = Medir(ctx, token, fonte);
                    if (!espaco && linha.Pedacos.Count > 0 && linha.Largura + w > largura)
                    {
                        Fechar(linha, fonte);
                        linha = new LinhaTexto();
                        linhas.Add(linha);
                    }
                    if (!espaco && w > largura)
                    {
                        // A word wider than the line is cut where the line ends.
                        string resto = token;
                        while (resto.Length > 0)
                        {
                            int n = 1;
                            while (n < resto.Length && Medir(ctx, resto[..(n + 1)], fonte) <= largura) n++;
                            linha.Pedacos.Add(new Pedaco(resto[..n], fonte, estilo, Medir(ctx, resto[..n], fonte)));
                            resto = resto[n..];
                            if (resto.Length > 0)
                            {
                                Fechar(linha, fonte);
                                linha = new LinhaTexto();
                                linhas.Add(linha);
                            }
                        }
                        continue;
                    }
                    linha.Pedacos.Add(new Pedaco(token, fonte, estilo, w));
                }
            }
            Fechar(linhas[^1], ultimaFonte ?? ctx.Fonte(ctx.EstiloPadrao));
            return linhas;
        }

        private static float Medir(Contexto ctx, string texto, XFont fonte) =>
            (float)ctx.Medidor.MeasureString(texto, fonte).Width;

        private static IEnumerable<string> Tokens(string texto)
        {
            int i = 0;
            texto = texto.Replace("\r\n", "\n").Replace('\r', '\n');
            while (i < texto.Length)
            {
                if (texto[i] == '\n') { yield return "\n"; i++; continue; }
                bool espaco = char.IsWhiteSpace(texto[i]);
                int j = i;
                while (j < texto.Length && texto[j] != '\n' && char.IsWhiteSpace(texto[j]) == espaco) j++;
                yield return texto[i..j];
                i = j;
            }
        }

        public override Medida Medir(Contexto ctx, float largura, float altura)
        {
            var linhas = Quebrar(ctx, largura);
            if (linhaInicial >= linhas.Count) return Medida.Completo(0, 0);
            float usado = 0, maior = 0;
            for (int i = linhaInicial; i < linhas.Count; i++)
            {
                if (usado + linhas[i].Altura > altura + 0.01f)
                    return i == linhaInicial ? Medida.NaoCabe : Medida.Parcial(maior, usado);
                usado += linhas[i].Altura;
                maior = Math.Max(maior, linhas[i].Largura);
            }
            return Medida.Completo(maior, usado);
        }

        public override void Desenhar(Contexto ctx, float x, float y, float largura, float altura)
        {
            var linhas = Quebrar(ctx, largura);
            var g = ctx.Pagina!;
            float usado = 0;
            while (linhaInicial < linhas.Count && usado + linhas[linhaInicial].Altura <= altura + 0.01f)
            {
                var linha = linhas[linhaInicial];
                float cx = x;
                foreach (var pedaco in linha.Pedacos)
                {
                    var pincel = new XSolidBrush(Contexto.Cor(pedaco.Estilo.Cor, XColors.Black));
                    g.DrawString(pedaco.Conteudo, pedaco.Fonte, pincel, cx, y + usado + linha.Ascendente);
                    cx += pedaco.Largura;
                }
                usado += linha.Altura;
                linhaInicial++;
            }
        }

        public override void Reiniciar() => linhaInicial = 0;
    }

    internal enum ModoImagem { AjustarLargura, AjustarArea }

    internal sealed class Imagem : Elemento
    {
        public byte[] Bytes = Array.Empty<byte>();
        public ModoImagem Modo = ModoImagem.AjustarLargura;
        private XImage? carregada;
        private bool desenhada;

        private XImage Carregar() => carregada ??= XImage.FromStream(new MemoryStream(Bytes, writable: false));

        private (float L, float A) Tamanho(float largura, float altura)
        {
            var img = Carregar();
            float w = Math.Max(1, img.PixelWidth), h = Math.Max(1, img.PixelHeight);
            float escala = Modo == ModoImagem.AjustarArea ? Math.Min(largura / w, altura / h) : largura / w;
            return (w * escala, h * escala);
        }

        public override Medida Medir(Contexto ctx, float largura, float altura)
        {
            if (desenhada) return Medida.Completo(0, 0);
            if (altura <= 0) return Medida.NaoCabe;
            var t = Tamanho(largura, altura);
            return t.A > altura + 0.01f ? Medida.NaoCabe : Medida.Completo(t.L, t.A);
        }

        public override void Desenhar(Contexto ctx, float x, float y, float largura, float altura)
        {
            if (desenhada) return;
            var t = Tamanho(largura, altura);
            ctx.Pagina!.DrawImage(Carregar(), x, y, t.L, t.A);
            desenhada = true;
        }

        public override void Reiniciar() => desenhada = false;
    }
}
