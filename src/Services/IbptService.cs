/*
 * Keeps a local MySQL table of IBPT tax rates per NCM code and answers lookups against it. The
 * table is filled in three ways: replacing it wholesale from a CSV file, querying a per-product
 * API once for each distinct NCM found in active products, or posting batches of NCMs to a central
 * server whose signed answer is checked before use. All three paths end in the same upsert into
 * ibpt_tributos. The readers keep only rows whose tabela is null, empty or '0' and whose validity
 * covers today. Text from files and APIs goes through shared helpers that strip accents, parse
 * Brazilian or invariant numbers and dates, and scale rates above 100 down.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using MySqlConnector;
using Microsoft.VisualBasic.FileIO;

namespace Pdv_2._0.Services;

internal static class IbptService
{
    /// <summary>
    /// Endpoint used by AtualizarPorApiAsync when the caller passes a null or blank URL.
    /// </summary>
    public const string ApiProdutoPadrao = "https://apidoni.ibpt.org.br/api/v1/produtos";
    /// <summary>
    /// Fixed endpoint for the batched server sync; unlike the product API it cannot be overridden
    /// by the caller.
    /// </summary>
    public const string ApiCentralPadrao = "https://ibpt-central.example/consulta/api/manager/ibpt_sync.php";
    public const string TokenApiPadrao = "";

    /// <summary>
    /// Culture used as the fallback for numbers and dates, and for converting reader values that
    /// arrive as text.
    /// </summary>
    private static readonly CultureInfo Brasil = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Trims the configured token; a null token becomes an empty string, which AtualizarPorApiAsync
    /// then rejects.
    /// </summary>
    public static string NormalizarTokenConfigurado(string? token)
        => token?.Trim() ?? string.Empty;

    /// <summary>
    /// Returns the in-force base row for one NCM, or null when the code is invalid, the connection
    /// fails, nothing matches, or any exception is logged.
    /// </summary>
    public static IbptTributo? ObterPorNcm(string ncm)
    {
        // Punctuation is dropped first, so "0901.21.00" becomes "09012100" and passes the
        // eight-digit check.
        var normalizado = ApenasDigitos(ncm);
        if (normalizado.Length != 8) return null;

        var con = new Conexao();
        try
        {
            con.AbrirConexao();
            // A connection that fails to open yields null rather than an exception, the same as
            // "not found".
            if (con.con.State != ConnectionState.Open) return null;
            DatabaseMigrationService.GarantirTabelaIbpt(con.con);

            // If several rows are in force, the latest end date wins, then the most recent import;
            // MySQL sorts NULL last under DESC, so open-ended rows lose to dated ones.
            using var cmd = new MySqlCommand(@"
SELECT codigo, descricao, aliquota_nacional, aliquota_importado, aliquota_estadual,
       aliquota_municipal, fonte, versao, chave, vigencia_inicio, vigencia_fim
FROM ibpt_tributos
WHERE codigo = @codigo
  AND (tabela IS NULL OR tabela = '' OR tabela = '0')
  AND (vigencia_inicio IS NULL OR vigencia_inicio <= CURDATE())
  AND (vigencia_fim IS NULL OR vigencia_fim >= CURDATE())
ORDER BY vigencia_fim DESC, data_importacao DESC
LIMIT 1", con.con);
            cmd.Parameters.AddWithValue("@codigo", normalizado);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) return null;

            return MapearTributo(reader);
        }
        catch (Exception ex)
        {
            ErroTecnicoService.Registrar("IbptService.ObterPorNcm", ex);
            return null;
        }
        finally
        {
            con.FecharConexao();
        }
    }

    /// <summary>
    /// Counts every row in the table, including rows with non-base tabela values and expired ones;
    /// any failure reports 0.
    /// </summary>
    public static int ContarRegistros()
    {
        var con = new Conexao();
        try
        {
            con.AbrirConexao();
            if (con.con.State != ConnectionState.Open) return 0;
            DatabaseMigrationService.GarantirTabelaIbpt(con.con);

            using var cmd = new MySqlCommand("SELECT COUNT(*) FROM ibpt_tributos", con.con);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
        catch (Exception ex)
        {
            ErroTecnicoService.Registrar("IbptService.ContarRegistros", ex);
            return 0;
        }
        finally
        {
            con.FecharConexao();
        }
    }

    /// <summary>
    /// Lists in-force base rows whose code or description contains the search text; a blank term
    /// lists everything up to the limit.
    /// </summary>
    public static List<IbptTributo> BuscarNcms(string? termo, int limite = 80)
    {
        var textoBusca = (termo ?? string.Empty).Trim();
        // Digits are pulled out separately so a term like "café 0901" can still match codes
        // containing "0901" while the full text is matched against descriptions.
        var digitosBusca = ApenasDigitos(textoBusca);
        // Keeps the LIMIT between 1 and 200, so 0 becomes 1 and 500 becomes 200.
        limite = Math.Clamp(limite, 1, 200);
        var itens = new List<IbptTributo>();

        var con = new Conexao();
        try
        {
            con.AbrirConexao();
            if (con.con.State != ConnectionState.Open) return itens;
            DatabaseMigrationService.GarantirTabelaIbpt(con.con);

            using var cmd = new MySqlCommand(@"
SELECT codigo, descricao, aliquota_nacional, aliquota_importado, aliquota_estadual,
       aliquota_municipal, fonte, versao, chave, vigencia_inicio, vigencia_fim
FROM ibpt_tributos
WHERE (tabela IS NULL OR tabela = '' OR tabela = '0')
  AND (vigencia_inicio IS NULL OR vigencia_inicio <= CURDATE())
  AND (vigencia_fim IS NULL OR vigencia_fim >= CURDATE())
  AND (@busca = '' OR codigo LIKE @codigo OR descricao LIKE @descricao)
ORDER BY CASE WHEN codigo = @codigoExato THEN 0 ELSE 1 END,
         codigo,
         descricao
LIMIT @limite", con.con);
            // An empty @busca short-circuits the filter and returns all in-force rows.
            cmd.Parameters.AddWithValue("@busca", textoBusca);
            // With no digits the parameter is NULL, and LIKE NULL never matches, so only the
            // description condition can select rows.
            cmd.Parameters.AddWithValue("@codigo", digitosBusca.Length == 0 ? (object)DBNull.Value : "%" + digitosBusca + "%");
            // Used only in ORDER BY to put an exact code hit first; the rest follow in code order.
            cmd.Parameters.AddWithValue("@codigoExato", digitosBusca);
            cmd.Parameters.AddWithValue("@descricao", "%" + textoBusca + "%");
            cmd.Parameters.AddWithValue("@limite", limite);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                itens.Add(MapearTributo(reader));
        }
        catch (Exception ex)
        {
            ErroTecnicoService.Registrar("IbptService.BuscarNcms", ex);
        }
        finally
        {
            con.FecharConexao();
        }

        return itens;
    }

    /// <summary>
    /// Guesses an NCM from a product description: first it looks for a row containing every
    /// keyword, then for any row containing at least one; null when no usable keywords exist.
    /// </summary>
    public static IbptTributo? SugerirPorDescricao(string? descricao)
    {
        var palavras = ExtrairPalavrasBusca(descricao);
        if (palavras.Count == 0) return null;

        return BuscarPorPalavrasDescricao(palavras, exigirTodas: true)
               ?? BuscarPorPalavrasDescricao(palavras, exigirTodas: false);
    }

    /// <summary>
    /// Replaces the whole table with the contents of a CSV file in one transaction and returns the
    /// line counts plus the first non-blank source and version found.
    /// </summary>
    public static IbptImportacaoResultado ImportarCsv(string caminhoCsv)
    {
        if (string.IsNullOrWhiteSpace(caminhoCsv) || !File.Exists(caminhoCsv))
            throw new FileNotFoundException("Arquivo IBPT nao encontrado.", caminhoCsv);

        // Only the first line is read here, to choose the delimiter; the file is then reopened by
        // the parser.
        var primeiraLinha = File.ReadLines(caminhoCsv, Encoding.UTF8).FirstOrDefault() ?? string.Empty;
        // A semicolon anywhere in the first line selects ";", otherwise ",".
        var delimitador = primeiraLinha.Contains(';') ? ";" : ",";

        var con = new Conexao();
        con.AbrirConexao();
        if (con.con.State != ConnectionState.Open)
            throw new InvalidOperationException("Nao foi possivel abrir conexao com o banco para importar a tabela IBPT.");

        DatabaseMigrationService.GarantirTabelaIbpt(con.con);

        // The delete and all inserts share this transaction, so a failure on any line leaves the
        // previous table intact after rollback.
        using var trans = con.con.BeginTransaction();
        try
        {
            // Existing rows are removed first, so codes absent from the new file no longer exist
            // after the import.
            using (var del = new MySqlCommand("DELETE FROM ibpt_tributos", con.con, trans))
                del.ExecuteNonQuery();

            // A later line that hits the same unique key updates the earlier row instead of
            // failing the import.
            using var cmd = new MySqlCommand(@"
INSERT INTO ibpt_tributos
    (codigo, excecao, tabela, descricao, aliquota_nacional, aliquota_importado,
     aliquota_estadual, aliquota_municipal, vigencia_inicio, vigencia_fim,
     chave, versao, fonte, data_importacao)
VALUES
    (@codigo, @excecao, @tabela, @descricao, @nacional, @importado,
     @estadual, @municipal, @vigenciaInicio, @vigenciaFim,
     @chave, @versao, @fonte, NOW())
ON DUPLICATE KEY UPDATE
    descricao = VALUES(descricao),
    aliquota_nacional = VALUES(aliquota_nacional),
    aliquota_importado = VALUES(aliquota_importado),
    aliquota_estadual = VALUES(aliquota_estadual),
    aliquota_municipal = VALUES(aliquota_municipal),
    vigencia_inicio = VALUES(vigencia_inicio),
    vigencia_fim = VALUES(vigencia_fim),
    versao = VALUES(versao),
    fonte = VALUES(fonte),
    data_importacao = NOW()", con.con, trans);
            AdicionarParametrosImportacao(cmd);

            var importadas = 0;
            var ignoradas = 0;
            var fonte = string.Empty;
            var versao = string.Empty;

            // Quoted fields let descriptions contain the delimiter; detectEncoding lets a
            // byte-order mark override UTF-8.
            using var parser = new TextFieldParser(caminhoCsv, Encoding.UTF8, detectEncoding: true)
            {
                TextFieldType = FieldType.Delimited,
                HasFieldsEnclosedInQuotes = true,
                TrimWhiteSpace = true
            };
            parser.SetDelimiters(delimitador);

            // The first record must be a header; column positions are looked up by name, not by
            // fixed order.
            var header = parser.ReadFields();
            if (header == null || header.Length == 0)
                throw new InvalidDataException("Arquivo IBPT sem cabecalho.");

            // Each role accepts several header spellings; the first one present wins, and a role
            // with no matching column gets -1 and reads as empty text.
            var colunas = MapearCabecalho(header);
            var idxCodigo = ObterIndice(colunas, "CODIGO", "NCM");
            var idxEx = ObterIndice(colunas, "EX", "EXCECAO");
            var idxTabela = ObterIndice(colunas, "TABELA", "TIPO");
            var idxDescricao = ObterIndice(colunas, "DESCRICAO");
            var idxNacional = ObterIndice(colunas, "NACIONALFEDERAL", "ALIQUOTANACIONAL", "ALIQNACIONAL", "NACIONAL");
            var idxImportado = ObterIndice(colunas, "IMPORTADOSFEDERAL", "ALIQUOTAIMPORTADO", "ALIQIMPORTADO", "IMPORTADO", "IMPORTADOS");
            var idxEstadual = ObterIndice(colunas, "ESTADUAL", "ALIQUOTAESTADUAL", "ALIQESTADUAL");
            var idxMunicipal = ObterIndice(colunas, "MUNICIPAL", "ALIQUOTAMUNICIPAL", "ALIQMUNICIPAL");
            var idxInicio = ObterIndice(colunas, "VIGENCIAINICIO", "VIGENCIAINI", "INICIOVIGENCIA", "DTINICIO");
            var idxFim = ObterIndice(colunas, "VIGENCIAFIM", "VIGENCIAFINAL", "FIMVIGENCIA", "DTFIM");
            var idxChave = ObterIndice(colunas, "CHAVE");
            var idxVersao = ObterIndice(colunas, "VERSAO");
            var idxFonte = ObterIndice(colunas, "FONTE");

            // Blank records and records whose code has no digits count as ignored; every other
            // record is written and counted as imported.
            while (!parser.EndOfData)
            {
                var fields = parser.ReadFields();
                if (fields == null || fields.Length == 0)
                {
                    ignoradas++;
                    continue;
                }

                // The code is stored as digits only; unlike ObterPorNcm there is no length check
                // here.
                var codigo = ApenasDigitos(ValorCampo(fields, idxCodigo));
                if (string.IsNullOrWhiteSpace(codigo))
                {
                    ignoradas++;
                    continue;
                }

                var fonteLinha = ValorCampo(fields, idxFonte);
                var versaoLinha = ValorCampo(fields, idxVersao);
                // The result reports the first non-blank source and version seen, while each row
                // keeps its own line's values.
                if (string.IsNullOrWhiteSpace(fonte) && !string.IsNullOrWhiteSpace(fonteLinha))
                    fonte = fonteLinha;
                if (string.IsNullOrWhiteSpace(versao) && !string.IsNullOrWhiteSpace(versaoLinha))
                    versao = versaoLinha;

                cmd.Parameters["@codigo"].Value = codigo;
                cmd.Parameters["@excecao"].Value = ValorCampo(fields, idxEx);
                // A blank tabela is stored as "0" so the row passes the base-row filter used by
                // every lookup.
                cmd.Parameters["@tabela"].Value = string.IsNullOrWhiteSpace(ValorCampo(fields, idxTabela))
                    ? "0"
                    : ValorCampo(fields, idxTabela);
                cmd.Parameters["@descricao"].Value = ValorCampo(fields, idxDescricao);
                cmd.Parameters["@nacional"].Value = ParseAliquota(ValorCampo(fields, idxNacional));
                cmd.Parameters["@importado"].Value = ParseAliquota(ValorCampo(fields, idxImportado));
                cmd.Parameters["@estadual"].Value = ParseAliquota(ValorCampo(fields, idxEstadual));
                cmd.Parameters["@municipal"].Value = ParseAliquota(ValorCampo(fields, idxMunicipal));
                // Unparseable or blank dates become NULL, which the lookups treat as "no limit" on
                // that side.
                cmd.Parameters["@vigenciaInicio"].Value = (object?)ParseData(ValorCampo(fields, idxInicio)) ?? DBNull.Value;
                cmd.Parameters["@vigenciaFim"].Value = (object?)ParseData(ValorCampo(fields, idxFim)) ?? DBNull.Value;
                cmd.Parameters["@chave"].Value = ValorCampo(fields, idxChave);
                cmd.Parameters["@versao"].Value = versaoLinha;
                cmd.Parameters["@fonte"].Value = fonteLinha;

                cmd.ExecuteNonQuery();
                importadas++;
            }

            // Committed only after the whole file is read; results are returned only on success.
            trans.Commit();
            return new IbptImportacaoResultado
            {
                LinhasImportadas = importadas,
                LinhasIgnoradas = ignoradas,
                Fonte = fonte,
                Versao = versao
            };
        }
        catch
        {
            // Any error, including a missing header, undoes the delete as well as the inserts
            // before rethrowing.
            trans.Rollback();
            throw;
        }
        finally
        {
            con.FecharConexao();
        }
    }

    /// <summary>
    /// Queries the per-product API once for each distinct NCM of active products and upserts the
    /// returned rates. Authorization, rate-limit and server errors abort the whole run; other
    /// errors are recorded per NCM and the loop goes on.
    /// </summary>
    public static async Task<IbptApiAtualizacaoResultado> AtualizarPorApiAsync(
        string? token,
        string? cnpj,
        string? uf,
        string? apiUrl,
        IProgress<string>? progresso = null)
    {
        token = NormalizarTokenConfigurado(token);
        cnpj = ApenasDigitos(cnpj);
        uf = (uf ?? string.Empty).Trim().ToUpperInvariant();
        apiUrl = string.IsNullOrWhiteSpace(apiUrl) ? ApiProdutoPadrao : apiUrl.Trim();

        // Validation happens before any database or network work, so bad settings fail fast with a
        // user-facing message.
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("Informe o token próprio desta empresa, gerado no portal De Olho no Imposto para o mesmo CNPJ.");
        if (cnpj.Length != 14)
            throw new InvalidOperationException("Informe o CNPJ da empresa com 14 digitos.");
        if (uf.Length != 2)
            throw new InvalidOperationException("Informe a UF da empresa.");

        // Products whose NCM does not have eight digits are only counted; with none left the
        // result reports zeros and no request is made.
        var produtos = ListarProdutosParaConsultaApi(out var linhasIgnoradas);
        if (produtos.Count == 0)
            return new IbptApiAtualizacaoResultado { ProdutosComNcm = 0, NcmsConsultados = 0, RegistrosAtualizados = 0, LinhasIgnoradas = linhasIgnoradas, Falhas = 0 };

        var tributos = new List<IbptApiTributo>();
        var falhas = new List<string>();
        // One client serves every request in the run; each request has 25 seconds.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        http.DefaultRequestHeaders.Accept.Clear();
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SelviNia-Gestor/" + LicencaManager.VersaoAtual);

        // Requests run one after another, and progress is reported before each one as "i/total".
        for (var i = 0; i < produtos.Count; i++)
        {
            var produto = produtos[i];
            progresso?.Report($"Consultando IBPT {i + 1:N0}/{produtos.Count:N0}: NCM {produto.Ncm}");

            try
            {
                var tributo = await ConsultarProdutoApiAsync(http, apiUrl, token, cnpj, uf, produto);
                // A response whose code has no digits cannot be keyed, so it is listed as a
                // failure and not written.
                if (string.IsNullOrWhiteSpace(ApenasDigitos(tributo.Codigo)))
                {
                    falhas.Add($"NCM {produto.Ncm}: retorno sem codigo.");
                    continue;
                }

                tributos.Add(tributo);
            }
            catch (IbptApiInterrupcaoException)
            {
                // Rethrown so that a refused token, rate limit or unavailable service stops the
                // loop instead of repeating the error for every remaining NCM.
                throw;
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("IbptService.AtualizarPorApiAsync", ex);
                // Every error is logged, but only the first eight messages go into the summary
                // shown to the user.
                if (falhas.Count < 8)
                    falhas.Add($"NCM {produto.Ncm}: {ex.Message}");
            }
        }

        progresso?.Report("Gravando retorno da API IBPT no banco...");
        // Results are written only after the loop, so an interrupting exception leaves the table
        // unchanged.
        var gravados = GravarTributosApi(tributos);
        var primeiro = tributos.FirstOrDefault();
        return new IbptApiAtualizacaoResultado
        {
            ProdutosComNcm = produtos.Count,
            NcmsConsultados = produtos.Count,
            RegistrosAtualizados = gravados,
            LinhasIgnoradas = linhasIgnoradas,
            Falhas = produtos.Count - tributos.Count,
            Fonte = primeiro?.Fonte ?? string.Empty,
            Versao = primeiro?.Versao ?? string.Empty,
            ResumoFalhas = string.Join(Environment.NewLine, falhas)
        };
    }

    /// <summary>
    /// Sends the distinct NCMs of active products to the central server in batches of up to 800,
    /// for at most 12 rounds, and writes whatever valid rates came back. Codes not received stay
    /// pending and are reported as failures.
    /// </summary>
    public static async Task<IbptApiAtualizacaoResultado> AtualizarPorServidorCentralAsync(
        string? cnpj,
        string? uf,
        IProgress<string>? progresso = null)
    {
        cnpj = ApenasDigitos(cnpj);
        uf = (uf ?? string.Empty).Trim().ToUpperInvariant();
        if (cnpj.Length != 14) throw new InvalidOperationException("Informe o CNPJ da empresa com 14 digitos.");
        if (uf.Length != 2) throw new InvalidOperationException("Informe a UF da empresa.");

        var produtos = ListarProdutosParaConsultaApi(out var linhasIgnoradas);
        // The set holds the codes still owed by the server; codes are removed as answers arrive,
        // which drives both the batches and the loop's end.
        var pendentes = produtos.Select(p => p.Ncm).ToHashSet(StringComparer.Ordinal);
        if (pendentes.Count == 0)
            return new IbptApiAtualizacaoResultado { ProdutosComNcm = 0, NcmsConsultados = 0, RegistrosAtualizados = 0, LinhasIgnoradas = linhasIgnoradas, Falhas = 0 };

        var recebidos = new Dictionary<string, IbptApiTributo>(StringComparer.Ordinal);
        var avisos = new List<string>();
        var fonte = string.Empty;
        var versao = string.Empty;

        // A longer timeout than the per-product path, since each request carries a whole batch.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(150) };
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SelviNia-Gestor/" + LicencaManager.VersaoAtual);

        // Envia os NCMs em lotes, repetindo as rodadas até esgotar o catálogo.
        for (var rodada = 1; rodada <= 12 && pendentes.Count > 0; rodada++)
        {
            // At most 800 pending codes per request; with 12 rounds a single run can resolve up to
            // 9,600 codes.
            var lote = pendentes.Take(800).ToList();
            progresso?.Report($"Sincronizando IBPT no servidor: {recebidos.Count:N0} recebidos, {pendentes.Count:N0} pendentes...");
            // The body identifies the company, the machine and the terminal along with the UF and
            // the batch.
            var json = JsonSerializer.Serialize(new
            {
                cnpj, hardware_id = LicencaManager.PegarHardwareId(), terminal_uid = LicencaManager.PegarTerminalUid(),
                uf, ncms = lote
            });
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(ApiCentralPadrao, content);
            var body = await response.Content.ReadAsStringAsync();
            // On an HTTP error the server's "mensagem" field is shown when the body is JSON;
            // otherwise a generic text is used.
            if (!response.IsSuccessStatusCode)
            {
                var mensagemErro = string.Empty;
                try
                {
                    var erro = JsonSerializer.Deserialize<IbptCentralErroDto>(body);
                    if (!string.IsNullOrWhiteSpace(erro?.mensagem))
                        mensagemErro = erro.mensagem.Trim();
                }
                catch
                {
                    // Páginas de erro podem vir em HTML mesmo para uma rota da API.
                }

                if (string.IsNullOrWhiteSpace(mensagemErro))
                    mensagemErro = "A tabela local anterior continuara sendo usada.";

                throw new InvalidOperationException(
                    $"Servidor IBPT respondeu HTTP {(int)response.StatusCode}: {mensagemErro}");
            }

            // Only the JSON extracted from a valid signed envelope is parsed; an unsigned or
            // tampered answer aborts before anything is written.
            if (!LicencaManager.TentarValidarEnvelopeAssinadoServidor(body, out var jsonSeguro))
                throw new InvalidDataException("A resposta do servidor IBPT nao possui assinatura valida.");

            var payload = JsonSerializer.Deserialize<IbptCentralPayloadDto>(jsonSeguro);
            // The schema tag and success flag must match exactly, otherwise the whole sync stops.
            if (payload == null || !payload.sucesso || payload.schema != "selvinia-ibpt-v1")
                throw new InvalidDataException("O servidor IBPT retornou dados invalidos.");
            // Rates depend on the UF, so an answer for another state is rejected rather than
            // stored.
            if (!string.Equals(payload.uf, uf, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("A UF retornada pelo servidor IBPT nao corresponde a empresa.");

            // Used after the loop over tributos to detect a round that produced no new codes.
            var antesRodada = recebidos.Count;
            foreach (var t in payload.tributos ?? new List<IbptCentralTributoDto>())
            {
                var codigo = ApenasDigitos(t.codigo);
                // Only eight-digit codes that were asked for and are still pending are taken, so a
                // code repeated in one answer is kept once.
                if (codigo.Length != 8 || !pendentes.Contains(codigo)) continue;
                recebidos[codigo] = new IbptApiTributo
                {
                    Codigo = codigo, Uf = uf, Excecao = string.Empty, Tabela = "0",
                    Descricao = t.descricao ?? string.Empty,
                    Nacional = NormalizarAliquota(t.nacional),
                    Importado = NormalizarAliquota(t.importado),
                    Estadual = NormalizarAliquota(t.estadual),
                    Municipal = NormalizarAliquota(t.municipal),
                    VigenciaInicio = ParseData(t.vigencia_inicio ?? string.Empty),
                    VigenciaFim = ParseData(t.vigencia_fim ?? string.Empty),
                    Chave = t.chave ?? string.Empty,
                    Versao = t.versao ?? payload.versao ?? string.Empty,
                    Fonte = t.fonte ?? payload.fonte ?? "IBPT"
                };
                // Removing the code here shrinks the next batch; codes the server skipped are sent
                // again in a later round.
                pendentes.Remove(codigo);
            }
            // The latest non-blank source and version from any round are kept for the result.
            fonte = string.IsNullOrWhiteSpace(payload.fonte) ? fonte : payload.fonte;
            versao = string.IsNullOrWhiteSpace(payload.versao) ? versao : payload.versao;
            foreach (var aviso in payload.avisos ?? new List<string>())
                if (!string.IsNullOrWhiteSpace(aviso) && avisos.Count < 8) avisos.Add(aviso.Trim());

            // Não reconsulta indefinidamente se a IBPT não retornar nenhum NCM desta rodada.
            if (recebidos.Count == antesRodada && payload.consultados_api <= 0) break;
        }

        progresso?.Report("Gravando tabela IBPT recebida do servidor...");
        // Everything received across rounds is written in one call; an exception in any round
        // means nothing from earlier rounds is written.
        var gravados = GravarTributosApi(recebidos.Values.ToList());
        // The pending notice counts toward the same limit of eight summary lines as the server
        // warnings.
        if (pendentes.Count > 0 && avisos.Count < 8)
            avisos.Add($"{pendentes.Count:N0} NCM(s) ficaram pendentes e serao tentados novamente na proxima sincronizacao.");
        return new IbptApiAtualizacaoResultado
        {
            ProdutosComNcm = produtos.Count,
            NcmsConsultados = produtos.Count,
            RegistrosAtualizados = gravados,
            LinhasIgnoradas = linhasIgnoradas,
            Falhas = pendentes.Count,
            Fonte = fonte,
            Versao = versao,
            ResumoFalhas = string.Join(Environment.NewLine, avisos)
        };
    }

    /// <summary>
    /// Reads active products that have an NCM and returns one entry per distinct eight-digit code,
    /// counting rows whose code has another length in linhasIgnoradas.
    /// </summary>
    private static List<IbptProdutoConsulta> ListarProdutosParaConsultaApi(out int linhasIgnoradas)
    {
        // Keyed by the normalized NCM, so a second product with the same code is skipped.
        var itens = new Dictionary<string, IbptProdutoConsulta>(StringComparer.Ordinal);
        linhasIgnoradas = 0;
        var con = new Conexao();
        try
        {
            con.AbrirConexao();
            // A closed connection yields an empty list, which callers treat as "nothing to sync".
            if (con.con.State != ConnectionState.Open) return itens.Values.ToList();

            const string sql = @"
SELECT id, codigo_barras, descricao, unidade, preco_venda, ncm
FROM produtos
WHERE IFNULL(ativo, 1) = 1
  AND ncm IS NOT NULL
  AND ncm <> ''
ORDER BY ncm, id";
            using var cmd = new MySqlCommand(sql, con.con);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Digits only, so an NCM stored as "2202.10.00" is used as "22021000".
                var ncm = ApenasDigitos(r["ncm"]?.ToString());
                if (ncm.Length != 8)
                {
                    linhasIgnoradas++;
                    continue;
                }

                // Rows are ordered by ncm then id, so the first row read for a code, usually the
                // lowest id, supplies the sample product.
                if (itens.ContainsKey(ncm)) continue;

                // A missing or non-positive price is sent as 1.
                var preco = LerDecimal(r, "preco_venda");
                itens[ncm] = new IbptProdutoConsulta
                {
                    Id = Convert.ToInt32(r["id"]),
                    Ncm = ncm,
                    CodigoInterno = r["id"]?.ToString() ?? ncm,
                    Descricao = r["descricao"]?.ToString() ?? "PRODUTO",
                    Unidade = NormalizarUnidade(r["unidade"]?.ToString()),
                    Valor = preco <= 0 ? 1m : preco,
                    Gtin = NormalizarGtin(r["codigo_barras"]?.ToString())
                };
            }
        }
        catch (Exception ex)
        {
            ErroTecnicoService.Registrar("IbptService.ListarProdutosParaConsultaApi", ex);
            throw;
        }
        finally
        {
            con.FecharConexao();
        }

        return itens.Values.ToList();
    }

    /// <summary>
    /// Performs one GET for a product and parses the body as XML when it starts with "&lt;",
    /// otherwise as JSON.
    /// </summary>
    private static async Task<IbptApiTributo> ConsultarProdutoApiAsync(
        HttpClient http,
        string apiUrl,
        string token,
        string cnpj,
        string uf,
        IbptProdutoConsulta produto)
    {
        // Every product field is sent as a query parameter; the exception code is always "0" and
        // the value uses a dot separator with at most two decimals, e.g. 12.5 for 12.50.
        var url = MontarUrlConsulta(apiUrl, new Dictionary<string, string>
        {
            ["token"] = token,
            ["cnpj"] = cnpj,
            ["codigo"] = produto.Ncm,
            ["uf"] = uf,
            ["ex"] = "0",
            ["codigoInterno"] = produto.CodigoInterno,
            ["descricao"] = produto.Descricao,
            ["unidadeMedida"] = produto.Unidade,
            ["valor"] = produto.Valor.ToString("0.##", CultureInfo.InvariantCulture),
            ["gtin"] = produto.Gtin
        });

        // The body is read before checking the status so an error message can be extracted from
        // it.
        using var response = await http.GetAsync(url);
        var conteudo = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var mensagemApi = ExtrairMensagemErroApi(conteudo);
            // 401 and 403 are treated as token or company problems that will not improve on the
            // next NCM.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                throw new IbptApiInterrupcaoException(
                    response.StatusCode,
                    $"A API IBPT recusou o acesso (HTTP {(int)response.StatusCode}). " +
                    "Confirme se o token foi gerado para o mesmo CNPJ cadastrado nesta empresa e se está ativo no portal De Olho no Imposto.");
            }

            // 429 stops the run so further requests are not made while the service is limiting
            // calls.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                throw new IbptApiInterrupcaoException(
                    response.StatusCode,
                    "A API IBPT bloqueou temporariamente as consultas por excesso de requisições (HTTP 429). Aguarde e tente novamente.");
            }

            // Any 5xx status also stops the run.
            if ((int)response.StatusCode >= 500)
            {
                throw new IbptApiInterrupcaoException(
                    response.StatusCode,
                    $"A API IBPT está indisponível no momento (HTTP {(int)response.StatusCode}). Tente novamente mais tarde.");
            }

            // Other statuses, such as 404 for an unknown code, fail only this NCM; the API's
            // message is appended when available.
            var complemento = string.IsNullOrWhiteSpace(mensagemApi) ? string.Empty : " - " + mensagemApi;
            throw new InvalidOperationException($"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}{complemento}");
        }
        if (string.IsNullOrWhiteSpace(conteudo))
            throw new InvalidOperationException("A API retornou resposta vazia.");

        // Leading whitespace is ignored when deciding between XML and JSON.
        var textoInicial = conteudo.TrimStart();
        return textoInicial.StartsWith("<", StringComparison.Ordinal)
            ? ParseApiXml(conteudo)
            : ParseApiJson(conteudo);
    }

    /// <summary>
    /// Upserts the given rates one by one without a transaction and returns how many statements
    /// ran, not how many rows changed; an empty list does not open a connection.
    /// </summary>
    private static int GravarTributosApi(List<IbptApiTributo> tributos)
    {
        if (tributos.Count == 0) return 0;

        var con = new Conexao();
        con.AbrirConexao();
        if (con.con.State != ConnectionState.Open)
            throw new InvalidOperationException("Nao foi possivel abrir conexao com o banco para gravar a tabela IBPT.");

        DatabaseMigrationService.GarantirTabelaIbpt(con.con);

        try
        {
            using var cmd = new MySqlCommand(@"
INSERT INTO ibpt_tributos
    (codigo, excecao, tabela, descricao, aliquota_nacional, aliquota_importado,
     aliquota_estadual, aliquota_municipal, vigencia_inicio, vigencia_fim,
     chave, versao, fonte, data_importacao)
VALUES
    (@codigo, @excecao, @tabela, @descricao, @nacional, @importado,
     @estadual, @municipal, @vigenciaInicio, @vigenciaFim,
     @chave, @versao, @fonte, NOW())
ON DUPLICATE KEY UPDATE
    descricao = VALUES(descricao),
    aliquota_nacional = VALUES(aliquota_nacional),
    aliquota_importado = VALUES(aliquota_importado),
    aliquota_estadual = VALUES(aliquota_estadual),
    aliquota_municipal = VALUES(aliquota_municipal),
    vigencia_inicio = VALUES(vigencia_inicio),
    vigencia_fim = VALUES(vigencia_fim),
    versao = VALUES(versao),
    fonte = VALUES(fonte),
    data_importacao = NOW()", con.con);
            AdicionarParametrosImportacao(cmd);

            var gravados = 0;
            foreach (var tributo in tributos)
            {
                cmd.Parameters["@codigo"].Value = ApenasDigitos(tributo.Codigo);
                cmd.Parameters["@excecao"].Value = tributo.Excecao;
                cmd.Parameters["@tabela"].Value = string.IsNullOrWhiteSpace(tributo.Tabela) ? "0" : tributo.Tabela;
                cmd.Parameters["@descricao"].Value = tributo.Descricao;
                cmd.Parameters["@nacional"].Value = NormalizarAliquota(tributo.Nacional);
                cmd.Parameters["@importado"].Value = NormalizarAliquota(tributo.Importado);
                cmd.Parameters["@estadual"].Value = NormalizarAliquota(tributo.Estadual);
                cmd.Parameters["@municipal"].Value = NormalizarAliquota(tributo.Municipal);
                cmd.Parameters["@vigenciaInicio"].Value = (object?)tributo.VigenciaInicio ?? DBNull.Value;
                cmd.Parameters["@vigenciaFim"].Value = (object?)tributo.VigenciaFim ?? DBNull.Value;
                cmd.Parameters["@chave"].Value = tributo.Chave;
                cmd.Parameters["@versao"].Value = tributo.Versao;
                cmd.Parameters["@fonte"].Value = tributo.Fonte;
                cmd.ExecuteNonQuery();
                gravados++;
            }

            // Rows written before an exception stay in the table, since there is no rollback here.
            return gravados;
        }
        finally
        {
            con.FecharConexao();
        }
    }

    /// <summary>
    /// Appends the escaped parameters to the base URL, choosing "?" when none exists, "&amp;" when
    /// a query is already present, and nothing when the URL already ends in "?" or "&amp;".
    /// </summary>
    private static string MontarUrlConsulta(string apiUrl, Dictionary<string, string> parametros)
    {
        var separador = apiUrl.Contains('?') ? (apiUrl.EndsWith("?") || apiUrl.EndsWith("&") ? string.Empty : "&") : "?";
        var query = string.Join("&", parametros.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? string.Empty)));
        return apiUrl + separador + query;
    }

    /// <summary>
    /// Reads one rate record from JSON; when the root is an array only its first element is used,
    /// and an empty array is an error.
    /// </summary>
    private static IbptApiTributo ParseApiJson(string conteudo)
    {
        using var doc = JsonDocument.Parse(conteudo);
        var root = doc.RootElement;
        if (root.ValueKind == JsonValueKind.Array)
        {
            if (root.GetArrayLength() == 0) throw new InvalidDataException("A API IBPT retornou uma lista vazia.");
            root = root[0];
        }

        // Each field accepts several property spellings; missing fields become empty text, zero
        // rates or null dates.
        return new IbptApiTributo
        {
            Codigo = JsonString(root, "Codigo", "codigo"),
            Uf = JsonString(root, "UF", "Uf", "uf"),
            Excecao = JsonString(root, "EX", "Ex", "ex"),
            Tabela = JsonString(root, "Tipo", "tipo", "Tabela", "tabela"),
            Descricao = JsonString(root, "Descricao", "descricao"),
            Nacional = NormalizarAliquota(JsonDecimal(root, "Nacional", "nacional")),
            Importado = NormalizarAliquota(JsonDecimal(root, "Importado", "importado")),
            Estadual = NormalizarAliquota(JsonDecimal(root, "Estadual", "estadual")),
            Municipal = NormalizarAliquota(JsonDecimal(root, "Municipal", "municipal")),
            VigenciaInicio = ParseData(JsonString(root, "VigenciaInicio", "vigenciaInicio", "vigencia_inicio")),
            VigenciaFim = ParseData(JsonString(root, "VigenciaFim", "vigenciaFim", "vigencia_fim")),
            Chave = JsonString(root, "Chave", "chave"),
            Versao = JsonString(root, "Versao", "versao"),
            Fonte = JsonString(root, "Fonte", "fonte")
        };
    }

    /// <summary>
    /// Produces a short readable error text from an error body: a message field from a JSON object,
    /// nothing for HTML or XML, or the raw text otherwise, cut to 240 characters.
    /// </summary>
    private static string ExtrairMensagemErroApi(string conteudo)
    {
        if (string.IsNullOrWhiteSpace(conteudo)) return string.Empty;

        var bruto = conteudo.Trim();
        if (bruto.StartsWith("{", StringComparison.Ordinal))
        {
            try
            {
                using var doc = JsonDocument.Parse(bruto);
                var mensagem = JsonString(doc.RootElement, "Message", "message", "Mensagem", "mensagem", "Erro", "erro");
                // An object with none of the listed fields gives an empty message, so the caller
                // shows only the status.
                return mensagem.Length <= 240 ? mensagem : mensagem[..240];
            }
            catch
            {
                return string.Empty;
            }
        }

        if (bruto.StartsWith("<", StringComparison.Ordinal))
            return string.Empty; // Evita despejar HTML na tela; use a mensagem genérica por status HTTP.

        return bruto.Length <= 240 ? bruto : bruto[..240];
    }

    /// <summary>
    /// Reads one rate record from the XML root's direct children by case-insensitive local name;
    /// missing elements become empty values.
    /// </summary>
    private static IbptApiTributo ParseApiXml(string conteudo)
    {
        var root = XDocument.Parse(conteudo).Root ?? throw new InvalidDataException("XML da API IBPT sem raiz.");
        return new IbptApiTributo
        {
            Codigo = XmlString(root, "Codigo"),
            Uf = XmlString(root, "UF"),
            Excecao = XmlString(root, "EX"),
            Tabela = XmlString(root, "Tipo"),
            Descricao = XmlString(root, "Descricao"),
            Nacional = ParseAliquota(XmlString(root, "Nacional")),
            Importado = ParseAliquota(XmlString(root, "Importado")),
            Estadual = ParseAliquota(XmlString(root, "Estadual")),
            Municipal = ParseAliquota(XmlString(root, "Municipal")),
            VigenciaInicio = ParseData(XmlString(root, "VigenciaInicio")),
            VigenciaFim = ParseData(XmlString(root, "VigenciaFim")),
            Chave = XmlString(root, "Chave"),
            Versao = XmlString(root, "Versao"),
            Fonte = XmlString(root, "Fonte")
        };
    }

    /// <summary>
    /// Declares the typed parameters shared by the CSV and API upserts; callers assign Value for
    /// each row and reuse the same command.
    /// </summary>
    private static void AdicionarParametrosImportacao(MySqlCommand cmd)
    {
        cmd.Parameters.Add("@codigo", MySqlDbType.VarChar);
        cmd.Parameters.Add("@excecao", MySqlDbType.VarChar);
        cmd.Parameters.Add("@tabela", MySqlDbType.VarChar);
        cmd.Parameters.Add("@descricao", MySqlDbType.VarChar);
        cmd.Parameters.Add("@nacional", MySqlDbType.Decimal);
        cmd.Parameters.Add("@importado", MySqlDbType.Decimal);
        cmd.Parameters.Add("@estadual", MySqlDbType.Decimal);
        cmd.Parameters.Add("@municipal", MySqlDbType.Decimal);
        cmd.Parameters.Add("@vigenciaInicio", MySqlDbType.Date);
        cmd.Parameters.Add("@vigenciaFim", MySqlDbType.Date);
        cmd.Parameters.Add("@chave", MySqlDbType.VarChar);
        cmd.Parameters.Add("@versao", MySqlDbType.VarChar);
        cmd.Parameters.Add("@fonte", MySqlDbType.VarChar);
    }

    /// <summary>
    /// Builds a rate from the current reader row; null text columns become empty strings, null
    /// rates 0 and null dates null.
    /// </summary>
    private static IbptTributo MapearTributo(MySqlDataReader reader)
        => new()
        {
            Codigo = reader["codigo"]?.ToString() ?? string.Empty,
            Descricao = reader["descricao"]?.ToString() ?? string.Empty,
            AliquotaNacional = NormalizarAliquota(LerDecimal(reader, "aliquota_nacional")),
            AliquotaImportado = NormalizarAliquota(LerDecimal(reader, "aliquota_importado")),
            AliquotaEstadual = NormalizarAliquota(LerDecimal(reader, "aliquota_estadual")),
            AliquotaMunicipal = NormalizarAliquota(LerDecimal(reader, "aliquota_municipal")),
            Fonte = reader["fonte"]?.ToString() ?? string.Empty,
            Versao = reader["versao"]?.ToString() ?? string.Empty,
            Chave = reader["chave"]?.ToString() ?? string.Empty,
            VigenciaInicio = LerData(reader, "vigencia_inicio"),
            VigenciaFim = LerData(reader, "vigencia_fim")
        };

    /// <summary>
    /// Finds the first in-force base row, by code order, whose upper-cased description contains all
    /// (AND) or any (OR) of up to four keywords.
    /// </summary>
    private static IbptTributo? BuscarPorPalavrasDescricao(List<string> palavras, bool exigirTodas)
    {
        var termos = palavras.Take(4).ToList();
        if (termos.Count == 0) return null;

        var con = new Conexao();
        try
        {
            con.AbrirConexao();
            if (con.con.State != ConnectionState.Open) return null;
            DatabaseMigrationService.GarantirTabelaIbpt(con.con);

            // Only placeholders are concatenated into the SQL; the keywords themselves are bound
            // as parameters below.
            var condicoes = string.Join(exigirTodas ? " AND " : " OR ",
                termos.Select((_, i) => $"UPPER(descricao) LIKE @p{i}"));

            using var cmd = new MySqlCommand(@"
SELECT codigo, descricao, aliquota_nacional, aliquota_importado, aliquota_estadual,
       aliquota_municipal, fonte, versao, chave, vigencia_inicio, vigencia_fim
FROM ibpt_tributos
WHERE (tabela IS NULL OR tabela = '' OR tabela = '0')
  AND (vigencia_inicio IS NULL OR vigencia_inicio <= CURDATE())
  AND (vigencia_fim IS NULL OR vigencia_fim >= CURDATE())
  AND (" + condicoes + @")
ORDER BY codigo
LIMIT 1", con.con);

            for (var i = 0; i < termos.Count; i++)
                cmd.Parameters.AddWithValue($"@p{i}", "%" + termos[i] + "%");

            using var reader = cmd.ExecuteReader();
            return reader.Read() ? MapearTributo(reader) : null;
        }
        catch (Exception ex)
        {
            ErroTecnicoService.Registrar("IbptService.BuscarPorPalavrasDescricao", ex);
            return null;
        }
        finally
        {
            con.FecharConexao();
        }
    }

    /// <summary>
    /// Turns a description into up to six distinct upper-case keywords, without accents, of at
    /// least four characters that are neither common filler words nor pure numbers.
    /// </summary>
    private static List<string> ExtrairPalavrasBusca(string? descricao)
    {
        if (string.IsNullOrWhiteSpace(descricao)) return new List<string>();

        var ignorar = new HashSet<string>
        {
            "COM", "SEM", "PARA", "POR", "DAS", "DOS", "UMA", "UN", "UND", "KG", "G", "ML",
            "LT", "L", "CX", "PC", "PCT", "SABOR", "TIPO", "ZERO", "PLUS", "PREMIUM"
        };

        // Decomposing and then dropping non-spacing marks removes accents, so "açúcar" becomes
        // "ACUCAR".
        var normalizada = descricao.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var ch in normalizada)
        {
            var categoria = CharUnicodeInfo.GetUnicodeCategory(ch);
            if (categoria == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(char.IsLetterOrDigit(ch) ? char.ToUpperInvariant(ch) : ' ');
        }

        // Example: "Refrigerante Cola 2L com açúcar" yields REFRIGERANTE, COLA and ACUCAR; "2L"
        // and "COM" are too short.
        return sb.ToString()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p.Length >= 4 && !ignorar.Contains(p) && !p.All(char.IsDigit))
            .Distinct()
            .Take(6)
            .ToList();
    }

    /// <summary>
    /// Maps each normalized header name to its column position; when two headers normalize to the
    /// same name the first column wins.
    /// </summary>
    private static Dictionary<string, int> MapearCabecalho(string[] cabecalho)
    {
        var mapa = new Dictionary<string, int>();
        for (var i = 0; i < cabecalho.Length; i++)
        {
            var nome = NormalizarCabecalho(cabecalho[i]);
            if (!mapa.ContainsKey(nome))
                mapa[nome] = i;
        }
        return mapa;
    }

    /// <summary>
    /// Returns the position of the first listed name present in the header, or -1 when none is.
    /// </summary>
    private static int ObterIndice(Dictionary<string, int> colunas, params string[] nomes)
    {
        foreach (var nome in nomes)
        {
            var chave = NormalizarCabecalho(nome);
            if (colunas.TryGetValue(chave, out var idx)) return idx;
        }
        return -1;
    }

    /// <summary>
    /// Reads a trimmed field, giving empty text for -1 or for a row shorter than the header.
    /// </summary>
    private static string ValorCampo(string[] campos, int indice)
    {
        if (indice < 0 || indice >= campos.Length) return string.Empty;
        return campos[indice]?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Keeps only letters and digits, upper-cased and without accents, so "Alíquota Nacional" and
    /// "ALIQUOTA_NACIONAL" both become "ALIQUOTANACIONAL".
    /// </summary>
    private static string NormalizarCabecalho(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return string.Empty;
        var normalizado = valor.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var ch in normalizado)
        {
            var categoria = CharUnicodeInfo.GetUnicodeCategory(ch);
            if (categoria == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(ch)) sb.Append(char.ToUpperInvariant(ch));
        }
        return sb.ToString();
    }

    /// <summary>
    /// DBNull reads as 0; the pt-BR culture only matters when the column arrives as text.
    /// </summary>
    private static decimal LerDecimal(MySqlDataReader reader, string coluna)
    {
        var valor = reader[coluna];
        return valor == DBNull.Value ? 0m : Convert.ToDecimal(valor, Brasil);
    }

    /// <summary>
    /// DBNull reads as null; any time of day is dropped.
    /// </summary>
    private static DateTime? LerData(MySqlDataReader reader, string coluna)
    {
        var valor = reader[coluna];
        return valor == DBNull.Value ? null : Convert.ToDateTime(valor, Brasil).Date;
    }

    /// <summary>
    /// Parses a rate written either way, after removing "%" and spaces; text that no attempt can
    /// read becomes 0.
    /// </summary>
    private static decimal ParseDecimal(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return 0m;
        var texto = valor.Replace("%", string.Empty)
                         .Replace(" ", string.Empty)
                         .Trim();

        // The main attempt uses the separator-resolved text; the two later attempts handle
        // anything this stricter style rejects.
        if (decimal.TryParse(NormalizarDecimalTexto(texto), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var invariant))
            return invariant;
        if (decimal.TryParse(texto, NumberStyles.Number, CultureInfo.InvariantCulture, out invariant))
            return invariant;
        if (decimal.TryParse(texto, NumberStyles.Number, Brasil, out var br))
            return br;
        return 0m;
    }

    /// <summary>
    /// Parses and then scales down, so "1.234,00" becomes 1234 and then 12.34.
    /// </summary>
    private static decimal ParseAliquota(string? valor)
        => NormalizarAliquota(ParseDecimal(valor));

    /// <summary>
    /// Divides by 100 until the value is at most 100: 150 becomes 1.5 and 12345 becomes 1.2345;
    /// values at or below 100 and negatives are unchanged.
    /// </summary>
    private static decimal NormalizarAliquota(decimal valor)
    {
        while (valor > 100m)
            valor /= 100m;

        return valor;
    }

    /// <summary>
    /// Rewrites a number to use "." as the only decimal separator, treating whichever of "," and
    /// "." comes last as the decimal point.
    /// </summary>
    private static string NormalizarDecimalTexto(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return "0";

        var posVirgula = texto.LastIndexOf(',');
        var posPonto = texto.LastIndexOf('.');
        // Both present: "1.234,56" becomes "1234.56" and "1,234.56" becomes "1234.56".
        if (posVirgula >= 0 && posPonto >= 0)
        {
            return posVirgula > posPonto
                ? texto.Replace(".", string.Empty).Replace(',', '.')
                : texto.Replace(",", string.Empty);
        }

        // Comma only: "12,5" becomes "12.5"; with several commas only the last one is decimal, so
        // "1,2,3" becomes "12.3".
        if (posVirgula >= 0)
            return TrocarUltimoSeparadorDecimal(texto, ',');

        if (posPonto >= 0)
            return TrocarUltimoSeparadorDecimal(texto, '.');

        return texto;
    }

    /// <summary>
    /// Removes every earlier copy of the separator and turns the last one into "."; a dot-only
    /// value such as "1.234" is therefore read as 1.234.
    /// </summary>
    private static string TrocarUltimoSeparadorDecimal(string texto, char separador)
    {
        var pos = texto.LastIndexOf(separador);
        if (pos < 0) return texto;
        var inteiro = texto[..pos].Replace(separador.ToString(), string.Empty);
        var decimais = texto[(pos + 1)..];
        return inteiro + "." + decimais;
    }

    /// <summary>
    /// Parses a date in the listed day-first or ISO formats, then falls back to a general pt-BR
    /// parse; blank or unreadable text gives null.
    /// </summary>
    private static DateTime? ParseData(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return null;

        string[] formatos =
        {
            "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "dd-MM-yyyy", "d-M-yyyy"
        };

        if (DateTime.TryParseExact(valor.Trim(), formatos, Brasil, DateTimeStyles.None, out var data))
            return data.Date;

        if (DateTime.TryParse(valor, Brasil, DateTimeStyles.None, out data))
            return data.Date;

        return null;
    }

    /// <summary>
    /// Returns the first property that matches a name, trying names in order and ignoring case;
    /// numbers come back as their raw text and nulls, objects and arrays as empty text.
    /// </summary>
    private static string JsonString(JsonElement root, params string[] nomes)
    {
        foreach (var nome in nomes)
        {
            foreach (var prop in root.EnumerateObject())
            {
                if (!string.Equals(prop.Name, nome, StringComparison.OrdinalIgnoreCase)) continue;
                // Returns as soon as a matching property is found, even if its value is empty, so
                // later names are not tried.
                return prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString()?.Trim() ?? string.Empty,
                    JsonValueKind.Number => prop.Value.GetRawText(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => string.Empty
                };
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Reads the first matching property as a decimal; a non-number value such as "12,5" goes
    /// through ParseDecimal, and a missing property gives 0.
    /// </summary>
    private static decimal JsonDecimal(JsonElement root, params string[] nomes)
    {
        foreach (var nome in nomes)
        {
            foreach (var prop in root.EnumerateObject())
            {
                if (!string.Equals(prop.Name, nome, StringComparison.OrdinalIgnoreCase)) continue;
                if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetDecimal(out var valor))
                    return valor;
                return ParseDecimal(prop.Value.ToString());
            }
        }
        return 0m;
    }

    /// <summary>
    /// Matches only direct children of the root, ignoring namespace and case.
    /// </summary>
    private static string XmlString(XElement root, string nome)
        => root.Elements().FirstOrDefault(e => string.Equals(e.Name.LocalName, nome, StringComparison.OrdinalIgnoreCase))?.Value?.Trim() ?? string.Empty;

    /// <summary>
    /// A blank unit is sent as "UN"; any other value is trimmed and upper-cased.
    /// </summary>
    private static string NormalizarUnidade(string? unidade)
    {
        var value = (unidade ?? string.Empty).Trim().ToUpperInvariant();
        return string.IsNullOrWhiteSpace(value) ? "UN" : value;
    }

    /// <summary>
    /// Only digit strings of length 8, 12, 13 or 14 are sent as GTIN; anything else is replaced by
    /// "SEM GTIN".
    /// </summary>
    private static string NormalizarGtin(string? gtin)
    {
        var value = ApenasDigitos(gtin);
        return value.Length is 8 or 12 or 13 or 14 ? value : "SEM GTIN";
    }

    /// <summary>
    /// Keeps only digit characters; null or blank input gives empty text.
    /// </summary>
    private static string ApenasDigitos(string? valor)
        => string.IsNullOrWhiteSpace(valor) ? string.Empty : new string(valor.Where(char.IsDigit).ToArray());
}
