// Part of the QuestPDF stand-in (stubs/QuestPDF): the fluent API the program's reports call
// (Document.Create ... GeneratePdf, pages, columns, rows, tables, text, borders, images).
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Internal;

namespace QuestPDF.Fluent
{
    public sealed class Document
    {
        private readonly List<PageDescriptor> paginas = new();

        private Document() { }

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var documento = new Document();
            handler(new Descritor(documento));
            return documento;
        }

        private sealed class Descritor : IDocumentContainer
        {
            private readonly Document documento;
            public Descritor(Document documento) { this.documento = documento; }

            public void Page(Action<PageDescriptor> handler)
            {
                var pagina = new PageDescriptor();
                handler(pagina);
                documento.paginas.Add(pagina);
            }
        }

        /// <summary>Lays the pages out and writes the PDF file.</summary>
        public void GeneratePdf(string filePath)
        {
            if (Settings.License == null)
            {
                throw new InvalidOperationException(
                    "Defina QuestPDF.Settings.License antes de gerar o documento.");
            }

            FontesDoSistema.Registrar();
            using var pdf = new PdfDocument();
            var medidor = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
            var ctx = new Contexto(medidor);

            foreach (var pagina in paginas)
            {
                pagina.Renderizar(pdf, ctx);
            }

            string? pasta = Path.GetDirectoryName(Path.GetFullPath(filePath));
            // Here any missing folders in the output path are created before saving. QuestPDF
            // writes the file without creating folders, so a missing folder makes its write fail.
            if (!string.IsNullOrEmpty(pasta)) Directory.CreateDirectory(pasta);
            pdf.Save(filePath);
        }
    }

    public sealed class PageDescriptor
    {
        private PageSize tamanho = PageSizes.A4;
        private float margem;
        private TextStyle estilo = new TextStyle();
        private readonly Recipiente cabecalho = new();
        private readonly Recipiente conteudo = new();
        private readonly Recipiente rodape = new();

        internal PageDescriptor() { }

        public void Size(PageSize pageSize) => tamanho = pageSize;
        public void Margin(float value) => margem = value;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => estilo = handler(new TextStyle());
        public IContainer Header() => cabecalho;
        public IContainer Content() => conteudo;
        public IContainer Footer() => rodape;

        private const int LimitePaginas = 10000;

        /// <summary>Adds pages until the content has been drawn whole; header and footer go on each.</summary>
        internal void Renderizar(PdfDocument pdf, Contexto ctx)
        {
            ctx.EstiloPadrao = estilo;
            float largura = tamanho.Width - 2 * margem;
            float altura = tamanho.Height - 2 * margem;
            conteudo.Reiniciar();

            for (int n = 0; n < LimitePaginas; n++)
            {
                cabecalho.Reiniciar();
                rodape.Reiniciar();
                var mCabecalho = cabecalho.Medir(ctx, largura, altura);
                var mRodape = rodape.Medir(ctx, largura, altura - mCabecalho.Altura);
                if (mCabecalho.Tipo != Ajuste.Completo || mRodape.Tipo != Ajuste.Completo)
                    throw new InvalidOperationException("O cabeçalho e o rodapé não cabem na página.");

                float alturaConteudo = altura - mCabecalho.Altura - mRodape.Altura;
                var mConteudo = conteudo.Medir(ctx, largura, alturaConteudo);
                if (mConteudo.Tipo == Ajuste.NaoCabe)
                    throw new InvalidOperationException("Um elemento do documento é maior que a página e não pode ser dividido.");

                var pagina = pdf.AddPage();
                pagina.Width = XUnit.FromPoint(tamanho.Width);
                pagina.Height = XUnit.FromPoint(tamanho.Height);
                using var g = XGraphics.FromPdfPage(pagina);
                ctx.Pagina = g;

                cabecalho.Desenhar(ctx, margem, margem, largura, mCabecalho.Altura);
                conteudo.Desenhar(ctx, margem, margem + mCabecalho.Altura, largura, mConteudo.Altura);
                rodape.Desenhar(ctx, margem, margem + altura - mRodape.Altura, largura, mRodape.Altura);
                ctx.Pagina = null;

                if (mConteudo.Tipo == Ajuste.Completo) return;
            }
            throw new InvalidOperationException("O documento passou de " + LimitePaginas + " páginas.");
        }
    }

    public sealed class ColumnDescriptor
    {
        internal readonly Coluna Coluna = new();
        internal ColumnDescriptor() { }

        public IContainer Item()
        {
            var item = new Recipiente();
            Coluna.Itens.Add(item);
            return item;
        }
    }

    public sealed class RowDescriptor
    {
        internal readonly Linha Linha = new();
        internal RowDescriptor() { }

        public IContainer RelativeItem(float size = 1)
        {
            var item = new Recipiente();
            Linha.Itens.Add((null, size, item));
            return item;
        }

        public IContainer ConstantItem(float size)
        {
            var item = new Recipiente();
            Linha.Itens.Add((size, 0, item));
            return item;
        }
    }

    public sealed class TableDescriptor
    {
        internal readonly Tabela Tabela = new();
        internal TableDescriptor() { }

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
            handler(new TableColumnsDefinitionDescriptor(Tabela));

        public void Header(Action<TableCellDescriptor> handler) =>
            handler(new TableCellDescriptor(Tabela.CelulasCabecalho));

        public IContainer Cell()
        {
            var celula = new Recipiente();
            Tabela.Celulas.Add(celula);
            return celula;
        }
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        private readonly Tabela tabela;
        internal TableColumnsDefinitionDescriptor(Tabela tabela) { this.tabela = tabela; }

        public void ConstantColumn(float width) => tabela.Colunas.Add((width, 0));
        public void RelativeColumn(float width = 1) => tabela.Colunas.Add((null, width));
    }

    public sealed class TableCellDescriptor
    {
        private readonly List<Recipiente> celulas;
        internal TableCellDescriptor(List<Recipiente> celulas) { this.celulas = celulas; }

        public IContainer Cell()
        {
            var celula = new Recipiente();
            celulas.Add(celula);
            return celula;
        }
    }

    /// <summary>Styles the whole text of a Text(string) call.</summary>
    public sealed class TextBlockDescriptor
    {
        private readonly Trecho trecho;
        internal TextBlockDescriptor(Trecho trecho) { this.trecho = trecho; }

        public TextBlockDescriptor FontSize(float value) { trecho.Estilo = trecho.Estilo.FontSize(value); return this; }
        public TextBlockDescriptor FontFamily(string value) { trecho.Estilo = trecho.Estilo.FontFamily(value); return this; }
        public TextBlockDescriptor FontColor(string color) { trecho.Estilo = trecho.Estilo.FontColor(color); return this; }
        public TextBlockDescriptor Bold() { trecho.Estilo = trecho.Estilo.Bold(); return this; }
        public TextBlockDescriptor SemiBold() { trecho.Estilo = trecho.Estilo.SemiBold(); return this; }
    }

    /// <summary>Text made of spans with styles of their own.</summary>
    public sealed class TextDescriptor
    {
        internal readonly Texto Texto = new();
        internal TextDescriptor() { }

        public TextSpanDescriptor Span(string? text)
        {
            var trecho = new Trecho { Conteudo = text ?? string.Empty };
            Texto.Trechos.Add(trecho);
            return new TextSpanDescriptor(trecho);
        }
    }

    public sealed class TextSpanDescriptor
    {
        private readonly Trecho trecho;
        internal TextSpanDescriptor(Trecho trecho) { this.trecho = trecho; }

        public TextSpanDescriptor SemiBold() { trecho.Estilo = trecho.Estilo.SemiBold(); return this; }
    }

    public sealed class ImageDescriptor
    {
        private readonly Imagem imagem;
        internal ImageDescriptor(Imagem imagem) { this.imagem = imagem; }

        /// <summary>Scales the image to fit inside the space, keeping its proportions.</summary>
        public ImageDescriptor FitArea() { imagem.Modo = ModoImagem.AjustarArea; return this; }
    }

    public static class ElementExtensions
    {
        private static T Colocar<T>(IContainer container, T elemento) where T : Elemento
        {
            ((Recipiente)container).Filho = elemento;
            return elemento;
        }

        public static IContainer Padding(this IContainer container, float value) =>
            Colocar(container, new Espacamento { Esquerda = value, Topo = value, Direita = value, Base = value });

        public static IContainer PaddingVertical(this IContainer container, float value) =>
            Colocar(container, new Espacamento { Topo = value, Base = value });

        public static IContainer PaddingTop(this IContainer container, float value) =>
            Colocar(container, new Espacamento { Topo = value });

        public static IContainer PaddingLeft(this IContainer container, float value) =>
            Colocar(container, new Espacamento { Esquerda = value });

        public static IContainer Border(this IContainer container, float value) =>
            Colocar(container, new Borda { Esquerda = value, Topo = value, Direita = value, Base = value });

        public static IContainer BorderBottom(this IContainer container, float value) =>
            Colocar(container, new Borda { Base = value });

        /// <summary>Colour of the border set just before it in the chain.</summary>
        public static IContainer BorderColor(this IContainer container, string color)
        {
            // Here the colour can only go on a Border or BorderBottom placed just before it, and
            // in any other place the call throws. QuestPDF instead puts a new border element there
            // when none comes before.
            if (container is not Borda borda)
                throw new InvalidOperationException("BorderColor deve vir logo após Border ou BorderBottom.");
            borda.Cor = color;
            return borda;
        }

        public static IContainer Background(this IContainer container, string color) =>
            Colocar(container, new Fundo { Cor = color });

        public static IContainer AlignRight(this IContainer container) =>
            Colocar(container, new Alinhamento { Lado = Horizontal.Direita });

        public static IContainer AlignCenter(this IContainer container) =>
            Colocar(container, new Alinhamento { Lado = Horizontal.Centro });

        public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

        public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
        {
            var descritor = new ColumnDescriptor();
            handler(descritor);
            Colocar(container, descritor.Coluna);
        }

        public static void Row(this IContainer container, Action<RowDescriptor> handler)
        {
            var descritor = new RowDescriptor();
            handler(descritor);
            Colocar(container, descritor.Linha);
        }

        public static void Table(this IContainer container, Action<TableDescriptor> handler)
        {
            var descritor = new TableDescriptor();
            handler(descritor);
            Colocar(container, descritor.Tabela);
        }

        public static TextBlockDescriptor Text(this IContainer container, string? text)
        {
            var texto = new Texto();
            var trecho = new Trecho { Conteudo = text ?? string.Empty };
            texto.Trechos.Add(trecho);
            Colocar(container, texto);
            return new TextBlockDescriptor(trecho);
        }

        public static void Text(this IContainer container, Action<TextDescriptor> content)
        {
            var descritor = new TextDescriptor();
            content(descritor);
            Colocar(container, descritor.Texto);
        }

        public static ImageDescriptor Image(this IContainer container, byte[] imageData) =>
            new ImageDescriptor(Colocar(container, new Imagem { Bytes = imageData }));
    }
}
