// Part of the QuestPDF stand-in (stubs/QuestPDF): a PDFsharp font resolver that reads the TrueType
// files of this machine's font folders. PDFsharp has no font access of its own on Linux, so every
// document of the stand-in (and of the DanfeSharp stand-in) goes through this resolver.
// Families the program asks for and that the machine lacks (Arial, Consolas) fall back to a face
// of the same kind (sans-serif, monospace, serif). On a Debian machine without fonts, install
// the package fonts-dejavu-core.
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace QuestPDF.Internal
{
    internal sealed class FontesDoSistema : IFontResolver
    {
        private static readonly object Trava = new();
        private static FontesDoSistema? instancia;

        private readonly record struct Face(string Familia, bool Negrito, bool Italico, string Caminho);

        private readonly List<Face> faces = new();
        private readonly Dictionary<string, byte[]> conteudo = new(StringComparer.Ordinal);

        private static readonly string[] FamiliasSemSerifa =
            { "Liberation Sans", "Arial", "Helvetica", "DejaVu Sans", "Noto Sans", "Segoe UI", "FreeSans" };
        private static readonly string[] FamiliasMonoespacadas =
            { "Liberation Mono", "Consolas", "Courier New", "DejaVu Sans Mono", "Noto Sans Mono", "FreeMono" };
        private static readonly string[] FamiliasComSerifa =
            { "Liberation Serif", "Times New Roman", "DejaVu Serif", "Noto Serif", "FreeSerif" };

        /// <summary>Installs the resolver in PDFsharp once per process.</summary>
        internal static void Registrar()
        {
            lock (Trava)
            {
                if (instancia != null) return;
                instancia = new FontesDoSistema();
                // With no .ttf font on the machine this throws, whereas QuestPDF brings its own
                // default font.
                if (instancia.faces.Count == 0)
                {
                    throw new InvalidOperationException(
                        "Nenhuma fonte TrueType foi encontrada nas pastas de fontes do sistema (no Debian: apt-get install fonts-dejavu-core).");
                }
                GlobalFontSettings.FontResolver = instancia;
            }
        }

        private FontesDoSistema()
        {
            var pastas = new List<string>
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                "/usr/share/fonts",
                "/usr/local/share/fonts",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "fonts"),
                "/Library/Fonts",
                "/System/Library/Fonts"
            };

            foreach (string pasta in pastas.Where(p => !string.IsNullOrEmpty(p) && Directory.Exists(p)).Distinct())
            {
                IEnumerable<string> arquivos;
                try
                {
                    // Only .ttf files are read here, and only TrueType outlines are kept further
                    // down, so .otf and .ttc fonts are never used; QuestPDF loads those through
                    // SkiaSharp.
                    arquivos = Directory.EnumerateFiles(pasta, "*.*", SearchOption.AllDirectories)
                        .Where(a => a.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase))
                        .OrderBy(a => a, StringComparer.Ordinal)
                        .ToList();
                }
                catch (Exception)
                {
                    continue;
                }

                foreach (string arquivo in arquivos)
                {
                    var nomes = LerNomes(arquivo);
                    if (nomes == null) continue;
                    string estilo = nomes.Value.Estilo;
                    bool negrito = estilo.Contains("Bold", StringComparison.OrdinalIgnoreCase);
                    bool italico = estilo.Contains("Italic", StringComparison.OrdinalIgnoreCase)
                        || estilo.Contains("Oblique", StringComparison.OrdinalIgnoreCase);
                    faces.Add(new Face(nomes.Value.Familia, negrito, italico, arquivo));
                }
            }
        }

        public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            string familia = EscolherFamilia(familyName);
            var daFamilia = faces.Where(f => f.Familia.Equals(familia, StringComparison.OrdinalIgnoreCase)).ToList();

            Face? exata = daFamilia.Where(f => f.Negrito == isBold && f.Italico == isItalic).Cast<Face?>().FirstOrDefault();
            if (exata != null) return new FontResolverInfo(exata.Value.Caminho);

            // No face of that style: take the regular one (or any) and let PDFsharp simulate the style.
            Face? basica = daFamilia.Where(f => !f.Negrito && !f.Italico).Cast<Face?>().FirstOrDefault()
                ?? daFamilia.Cast<Face?>().FirstOrDefault();
            if (basica == null) return null;
            var simulacao = XStyleSimulations.None;
            if (isBold && !basica.Value.Negrito) simulacao |= XStyleSimulations.BoldSimulation;
            if (isItalic && !basica.Value.Italico) simulacao |= XStyleSimulations.ItalicSimulation;
            return new FontResolverInfo(basica.Value.Caminho, simulacao);
        }

        public byte[]? GetFont(string faceName)
        {
            lock (conteudo)
            {
                if (!conteudo.TryGetValue(faceName, out var bytes))
                {
                    bytes = File.ReadAllBytes(faceName);
                    conteudo[faceName] = bytes;
                }
                return bytes;
            }
        }

        private bool Existe(string familia) =>
            faces.Any(f => f.Familia.Equals(familia, StringComparison.OrdinalIgnoreCase));

        private string EscolherFamilia(string pedida)
        {
            if (!string.IsNullOrWhiteSpace(pedida) && Existe(pedida)) return pedida;

            string nome = (pedida ?? string.Empty).ToLowerInvariant();
            string[] substitutas =
                nome.Contains("mono") || nome.Contains("consol") || nome.Contains("courier") || nome.Contains("code")
                    ? FamiliasMonoespacadas
                    : nome.Contains("serif") && !nome.Contains("sans") || nome.Contains("times") || nome.Contains("georgia")
                        ? FamiliasComSerifa
                        : FamiliasSemSerifa;

            foreach (string candidata in substitutas.Concat(FamiliasSemSerifa))
            {
                if (Existe(candidata)) return candidata;
            }

            // Any regular face this machine has.
            return faces.Where(f => !f.Negrito && !f.Italico).Select(f => f.Familia).FirstOrDefault()
                ?? faces[0].Familia;
        }

        /// <summary>
        /// Reads the family (name id 1) and subfamily (name id 2) of a TrueType file from its 'name'
        /// table; null when the file is not a readable TrueType font.
        /// </summary>
        private static (string Familia, string Estilo)? LerNomes(string caminho)
        {
            try
            {
                using var arquivo = File.OpenRead(caminho);
                using var leitor = new BinaryReader(arquivo);
                uint versao = LerU32(leitor);
                if (versao != 0x00010000 && versao != 0x74727565) return null; // TrueType outlines only
                int tabelas = LerU16(leitor);
                leitor.ReadBytes(6);
                long inicioNomes = -1;
                for (int i = 0; i < tabelas; i++)
                {
                    string etiqueta = Encoding.ASCII.GetString(leitor.ReadBytes(4));
                    LerU32(leitor);
                    uint deslocamento = LerU32(leitor);
                    LerU32(leitor);
                    if (etiqueta == "name") inicioNomes = deslocamento;
                }
                if (inicioNomes < 0) return null;

                arquivo.Position = inicioNomes;
                LerU16(leitor);
                int registros = LerU16(leitor);
                int inicioTextos = LerU16(leitor);
                string? familiaWin = null, estiloWin = null, familiaMac = null, estiloMac = null;
                for (int i = 0; i < registros; i++)
                {
                    int plataforma = LerU16(leitor);
                    LerU16(leitor);
                    int idioma = LerU16(leitor);
                    int idNome = LerU16(leitor);
                    int tamanho = LerU16(leitor);
                    int deslocamento = LerU16(leitor);
                    if (idNome != 1 && idNome != 2) continue;

                    long volta = arquivo.Position;
                    arquivo.Position = inicioNomes + inicioTextos + deslocamento;
                    byte[] bytes = leitor.ReadBytes(tamanho);
                    arquivo.Position = volta;

                    if (plataforma == 3 && (idioma == 0x0409 || familiaWin == null && idNome == 1 || estiloWin == null && idNome == 2))
                    {
                        string texto = Encoding.BigEndianUnicode.GetString(bytes);
                        if (idNome == 1) familiaWin = texto; else estiloWin = texto;
                    }
                    else if (plataforma == 1)
                    {
                        string texto = Encoding.Latin1.GetString(bytes);
                        if (idNome == 1) familiaMac ??= texto; else estiloMac ??= texto;
                    }
                }

                string? familia = familiaWin ?? familiaMac;
                if (string.IsNullOrWhiteSpace(familia)) return null;
                return (familia.Trim(), (estiloWin ?? estiloMac ?? "Regular").Trim());
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static uint LerU32(BinaryReader leitor)
        {
            byte[] b = leitor.ReadBytes(4);
            if (b.Length < 4) throw new EndOfStreamException();
            return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
        }

        private static int LerU16(BinaryReader leitor)
        {
            byte[] b = leitor.ReadBytes(2);
            if (b.Length < 2) throw new EndOfStreamException();
            return b[0] << 8 | b[1];
        }
    }
}
