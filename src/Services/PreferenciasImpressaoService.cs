/*
 * Keeps receipt print preferences (non-fiscal and fiscal modes, the drawer-warning flag and the
 * WhatsApp NFC-e prompt flag) in a JSON file under the user's local application data folder,
 * cached in memory behind a single lock. The first read tries that file, then a file beside the
 * executable, then the older application Settings, normalizing modes and writing the result to the
 * user folder. Salvar and SalvarAvisoGaveta write the file and then replace the cache. Salvar also
 * mirrors both modes back into Settings.
 */
using System;
using System.IO;
using System.Text.Json;
using Pdv_2._0.Properties;

namespace Pdv_2._0.Services
{
    public static class PreferenciasImpressaoService
    {
        public const string NomeArquivo = "preferencias_impressao.json";
        private const string ModoPerguntar = "Perguntar";
        private const string ModoImprimir = "Imprimir";
        private const string ModoNaoImprimir = "NaoImprimir";
        /// <summary>
        /// Shared by Obter, Salvar and SalvarAvisoGaveta. Salvar and SalvarAvisoGaveta call Obter
        /// while holding it, which works because Monitor locks are reentrant on the same thread.
        /// </summary>
        private static readonly object Sincronizacao = new object();
        private static readonly string PastaDadosUsuario = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelviNia Gestor");
        private static readonly string CaminhoArquivo = Path.Combine(
            PastaDadosUsuario, NomeArquivo);
        /// <summary>
        /// Read only when the user-folder file does not exist; once migrated, the user-folder copy
        /// wins.
        /// </summary>
        private static readonly string CaminhoArquivoLegado = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, NomeArquivo);
        /// <summary>
        /// Null until the first Obter; afterwards every caller receives this same instance until a
        /// save replaces it.
        /// </summary>
        private static PreferenciasImpressao preferenciasCache;

        public static PreferenciasImpressao Obter()
        {
            lock (Sincronizacao)
            {
                if (preferenciasCache == null)
                {
                    preferenciasCache = CarregarOuMigrar();
                }

                return preferenciasCache;
            }
        }

        public static string ObterModoCupomNaoFiscal()
        {
            return Obter().ModoCupomNaoFiscal;
        }

        public static string ObterModoCupomFiscal()
        {
            return Obter().ModoCupomFiscal;
        }

        /// <summary>
        /// Unrecognized modes become Perguntar for non-fiscal and NaoImprimir for fiscal.
        /// OcultarAvisoGaveta is carried over from the current preferences, loading them first if
        /// needed. Exceptions from writing the file reach the caller.
        /// </summary>
        public static void Salvar(string modoCupomNaoFiscal, string modoCupomFiscal, bool perguntarWhatsAppNfce)
        {
            var preferencias = new PreferenciasImpressao(
                NormalizarModo(modoCupomNaoFiscal, ModoPerguntar),
                NormalizarModo(modoCupomFiscal, ModoNaoImprimir));
            lock (Sincronizacao)
            {
                preferencias = preferencias with
                {
                    OcultarAvisoGaveta = Obter().OcultarAvisoGaveta,
                    PerguntarWhatsAppNfce = perguntarWhatsAppNfce
                };

                SalvarArquivo(preferencias);
                // Assigned only after the file write succeeds, so a failed save leaves the cache
                // and Settings unchanged.
                preferenciasCache = preferencias;
                AtualizarConfiguracaoLegada(preferencias);
            }
        }

        /// <summary>
        /// Changes only the drawer flag; unlike Salvar it does not touch Settings.
        /// </summary>
        public static void SalvarAvisoGaveta(bool ocultar)
        {
            lock (Sincronizacao)
            {
                var preferencias = Obter() with { OcultarAvisoGaveta = ocultar };
                SalvarArquivo(preferencias);
                preferenciasCache = preferencias;
            }
        }

        private static PreferenciasImpressao CarregarOuMigrar()
        {
            // Priority is user-folder file, then legacy file beside the executable, else null to
            // fall through to Settings.
            var caminhoLeitura = File.Exists(CaminhoArquivo)
                ? CaminhoArquivo
                : File.Exists(CaminhoArquivoLegado) ? CaminhoArquivoLegado : null;

            if (caminhoLeitura != null)
            {
                try
                {
                    var json = File.ReadAllText(caminhoLeitura);
                    var preferenciasArquivo = JsonSerializer.Deserialize<PreferenciasImpressao>(json);
                    if (preferenciasArquivo != null)
                    {
                        var preferenciasNormalizadas = new PreferenciasImpressao(
                            NormalizarModo(preferenciasArquivo.ModoCupomNaoFiscal, ModoPerguntar),
                            NormalizarModo(preferenciasArquivo.ModoCupomFiscal, ModoNaoImprimir))
                        {
                            OcultarAvisoGaveta = preferenciasArquivo.OcultarAvisoGaveta,
                            PerguntarWhatsAppNfce = preferenciasArquivo.PerguntarWhatsAppNfce
                        };

                        // Data came from the legacy file, so it is copied to the user folder; if
                        // that copy fails, the next load reads the legacy file again.
                        if (!string.Equals(caminhoLeitura, CaminhoArquivo, StringComparison.OrdinalIgnoreCase))
                        {
                            TentarSalvarArquivo(preferenciasNormalizadas);
                        }

                        return preferenciasNormalizadas;
                    }
                }
                catch
                {
                }
            }

            // Reached when no file exists, the JSON is the literal null, or reading or parsing
            // throws. Upgrade pulls Settings values from a previous application version before
            // they are read.
            TentarAtualizarConfiguracaoLegada();
            var preferenciasLegadas = Settings.Default;
            // Only the two modes exist in Settings, so the two boolean flags keep their defaults
            // here.
            var migradas = new PreferenciasImpressao(
                NormalizarModo(preferenciasLegadas.ModoImpressaoCupomNaoFiscal, ModoPerguntar),
                NormalizarModo(preferenciasLegadas.ModoImpressaoCupomFiscal, ModoNaoImprimir));

            TentarSalvarArquivo(migradas);
            AtualizarConfiguracaoLegada(migradas);

            return migradas;
        }

        private static void SalvarArquivo(PreferenciasImpressao preferencias)
        {
            Directory.CreateDirectory(PastaDadosUsuario);
            // Writing to a temporary file and then moving it over the target avoids leaving a
            // half-written preferences file if the write fails partway.
            var arquivoTemporario = CaminhoArquivo + ".tmp";
            var json = JsonSerializer.Serialize(preferencias, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(arquivoTemporario, json);
            File.Move(arquivoTemporario, CaminhoArquivo, true);
        }

        private static void TentarSalvarArquivo(PreferenciasImpressao preferencias)
        {
            try
            {
                SalvarArquivo(preferencias);
            }
            catch
            {
            }
        }

        private static void TentarAtualizarConfiguracaoLegada()
        {
            try
            {
                Settings.Default.Upgrade();
            }
            catch
            {
            }
        }

        private static void AtualizarConfiguracaoLegada(PreferenciasImpressao preferencias)
        {
            try
            {
                Settings.Default.ModoImpressaoCupomNaoFiscal = preferencias.ModoCupomNaoFiscal;
                Settings.Default.ModoImpressaoCupomFiscal = preferencias.ModoCupomFiscal;
                Settings.Default.Save();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Exact, case-sensitive match: "imprimir" or null both return modoPadrao.
        /// </summary>
        private static string NormalizarModo(string modo, string modoPadrao)
        {
            return modo == ModoPerguntar || modo == ModoImprimir || modo == ModoNaoImprimir
                ? modo
                : modoPadrao;
        }
    }
}
