// Part of the QuestPDF stand-in (stubs/QuestPDF): the infrastructure types the program names.
namespace QuestPDF.Infrastructure
{
    public enum LicenseType
    {
        Community,
        Professional,
        Enterprise
    }

    /// <summary>A place in the document that takes one element (text, column, row, table, image...).</summary>
    public interface IContainer
    {
    }

    /// <summary>The document being described: one call of Page for each group of pages.</summary>
    public interface IDocumentContainer
    {
        void Page(Action<QuestPDF.Fluent.PageDescriptor> handler);
    }

    /// <summary>A text style; each method returns a new style with one property set, unset ones come from the page default.</summary>
    public sealed class TextStyle
    {
        internal float? Tamanho { get; private init; }
        internal string? Familia { get; private init; }
        internal string? Cor { get; private init; }
        internal int? Peso { get; private init; }

        internal TextStyle() { }

        public TextStyle FontSize(float value) => Combinar(new TextStyle { Tamanho = value });
        public TextStyle FontFamily(string value) => Combinar(new TextStyle { Familia = value });
        public TextStyle FontColor(string color) => Combinar(new TextStyle { Cor = color });
        public TextStyle Bold() => Combinar(new TextStyle { Peso = 700 });
        public TextStyle SemiBold() => Combinar(new TextStyle { Peso = 600 });

        /// <summary>This style with the properties that <paramref name="outro"/> sets put over it.</summary>
        internal TextStyle Combinar(TextStyle outro) => new TextStyle
        {
            Tamanho = outro.Tamanho ?? Tamanho,
            Familia = outro.Familia ?? Familia,
            Cor = outro.Cor ?? Cor,
            Peso = outro.Peso ?? Peso
        };
    }
}
