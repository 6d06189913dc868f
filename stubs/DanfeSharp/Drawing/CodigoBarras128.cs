// Part of the DanfeSharp stand-in (stubs/DanfeSharp): the CODE-128 (set C) bar code of the access
// key that the DANFE carries above the key, drawn as rectangles with PDFsharp.
using PdfSharp.Drawing;

namespace DanfeSharp.Drawing
{
    internal static class CodigoBarras128
    {
        // Widths of bar, space, bar, space, bar, space (in modules) of each symbol value 0..105.
        private static readonly string[] Padroes =
        {
            "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
            "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
            "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
            "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
            "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
            "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
            "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
            "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
            "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
            "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
            "114131", "311141", "411131", "211412", "211214", "211232"
        };

        private const int InicioC = 105;
        private const string Parada = "2331112";

        /// <summary>Module widths (bar first, then alternating) of an even count of digits in set C.</summary>
        internal static List<int> Modulos(string digitos)
        {
            if (digitos.Length == 0 || digitos.Length % 2 != 0 || !digitos.All(char.IsAsciiDigit))
                throw new ArgumentException("O código de barras 128-C precisa de uma quantidade par de dígitos.", nameof(digitos));

            var valores = new List<int> { InicioC };
            for (int i = 0; i < digitos.Length; i += 2)
                valores.Add((digitos[i] - '0') * 10 + (digitos[i + 1] - '0'));

            int soma = valores[0];
            for (int i = 1; i < valores.Count; i++) soma += i * valores[i];
            valores.Add(soma % 103);

            var modulos = new List<int>();
            foreach (int valor in valores) modulos.AddRange(Padroes[valor].Select(c => c - '0'));
            modulos.AddRange(Parada.Select(c => c - '0'));
            return modulos;
        }

        /// <summary>Draws the bar code centred in the box, with a quiet zone of ten modules each side.</summary>
        internal static void Desenhar(XGraphics g, string digitos, double x, double y, double largura, double altura)
        {
            var modulos = Modulos(digitos);
            int total = modulos.Sum() + 20;
            double modulo = largura / total;
            double cx = x + 10 * modulo;
            for (int i = 0; i < modulos.Count; i++)
            {
                double w = modulos[i] * modulo;
                if (i % 2 == 0) g.DrawRectangle(XBrushes.Black, cx, y, w, altura);
                cx += w;
            }
        }
    }
}
