/*
 * Synchronises this point of sale with a remote management server over HTTPS, using a bearer token
 * kept in a JSON settings file beside the executable. Each run reloads the settings and opens a
 * secondary MySQL connection. It can post a snapshot of active stock and unpaid payables, then
 * pull payments recorded on the portal, apply each one in its own transaction and report the
 * outcome back. If any payment was applied, it posts the snapshot again. A semaphore lets only one
 * run proceed at a time, and a shared cancellation source lets a burst of delayed requests
 * collapse into a single run.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Text;
using System.Text.Json;
using MySqlConnector;

namespace Pdv_2._0.Services;

public sealed class GestorRemotoConfiguracao
{
    public bool Ativo { get; set; }
    public string UrlServidor { get; set; } = "https://gestor.example";
    public string Token { get; set; } = string.Empty;
}

public static class GestorRemotoService
{
    /// <summary>
    /// Settings live next to the application binaries, so every caller in the process reads and
    /// writes the same file.
    /// </summary>
    private static readonly string Caminho = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gestor_remoto.json");
    /// <summary>
    /// Holds every synchronisation run to one at a time; a second caller waits instead of reading
    /// and applying the same portal payments twice.
    /// </summary>
    private static readonly SemaphoreSlim ExclusaoSincronizacao = new(1, 1);
    /// <summary>
    /// Guards reads and swaps of SincronizacaoAgendada between the scheduling caller and the
    /// background task that clears it.
    /// </summary>
    private static readonly object ControleAgendamento = new();
    /// <summary>
    /// Cancellation source for the single pending delayed run, or null when none is waiting.
    /// </summary>
    private static CancellationTokenSource? SincronizacaoAgendada;

    /// <summary>
    /// Never throws: a missing, unreadable or malformed file, or a JSON null, all yield default
    /// settings, which are inactive with an empty token.
    /// </summary>
    public static GestorRemotoConfiguracao Carregar()
    {
        try
        {
            if (!File.Exists(Caminho)) return new GestorRemotoConfiguracao();

            return JsonSerializer.Deserialize<GestorRemotoConfiguracao>(File.ReadAllText(Caminho))
                   ?? new GestorRemotoConfiguracao();
        }
        catch
        {
            return new GestorRemotoConfiguracao();
        }
    }

    public static void Salvar(GestorRemotoConfiguracao configuracao)
    {
        // Accepts only an absolute URI with the https scheme, after trimming; an http address or a
        // relative path gives null.
        static Uri? Validar(string? valor)
        {
            return Uri.TryCreate(valor?.Trim(), UriKind.Absolute, out var uri) &&
                   uri.Scheme == Uri.UriSchemeHttps
                ? uri : null;
        }

        // The address is checked even when the integration is inactive, so invalid settings can
        // never be saved.
        var url = Validar(configuracao.UrlServidor)
                  ?? throw new InvalidOperationException("Informe um endereço HTTPS válido do Gestor.");

        // A token is required only when the integration is being switched on; inactive settings
        // may be saved with an empty or short token.
        if (configuracao.Ativo && configuracao.Token.Trim().Length < 32)
            throw new InvalidOperationException("Informe o token gerado no painel do Gestor.");

        // Keeps only scheme, host and port, with any path, query or trailing slash dropped,
        // because the API paths are later appended to this base.
        configuracao.UrlServidor = url.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        File.WriteAllText(Caminho, JsonSerializer.Serialize(configuracao,
            new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Unlike the sync calls, this check sends no token, so a success here confirms only that the
    /// server is reachable over HTTPS and answers with a success status.
    /// </summary>
    public static async Task<string> TestarConexaoAsync(GestorRemotoConfiguracao configuracao)
    {
        var url = Uri.TryCreate(configuracao.UrlServidor?.Trim(), UriKind.Absolute, out var uri) &&
                  uri.Scheme == Uri.UriSchemeHttps
            ? uri : throw new InvalidOperationException("Informe um endereço HTTPS válido do Gestor.");

        using var cliente = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // The path is absolute, so it replaces any path in the configured address rather than
        // being appended to it.
        using var resposta = await cliente.GetAsync(new Uri(url, "/api/v1/health.php"));
        if (!resposta.IsSuccessStatusCode)
            throw new InvalidOperationException($"Servidor respondeu HTTP {(int)resposta.StatusCode}.");
        return "Conexão com o Gestor confirmada.";
    }

    public static Task SincronizarAsync()
    {
        return ExecutarSincronizacaoAsync(enviarFotografia: true);
    }

    public static Task VerificarBaixasPendentesAsync()
    {
        return ExecutarSincronizacaoAsync(enviarFotografia: false);
    }

    private static async Task ExecutarSincronizacaoAsync(bool enviarFotografia)
    {
        // Release sits in the finally block, so the slot is freed even on early return or
        // exception; without that, every later run would wait forever.
        await ExclusaoSincronizacao.WaitAsync();
        try
        {
        var configuracao = Carregar();
        // Inactive or token-less settings end the run quietly before any database or network work.
        if (!configuracao.Ativo || string.IsNullOrWhiteSpace(configuracao.Token)) return;
        var servico = new Conexao();
        await using var conexao = await servico.AbrirConexaoSecundariaAsync();
        using var cliente = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
        cliente.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", configuracao.Token);
        // Order matters: the snapshot is sent first, then portal payments are applied, and if at
        // least one succeeded the snapshot is sent again so the server sees those payables as
        // paid.
        if (enviarFotografia)
            await EnviarFotografiaAsync(configuracao, cliente, conexao);
        if (await ProcessarBaixasPortalAsync(configuracao, cliente, conexao))
            await EnviarFotografiaAsync(configuracao, cliente, conexao);
        await ComprasPortalService.ReceberAsync(configuracao, cliente, conexao);
        }
        finally
        {
            ExclusaoSincronizacao.Release();
        }
    }

    /// <summary>
    /// An exception here, such as a missing CNPJ or a rejected post, propagates out and skips the
    /// payment and purchase steps of the same run.
    /// </summary>
    private static async Task EnviarFotografiaAsync(
        GestorRemotoConfiguracao configuracao,
        HttpClient cliente,
        MySqlConnection conexao)
    {
        await using var comandoCnpj = new MySqlCommand(
            "SELECT IFNULL(cnpj, '') FROM config_fiscal WHERE id = 1", conexao);
        var cnpj = (await comandoCnpj.ExecuteScalarAsync())?.ToString() ?? string.Empty;
        // Keeps digits only, so a CNPJ stored with dots, slash and dash still counts as its 14
        // digits; any other digit count stops the sync.
        cnpj = new string(cnpj.Where(char.IsDigit).ToArray());
        if (cnpj.Length != 14)
            throw new InvalidOperationException("CNPJ da empresa não está configurado.");

        // A product whose ativo is NULL counts as active and is included.
        var estoque = await LerLinhasAsync(new MySqlCommand(@"
SELECT p.id, p.codigo_barras, p.descricao, p.categoria, p.unidade, p.estoque, p.estoque_minimo, p.preco_custo, p.preco_venda,
       f.nome AS fornecedor
FROM produtos p LEFT JOIN fornecedores f ON f.id = p.fornecedor_id
WHERE IFNULL(p.ativo, 1) = 1 ORDER BY p.id", conexao));
        // Status is trimmed and upper-cased before the check, so ' pago ' or 'Paga' are also left
        // out; a NULL status is sent as unpaid.
        var pagar = await LerLinhasAsync(new MySqlCommand(@"
SELECT cp.id, cp.descricao, f.nome AS fornecedor, cp.numero_nota, cp.parcela,
       cp.data_vencimento, cp.valor, cp.status, cp.boleto_linha_digitavel,
       cp.boleto_codigo_barras, cp.boleto_tipo
FROM contas_pagar cp
LEFT JOIN fornecedores f ON f.id = cp.fornecedor_id
WHERE UPPER(TRIM(IFNULL(cp.status, ''))) NOT IN ('PAGO', 'PAGA')
ORDER BY cp.data_vencimento, cp.id", conexao));

        // The anonymous type's member names become the JSON keys the server receives.
        var dados = new
        {
            cnpj,
            gerado_em = DateTime.UtcNow,
            estoque,
            contas_pagar = pagar
        };
        using var conteudo = new StringContent(JsonSerializer.Serialize(dados), Encoding.UTF8, "application/json");
        using var resposta = await cliente.PostAsync(
            configuracao.UrlServidor.TrimEnd('/') + "/api/v1/sincronizar.php", conteudo);
        if (!resposta.IsSuccessStatusCode)
            throw new InvalidOperationException($"Sincronização rejeitada: HTTP {(int)resposta.StatusCode}.");
    }

    /// <summary>
    /// Fire-and-forget: the caller returns at once, and a failure is only logged, never rethrown.
    /// </summary>
    public static void SolicitarSincronizacaoImediata()
    {
        _ = Task.Run(async () =>
        {
            try { await SincronizarAsync(); }
            catch (Exception ex) { ErroTecnicoService.Registrar("GestorRemoto.SincronizacaoImediata", ex); }
        });
    }

    /// <summary>
    /// Debounces requests: each call cancels any pending one and starts a new 30-second wait, so
    /// three calls 10 seconds apart produce one sync, 30 seconds after the last call.
    /// </summary>
    public static void SolicitarSincronizacaoAtrasada()
    {
        var configuracao = Carregar();
        if (!configuracao.Ativo || string.IsNullOrWhiteSpace(configuracao.Token)) return;

        CancellationTokenSource cancelamento;
        lock (ControleAgendamento)
        {
            SincronizacaoAgendada?.Cancel();
            SincronizacaoAgendada?.Dispose();
            SincronizacaoAgendada = new CancellationTokenSource();
            cancelamento = SincronizacaoAgendada;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // The token only cancels this wait; once SincronizarAsync has started, cancelling
                // does not stop it.
                await Task.Delay(TimeSpan.FromSeconds(30), cancelamento.Token);
                await SincronizarAsync();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("GestorRemoto.SincronizacaoAtrasada", ex);
            }
            finally
            {
                lock (ControleAgendamento)
                {
                    // Clears the field only if it still holds this task's source, so a later
                    // schedule that replaced it is not disposed or lost.
                    if (SincronizacaoAgendada == cancelamento)
                    {
                        SincronizacaoAgendada.Dispose();
                        SincronizacaoAgendada = null;
                    }
                }
            }
        });
    }

    /// <summary>
    /// Drops a pending delayed sync before its wait ends; an immediate sync or one already running
    /// is unaffected.
    /// </summary>
    public static void CancelarSincronizacaoAgendada()
    {
        lock (ControleAgendamento)
        {
            SincronizacaoAgendada?.Cancel();
            SincronizacaoAgendada?.Dispose();
            SincronizacaoAgendada = null;
        }
    }

    /// <summary>
    /// Returns true only if at least one payment was applied; a failed request or a reply without a
    /// 'baixas' array changes nothing and returns false.
    /// </summary>
    private static async Task<bool> ProcessarBaixasPortalAsync(
        GestorRemotoConfiguracao configuracao,
        HttpClient cliente,
        MySqlConnection conexao)
    {
        using var resposta = await cliente.GetAsync(
            configuracao.UrlServidor.TrimEnd('/') + "/api/v1/baixas.php");
        if (!resposta.IsSuccessStatusCode) return false;

        var json = await resposta.Content.ReadAsStringAsync();
        using var documento = JsonDocument.Parse(json);
        if (!documento.RootElement.TryGetProperty("baixas", out var baixas)
            || baixas.ValueKind != JsonValueKind.Array) return false;

        var houveBaixaAplicada = false;
        foreach (var item in baixas.EnumerateArray())
        {
            // JsonElement.ToString gives the raw text of a number and the contents of a string, so
            // both 12 and "12" are accepted; anything unparsable becomes 0 and fails the check
            // below.
            var idRemoto = item.TryGetProperty("id", out var id) && long.TryParse(id.ToString(),
                System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var valorId)
                ? valorId : 0L;
            var contaId = item.TryGetProperty("conta_pagar_id", out var conta)
                          && int.TryParse(conta.ToString(), System.Globalization.NumberStyles.Integer,
                              System.Globalization.CultureInfo.InvariantCulture, out var valorConta) ? valorConta : 0;
            var textoValor = item.TryGetProperty("valor", out var valorJson) ? valorJson.ToString() : "";
            var valor = decimal.TryParse(textoValor, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var valorLido)
                ? valorLido : 0m;
            var dataTexto = item.TryGetProperty("data_pagamento", out var data)
                ? data.GetString() ?? "" : "";
            var forma = item.TryGetProperty("forma_pagamento", out var formaPagamento)
                ? formaPagamento.GetString() ?? "" : "";
            var observacao = item.TryGetProperty("observacao", out var obs)
                ? obs.GetString() ?? "" : "";
            string? erro = null;

            try
            {
                // All of these checks happen inside the try, so bad data is reported back to the
                // portal as an error instead of aborting the loop.
                if (idRemoto <= 0 || contaId <= 0 || valor <= 0 || !DateTime.TryParseExact(dataTexto, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var dataPagamento))
                    throw new InvalidOperationException("Dados de baixa inválidos.");

                await using var transacao = await conexao.BeginTransactionAsync();
                try
                {
                    // The WHERE clause is the real safeguard: the amount must match within one
                    // cent, the account must not already be paid, and payroll-origin accounts can
                    // never be settled from the portal.
                    await using var comando = new MySqlCommand(@"
UPDATE contas_pagar
SET status = 'PAGO', local_pagamento = 'PORTAL', forma_pagamento = @forma,
    origem_recurso = 'PAGAMENTO_EXTERNO', obs_pagamento = @observacao,
    usuario_baixa = 'PORTAL CLIENTE', caixa_baixa_id = NULL, data_pagamento = @data
WHERE id = @id AND ABS(IFNULL(valor, 0) - @valor) < 0.01
  AND UPPER(TRIM(IFNULL(status, ''))) NOT IN ('PAGO', 'PAGA')
  AND UPPER(TRIM(IFNULL(origem, 'MANUAL'))) NOT IN ('SALARIO_FUNCIONARIO', 'ENCARGO_FOLHA')", conexao, transacao);
                    comando.Parameters.AddWithValue("@forma", forma.Trim().ToUpperInvariant());
                    comando.Parameters.AddWithValue("@observacao", ("BAIXA CONFIRMADA NO PORTAL. " + observacao).Trim());
                    comando.Parameters.AddWithValue("@data", dataPagamento.Date);
                    comando.Parameters.AddWithValue("@id", contaId);
                    comando.Parameters.AddWithValue("@valor", valor);
                    var alteradas = await comando.ExecuteNonQueryAsync();
                    // Exactly one row must change; zero means one of the WHERE conditions failed,
                    // and the rollback below undoes anything partly done.
                    if (alteradas != 1) throw new InvalidOperationException("Conta não encontrada, já paga ou com valor diferente.");
                    // The resource movement is written in the same transaction, so the status
                    // change and the movement are committed or rolled back together.
                    ContaPagarBaixaService.RegistrarMovimentoRecurso(
                        conexao, transacao, contaId, "SAIDA", "PAGAMENTO_EXTERNO", forma.Trim().ToUpperInvariant(),
                        valor, string.Empty, ("BAIXA CONFIRMADA NO PORTAL. " + observacao).Trim(), "PORTAL CLIENTE");
                    await transacao.CommitAsync();
                }
                catch
                {
                    await transacao.RollbackAsync();
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Keeps at most the first 450 characters of the message to send back to the
                // portal.
                erro = ex.Message.Length <= 450 ? ex.Message : ex.Message[..450];
            }

            // Items without a usable remote id cannot be matched by the portal, so they are
            // skipped without a reply.
            if (idRemoto > 0)
                await ConfirmarBaixaPortalAsync(configuracao, cliente, idRemoto, erro);
            houveBaixaAplicada |= erro is null;
        }

        return houveBaixaAplicada;
    }

    private static async Task ConfirmarBaixaPortalAsync(
        GestorRemotoConfiguracao configuracao, HttpClient cliente, long id, string? erro)
    {
        // The portal gets status APLICADA with an empty erro, or ERRO with the captured message.
        var payload = new
        {
            id,
            status = erro is null ? "APLICADA" : "ERRO",
            erro = erro ?? string.Empty
        };
        using var conteudo = new StringContent(
            JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        await cliente.PostAsync(configuracao.UrlServidor.TrimEnd('/') + "/api/v1/baixas.php", conteudo);
    }

    /// <summary>
    /// Takes ownership of the command and disposes it. Each row becomes a dictionary from column
    /// name to value, with DBNull turned into null; a repeated column name keeps the last value.
    /// </summary>
    private static async Task<List<Dictionary<string, object?>>> LerLinhasAsync(MySqlCommand comando)
    {
        var resultado = new List<Dictionary<string, object?>>();
        await using var comandoLiberado = comando;
        await using var leitor = await comando.ExecuteReaderAsync();
        while (await leitor.ReadAsync())
        {
            var linha = new Dictionary<string, object?>();
            for (var i = 0; i < leitor.FieldCount; i++)
                linha[leitor.GetName(i)] = await leitor.IsDBNullAsync(i) ? null : leitor.GetValue(i);
            resultado.Add(linha);
        }
        return resultado;
    }
}
