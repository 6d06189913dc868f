/*
 * Keeps a local MySQL copy of purchase orders pulled from a remote server, tied to the company
 * whose CNPJ is stored in config_fiscal row 1. ReceberAsync downloads the orders using a
 * caller-supplied HttpClient and connection, checks that they belong to that CNPJ, stores each one
 * and posts a per-order acknowledgement back to the same endpoint. ListarAsync,
 * SalvarOrcamentoAsync and ExcluirPedidoAsync open their own connection through Conexao, re-read
 * the same CNPJ as digits only, and list, edit or delete stored rows filtered by it.
 * ObterCustosAtuaisAsync reads product costs instead. PrepararAsync creates the table on demand,
 * before the first insert or list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using MySqlConnector;

namespace Pdv_2._0.Services;

public static class ComprasPortalService
{
    /// <summary>
    /// Idempotent: CREATE TABLE IF NOT EXISTS means calling it on every receive or list is
    /// harmless. The (cnpj, id_remoto) primary key lets the same remote id exist once per company.
    /// </summary>
    private static async Task PrepararAsync(MySqlConnection conexao)
    {
        await using var comando = new MySqlCommand(@"
CREATE TABLE IF NOT EXISTS pedidos_compra_portal (
    cnpj CHAR(14) NOT NULL, id_remoto BIGINT NOT NULL,
    fornecedor VARCHAR(200) NOT NULL, itens_json LONGTEXT NOT NULL,
    criado_em VARCHAR(30) NOT NULL, recebido_em DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    PRIMARY KEY (cnpj, id_remoto)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4", conexao);
        await comando.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Uses the caller's connection and does not close it. Orders are saved and acknowledged one at
    /// a time, so an exception partway through leaves the earlier orders stored and already
    /// confirmed.
    /// </summary>
    public static async Task ReceberAsync(
        GestorRemotoConfiguracao configuracao, HttpClient cliente, MySqlConnection conexao)
    {
        using var resposta = await cliente.GetAsync(
            configuracao.UrlServidor.TrimEnd('/') + "/api/v1/compras.php");
        // A 404 is treated as nothing to receive and returns silently. Any other failure status
        // throws further down.
        if (resposta.StatusCode == HttpStatusCode.NotFound) return;
        string corpo = await resposta.Content.ReadAsStringAsync();
        if (!resposta.IsSuccessStatusCode)
        {
            string etapa = string.Empty;
            // The error body may not be JSON or may lack "etapa"; parse errors are swallowed so
            // the HTTP status is still reported. For example, etapa "x" with status 500 gives "...
            // (etapa x). HTTP 500.", and no etapa gives "... carregar os pedidos. HTTP 500."
            try
            {
                using var erro = JsonDocument.Parse(corpo);
                if (erro.RootElement.TryGetProperty("etapa", out var item))
                    etapa = item.GetString() ?? string.Empty;
            }
            catch { }
            throw new InvalidOperationException("O servidor não conseguiu carregar os pedidos" +
                (etapa == string.Empty ? "." : $" (etapa {etapa}).") +
                $" HTTP {(int)resposta.StatusCode}.");
        }
        using var json = JsonDocument.Parse(corpo);
        var raiz = json.RootElement;
        await using var consultaCnpj = new MySqlCommand(
            "SELECT IFNULL(cnpj, '') FROM config_fiscal WHERE id = 1", conexao);
        // Keeps only the digits, so a formatted CNPJ with dots, slash and dash reduces to its 14
        // digits. If the row is missing, the scalar is null and the result is empty, which fails
        // the length check below.
        string cnpjLocal = new string((await consultaCnpj.ExecuteScalarAsync())?.ToString()
            ?.Where(char.IsDigit).ToArray() ?? Array.Empty<char>());
        // Payload rejected unless its "cnpj" matches the local digits exactly. GetProperty throws
        // if "cnpj" is absent.
        if (cnpjLocal.Length != 14 || raiz.GetProperty("cnpj").GetString() != cnpjLocal)
            throw new InvalidOperationException(
                "Os pedidos recebidos pertencem a outra empresa. Confira o token do Gestor.");
        await PrepararAsync(conexao);
        foreach (var pedido in raiz.GetProperty("pedidos").EnumerateArray())
        {
            long id = pedido.GetProperty("id").GetInt64();
            string fornecedor = pedido.GetProperty("fornecedor").GetString() ?? "";
            var itens = pedido.GetProperty("itens");
            // A single bad order aborts the whole loop with an exception, so later orders are
            // neither stored nor acknowledged.
            if (id <= 0 || string.IsNullOrWhiteSpace(fornecedor) ||
                fornecedor.Length > 200 || itens.ValueKind != JsonValueKind.Array ||
                itens.GetArrayLength() == 0)
                throw new InvalidOperationException("Pedido de compra remoto inválido.");
            // Every item must have a positive id and a positive quantity. A missing property or a
            // non-numeric value throws from GetProperty or GetInt64/GetDecimal instead.
            foreach (var item in itens.EnumerateArray())
                if (item.GetProperty("id").GetInt64() <= 0 ||
                    item.GetProperty("quantidade").GetDecimal() <= 0)
                    throw new InvalidOperationException("Item de compra remoto inválido.");
            // On a duplicate (cnpj, id_remoto), the update sets the key to its own value, so an
            // existing row, including any budget saved with SalvarOrcamentoAsync, keeps its
            // fornecedor and itens_json. The order is still acknowledged again.
            await using var cmd = new MySqlCommand(@"
INSERT INTO pedidos_compra_portal (cnpj, id_remoto, fornecedor, itens_json, criado_em)
VALUES (@cnpj, @id, @fornecedor, @itens, @criado)
ON DUPLICATE KEY UPDATE id_remoto = VALUES(id_remoto)", conexao);
            cmd.Parameters.AddWithValue("@cnpj", cnpjLocal);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@fornecedor", fornecedor);
            cmd.Parameters.AddWithValue("@itens", itens.GetRawText());
            cmd.Parameters.AddWithValue("@criado", pedido.GetProperty("criado_em").GetString() ?? "");
            await cmd.ExecuteNonQueryAsync();
            // ACK é por pedido, após os itens da linha terem sido aceitos.
            using var ack = new StringContent(
                JsonSerializer.Serialize(new { id, estado = "RECEBIDO" }), Encoding.UTF8,
                "application/json");
            using var confirmacao = await cliente.PostAsync(
                configuracao.UrlServidor.TrimEnd('/') + "/api/v1/compras.php", ack);
            // A failed acknowledgement throws after this order's row has already been written.
            confirmacao.EnsureSuccessStatusCode();
        }
    }
    /// <summary>
    /// Returns at most the 200 highest remote ids for the local CNPJ, with columns renamed for
    /// display. itens_json keeps its raw name. PrepararAsync runs first so the SELECT works before
    /// any order has ever been received.
    /// </summary>
    public static async Task<DataTable> ListarAsync()
    {
        await using var conexao = await new Conexao().AbrirConexaoSecundariaAsync();
        await PrepararAsync(conexao);
        await using var consultaCnpj = new MySqlCommand(
            "SELECT IFNULL(cnpj, '') FROM config_fiscal WHERE id = 1", conexao);
        string cnpj = new string((await consultaCnpj.ExecuteScalarAsync())?.ToString()
            ?.Where(char.IsDigit).ToArray() ?? Array.Empty<char>());
        if (cnpj.Length != 14)
            throw new InvalidOperationException("CNPJ da empresa não está configurado.");
        await using var comando = new MySqlCommand(@"
SELECT id_remoto AS Pedido, fornecedor AS Fornecedor, criado_em AS Criado, recebido_em AS Recebido, itens_json
FROM pedidos_compra_portal
WHERE cnpj = @cnpj
ORDER BY id_remoto DESC LIMIT 200", conexao);
        comando.Parameters.AddWithValue("@cnpj", cnpj);
        await using var leitor = await comando.ExecuteReaderAsync();
        var tabela = new DataTable();
        tabela.Load(leitor);
        return tabela;
    }

    /// <summary>Custo de compra vigente de cada produto informado.</summary>
    public static async Task<Dictionary<int, decimal>> ObterCustosAtuaisAsync(
        IEnumerable<int> ids)
    {
        // Non-positive ids are dropped and duplicates removed. For example, {5, 5, 0, 9} becomes
        // [5, 9], and an empty result returns an empty dictionary without touching the database.
        int[] produtos = ids.Where(id => id > 0).Distinct().ToArray();
        var resultado = new Dictionary<int, decimal>();
        if (produtos.Length == 0) return resultado;
        await using var conexao = await new Conexao().AbrirConexaoSecundariaAsync();
        // Builds one placeholder per id: for [5, 9] the clause is IN (@id0,@id1), bound in the
        // loop below with the same indexes.
        string lista = string.Join(",", produtos.Select((_, i) => "@id" + i));
        await using var comando = new MySqlCommand(
            $"SELECT id, IFNULL(preco_custo, 0) preco_custo FROM produtos WHERE id IN ({lista})",
            conexao);
        for (int i = 0; i < produtos.Length; i++)
            comando.Parameters.AddWithValue("@id" + i, produtos[i]);
        await using var leitor = await comando.ExecuteReaderAsync();
        // Ids with no matching product are simply absent from the dictionary. A null preco_custo
        // comes back as 0.
        while (await leitor.ReadAsync())
            resultado[leitor.GetInt32("id")] = leitor.GetDecimal("preco_custo");
        return resultado;
    }

    /// <summary>Guarda um orçamento preenchido no rascunho local, sem enviá-lo.</summary>
    public static async Task SalvarOrcamentoAsync(
        long pedidoId, string fornecedor, string itensJson)
    {
        // Trimmed before validation, so a name of only spaces fails the length check. itensJson is
        // checked only for being non-blank, not for being valid JSON.
        fornecedor = fornecedor.Trim();
        if (pedidoId <= 0 || fornecedor.Length == 0 || fornecedor.Length > 200 ||
            string.IsNullOrWhiteSpace(itensJson))
            throw new InvalidOperationException("Orçamento inválido.");
        await using var conexao = await new Conexao().AbrirConexaoSecundariaAsync();
        await using var consultaCnpj = new MySqlCommand(
            "SELECT IFNULL(cnpj, '') FROM config_fiscal WHERE id = 1", conexao);
        string cnpj = new string((await consultaCnpj.ExecuteScalarAsync())?.ToString()
            ?.Where(char.IsDigit).ToArray() ?? Array.Empty<char>());
        if (cnpj.Length != 14)
            throw new InvalidOperationException("CNPJ da empresa não está configurado.");
        await using var comando = new MySqlCommand(@"
UPDATE pedidos_compra_portal
SET fornecedor = @fornecedor, itens_json = @itens
WHERE id_remoto = @pedido AND cnpj = @cnpj", conexao);
        comando.Parameters.AddWithValue("@fornecedor", fornecedor);
        comando.Parameters.AddWithValue("@itens", itensJson);
        comando.Parameters.AddWithValue("@pedido", pedidoId);
        comando.Parameters.AddWithValue("@cnpj", cnpj);
        // The affected-row count is ignored, so an unknown pedidoId or another company's order
        // updates nothing without error.
        await comando.ExecuteNonQueryAsync();
    }

    public static async Task ExcluirPedidoAsync(long pedidoId)
    {
        if (pedidoId <= 0)
            throw new InvalidOperationException("Pedido inválido.");
        await using var conexao = await new Conexao().AbrirConexaoSecundariaAsync();
        await using var consultaCnpj = new MySqlCommand(
            "SELECT IFNULL(cnpj, '') FROM config_fiscal WHERE id = 1", conexao);
        string cnpj = new string((await consultaCnpj.ExecuteScalarAsync())?.ToString()
            ?.Where(char.IsDigit).ToArray() ?? Array.Empty<char>());
        if (cnpj.Length != 14)
            throw new InvalidOperationException("CNPJ da empresa não está configurado.");
        await using var comando = new MySqlCommand(
            "DELETE FROM pedidos_compra_portal WHERE id_remoto = @pedido AND cnpj = @cnpj",
            conexao);
        comando.Parameters.AddWithValue("@pedido", pedidoId);
        comando.Parameters.AddWithValue("@cnpj", cnpj);
        // Unlike SalvarOrcamentoAsync, a delete that affects no row throws, so a missing or
        // already deleted order is reported.
        if (await comando.ExecuteNonQueryAsync() != 1) throw new InvalidOperationException("Pedido não encontrado.");
    }
}
