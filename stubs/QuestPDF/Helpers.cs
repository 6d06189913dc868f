// Part of the QuestPDF stand-in (stubs/QuestPDF): page sizes and the named colours the program uses.
namespace QuestPDF.Helpers
{
    /// <summary>A page size in points (1/72 inch).</summary>
    public sealed class PageSize
    {
        public PageSize(float width, float height)
        {
            Width = width;
            Height = height;
        }

        public float Width { get; }
        public float Height { get; }
    }

    public static class PageSizes
    {
        /// <summary>210 x 297 mm.</summary>
        public static PageSize A4 => new PageSize(595.28f, 841.89f);
    }

    /// <summary>Material palette colours, as hex strings.</summary>
    public static class Colors
    {
        public static class Grey
        {
            public const string Lighten3 = "#EEEEEE";
            public const string Lighten2 = "#E0E0E0";
            public const string Lighten1 = "#BDBDBD";
            public const string Darken2 = "#616161";
        }

        public static class BlueGrey
        {
            public const string Darken4 = "#263238";
        }

        public static class Green
        {
            public const string Darken2 = "#388E3C";
        }

        public static class Red
        {
            public const string Darken2 = "#D32F2F";
        }

        public static class Orange
        {
            public const string Darken2 = "#F57C00";
            public const string Darken3 = "#EF6C00";
        }

        public static class Blue
        {
            public const string Darken2 = "#1976D2";
        }
    }
}
