/*
 * Payroll tests against the shared database. Each test creates its own employees and posts
 * funcionario_financeiro entries through small SQL helpers. It then calls the salary, period,
 * employer-charge and time-clock services on fresh connections. For a monthly payment,
 * CalcularSalario and RegistrarPagamento run in one transaction, and the tests expect that to
 * consume the used entries, close the period and store the calculation. The worked amounts in the
 * comments follow from the settings NovoFuncionario fixes: INSS deduction on, simplified IRRF, no
 * dependents, FGTS 8, employer INSS 20 and RAT/FAP 2.
 */
using MySqlConnector;
using Pdv_2._0;
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Rh;

/// <summary>
/// Salary bills, payroll of a period, employer charges and the time-clock totals, through the
/// services the employee window, Contas a Pagar and the time-clock window call.
/// </summary>
[Collection("banco")]
public sealed class FolhaTests
{
    /// <summary>
    /// Inserts an active employee with a null CPF and fixed tax settings. The six hex characters
    /// from a new Guid keep names apart between runs, since other tests share the table. The
    /// percentages 8, 20 and 2 are the ones the charge figures use.
    /// </summary>
    private static int NovoFuncionario(string nome, decimal salario, string periodicidade = "MENSAL", int diaPagamento = 5)
        => Convert.ToInt32(BancoFixture.Executar(@"
INSERT INTO funcionarios
    (nome, cpf, telefone, cargo, endereco, data, salario_base, periodicidade_pagamento, dia_pagamento,
     descontar_inss, usar_desconto_simplificado_irrf, dependentes_irrf, pensao_ativa, usa_vale_transporte,
     fgts_percentual, inss_patronal_percentual, rat_fap_percentual, ativo)
VALUES (@nome, NULL, '', 'VENDEDOR', '', CURDATE(), @salario, @periodicidade, @dia,
        1, 1, 0, 0, 0, 8, 20, 2, 1);
SELECT LAST_INSERT_ID();",
            ("@nome", nome + " " + Guid.NewGuid().ToString("N")[..6]), ("@salario", salario),
            ("@periodicidade", periodicidade), ("@dia", diaPagamento)));

    /// <summary>
    /// Posts one entry whose type also serves as its description; the status defaults to ABERTO.
    /// The period text must use the format the services read, "MM/yyyy" for monthly periods or
    /// "SEMANA nn/yyyy" for weekly ones.
    /// </summary>
    private static void Lancar(int funcionario, string tipo, decimal valor, DateTime data, string competencia, string status = "ABERTO")
        => BancoFixture.Executar(@"
INSERT INTO funcionario_financeiro (id_funcionario, tipo, descricao, valor, data_movimento, competencia, forma_pagamento, status, usuario)
VALUES (@f, @tipo, @tipo, @valor, @data, @competencia, 'DINHEIRO', @status, 'teste')",
            ("@f", funcionario), ("@tipo", tipo), ("@valor", valor), ("@data", data), ("@competencia", competencia), ("@status", status));

    /// <summary>
    /// Passes the raw connection to the action and always closes it. No transaction is opened here,
    /// so callers begin their own.
    /// </summary>
    private static T ComConexao<T>(Func<MySqlConnection, T> acao)
    {
        var con = new Conexao();
        con.AbrirConexao();
        try { return acao(con.con); }
        finally { con.FecharConexao(); }
    }

    [Fact]
    public void Contas_de_salario_sao_geradas_para_o_mes_e_o_seguinte_sem_duplicar()
    {
        // Day 31 is chosen to exercise the due-day clamp in a 28-day month.
        int id = NovoFuncionario("SALARIO", 2000m, diaPagamento: 31);
        // A February reference, so the current and next periods are 2025-02 and 2025-03.
        var referencia = new DateTime(2025, 2, 10);

        ComConexao(c => SalarioFuncionarioService.GerarCompetenciasAtualEProxima(c, id, referencia));
        // A paid bill is frozen: generating again must not rewrite it nor add a second one.
        BancoFixture.Executar("UPDATE contas_pagar SET status = 'PAGO', valor = 1.00 WHERE funcionario_id = @f AND competencia_funcionario = '2025-02'", ("@f", id));
        // The second run meets the February bill marked paid with its amount changed to 1.00.
        ComConexao(c => SalarioFuncionarioService.GerarCompetenciasAtualEProxima(c, id, referencia));

        // Still two salary bills after the second run: no period was duplicated.
        Assert.Equal(2L, Convert.ToInt64(BancoFixture.Executar(
            "SELECT COUNT(*) FROM contas_pagar WHERE funcionario_id = @f AND origem = 'SALARIO_FUNCIONARIO'", ("@f", id))));
        // The due day is clamped to the month: day 31 gives 28/02/2025.
        Assert.Equal(new DateTime(2025, 2, 28), Convert.ToDateTime(BancoFixture.Executar(
            "SELECT data_vencimento FROM contas_pagar WHERE funcionario_id = @f AND competencia_funcionario = '2025-02'", ("@f", id))));
        // The 1.00 shows the paid bill was not rewritten with the computed amount.
        Assert.Equal(1.00m, Convert.ToDecimal(BancoFixture.Executar(
            "SELECT valor FROM contas_pagar WHERE funcionario_id = @f AND competencia_funcionario = '2025-02'", ("@f", id))));
        // 2000 less INSS 2026 on 2000 (121.58 + 34.11 = 155.69).
        Assert.Equal(1844.31m, Convert.ToDecimal(BancoFixture.Executar(
            "SELECT valor FROM contas_pagar WHERE funcionario_id = @f AND competencia_funcionario = '2025-03'", ("@f", id))));
    }

    [Fact]
    public void Folha_mensal_desconta_vales_e_faltas_soma_comissao_e_fecha_o_periodo_uma_vez()
    {
        int id = NovoFuncionario("FOLHA", 2000m);
        // The commission of 300 adds to the gross; the vale of 200 and the absence of 50 are
        // deducted.
        Lancar(id, "COMISSAO", 300m, new DateTime(2025, 4, 10), "04/2025");
        Lancar(id, "VALE", 200m, new DateTime(2025, 4, 12), "04/2025");
        Lancar(id, "FALTA", 50m, new DateTime(2025, 4, 15), "04/2025");
        // A vale dated after the payment stays for the next run; a reversed one never counts.
        Lancar(id, "VALE", 70m, new DateTime(2025, 4, 29), "04/2025");
        // This vale is dated before the payment but is reversed, so the test expects it to be
        // ignored.
        Lancar(id, "VALE", 90m, new DateTime(2025, 4, 3), "04/2025", "ESTORNADO");

        // The payment date falls between the vales of the 12th and the 29th, which decides which
        // vales are taken.
        var pagamento = new DateTime(2025, 4, 28);
        long idPagamento = ComConexao(c =>
        {
            using var t = c.BeginTransaction();
            var calculo = SalarioFuncionarioService.CalcularSalario(c, t, id, 2000m, "04/2025", pagamento);
            // Gross 2300: INSS 121.58 + 61.11 = 182.69; IRRF 0 under the simplified discount.
            Assert.Equal(300m, calculo.Proventos);
            Assert.Equal(200m, calculo.Vales);
            Assert.Equal(50m, calculo.OutrosDescontos);
            Assert.Equal(182.69m, calculo.Inss);
            Assert.Equal(0m, calculo.Irrf);
            // Net is 2000 + 300 − 200 − 50 − 182.69 − 0 = 1867.31.
            Assert.Equal(1867.31m, calculo.ValorLiquido);
            // Passing the calculation stores it; the row is read back by payment id below.
            long idPag = SalarioFuncionarioService.RegistrarPagamento(c, t, id, "04/2025", pagamento, calculo.ValorLiquido, "PIX", "teste", calculo);
            t.Commit();
            return idPag;
        });

        // The vale dated before payment is marked DESCONTADO; the one dated after stays ABERTO.
        Assert.Equal("DESCONTADO", BancoFixture.Executar(
            "SELECT status FROM funcionario_financeiro WHERE id_funcionario = @f AND tipo = 'VALE' AND valor = 200", ("@f", id)));
        Assert.Equal("ABERTO", BancoFixture.Executar(
            "SELECT status FROM funcionario_financeiro WHERE id_funcionario = @f AND tipo = 'VALE' AND valor = 70", ("@f", id)));
        // The commission becomes FECHADO, and the period is recorded as FECHADA.
        Assert.Equal("FECHADO", BancoFixture.Executar(
            "SELECT status FROM funcionario_financeiro WHERE id_funcionario = @f AND tipo = 'COMISSAO'", ("@f", id)));
        Assert.Equal("FECHADA", BancoFixture.Executar(
            "SELECT status FROM funcionario_competencia_fechada WHERE id_funcionario = @f AND competencia = '04/2025'", ("@f", id)));
        Assert.Equal(1867.31m, Convert.ToDecimal(BancoFixture.Executar(
            "SELECT valor_liquido FROM funcionario_folha_calculo WHERE id_pagamento = @p", ("@p", idPagamento))));

        // The same period cannot be paid twice.
        Assert.Throws<InvalidOperationException>(() => ComConexao(c =>
        {
            using var t = c.BeginTransaction();
            // The period is already closed, so a second payment is refused. The transaction is
            // disposed uncommitted.
            return SalarioFuncionarioService.RegistrarPagamento(c, t, id, "04/2025", pagamento, 10m, "PIX", "teste");
        }));
    }

    [Fact]
    public void Lancamentos_e_pagamentos_contam_so_na_competencia_informada()
    {
        int id = NovoFuncionario("COMPETENCIA", 2000m);
        // March's salary paid on 2 April, and a commission dated in April that belongs to May.
        Lancar(id, "PAGAMENTO", 1844.31m, new DateTime(2025, 4, 2), "03/2025", "PAGO");
        Lancar(id, "COMISSAO", 300m, new DateTime(2025, 4, 20), "05/2025");

        ComConexao(c =>
        {
            using var t = c.BeginTransaction();
            var calculo = SalarioFuncionarioService.CalcularSalario(c, t, id, 2000m, "04/2025", new DateTime(2025, 4, 30));
            // Neither the March payment nor the May commission counts for April, although both are
            // dated in April.
            Assert.Equal(0m, calculo.Proventos);
            SalarioFuncionarioService.RegistrarPagamento(c, t, id, "04/2025", new DateTime(2025, 4, 30), calculo.ValorLiquido, "PIX", "teste", calculo);
            t.Commit();
            return 0;
        });

        // Closing April leaves the commission posted to May open.
        Assert.Equal("ABERTO", BancoFixture.Executar(
            "SELECT status FROM funcionario_financeiro WHERE id_funcionario = @f AND tipo = 'COMISSAO'", ("@f", id)));
    }

    [Fact]
    public void Folha_semanal_rateia_o_salario_e_fecha_sem_encargos_mensais()
    {
        int id = NovoFuncionario("SEMANAL", 1300m, "SEMANAL");
        const string semana = "SEMANA 15/2025";
        // Monthly salary of 1300 spread over 52 weeks gives 300 a week; a weekly amount stays as is.
        decimal salarioSemana = FolhaCompetenciaService.CalcularSalarioDoPeriodo(1300m, "SEMANAL", FolhaCompetenciaService.SalarioMensalRateado);
        Assert.Equal(300m, salarioSemana);
        // SalarioPorPeriodo returns the amount unchanged.
        Assert.Equal(1300m, FolhaCompetenciaService.CalcularSalarioDoPeriodo(1300m, "SEMANAL", FolhaCompetenciaService.SalarioPorPeriodo));

        Lancar(id, "HORA EXTRA", 40m, new DateTime(2025, 4, 9), semana);
        Lancar(id, "VALE", 25m, new DateTime(2025, 4, 8), semana);

        ComConexao(c =>
        {
            using var t = c.BeginTransaction();
            // Gross is 300 + 40 = 340. Net is 340 − 25 (vale) − 25.50 (INSS) = 289.50.
            var calculo = SalarioFuncionarioService.CalcularSalario(c, t, id, salarioSemana, semana, new DateTime(2025, 4, 13));
            Assert.Equal(40m, calculo.Proventos);
            Assert.Equal(25m, calculo.Vales);
            // INSS 7.5% of 340 = 25.50.
            Assert.Equal(289.50m, calculo.ValorLiquido);
            // A weekly payment stores its calculation but must not touch the monthly charges.
            SalarioFuncionarioService.RegistrarPagamento(c, t, id, semana, new DateTime(2025, 4, 13), calculo.ValorLiquido, "DINHEIRO", "teste", calculo);
            t.Commit();
            return 0;
        });

        // The weekly period closes under its own SEMANA label.
        Assert.Equal("FECHADA", BancoFixture.Executar(
            "SELECT status FROM funcionario_competencia_fechada WHERE id_funcionario = @f AND competencia = @c", ("@f", id), ("@c", semana)));
        // Checked across the whole table: no charges row exists for any weekly period.
        Assert.Equal(0L, Convert.ToInt64(BancoFixture.Executar(
            "SELECT COUNT(*) FROM folha_encargos_competencia WHERE competencia LIKE 'SEMANA%'")));
    }

    [Fact]
    public void Encargos_do_periodo_somam_so_pagamentos_pagos_e_guardam_a_guia_confirmada()
    {
        int a = NovoFuncionario("ENCARGO A", 2000m);
        int b = NovoFuncionario("ENCARGO B", 3000m);
        // Pays a June period for one employee, computing and registering in one committed
        // transaction.
        void Pagar(int funcionario, decimal salario) => ComConexao(c =>
        {
            using var t = c.BeginTransaction();
            var calculo = SalarioFuncionarioService.CalcularSalario(c, t, funcionario, salario, "06/2025", new DateTime(2025, 6, 30));
            SalarioFuncionarioService.RegistrarPagamento(c, t, funcionario, "06/2025", new DateTime(2025, 6, 30), calculo.ValorLiquido, "PIX", "teste", calculo);
            t.Commit();
            return 0;
        });
        Pagar(a, 2000m);
        Pagar(b, 3000m);
        // A reversed payment leaves the month's charges.
        BancoFixture.Executar("UPDATE funcionario_financeiro SET status = 'ESTORNADO' WHERE id_funcionario = @f AND tipo = 'PAGAMENTO'", ("@f", b));
        // The official slip saved in the charges window becomes a pending bill and is not recalculated.
        long encargo = Convert.ToInt64(BancoFixture.Executar("SELECT id FROM folha_encargos_competencia WHERE competencia = '06/2025'"));
        // Saves a slip of 999.99 for the month's charges row and returns the id of the bill it
        // creates.
        long conta = ComConexao(c => EncargosFolhaService.SalvarGuiaEGerarConta(c, encargo, 999.99m, new DateTime(2025, 7, 20), "", "", "teste"));

        // Recalculates after B's payment was reversed and the slip saved. The asserts check that
        // the slip amount survives the recalculation.
        ComConexao(c => EncargosFolhaService.AtualizarTodasCompetencias(c));

        // Only A counts: INSS 155.69, employer 20% of 2000 = 400, RAT 2% = 40, FGTS 8% = 160.
        Assert.Equal(155.69m, Convert.ToDecimal(BancoFixture.Executar("SELECT inss_funcionarios FROM folha_encargos_competencia WHERE competencia = '06/2025'")));
        Assert.Equal(400m, Convert.ToDecimal(BancoFixture.Executar("SELECT inss_patronal FROM folha_encargos_competencia WHERE competencia = '06/2025'")));
        Assert.Equal(160m, Convert.ToDecimal(BancoFixture.Executar("SELECT fgts FROM folha_encargos_competencia WHERE competencia = '06/2025'")));
        // The social-security total is employee INSS + employer INSS + RAT, without FGTS: 155.69 +
        // 400 + 40 = 595.69.
        Assert.Equal(595.69m, Convert.ToDecimal(BancoFixture.Executar("SELECT total_previdenciario_calculado FROM folha_encargos_competencia WHERE competencia = '06/2025'")));
        Assert.Equal(999.99m, Convert.ToDecimal(BancoFixture.Executar("SELECT valor_darf FROM folha_encargos_competencia WHERE competencia = '06/2025'")));
        // The bill's number is DARF- followed by the period's year and month, and it is linked to
        // the charges row.
        Assert.Equal(999.99m, Convert.ToDecimal(BancoFixture.Executar(
            "SELECT valor FROM contas_pagar WHERE id = @c AND folha_encargo_id = @e AND origem = 'ENCARGO_FOLHA' AND status = 'PENDENTE' AND numero_nota = 'DARF-202506'",
            ("@c", conta), ("@e", encargo))));

        // A weekly period label is refused by the monthly charges calculation.
        Assert.Throws<ArgumentException>(() => ComConexao(c =>
        {
            using var t = c.BeginTransaction();
            EncargosFolhaService.AtualizarCompetencia(c, t, "SEMANA 15/2025");
            return 0;
        }));
    }

    [Fact]
    public void Ponto_resume_marcacoes_e_horas_apuradas_do_periodo_e_do_funcionario()
    {
        int id = NovoFuncionario("PONTO", 1500m);
        int outro = NovoFuncionario("PONTO OUTRO", 1500m);
        // Makes sure the time-clock tables exist before the rows are inserted directly.
        ComConexao(c => { DatabaseMigrationService.GarantirEstruturaPontoFuncionario(c); return 0; });
        // Two valid punches on the 5th and an out-of-area punch at 23:59 on the 6th fall inside
        // the range. The punch on the 7th and the other employee's punch fall outside it.
        foreach (var (f, quando, status) in new[]
        {
            (id, new DateTime(2025, 5, 5, 8, 0, 0), "VALIDO"),
            (id, new DateTime(2025, 5, 5, 17, 10, 0), "VALIDO"),
            (id, new DateTime(2025, 5, 6, 23, 59, 0), "FORA_DA_AREA"),
            (id, new DateTime(2025, 5, 7, 8, 0, 0), "VALIDO"),
            (outro, new DateTime(2025, 5, 5, 8, 0, 0), "VALIDO"),
        })
            BancoFixture.Executar("INSERT INTO funcionario_ponto_registros (id_funcionario, data_hora, tipo, status) VALUES (@f, @d, 'ENTRADA', @s)",
                ("@f", f), ("@d", quando), ("@s", status));
        // Daily totals in minutes of work, lateness and overtime; only the first two rows belong
        // to the requested range.
        foreach (var (f, dia, trabalhados, atraso, extras) in new[]
        {
            (id, new DateTime(2025, 5, 5), 490, 0, 10),
            (id, new DateTime(2025, 5, 6), 450, 30, 0),
            (id, new DateTime(2025, 5, 7), 480, 0, 0),
            (outro, new DateTime(2025, 5, 5), 480, 0, 0),
        })
            BancoFixture.Executar(@"INSERT INTO funcionario_ponto_apuracao (id_funcionario, data_referencia, minutos_trabalhados, minutos_atraso, minutos_extras)
VALUES (@f, @d, @t, @a, @e)", ("@f", f), ("@d", dia), ("@t", trabalhados), ("@a", atraso), ("@e", extras));

        // The range covers the 5th through the 6th. Expected values: 3 punches, 2 of them valid,
        // 490 + 450 = 940 worked minutes, 30 late and 10 extra.
        var resumo = ComConexao(c => PontoFuncionarioService.ObterResumo(c, id, new DateTime(2025, 5, 5), new DateTime(2025, 5, 6)));

        // The whole of the last day counts (the 23:59 punch), the 7th and the other employee do not.
        Assert.Equal(new PontoFuncionarioService.Resumo(3, 2, 940, 1, 30, 10), resumo);
    }

    [Fact]
    public void Regra_do_ponto_ativa_exige_wifi_e_local_e_e_guardada()
    {
        ComConexao(c => { DatabaseMigrationService.GarantirEstruturaPontoFuncionario(c); return 0; });
        // A configuration with the rule switched on but a blank Wi-Fi SSID.
        var semRede = new PontoFuncionarioService.Configuracao("", "", -30.03m, -51.23m, 150, 15, true, true, true);

        // Saving with a blank SSID is refused.
        Assert.Throws<InvalidOperationException>(() => ComConexao(c => { PontoFuncionarioService.SalvarConfiguracao(c, semRede, "teste"); return 0; }));
        // An SSID padded with spaces is accepted.
        ComConexao(c => { PontoFuncionarioService.SalvarConfiguracao(c, semRede with { WifiSsid = " LOJA " }, "teste"); return 0; });

        // Record equality compares every field, so the SSID must come back trimmed and every other
        // field unchanged.
        Assert.Equal(semRede with { WifiSsid = "LOJA" }, ComConexao(PontoFuncionarioService.ObterConfiguracao));
    }
}
