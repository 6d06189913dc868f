using System.Data;
using System.Globalization;
using System.Text.Json.Nodes;
using GestorServidor;
using Pdv_2._0;
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Produtos;

/// <summary>
/// Gestor Online against its stand-in (stubs/GestorServidor, over HTTPS with its own certificate, which
/// this machine trusts): the window's connection test, then one sync (GestorRemotoService.SincronizarAsync)
/// sends the snapshot, writes off a bill paid on the panel and receives a purchase order, which
/// FrmComprasPortal works through ComprasPortalService: listed, quoted with the current cost, saved and
/// deleted.
/// </summary>
[Collection("banco")]
public class ComprasPortalTests
{
    [Fact]
    public async Task SincronizacaoComGestor_BaixaContaEPedidoOrcadoComCustoAtualEExcluido()
    {
        // The snapshot and the orders belong to the company's tax id; the fiscal tests may already have set one.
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
        int conta = Convert.ToInt32(BancoFixture.Executar(
            "INSERT INTO contas_pagar (descricao, valor, data_vencimento, status) VALUES ('BOLETO GESTOR', 150.40, CURDATE(), 'PENDENTE'); SELECT LAST_INSERT_ID();"));
        long pedido = Random.Shared.Next(100000, 999999), baixa = Random.Shared.Next(100000, 999999);

        // The panel holds a payment of the bill and an order, as files in the stand-in's folder.
        using var gestor = new ServidorGestorSubstituto(ServidorGestorSubstituto.PastaPadrao, 47815);
        await gestor.IniciarAsync();
        string arquivoBaixa = Path.Combine(gestor.Pasta, "baixas", $"{baixa}.json");
        string arquivoPedido = Path.Combine(gestor.Pasta, "compras", $"{pedido}.json");
        File.WriteAllText(arquivoBaixa, new JsonObject
        {
            ["id"] = baixa, ["conta_pagar_id"] = conta, ["valor"] = 150.40m, ["data_pagamento"] = "2026-05-02",
            ["forma_pagamento"] = "pix", ["observacao"] = "PAGO NO GESTOR"
        }.ToJsonString());
        File.WriteAllText(arquivoPedido, new JsonObject
        {
            ["id"] = pedido, ["fornecedor"] = "ATACADO TESTE", ["criado_em"] = "2026-05-01 10:00",
            ["itens"] = new JsonArray(new JsonObject { ["id"] = produto, ["descricao"] = "FEIJAO 1KG", ["unidade"] = "UN", ["quantidade"] = 10 })
        }.ToJsonString());
        var fotografiasAntes = Directory.GetFiles(Path.Combine(gestor.Pasta, "snapshots"));

        var configuracao = new GestorRemotoConfiguracao { Ativo = true, UrlServidor = "https://localhost:47815/", Token = gestor.Token };
        Assert.Equal("Conexão com o Gestor confirmada.", await GestorRemotoService.TestarConexaoAsync(configuracao));
        GestorRemotoService.Salvar(configuracao);
        try { await GestorRemotoService.SincronizarAsync(); }
        finally { File.Delete(Path.Combine(AppContext.BaseDirectory, "gestor_remoto.json")); }

        // The snapshot lists the bill unpaid; once the panel's payment is written off it is sent again without it.
        var fotografias = Directory.GetFiles(Path.Combine(gestor.Pasta, "snapshots")).Except(fotografiasAntes).Order().ToList();
        bool ListaConta(string arquivo) => JsonNode.Parse(File.ReadAllText(arquivo))!["contas_pagar"]!.AsArray()
            .Any(c => c!["id"]!.GetValue<long>() == conta);
        Assert.Equal(2, fotografias.Count);
        Assert.True(ListaConta(fotografias[0]));
        Assert.False(ListaConta(fotografias[1]));
        fotografias.ForEach(File.Delete);
        Assert.Equal("PAGO|PORTAL|PIX|2026-05-02", BancoFixture.Executar(
            "SELECT CONCAT_WS('|', status, local_pagamento, forma_pagamento, DATE(data_pagamento)) FROM contas_pagar WHERE id = @id", ("@id", conta)));
        // Both were acknowledged, so the panel drops them.
        Assert.False(File.Exists(arquivoBaixa));
        Assert.False(File.Exists(arquivoPedido));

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

    [Fact]
    public void QuantidadeDigitadaComPontoEmPtBr_EDecimal()
    {
        var cultura = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("pt-BR");
        try
        {
            var item = new ItemOrcamentoCompra { Unidade = "KG", QuantidadeTexto = "1.5" };
            Assert.Equal(1.5m, item.Quantidade);
        }
        finally { CultureInfo.CurrentCulture = cultura; }
    }
}
