using System.Data;
using System.Net;
using System.Text.Json.Nodes;
using Pdv_2._0;
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Produtos;

/// <summary>
/// Purchase orders from the remote manager, as FrmComprasPortal works them through
/// ComprasPortalService: received (with the manager's HTTP answered in-process), listed, quoted
/// with the current cost, saved and deleted.
/// </summary>
[Collection("banco")]
public class ComprasPortalTests
{
    /// <summary>Answers the manager's GET with the given orders and records each acknowledgement.</summary>
    private sealed class GestorEmMemoria(string pedidos) : HttpMessageHandler
    {
        public List<string> Confirmacoes { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken cancelamento)
        {
            if (pedido.Method == HttpMethod.Post)
            {
                Confirmacoes.Add(await pedido.Content!.ReadAsStringAsync(cancelamento));
                return new HttpResponseMessage(HttpStatusCode.OK);
            }
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(pedidos) };
        }
    }

    [Fact]
    public async Task PedidoDoGestor_RecebidoOrcadoComCustoAtualEExcluido()
    {
        // The orders belong to the company's tax id; the fiscal tests may already have set one.
        string cnpj = new string((BancoFixture.Executar("SELECT IFNULL(cnpj, '') FROM config_fiscal WHERE id = 1")?.ToString() ?? "")
            .Where(char.IsDigit).ToArray());
        if (cnpj.Length != 14)
        {
            cnpj = Fiscal.CenarioFiscal.Cnpj;
            BancoFixture.Executar("INSERT INTO config_fiscal (id, cnpj) VALUES (1, @c) ON DUPLICATE KEY UPDATE cnpj = @c", ("@c", cnpj));
        }
        int produto = Convert.ToInt32(BancoFixture.Executar(
            "INSERT INTO produtos (codigo_barras, descricao, unidade, preco_custo, preco_venda, estoque, estoque_minimo, ativo) " +
            "VALUES (@b, 'FEIJAO 1KG', 'UN', 6.25, 9.90, 0, 0, 1); SELECT LAST_INSERT_ID();", ("@b", "78973" + Random.Shared.Next(10000000, 99999999))));
        long pedido = Random.Shared.Next(100000, 999999);

        var gestor = new GestorEmMemoria(new JsonObject
        {
            ["cnpj"] = cnpj,
            ["pedidos"] = new JsonArray(new JsonObject
            {
                ["id"] = pedido, ["fornecedor"] = "ATACADO TESTE", ["criado_em"] = "2026-05-01 10:00",
                ["itens"] = new JsonArray(new JsonObject { ["id"] = produto, ["descricao"] = "FEIJAO 1KG", ["unidade"] = "UN", ["quantidade"] = 10 })
            })
        }.ToJsonString());
        await using (var conexao = await new Conexao().AbrirConexaoSecundariaAsync())
        using (var cliente = new HttpClient(gestor))
            await ComprasPortalService.ReceberAsync(new GestorRemotoConfiguracao { UrlServidor = "http://127.0.0.1" }, cliente, conexao);
        Assert.Contains($"\"id\":{pedido}", Assert.Single(gestor.Confirmacoes));

        DataRow Linha(DataTable t) => t.AsEnumerable().Single(r => Convert.ToInt64(r["Pedido"]) == pedido);
        var recebido = Linha(await ComprasPortalService.ListarAsync());
        Assert.Equal("ATACADO TESTE", recebido["Fornecedor"]);

        // The item came without a cost: the screen fills the product's current one, and 12.4 of an
        // item sold by the unit becomes 12.
        var item = new ItemOrcamentoCompra { Id = produto, Unidade = "UN", Quantidade = 12.4m };
        item.PrecoCusto = (await ComprasPortalService.ObterCustosAtuaisAsync(new[] { produto }))[produto];
        Assert.Equal(75m, item.Subtotal);

        var itens = JsonNode.Parse(recebido["itens_json"].ToString()!)!.AsArray();
        itens[0]!["quantidade"] = item.Quantidade;
        itens[0]!["preco_custo"] = item.PrecoCusto;
        await ComprasPortalService.SalvarOrcamentoAsync(pedido, " ATACADO NOVO ", itens.ToJsonString());

        var salvo = Linha(await ComprasPortalService.ListarAsync());
        Assert.Equal("ATACADO NOVO", salvo["Fornecedor"]);
        var itemSalvo = JsonNode.Parse(salvo["itens_json"].ToString()!)!.AsArray()[0]!;
        Assert.Equal(12m, itemSalvo["quantidade"]!.GetValue<decimal>());
        Assert.Equal(6.25m, itemSalvo["preco_custo"]!.GetValue<decimal>());

        await ComprasPortalService.ExcluirPedidoAsync(pedido);
        Assert.DoesNotContain((await ComprasPortalService.ListarAsync()).AsEnumerable(), r => Convert.ToInt64(r["Pedido"]) == pedido);
        await Assert.ThrowsAsync<InvalidOperationException>(() => ComprasPortalService.ExcluirPedidoAsync(pedido));
    }
}
