/*
 * Implements a lookup window for NCM and CEST codes that merges several sources into one grid and
 * returns the chosen row to the caller. Each search builds a fresh DataTable and fills it
 * synchronously from local MySQL tables: TAB_CEST always, and also ncms and ibpt_tributos unless
 * the window was opened for CEST only. It then shows that table and awaits a filter over an online
 * NCM list, which is downloaded on first use and cached in a static task shared by every window. A
 * counter bumped on each search lets a slow online lookup notice that it was superseded and drop
 * its rows. Double-clicking a row fills NcmSelecionado and CestSelecionado and closes with
 * DialogResult true.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Pdv_2._0
{
    public partial class FrmPesquisaNCM : Window
    {
        /// <summary>
        /// One connection per window, opened and closed around the local queries of each search.
        /// </summary>
        private Conexao con = new Conexao();
        public string NcmSelecionado { get; private set; } = string.Empty;
        public string CestSelecionado { get; private set; } = string.Empty;
        /// <summary>
        /// Static so every window reuses one client; the 20-second timeout makes a stalled download
        /// end as a canceled task, which ObterBaseNcmsAgilizeAsync then retries.
        /// </summary>
        private static readonly HttpClient httpClientAgilize = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        private static Task<List<NcmAgilize>>? cacheNcmsAgilize;
        /// <summary>
        /// Incremented at the start of every search; a search compares its own copy against it
        /// after awaiting to learn whether a newer one has begun.
        /// </summary>
        private int versaoPesquisa = 0;
        /// <summary>
        /// True when a code was passed to the constructor, even an empty string; only null gives
        /// the full NCM search.
        /// </summary>
        private readonly bool somenteCest;

        public FrmPesquisaNCM(string? ncmParaCest = null)
        {
            // Fixed before InitializeComponent so that any search triggered during setup already
            // sees the mode.
            somenteCest = ncmParaCest != null;
            InitializeComponent();
            if (somenteCest)
            {
                Title = "Consulta de CEST";
                colFonte.Visibility = Visibility.Collapsed;
                colAliquotas.Visibility = Visibility.Collapsed;
                btnTabelaOficial.Visibility = Visibility.Visible;
                txtDica.Text = "Dê dois cliques para escolher ou feche para digitar o CEST no cadastro.";
            }
            txtPesquisa.Focus();

            // An argument is used as the first term only when it reduces to exactly 8 digits, e.g.
            // "8708.99.90" becomes "87089990"; otherwise the search starts with an empty term,
            // which lists up to 100 rows per table.
            string codigoInicial = ApenasDigitos(ncmParaCest ?? "");
            if (codigoInicial.Length == 8)
            {
                // The search is expected to come from txtPesquisa_TextChanged reacting to this
                // assignment, so no explicit call is made on this branch.
                txtPesquisa.Text = codigoInicial;
            }
            else
            {
                // Fire-and-forget: the method catches its own failures, and the local part runs
                // before its first await.
                _ = PesquisarNCMAsync();
            }
        }

        /// <summary>
        /// Runs once per keystroke; earlier searches still in flight are discarded through the
        /// version check.
        /// </summary>
        private async void txtPesquisa_TextChanged(object sender, TextChangedEventArgs e)
        {
            await PesquisarNCMAsync();
        }

        private async Task PesquisarNCMAsync()
        {
            // Captured before any await so that the check after the download compares against this
            // search's number.
            int versaoAtual = ++versaoPesquisa;
            var dt = CriarTabelaResultado();
            string termo = txtPesquisa.Text.Trim();

            try
            {
                // The local queries run on the UI thread, and the connection is closed before the
                // network wait so it is not held while the download is pending.
                con.AbrirConexao();
                CarregarResultadosCest(dt, termo);
                if (!somenteCest)
                {
                    CarregarNcmsImportados(dt, termo);
                    CarregarResultadosIbpt(dt, termo);
                }
                gridNCM.ItemsSource = dt.DefaultView;
                txtStatusAgilize.Text = somenteCest
                    ? (dt.Rows.Count == 0
                        ? "Nenhum resultado na tabela local. Consulte o CONFAZ ou digite o código no cadastro."
                        : "Resultados da tabela local. Confira a descrição e a vigência na tabela oficial.")
                    : string.Empty;
            }
            catch (Exception)
            {
                // Falhas locais não devem impedir a consulta Agilize.
            }
            finally
            {
                // Runs even when a local query throws, so the next search starts with a closed
                // connection.
                con.FecharConexao();
            }

            // In CEST-only mode, or when the term is too short to filter usefully, the local rows
            // are the final result.
            if (somenteCest || !DeveBuscarNaAgilize(termo))
            {
                return;
            }

            try
            {
                txtStatusAgilize.Text = "Consultando base online da Agilize...";
                // The first search in the process waits for the whole list to download; later
                // searches filter the cached list.
                var resultadosAgilize = await BuscarNcmsAgilizeAsync(termo);
                // A newer search has already replaced the grid, so adding these rows would mix
                // results for two different terms.
                if (versaoAtual != versaoPesquisa)
                {
                    return;
                }

                // Appends to the same table already bound to the grid, then rebinds it so the new
                // rows appear below the local ones.
                AdicionarResultadosAgilize(dt, resultadosAgilize);
                gridNCM.ItemsSource = dt.DefaultView;
                txtStatusAgilize.Text = resultadosAgilize.Count > 0
                    ? $"Agilize: {resultadosAgilize.Count} resultado(s) online adicionados."
                    : "Agilize: nenhum resultado online encontrado.";
            }
            catch (Exception ex)
            {
                Services.ErroTecnicoService.Registrar("FrmPesquisaNCM.BuscarAgilize", ex);
                // Errors from a superseded search are still logged but leave the current status
                // text alone.
                if (versaoAtual == versaoPesquisa)
                {
                    txtStatusAgilize.Text = "Agilize: consulta online indisponivel no momento.";
                }
            }
        }

        /// <summary>
        /// Column order here fixes the positional order of every dt.Rows.Add call in this class.
        /// </summary>
        private static DataTable CriarTabelaResultado()
        {
            return new DataTable
            {
                Columns = { "ORIGEM", "NCM", "CEST", "DESCRICAO", "ALIQUOTAS" }
            };
        }

        private void CarregarResultadosCest(DataTable dt, string termo)
        {
            try
            {
                string codigo = ApenasDigitos(termo);
                List<string> palavras = ObterPalavrasDescricao(termo);
                string filtroPalavras = MontarFiltroPalavras("DESCRICAO", palavras, "desc");

                // Ranking puts an exact NCM first, then an exact CEST, then a phrase match in the
                // description. The @codigo <> '' guard stops the '%%' pattern from matching every
                // row when the term has no digits.
                using (var cmd = new MySqlConnector.MySqlCommand(@"SELECT NCM, CEST, DESCRICAO
                                FROM TAB_CEST
                                WHERE @buscaVazia = 1
                                   OR (@codigo <> '' AND (NCM LIKE @codigoLike OR CEST LIKE @codigoLike
                                       OR (@ncmExato=1 AND LENGTH(REPLACE(REPLACE(TRIM(NCM), '.', ''), ' ', '')) BETWEEN 2 AND 8
                                           AND @codigo LIKE CONCAT(REPLACE(REPLACE(TRIM(NCM), '.', ''), ' ', ''), '%'))))
                                   OR DESCRICAO LIKE @descricaoFrase
                                   " + filtroPalavras + @"
                                ORDER BY
                                   CASE
                                       WHEN NCM = @codigo THEN 0
                                       WHEN CEST = @codigo THEN 1
                                       WHEN DESCRICAO LIKE @descricaoFrase THEN 2
                                       ELSE 3
                                   END,
                                   NCM, CEST
                                LIMIT 100", con.con))
                {
                    PreencherParametrosBusca(cmd, termo, codigo, palavras, "desc");
                    // True only in CEST-only mode for a pure 8-digit term. It also matches rows
                    // whose stored NCM, once dots and spaces are stripped, is a 2–8 digit prefix
                    // of the code, so a row with NCM "8708" is listed for the term "87089990".
                    cmd.Parameters.AddWithValue("@ncmExato", somenteCest && codigo.Length == 8 && codigo == termo);
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            string cest = dr["CEST"]?.ToString() ?? string.Empty;
                            dt.Rows.Add(
                                somenteCest ? "Tabela local" : "CEST",
                                dr["NCM"]?.ToString() ?? string.Empty,
                                cest,
                                dr["DESCRICAO"]?.ToString() ?? "",
                                string.Empty);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private void CarregarNcmsImportados(DataTable dt, string termo)
        {
            try
            {
                string codigo = ApenasDigitos(termo);
                List<string> palavras = ObterPalavrasDescricao(termo);
                string filtroPalavras = MontarFiltroPalavras("descricao", palavras, "ncmDesc");
                using (var cmd = new MySqlConnector.MySqlCommand(@"
SELECT codigo, descricao
FROM ncms
WHERE @buscaVazia = 1
   OR (@codigo <> '' AND codigo LIKE @codigoLike)
   OR descricao LIKE @descricaoFrase
   " + filtroPalavras + @"
ORDER BY CASE WHEN codigo = @codigo THEN 0 ELSE 1 END, codigo
LIMIT 100", con.con))
                {
                    PreencherParametrosBusca(cmd, termo, codigo, palavras, "ncmDesc");
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // Reader values go in as they are, so a NULL column becomes DBNull in
                            // the grid.
                            object?[] row = { "NCM (CSV)", dr["codigo"], "", dr["descricao"], "" };
                            dt.Rows.Add(row);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Services.ErroTecnicoService.Registrar("FrmPesquisaNCM.CarregarNcmsImportados", ex);
            }
        }

        private void CarregarResultadosIbpt(DataTable dt, string termo)
        {
            try
            {
                // Runs before the query on the same connection, so a failure here is logged like a
                // query error and the IBPT rows are skipped.
                Services.DatabaseMigrationService.GarantirTabelaIbpt(con.con);
                string codigo = ApenasDigitos(termo);
                List<string> palavras = ObterPalavrasDescricao(termo);
                string filtroPalavras = MontarFiltroPalavras("descricao", palavras, "ibptDesc");

                using (var cmd = new MySqlConnector.MySqlCommand(@"
SELECT codigo, descricao, aliquota_nacional, aliquota_importado, aliquota_estadual, aliquota_municipal
FROM ibpt_tributos
WHERE (tabela IS NULL OR tabela = '' OR tabela = '0')
  AND (vigencia_inicio IS NULL OR vigencia_inicio <= CURDATE())
  AND (vigencia_fim IS NULL OR vigencia_fim >= CURDATE())
  AND (@buscaVazia = 1
       OR (@codigo <> '' AND codigo LIKE @codigoLike)
       OR descricao LIKE @descricaoFrase
       " + filtroPalavras + @")
ORDER BY CASE
            WHEN codigo = @codigo THEN 0
            WHEN descricao LIKE @descricaoFrase THEN 1
            ELSE 2
         END,
         codigo, descricao
LIMIT 100", con.con))
                {
                    PreencherParametrosBusca(cmd, termo, codigo, palavras, "ibptDesc");
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            dt.Rows.Add(
                                "IBPT",
                                dr["codigo"]?.ToString() ?? string.Empty,
                                string.Empty,
                                dr["descricao"]?.ToString() ?? string.Empty,
                                FormatarAliquotasIbpt(dr));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Services.ErroTecnicoService.Registrar("FrmPesquisaNCM.CarregarResultadosIbpt", ex);
            }
        }

        private static bool DeveBuscarNaAgilize(string termo)
        {
            // E.g. "12" qualifies through its two digits, and "pneu" through one word and four
            // characters. "a" and "de" do not, because neither yields a word.
            return ApenasDigitos(termo).Length >= 2 || (ObterPalavrasDescricao(termo).Count > 0 && termo.Trim().Length >= 3);
        }

        private static async Task<List<NcmAgilize>> BuscarNcmsAgilizeAsync(string termo)
        {
            var ncms = await ObterBaseNcmsAgilizeAsync();
            string codigo = ApenasDigitos(termo);
            // Words come from the accent-stripped term and are matched against accent-stripped
            // text, so "açúcar" and "acucar" find the same entries.
            List<string> palavras = ObterPalavrasDescricao(NormalizarTexto(termo));

            IEnumerable<NcmAgilize> filtrados = ncms;
            if (!string.IsNullOrWhiteSpace(codigo))
            {
                // Substring match on the digits-only Id, so "8708" also finds codes where those
                // digits appear in the middle.
                filtrados = filtrados.Where(ncm => ncm.Id.Contains(codigo));
            }

            if (palavras.Count > 0)
            {
                filtrados = filtrados.Where(ncm =>
                {
                    string texto = NormalizarTexto($"{ncm.Id} {ncm.Description} {ncm.FullDescription}");
                    // Every word must appear somewhere in the combined Id and descriptions; a
                    // single missing word excludes the entry.
                    return palavras.All(palavra => texto.Contains(palavra));
                });
            }

            return filtrados
                .OrderBy(ncm => ncm.Id == codigo ? 0 : 1)
                .ThenBy(ncm => ncm.Id)
                .Take(100)
                .ToList();
        }

        private static Task<List<NcmAgilize>> ObterBaseNcmsAgilizeAsync()
        {
            // The download runs once per process, or again after a failed attempt, and every window
            // shares the same task. Concurrent searches await one request, and later ones reuse the
            // list already in memory.
            if (cacheNcmsAgilize == null || cacheNcmsAgilize.IsFaulted || cacheNcmsAgilize.IsCanceled)
            {
                cacheNcmsAgilize = BaixarBaseNcmsAgilizeAsync();
            }
            return cacheNcmsAgilize;
        }

        private static async Task<List<NcmAgilize>> BaixarBaseNcmsAgilizeAsync()
        {
            using var response = await httpClientAgilize.GetAsync("https://api-indicacao.agilize.com.br/v1/ncms");
            // An HTTP error throws, which faults the cached task, so the next search downloads
            // again.
            response.EnsureSuccessStatusCode();
            string json = await response.Content.ReadAsStringAsync();
            var root = JObject.Parse(json);
            // A response without a true "success" flag yields an empty list in a completed task;
            // it is cached like a real list and is not retried.
            if (!(root["success"]?.Value<bool>() ?? false))
            {
                return new List<NcmAgilize>();
            }

            JArray payload = root["payload"] as JArray ?? new JArray();
            return payload
                .Select(item => new NcmAgilize
                {
                    Id = ApenasDigitos(item["id"]?.ToString() ?? string.Empty),
                    Description = item["description"]?.ToString() ?? string.Empty,
                    FullDescription = item["full_description"]?.ToString() ?? string.Empty
                })
                .Where(item => !string.IsNullOrWhiteSpace(item.Id))
                .ToList();
        }

        private static void AdicionarResultadosAgilize(DataTable dt, List<NcmAgilize> resultados)
        {
            // Keys combine origin, NCM and description case-insensitively. Local rows carry other
            // origin labels, so in practice this drops repeated entries within the online list
            // itself.
            var existentes = new HashSet<string>(
                dt.AsEnumerable().Select(row => $"{row["ORIGEM"]}|{row["NCM"]}|{row["DESCRICAO"]}"),
                StringComparer.OrdinalIgnoreCase);

            foreach (var ncm in resultados)
            {
                // The full description is preferred and the short one is used only when it is
                // blank.
                string descricao = string.IsNullOrWhiteSpace(ncm.FullDescription)
                    ? ncm.Description
                    : ncm.FullDescription;
                string chave = $"AGILIZE|{ncm.Id}|{descricao}";
                if (existentes.Add(chave))
                {
                    dt.Rows.Add("AGILIZE", ncm.Id, string.Empty, descricao, string.Empty);
                }
            }
        }

        private static string FormatarAliquotasIbpt(MySqlConnector.MySqlDataReader dr)
        {
            var culture = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
            // NULL rates show as 0; pt-BR culture lets text values with a comma decimal separator
            // convert. N2 formatting follows the current culture, e.g. a stored 13.45 prints with
            // two decimals.
            decimal Nac = dr["aliquota_nacional"] == DBNull.Value ? 0m : Convert.ToDecimal(dr["aliquota_nacional"], culture);
            decimal Imp = dr["aliquota_importado"] == DBNull.Value ? 0m : Convert.ToDecimal(dr["aliquota_importado"], culture);
            decimal Est = dr["aliquota_estadual"] == DBNull.Value ? 0m : Convert.ToDecimal(dr["aliquota_estadual"], culture);
            decimal Mun = dr["aliquota_municipal"] == DBNull.Value ? 0m : Convert.ToDecimal(dr["aliquota_municipal"], culture);
            return $"Nac {Nac:N2}% | Imp {Imp:N2}% | Est {Est:N2}% | Mun {Mun:N2}%";
        }

        private static string ApenasDigitos(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return string.Empty;
            }
            // E.g. "8708.99.90" gives "87089990"; a null or blank input gives an empty string
            // instead of throwing.
            return new string(Array.FindAll(valor.ToCharArray(), char.IsDigit));
        }

        private static List<string> ObterPalavrasDescricao(string termo)
        {
            var palavras = new List<string>();
            if (string.IsNullOrWhiteSpace(termo))
            {
                return palavras;
            }

            string[] ignoradas = { "DE", "DA", "DO", "DAS", "DOS", "COM", "SEM", "PARA", "POR", "A", "O", "E" };
            // Splitting is on spaces only, so tabs or punctuation stay inside the tokens.
            foreach (var token in termo.ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string palavra = token.Trim();
                // Single letters and pure numbers are skipped; numbers are searched through the
                // code filters instead. A token like "10MM" is kept.
                if (palavra.Length < 2 || ApenasDigitos(palavra).Length == palavra.Length)
                {
                    continue;
                }
                bool ignorada = false;
                foreach (var item in ignoradas)
                {
                    if (palavra == item)
                    {
                        ignorada = true;
                        break;
                    }
                }
                if (!ignorada && !palavras.Contains(palavra))
                {
                    palavras.Add(palavra);
                }
                // The count is checked after every token, so at most six distinct words reach the
                // SQL filters and parameters, e.g. "Parafuso de aço 10mm" gives PARAFUSO, AÇO and
                // 10MM.
                if (palavras.Count >= 6)
                {
                    break;
                }
            }
            return palavras;
        }

        private static string NormalizarTexto(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return string.Empty;
            }

            // Decomposing splits accented letters into base letter plus combining mark, and the
            // marks are then skipped, so "Ação" becomes "ACAO".
            string normalized = valor.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (var c in normalized)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(char.ToUpperInvariant(c));
                }
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        private static string MontarFiltroPalavras(string colunaDescricao, List<string> palavras, string prefixo)
        {
            if (palavras.Count == 0)
            {
                return string.Empty;
            }

            var condicoes = new List<string>();
            for (int i = 0; i < palavras.Count; i++)
            {
                // Only the column name and prefix, both fixed in this class, enter the SQL text;
                // the words themselves are bound later by PreencherParametrosBusca under the same
                // prefix and index, so both methods must use the same prefix.
                condicoes.Add($"UPPER({colunaDescricao}) LIKE @{prefixo}{i}");
            }

            // All words must match (AND), and the group is OR-ed with the other conditions, e.g. "
            // OR (UPPER(DESCRICAO) LIKE @desc0 AND UPPER(DESCRICAO) LIKE @desc1)".
            return " OR (" + string.Join(" AND ", condicoes) + ")";
        }

        private static void PreencherParametrosBusca(MySqlConnector.MySqlCommand cmd, string termo,
            string codigo, List<string> palavras, string prefixo)
        {
            string frase = termo.Trim();
            // 1 for a blank term, which makes every row pass the WHERE clause, up to each query's
            // LIMIT of 100.
            cmd.Parameters.AddWithValue("@buscaVazia", string.IsNullOrWhiteSpace(frase) ? 1 : 0);
            cmd.Parameters.AddWithValue("@codigo", codigo);
            cmd.Parameters.AddWithValue("@codigoLike", "%" + codigo + "%");
            cmd.Parameters.AddWithValue("@descricaoFrase", "%" + frase + "%");
            for (int i = 0; i < palavras.Count; i++)
            {
                cmd.Parameters.AddWithValue($"@{prefixo}{i}", "%" + palavras[i] + "%");
            }
        }

        private void gridNCM_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (gridNCM.SelectedItem is DataRowView selecionado)
            {
                // In CEST-only mode a row without a 7-digit CEST cannot be chosen, so the double
                // click is ignored and the window stays open.
                if (somenteCest && ApenasDigitos(selecionado["CEST"]?.ToString() ?? "").Length != 7)
                {
                    return;
                }

                NcmSelecionado = selecionado["NCM"].ToString();
                CestSelecionado = selecionado["CEST"].ToString();
                DialogResult = true;
                Close();
            }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is held, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        private void AbrirTabelaOficial_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the operating system open the page in the default browser
                // rather than start it as a program.
                Process.Start(new ProcessStartInfo(
                    "https://www.confaz.fazenda.gov.br/legislacao/convenios/2018/CV142_18")
                { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Services.ErroTecnicoService.Registrar("FrmPesquisaNCM.AbrirTabelaOficial", ex);
                txtStatusAgilize.Text = "Não foi possível abrir a tabela oficial no navegador.";
            }
        }

        private void Fechar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private class NcmAgilize
        {
            /// <summary>
            /// Holds only digits, as set in BaixarBaseNcmsAgilizeAsync, so it compares directly
            /// with ApenasDigitos of the term.
            /// </summary>
            public string Id { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public string FullDescription { get; set; } = string.Empty;
        }
    }
}
