/*
 * Checks money and document rules with literal values and no database. The rules covered are how a
 * payment against a credit-sale debt splits between a card surcharge, the debt and change; how
 * boleto lines are validated and turned into a 44-digit barcode; CPF/CNPJ check digits; and when
 * the expiry warning shows. Each fact calls static service methods and compares the result with
 * figures worked out by hand.
 */
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Financeiro;

public class RegrasFinanceirasTests
{
    [Fact]
    public void Acrescimo_do_cartao_e_cobrado_antes_da_divida_e_o_excesso_em_dinheiro_vira_troco()
    {
        // Debt 100, surcharge 10, cash 150, card 0. The amount to collect is 100 + 10 = 110, the
        // whole debt of 100 is written off, and the 40 of cash above 110 comes back as change.
        var resumo = AcrescimoRecebimentoFiadoService.Calcular(100m, 10m, 150m, 0m);
        Assert.Equal(110m, resumo.TotalCobrar);
        Assert.Equal(100m, resumo.Abatimento);
        Assert.Equal(0m, resumo.RestanteDivida);
        Assert.Equal(40m, resumo.Troco);

        // With 60 on the card, the surcharge of 10 is taken first, so only 50 reaches the debt and
        // 50 is left owing. Nothing was paid in cash, so there is no change.
        var parcial = AcrescimoRecebimentoFiadoService.Calcular(100m, 10m, 0m, 60m);
        Assert.Equal(50m, parcial.Abatimento);
        Assert.Equal(50m, parcial.RestanteDivida);
        Assert.Equal(0m, parcial.Troco);

        // Several payment lines share the debt: what one line takes is no longer there for the next.
        decimal principal = 100m;
        // Separar returns the principal part and the surcharge part of one amount and lowers the
        // shared principal through ref. Here 60 against 100 is all principal, leaving 40.
        Assert.Equal((60m, 0m), AcrescimoRecebimentoFiadoService.Separar(60m, ref principal));
        // The next 50 finds only 40 of principal left, so 40 goes to it, the other 10 counts as
        // surcharge, and the principal reaches zero.
        Assert.Equal((40m, 10m), AcrescimoRecebimentoFiadoService.Separar(50m, ref principal));
        Assert.Equal(0m, principal);
    }

    [Fact]
    public void Acrescimo_recusa_cartao_acima_do_total_pagamento_que_nao_cobre_o_acrescimo_e_valor_negativo()
    {
        // A card amount of 111 is above the 110 total and is refused.
        Assert.Throws<InvalidOperationException>(() => AcrescimoRecebimentoFiadoService.Calcular(100m, 10m, 0m, 111m));
        // A card payment of 10 is used up by the surcharge of 10 and leaves nothing for the debt,
        // which is refused. A negative surcharge is refused as well.
        Assert.Throws<InvalidOperationException>(() => AcrescimoRecebimentoFiadoService.Calcular(100m, 10m, 0m, 10m));
        Assert.Throws<InvalidOperationException>(() => AcrescimoRecebimentoFiadoService.Calcular(100m, -1m, 50m, 0m));
        // While typing (no validation) the totals are still shown and nothing is returned as change.
        Assert.Equal(0m, AcrescimoRecebimentoFiadoService.Calcular(100m, 10m, 0m, 111m, false).Troco);
    }

    [Fact]
    public void Boleto_bancario_valida_digitos_e_monta_o_codigo_de_barras()
    {
        // A slip line typed with dots and spaces is accepted. The expected barcode shows its
        // digits moved into barcode order, not just joined.
        var resultado = BoletoService.Validar("00191.23454 67890.123457 67890.123457 2 98760000012345");
        Assert.True(resultado.Valido);
        Assert.Equal("BANCARIO", resultado.Tipo);
        Assert.Equal("00192987600000123451234567890123456789012345", resultado.CodigoBarras);

        // The bare barcode is accepted too. The next value differs only in its fifth digit and
        // must fail.
        Assert.True(BoletoService.Validar("00192987600000123451234567890123456789012345").Valido);
        Assert.False(BoletoService.Validar("00193987600000123451234567890123456789012345").Valido);
        // A wrong field digit and a wrong general digit are both caught.
        Assert.Contains("campo", BoletoService.Validar("00191234556789012345767890123457298760000012345").Mensagem);
        Assert.Contains("geral", BoletoService.Validar("00191234546789012345767890123457398760000012345").Mensagem);
    }

    [Fact]
    public void Boleto_de_arrecadacao_e_entradas_fora_do_formato()
    {
        // A collection slip beginning with 8 is given as four blocks of 12 digits. The barcode
        // keeps the first 11 digits of each block, dropping the 12th: 81600000012, 34500012222,
        // 22222222222, 22222222222 gives 44 digits.
        var arrecadacao = BoletoService.Validar("816000000124 345000122225 222222222226 222222222226");
        Assert.True(arrecadacao.Valido);
        Assert.Equal("ARRECADACAO", arrecadacao.Tipo);
        Assert.Equal("81600000012345000122222222222222222222222222", arrecadacao.CodigoBarras);
        // These are the same digits with the last block ending in 7 instead of 6, so that block
        // fails.
        Assert.False(BoletoService.Validar("816000000124345000122225222222222226222222222227").Valido);

        // A blank field counts as valid, while letters or a six-digit number are rejected.
        Assert.True(BoletoService.Validar("   ").Valido);
        Assert.False(BoletoService.Validar("abc").Valido);
        Assert.False(BoletoService.Validar("123456").Valido);
    }

    [Fact]
    public void Cpf_e_cnpj_validos_invalidos_e_repetidos()
    {
        // The first CPF passes; changing only its last digit makes it fail.
        Assert.True(DocumentoService.ValidarCpf("529.982.247-25"));
        Assert.False(DocumentoService.ValidarCpf("529.982.247-24"));
        // A CPF of all-equal digits is rejected even though such values can satisfy the digit
        // sums; the all-zero CNPJ below is rejected in the same way.
        Assert.False(DocumentoService.ValidarCpf("111.111.111-11"));
        Assert.True(DocumentoService.ValidarCnpj("11.222.333/0001-81"));
        Assert.False(DocumentoService.ValidarCnpj("11.222.333/0001-80"));
        Assert.False(DocumentoService.ValidarCnpj("00000000000000"));

        // An empty document is accepted and an unformatted 14-digit CNPJ passes. A 12-digit value,
        // neither CPF nor CNPJ length, is rejected.
        Assert.True(DocumentoService.ValidarCpfOuCnpj(""));
        Assert.True(DocumentoService.ValidarCpfOuCnpj("11222333000181"));
        Assert.False(DocumentoService.ValidarCpfOuCnpj("123456789012"));
        Assert.Equal(TipoDocumento.Cnpj, DocumentoService.Identificar("11.222.333/0001-81"));
    }

    [Fact]
    public void Aviso_de_vencimento_no_teste_a_7_dias_no_assinante_pela_antecedencia_limitada_a_30()
    {
        // With the third argument true, the warning shows even with 90 days left and a lead of
        // only 5.
        Assert.True(AvisoVencimentoService.DeveExibir(90, false, true, 5));
        // In the trial (second argument true) the warning starts at 7 days left; at 8 days it
        // stays hidden even with a lead of 30.
        Assert.True(AvisoVencimentoService.DeveExibir(7, true, false, 0));
        Assert.False(AvisoVencimentoService.DeveExibir(8, true, false, 30));
        // For a subscriber a lead of 45 is capped at 30, so 30 days left shows the warning and 31
        // does not.
        Assert.True(AvisoVencimentoService.DeveExibir(30, false, false, 45));
        Assert.False(AvisoVencimentoService.DeveExibir(31, false, false, 45));
    }
}
