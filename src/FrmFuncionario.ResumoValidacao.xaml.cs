/*
 * Builds the payroll summary panel for the selected employee's pay period, and checks and binds
 * the employee form before it is saved. AtualizarResumoFinanceiro opens the shared connection and
 * sums the employee's funcionario_financeiro rows through ObterResumoCompetenciaConexao. When the
 * period is not closed, it also runs the salary calculation inside a transaction that is never
 * committed, then fills the labels. ValidarCampos is a chain of checks that stops at the first
 * failing field, and PassarParametros copies the form into the parameters of the shared cmd
 * command. Both call NormalizarCamposContrato and both rewrite the periodicidadePagamento field,
 * so later reads of it follow the combo box.
 */
using MySqlConnector;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmFuncionario : Window
    {
        /// <summary>
        /// Refreshes the summary labels for the period returned by ObterDataReferenciaVisualizada.
        /// With no employee selected, the labels use the defaults built below, so the net shown
        /// equals the base salary. An exception is logged, and the labels keep whatever values were
        /// reached before it.
        /// </summary>
        private void AtualizarResumoFinanceiro()
        {
            // Only AVULSO pay uses a quantity of hours or days, so the panel is hidden for every
            // other periodicity.
            painelQuantidadeAvulso.Visibility = periodicidadePagamento == "AVULSO"
                ? Visibility.Visible
                : Visibility.Collapsed;
            lblQuantidadeAvulso.Text = modoSalarioBase == "HORA" ? "Horas:" : "Diárias:";

            var salarioBase = ObterSalarioBaseDaCompetencia();
            decimal descontosFolha = 0;
            var detalheDescontos = string.Empty;
            var dataReferenciaResumo = ObterDataReferenciaVisualizada();
            var competenciaFolhaFechada = false;
            // Defaults of zero vales, payments, additions and deductions, with both the launched
            // salary and the net equal to salarioBase.
            var resumo = new ResumoCompetencia(
                GerarCompetenciaPagamento(dataReferenciaResumo),
                0,
                0,
                0,
                0,
                salarioBase,
                salarioBase,
                0);

            if (!string.IsNullOrEmpty(idSelecionado))
            {
                try
                {
                    // Opened here and closed in finally, so the query and CompetenciaEstaFechada
                    // share one open connection, and it is released even when either of them
                    // throws.
                    con.AbrirConexao();
                    resumo = ObterResumoCompetenciaConexao(dataReferenciaResumo);
                    // For a closed period the recalculation is skipped and descontosFolha stays 0;
                    // the labels below then show the amount already paid instead of a net to pay.
                    competenciaFolhaFechada = CompetenciaEstaFechada(con.con, null, resumo.Competencia);

                    if (!competenciaFolhaFechada)
                    {
                        // The calculation runs in a transaction that is rolled back below and
                        // never committed, so anything the service writes through it is discarded
                        // and the panel stays a preview. If an exception comes first, disposing
                        // the uncommitted transaction rolls it back too.
                        using var transacaoResumo = con.con.BeginTransaction();
                        var calculo = SalarioFuncionarioService.CalcularSalario(
                            con.con,
                            transacaoResumo,
                            Convert.ToInt32(idSelecionado),
                            salarioBase,
                            resumo.Competencia,
                            FimPeriodo(dataReferenciaResumo));
                        // The service's net replaces the saldo from the aggregate query, less what
                        // was already paid and floored at zero: a net of 2000 with 500 paid gives
                        // 1500, while 2500 paid gives 0.
                        resumo = resumo with { Saldo = Math.Max(0, calculo.ValorLiquido - resumo.Pagamentos) };
                        // Payroll deductions (INSS, IRRF, alimony, transport voucher and
                        // authorized optional deductions) are summed only on this path. Otherwise
                        // they stay 0 and the tooltip text stays empty.
                        descontosFolha = calculo.Inss + calculo.Irrf + calculo.Pensao + calculo.ValeTransporte + calculo.DescontosFacultativos;
                        detalheDescontos = $"INSS: {Moeda(calculo.Inss)} • IRRF: {Moeda(calculo.Irrf)} • " +
                            $"Pensão/VT/outros autorizados: {Moeda(calculo.Pensao + calculo.ValeTransporte + calculo.DescontosFacultativos)}";
                        transacaoResumo.Rollback();
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and not shown to the user, and the panel still gets
                    // filled from the values computed so far.
                    ErroTecnicoService.Registrar("FrmFuncionario.AtualizarResumoFinanceiro", ex);
                }
                finally
                {
                    con.FecharConexao();
                }
            }

            lblSalarioBaseResumo.Text = Moeda(salarioBase);
            // SEMANAL pay with MENSAL_RATEADO mode describes the value as the monthly salary
            // spread over 52 weeks; every non-weekly periodicity is labelled as a monthly value.
            lblSalarioBaseResumo.ToolTip = periodicidadePagamento == "SEMANAL"
                ? modoSalarioBase == "MENSAL_RATEADO"
                    ? "Salário mensal rateado em 52 semanas: " + Moeda(salarioBase) + " neste período"
                    : "Valor semanal cadastrado: " + Moeda(salarioBase)
                : "Valor mensal cadastrado: " + Moeda(salarioBase);
            // Descontos minus OutrosDescontos leaves the vale part: vales and adjustments of 300,
            // a DESCONTO VALE of 50 and a falta of 100 give descontos 350 and outros 100, so 250
            // is shown.
            lblValesAbertos.Text = Moeda(Math.Max(0, resumo.Descontos - resumo.OutrosDescontos));
            // Faltas and manual deductions plus the payroll deductions from the calculation; when
            // the period is closed or the calculation failed, this is only the faltas part.
            lblPagamentosMes.Text = Moeda(resumo.OutrosDescontos + descontosFolha);
            lblPagamentosPeriodoTitulo.Text = "FALTAS / DESCONTOS";
            // The breakdown tooltip appears only when the calculation ran and filled
            // detalheDescontos.
            lblPagamentosMes.ToolTip = string.IsNullOrEmpty(detalheDescontos)
                ? null
                : "Faltas e lançamentos: " + Moeda(resumo.OutrosDescontos) + "\n" + detalheDescontos;
            // A closed period shows what was paid; an open one shows the computed net still to
            // pay.
            lblSaldoPeriodoTitulo.Text = competenciaFolhaFechada ? "PERÍODO PAGO" : "LÍQUIDO A PAGAR";
            lblSaldoFuncionario.Text = Moeda(competenciaFolhaFechada ? resumo.Pagamentos : resumo.Saldo);
            lblSaldoFuncionario.ToolTip = "Líquido após vales, faltas, acréscimos e descontos configurados da folha.";
            lblDetalheResumoFolha.Text = $"{periodicidadePagamento} • {FormatarCompetenciaExibicao(resumo.Competencia)}\n" +
                $"Acréscimos: {Moeda(resumo.Proventos)} • Pago: {Moeda(resumo.Pagamentos)}";
        }

        /// <summary>
        /// Sums every funcionario_financeiro row of the selected employee in one aggregate query
        /// and turns the sums into a ResumoCompetencia for the period containing dataReferencia.
        /// Expects con.con to be open and idSelecionado to be set, as AtualizarResumoFinanceiro
        /// arranges.
        /// </summary>
        private ResumoCompetencia ObterResumoCompetenciaConexao(DateTime dataReferencia)
        {
            var competencia = GerarCompetenciaPagamento(dataReferencia);
            var mensal = periodicidadePagamento == "MENSAL";
            // Cut-off date for vale, adjustment and DESCONTO VALE rows. AVULSO uses the reference
            // day itself and MENSAL the last day of its month, so a reference in a 30-day month
            // gives day 30. Weekly pay uses the Sunday that closes the ISO week containing the
            // reference; taking the ISO year keeps weeks that cross a year boundary intact.
            var fimPeriodo = periodicidadePagamento == "AVULSO"
                ? dataReferencia.Date
                : mensal
                    ? new DateTime(dataReferencia.Year, dataReferencia.Month, DateTime.DaysInMonth(dataReferencia.Year, dataReferencia.Month))
                    : ISOWeek.ToDateTime(ISOWeek.GetYear(dataReferencia), ISOWeek.GetWeekOfYear(dataReferencia), DayOfWeek.Sunday);
            // Read again here instead of passed in, so this method's salary base and the one in
            // AtualizarResumoFinanceiro come from the same call.
            var salarioBase = ObterSalarioBaseDaCompetencia();

            // A row belongs to the period when its competencia text matches. For monthly pay, a
            // row whose movement date formats to the same MM/yyyy also counts when competencia
            // is blank. In the descontos column, a VALE already marked DESCONTADO
            // still counts when the PAGO payment that settled it belongs to this period. That
            // keeps settled advances in the total after payment. DESCONTO VALE rows enter as
            // negatives and offset advances.
            const string sqlResumo = @"
SELECT
    COALESCE(SUM(CASE
        WHEN UPPER(TRIM(f.tipo)) = 'VALE'
             AND UPPER(TRIM(f.status)) IN ('ABERTO', 'EFETIVADO')
             AND f.data_movimento <= @fim_periodo
             AND (TRIM(IFNULL(f.competencia, '')) = @competencia
                  OR (@mensal = 1 AND TRIM(IFNULL(f.competencia, '')) = '' AND DATE_FORMAT(f.data_movimento, '%m/%Y') = @competencia)) THEN f.valor
        WHEN UPPER(TRIM(f.tipo)) = 'DESCONTO VALE'
             AND UPPER(TRIM(f.status)) IN ('ABERTO', 'EFETIVADO')
             AND f.data_movimento <= @fim_periodo
             AND (TRIM(IFNULL(f.competencia, '')) = @competencia
                  OR (@mensal = 1 AND TRIM(IFNULL(f.competencia, '')) = '' AND DATE_FORMAT(f.data_movimento, '%m/%Y') = @competencia)) THEN -f.valor
        WHEN UPPER(TRIM(f.tipo)) = 'AJUSTE'
             AND UPPER(TRIM(f.status)) IN ('ABERTO', 'EFETIVADO')
             AND f.data_movimento <= @fim_periodo
             AND (TRIM(IFNULL(f.competencia, '')) = @competencia
                  OR (@mensal = 1 AND TRIM(IFNULL(f.competencia, '')) = '' AND DATE_FORMAT(f.data_movimento, '%m/%Y') = @competencia)) THEN f.valor
        ELSE 0
    END), 0) AS vales_abertos,
    COALESCE(SUM(CASE
        WHEN UPPER(TRIM(f.tipo)) = 'PAGAMENTO'
             AND UPPER(TRIM(f.status)) = 'PAGO'
             AND (TRIM(IFNULL(f.competencia, '')) = @competencia
                  OR (@mensal = 1 AND TRIM(IFNULL(f.competencia, '')) = '' AND DATE_FORMAT(f.data_movimento, '%m/%Y') = @competencia))
        THEN f.valor ELSE 0
    END), 0) AS pagamentos,
    COALESCE(SUM(CASE
        WHEN UPPER(TRIM(f.tipo)) IN ('COMISSAO', 'HORA EXTRA', 'ADICIONAL', 'BENEFICIO', 'OUTRO PROVENTO')
             AND UPPER(TRIM(f.status)) <> 'ESTORNADO'
             AND (TRIM(IFNULL(f.competencia, '')) = @competencia
                  OR (@mensal = 1 AND TRIM(IFNULL(f.competencia, '')) = '' AND DATE_FORMAT(f.data_movimento, '%m/%Y') = @competencia))
        THEN f.valor ELSE 0
    END), 0) AS proventos,
    COALESCE(SUM(CASE
        WHEN UPPER(TRIM(f.tipo)) IN ('FALTA', 'ATRASO', 'OUTRO DESCONTO')
             AND UPPER(TRIM(f.status)) <> 'ESTORNADO'
             AND (TRIM(IFNULL(f.competencia, '')) = @competencia
                  OR (@mensal = 1 AND TRIM(IFNULL(f.competencia, '')) = '' AND DATE_FORMAT(f.data_movimento, '%m/%Y') = @competencia))
        THEN f.valor
        WHEN UPPER(TRIM(f.tipo)) = 'VALE'
             AND (
                 (UPPER(TRIM(f.status)) IN ('ABERTO', 'EFETIVADO')
                  AND f.data_movimento <= @fim_periodo
                  AND (TRIM(IFNULL(f.competencia, '')) = @competencia
                       OR (@mensal = 1 AND TRIM(IFNULL(f.competencia, '')) = '' AND DATE_FORMAT(f.data_movimento, '%m/%Y') = @competencia)) )
                 OR (
                     UPPER(TRIM(f.status)) = 'DESCONTADO'
                     AND EXISTS (
                         SELECT 1
                         FROM funcionario_financeiro p
                         WHERE p.id = f.id_pagamento_baixa
                           AND UPPER(TRIM(p.tipo)) = 'PAGAMENTO'
                           AND UPPER(TRIM(p.status)) = 'PAGO'
                           AND (TRIM(IFNULL(p.competencia, '')) = @competencia
                                OR (@mensal = 1 AND TRIM(IFNULL(p.competencia, '')) = '' AND DATE_FORMAT(p.data_movimento, '%m/%Y') = @competencia))
                     )
                 )
             )
        THEN f.valor
        WHEN UPPER(TRIM(f.tipo)) = 'DESCONTO VALE'
             AND UPPER(TRIM(f.status)) IN ('ABERTO', 'EFETIVADO')
             AND f.data_movimento <= @fim_periodo
             AND (TRIM(IFNULL(f.competencia, '')) = @competencia
                  OR (@mensal = 1 AND TRIM(IFNULL(f.competencia, '')) = '' AND DATE_FORMAT(f.data_movimento, '%m/%Y') = @competencia))
        THEN -f.valor
        WHEN UPPER(TRIM(f.tipo)) = 'AJUSTE'
             AND UPPER(TRIM(f.status)) IN ('ABERTO', 'EFETIVADO')
             AND f.data_movimento <= @fim_periodo
             AND (TRIM(IFNULL(f.competencia, '')) = @competencia
                  OR (@mensal = 1 AND TRIM(IFNULL(f.competencia, '')) = '' AND DATE_FORMAT(f.data_movimento, '%m/%Y') = @competencia))
        THEN f.valor
        ELSE 0
    END), 0) AS descontos,
    COALESCE(SUM(CASE WHEN UPPER(TRIM(f.tipo)) IN ('FALTA', 'ATRASO', 'OUTRO DESCONTO')
        AND UPPER(TRIM(f.status)) <> 'ESTORNADO'
        AND (TRIM(IFNULL(f.competencia, '')) = @competencia
            OR (@mensal = 1 AND TRIM(IFNULL(f.competencia, '')) = '' AND DATE_FORMAT(f.data_movimento, '%m/%Y') = @competencia))
        THEN f.valor ELSE 0 END), 0) AS outros_descontos
FROM funcionario_financeiro f
WHERE f.id_funcionario = @id";
            // vales_abertos nets VALE and AJUSTE rows against DESCONTO VALE. descontos adds FALTA,
            // ATRASO and OUTRO DESCONTO rows and settled vales to that. outros_descontos repeats
            // the FALTA, ATRASO and OUTRO DESCONTO part alone so callers can separate it. Payment
            // and provento sums have no cut-off date, and provento and falta rows count in every
            // status except ESTORNADO.
            using var cmdResumo = new MySqlCommand(sqlResumo, con.con);
            // The same competencia text and cut-off date feed every CASE branch, so all five sums
            // describe one period.
            cmdResumo.Parameters.AddWithValue("@id", idSelecionado);
            cmdResumo.Parameters.AddWithValue("@competencia", competencia);
            // Passed as 1 or 0 because the SQL compares @mensal = 1 to enable the
            // blank-competencia fallback by movement month.
            cmdResumo.Parameters.AddWithValue("@mensal", mensal ? 1 : 0);
            cmdResumo.Parameters.AddWithValue("@fim_periodo", fimPeriodo);

            using var reader = cmdResumo.ExecuteReader();
            decimal valesAbertos = 0;
            decimal pagamentos = 0;
            decimal proventos = 0;
            decimal descontos = 0;
            decimal outrosDescontos = 0;
            // An aggregate without GROUP BY returns one row even when the employee has no
            // movements, and COALESCE turns empty sums into 0.
            if (reader.Read())
            {
                valesAbertos = reader["vales_abertos"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["vales_abertos"], cultura);
                pagamentos = reader["pagamentos"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["pagamentos"], cultura);
                proventos = reader["proventos"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["proventos"], cultura);
                // No DBNull check is needed here because COALESCE in the query already maps an
                // empty sum to 0.
                outrosDescontos = Convert.ToDecimal(reader["outros_descontos"], cultura);
                descontos = reader["descontos"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["descontos"], cultura);
            }

            // Salary after additions and all deductions, floored at zero: a base of 1500 with 200
            // in additions and 350 in descontos gives 1350.
            var salarioLancado = Math.Max(0, salarioBase + proventos - descontos);
            // Deductions that are not open vales, such as faltas and vales already settled by a
            // payment of this period: descontos 350 with vales_abertos 250 gives 100.
            var valesParaBase = Math.Max(0, descontos - valesAbertos);
            var saldo = Pdv_2._0.Services.FolhaCompetenciaService.CalcularSaldo(
                salarioBase,
                proventos,
                valesAbertos,
                valesParaBase,
                pagamentos);
            // Positional order is competencia, vales, payments, additions, deductions, launched
            // salary, saldo and outros_descontos, which the labels in AtualizarResumoFinanceiro
            // read by property name.
            return new ResumoCompetencia(competencia, valesAbertos, pagamentos, proventos, descontos, salarioLancado, saldo, outrosDescontos);
        }

        /// <summary>
        /// Copies the employee form into the parameters of the shared cmd command, converting text
        /// to the stored forms: upper case for names and places, digits only for documents and
        /// phones, 1 or 0 for check boxes. Parameters are only added, so cmd must be prepared by
        /// the caller.
        /// </summary>
        private void PassarParametros()
        {
            // Runs first so the time fields and the weekday text box hold the same normalized
            // values that are bound below.
            NormalizarCamposContrato();
            cmd.Parameters.AddWithValue("@nome", txtNome.Text.Trim().ToUpperInvariant());
            var cpfDigitos = Pdv_2._0.Services.DocumentoService.SomenteDigitos(txtCpf.Text);
            // A CPF with no digits is stored as NULL instead of an empty string; other digit-only
            // fields keep empty strings.
            cmd.Parameters.AddWithValue("@cpf", string.IsNullOrWhiteSpace(cpfDigitos) ? DBNull.Value : cpfDigitos);
            cmd.Parameters.AddWithValue("@telefone", Pdv_2._0.Services.DocumentoService.SomenteDigitos(txtTel.Text));
            cmd.Parameters.AddWithValue("@cargo", cbCargo.Text.Trim().ToUpperInvariant());
            cmd.Parameters.AddWithValue("@endereco", txtEnd.Text.Trim().ToUpperInvariant());
            cmd.Parameters.AddWithValue("@data_nascimento", DataParametro(txtNascimento));
            cmd.Parameters.AddWithValue("@nacionalidade", Maiusculo(txtNacionalidade.Text));
            cmd.Parameters.AddWithValue("@naturalidade", Maiusculo(txtNaturalidade.Text));
            cmd.Parameters.AddWithValue("@estado_civil", TextoCombo(cbEstadoCivil, ""));
            cmd.Parameters.AddWithValue("@nome_mae", Maiusculo(txtMae.Text));
            cmd.Parameters.AddWithValue("@nome_pai", Maiusculo(txtPai.Text));
            cmd.Parameters.AddWithValue("@endereco_numero", txtNumero.Text.Trim());
            cmd.Parameters.AddWithValue("@endereco_complemento", Maiusculo(txtComplemento.Text));
            cmd.Parameters.AddWithValue("@bairro", Maiusculo(txtBairro.Text));
            cmd.Parameters.AddWithValue("@cep", Pdv_2._0.Services.DocumentoService.SomenteDigitos(txtCep.Text));
            cmd.Parameters.AddWithValue("@cidade", Maiusculo(txtCidade.Text));
            cmd.Parameters.AddWithValue("@uf", txtUf.Text.Trim().ToUpperInvariant());
            cmd.Parameters.AddWithValue("@celular", Pdv_2._0.Services.DocumentoService.SomenteDigitos(txtCelular.Text));
            cmd.Parameters.AddWithValue("@email", txtEmail.Text.Trim());
            cmd.Parameters.AddWithValue("@dependentes", txtDependentes.Text.Trim());
            cmd.Parameters.AddWithValue("@rg", txtRg.Text.Trim());
            cmd.Parameters.AddWithValue("@ctps_numero", txtCtpsNumero.Text.Trim());
            cmd.Parameters.AddWithValue("@ctps_serie", txtCtpsSerie.Text.Trim());
            cmd.Parameters.AddWithValue("@ctps_emissao", DataParametro(txtCtpsEmissao));
            cmd.Parameters.AddWithValue("@pis_pasep", txtPis.Text.Trim());
            cmd.Parameters.AddWithValue("@titulo_eleitor", txtTituloEleitor.Text.Trim());
            cmd.Parameters.AddWithValue("@titulo_zona", txtTituloZona.Text.Trim());
            cmd.Parameters.AddWithValue("@titulo_secao", txtTituloSecao.Text.Trim());
            cmd.Parameters.AddWithValue("@certificado_reservista", txtReservista.Text.Trim());
            cmd.Parameters.AddWithValue("@cnh_numero", txtCnhNumero.Text.Trim());
            cmd.Parameters.AddWithValue("@cnh_categoria", txtCnhCategoria.Text.Trim().ToUpperInvariant());
            cmd.Parameters.AddWithValue("@data_admissao", DataParametro(txtAdmissao));
            cmd.Parameters.AddWithValue("@jornada_trabalho", FormatarHorario(txtJornada.Text));
            cmd.Parameters.AddWithValue("@horario_entrada", FormatarHorario(txtHorarioEntrada.Text));
            cmd.Parameters.AddWithValue("@horario_saida", FormatarHorario(txtHorarioSaida.Text));
            cmd.Parameters.AddWithValue("@dias_semana", DiasSemanaSelecionado());
            cmd.Parameters.AddWithValue("@tipo_contrato", TextoCombo(cbTipoContrato, ""));
            cmd.Parameters.AddWithValue("@qualificacao_esocial", TextoCombo(cbQualificacaoEsocial, "PENDENTE"));
            cmd.Parameters.AddWithValue("@sindicato", Maiusculo(txtSindicato.Text));
            // Salary text that does not parse is saved as 0.
            cmd.Parameters.AddWithValue("@salario_base", TryParseValor(txtSalarioBase.Text, out var salario) ? salario : 0);
            // These three form fields are rewritten as a side effect, so the summary and later
            // saves use the periodicity and mode just bound.
            periodicidadePagamento = NormalizarFrequencia(TextoCombo(cbPeriodicidadePagamento, "MENSAL"));
            modoSalarioBase = ObterTagCombo(cbModoSalarioBase, "PERIODO");
            diaSemanaPagamento = ObterDiaSemanaPagamento();
            // The monthly pay day is stored only for MENSAL pay with a parsable number; any other
            // periodicity, or text such as an empty field, gives NULL.
            object diaPagamento = periodicidadePagamento == "MENSAL" && TryParseInteiro(txtDiaPagamento.Text, out var dia)
                ? dia
                : DBNull.Value;
            // Likewise, the weekday is kept only for SEMANAL pay and NULL otherwise, so switching
            // periodicity clears the old day.
            object diaSemanaPagamentoParametro = periodicidadePagamento == "SEMANAL"
                ? diaSemanaPagamento
                : DBNull.Value;
            cmd.Parameters.AddWithValue("@dia_pagamento", diaPagamento);
            cmd.Parameters.AddWithValue("@periodicidade_pagamento", periodicidadePagamento);
            cmd.Parameters.AddWithValue("@salario_base_modo", modoSalarioBase);
            cmd.Parameters.AddWithValue("@dia_semana_pagamento", diaSemanaPagamentoParametro);
            cmd.Parameters.AddWithValue("@banco", Maiusculo(txtBanco.Text));
            cmd.Parameters.AddWithValue("@agencia", txtAgencia.Text.Trim());
            cmd.Parameters.AddWithValue("@conta", txtConta.Text.Trim());
            cmd.Parameters.AddWithValue("@usa_vale_transporte", chkValeTransporte.IsChecked == true ? 1 : 0);
            // Unparsable dependents default to 0 here, though ValidarCampos rejects that case
            // before saving.
            cmd.Parameters.AddWithValue("@dependentes_irrf", TryParseInteiro(txtDependentesIrrf.Text, out var dependentesIrrf) ? dependentesIrrf : 0);
            cmd.Parameters.AddWithValue("@descontar_inss", chkDescontarInss.IsChecked == true ? 1 : 0);
            cmd.Parameters.AddWithValue("@usar_desconto_simplificado_irrf", chkDescontoSimplificadoIrrf.IsChecked == true ? 1 : 0);
            cmd.Parameters.AddWithValue("@pensao_ativa", chkPensaoAtiva.IsChecked == true ? 1 : 0);
            // Monetary and percentage fields go through ValorOuZero, so empty, invalid or negative
            // input is saved as 0.
            cmd.Parameters.AddWithValue("@pensao_percentual", ValorOuZero(txtPensaoPercentual));
            cmd.Parameters.AddWithValue("@pensao_valor", ValorOuZero(txtPensaoValor));
            cmd.Parameters.AddWithValue("@pensao_processo", txtPensaoProcesso.Text.Trim().ToUpperInvariant());
            cmd.Parameters.AddWithValue("@valor_vale_transporte", ValorOuZero(txtValorValeTransporte));
            cmd.Parameters.AddWithValue("@percentual_vale_transporte", ValorOuZero(txtPercentualValeTransporte));
            cmd.Parameters.AddWithValue("@plano_saude_valor", ValorOuZero(txtPlanoSaudeValor));
            cmd.Parameters.AddWithValue("@plano_saude_autorizado", chkPlanoSaudeAutorizado.IsChecked == true ? 1 : 0);
            cmd.Parameters.AddWithValue("@plano_odonto_valor", ValorOuZero(txtPlanoOdontoValor));
            cmd.Parameters.AddWithValue("@plano_odonto_autorizado", chkPlanoOdontoAutorizado.IsChecked == true ? 1 : 0);
            cmd.Parameters.AddWithValue("@vale_alimentacao_valor", ValorOuZero(txtValeAlimentacaoValor));
            cmd.Parameters.AddWithValue("@vale_alimentacao_autorizado", chkValeAlimentacaoAutorizado.IsChecked == true ? 1 : 0);
            cmd.Parameters.AddWithValue("@consignado_valor", ValorOuZero(txtConsignadoValor));
            cmd.Parameters.AddWithValue("@consignado_autorizado", chkConsignadoAutorizado.IsChecked == true ? 1 : 0);
            cmd.Parameters.AddWithValue("@fgts_percentual", ValorOuZero(txtFgtsPercentual));
            cmd.Parameters.AddWithValue("@inss_patronal_percentual", ValorOuZero(txtInssPatronalPercentual));
            cmd.Parameters.AddWithValue("@rat_fap_percentual", ValorOuZero(txtRatFapPercentual));
            cmd.Parameters.AddWithValue("@rotas_vale_transporte", txtRotasValeTransporte.Text.Trim());
            cmd.Parameters.AddWithValue("@beneficios", txtBeneficios.Text.Trim());
            cmd.Parameters.AddWithValue("@aso_admissional", DataParametro(txtAsoAdmissional));
            cmd.Parameters.AddWithValue("@aso_validade", DataParametro(txtAsoValidade));
            cmd.Parameters.AddWithValue("@observacoes_rh", txtObservacoesRh.Text.Trim());
            cmd.Parameters.AddWithValue("@ativo", chkFuncionarioAtivo.IsChecked == true ? 1 : 0);
        }

        /// <summary>
        /// Rewrites the entry, exit and working-hours text boxes through FormatarHorario and sets
        /// the weekday combo text from DiasSemanaSelecionado, so what the user sees matches what is
        /// validated and saved.
        /// </summary>
        private void NormalizarCamposContrato()
        {
            txtHorarioEntrada.Text = FormatarHorario(txtHorarioEntrada.Text);
            txtHorarioSaida.Text = FormatarHorario(txtHorarioSaida.Text);
            txtJornada.Text = FormatarHorario(txtJornada.Text);
            cbDiasSemana.Text = DiasSemanaSelecionado();
        }
        /// <summary>
        /// Checks the form in a fixed order and stops at the first problem, showing a warning,
        /// focusing the field and returning false. True means every check passed. Also updates the
        /// periodicidadePagamento field.
        /// </summary>
        private bool ValidarCampos()
        {
            if (string.IsNullOrWhiteSpace(txtNome.Text))
            {
                MensagemBox.Show("Preencha o nome do funcionario.", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtNome.Focus();
                return false;
            }
            var cpf = Pdv_2._0.Services.DocumentoService.SomenteDigitos(txtCpf.Text);
            // CPF is optional; only a non-empty one must pass the check-digit validation.
            if (!string.IsNullOrWhiteSpace(cpf) && !Pdv_2._0.Services.DocumentoService.ValidarCpf(cpf))
            {
                MensagemBox.Show("CPF invalido. Confira os numeros digitados.", "Documento invalido", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtCpf.Focus();
                txtCpf.SelectAll();
                return false;
            }
            // Length limits of 50 for name and address and 30 for position are checked on the
            // trimmed cargo text.
            if (!ValidarTamanho(txtNome, 50, "Nome"))
            {
                return false;
            }

            if (!ValidarTamanho(txtEnd, 50, "Endereco"))
            {
                return false;
            }

            if (cbCargo.Text.Trim().Length > 30)
            {
                MensagemBox.Show("Cargo deve ter no maximo 30 caracteres.", "Campo muito longo", MessageBoxButton.OK, MessageBoxImage.Warning);
                cbCargo.Focus();
                return false;
            }

            if (!ValidarDataCampo(txtNascimento, "Data de nascimento")) return false;
            if (!ValidarDataCampo(txtCtpsEmissao, "Emissao da CTPS")) return false;
            if (!ValidarDataCampo(txtAdmissao, "Data de admissao")) return false;
            if (!ValidarDataCampo(txtAsoAdmissional, "ASO admissional")) return false;
            if (!ValidarDataCampo(txtAsoValidade, "Validade do ASO")) return false;

            // Normalizes before the time checks, so the validators see the formatted text rather
            // than the raw input.
            NormalizarCamposContrato();
            if (!ValidarHorarioCampo(txtHorarioEntrada, "Entrada")) return false;
            if (!ValidarHorarioCampo(txtHorarioSaida, "Saida")) return false;
            if (!ValidarHorarioCampo(txtJornada, "Jornada de trabalho")) return false;

            // Read from the combo again so the rules below follow the current choice, with MENSAL
            // when nothing is selected.
            periodicidadePagamento = NormalizarFrequencia(TextoCombo(cbPeriodicidadePagamento, "MENSAL"));
            var salarioBase = TryParseValor(txtSalarioBase.Text, out var salarioValidado) ? salarioValidado : 0;
            // An active monthly employee with a positive salary must have a pay day from 1 to 31;
            // an empty field fails here.
            if (chkFuncionarioAtivo.IsChecked == true && periodicidadePagamento == "MENSAL" && salarioBase > 0)
            {
                if (!TryParseInteiro(txtDiaPagamento.Text, out var diaObrigatorio) || diaObrigatorio < 1 || diaObrigatorio > 31)
                {
                    MensagemBox.Show("Informe o dia do pagamento mensal entre 1 e 31. Ele sera usado para gerar o salario no Contas a Pagar.",
                        "Dia de pagamento obrigatorio", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtDiaPagamento.Focus();
                    txtDiaPagamento.SelectAll();
                    return false;
                }
            }

            // For other monthly cases the day stays optional, but a parsable value outside 1 to 31
            // is still rejected.
            if (periodicidadePagamento == "MENSAL" && TryParseInteiro(txtDiaPagamento.Text, out var diaValidado))
            {
                if (diaValidado < 1 || diaValidado > 31)
                {
                    MensagemBox.Show("O dia de pagamento deve ficar entre 1 e 31.", "Dia invalido", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtDiaPagamento.Focus();
                    txtDiaPagamento.SelectAll();
                    return false;
                }
            }

            // Dependents must parse as an integer of 0 or more.
            if (!TryParseInteiro(txtDependentesIrrf.Text, out var dependentesIrrf) || dependentesIrrf < 0)
            {
                MensagemBox.Show("Informe uma quantidade valida de dependentes para IRRF.", "Folha e tributos",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                txtDependentesIrrf.Focus();
                return false;
            }

            // An active alimony deduction requires the court process or order text.
            if (chkPensaoAtiva.IsChecked == true && string.IsNullOrWhiteSpace(txtPensaoProcesso.Text))
            {
                MensagemBox.Show("Informe o processo ou a ordem judicial da pensao alimenticia.", "Pensao judicial",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                txtPensaoProcesso.Focus();
                return false;
            }

            // The transport voucher percentage is capped at 6 and the other percentages at 100.
            foreach (var (campo, nome, limite) in new[]
            {
                (txtPensaoPercentual, "Percentual da pensao", 100m),
                (txtPercentualValeTransporte, "Percentual do vale-transporte", 6m),
                (txtFgtsPercentual, "Percentual do FGTS", 100m),
                (txtInssPatronalPercentual, "Percentual do INSS patronal", 100m),
                (txtRatFapPercentual, "Percentual RAT/FAP", 100m)
            })
            {
                // Values pass through ValorOuZero, so negative or unparsable input reads as 0 and
                // passes; it is later saved as 0.
                if (ValorOuZero(campo) > limite)
                {
                    MensagemBox.Show($"{nome} deve ficar entre 0 e {limite:N2}%.", "Percentual invalido",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    campo.Focus();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Parses a money or percentage box, giving 0 for unparsable text and for negatives: "-5"
        /// becomes 0.
        /// </summary>
        private decimal ValorOuZero(TextBox campo)
        {
            return TryParseValor(campo.Text, out var valor) ? Math.Max(0, valor) : 0;
        }

        /// <summary>
        /// Accepts an empty field or a two-part hh:mm time within one day, so 08:30 passes and
        /// 24:00 is rejected. On failure, shows a warning and selects the text.
        /// </summary>
        private static bool ValidarHorarioCampo(TextBox campo, string nomeCampo)
        {
            if (string.IsNullOrWhiteSpace(campo.Text))
            {
                return true;
            }

            if (TimeSpan.TryParseExact(campo.Text.Trim(), "hh\\:mm", CultureInfo.InvariantCulture, out var horario)
                && horario >= TimeSpan.Zero
                && horario < TimeSpan.FromDays(1))
            {
                return true;
            }

            MensagemBox.Show($"{nomeCampo} deve estar no formato 00:00.", "Horario invalido",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            campo.Focus();
            campo.SelectAll();
            return false;
        }

        /// <summary>
        /// Accepts an empty field or any text that CampoDataService.Obter turns into a date;
        /// anything else shows a warning and selects the text.
        /// </summary>
        private static bool ValidarDataCampo(TextBox campo, string nomeCampo)
        {
            if (string.IsNullOrWhiteSpace(campo.Text) || Pdv_2._0.Services.CampoDataService.Obter(campo).HasValue)
            {
                return true;
            }

            MensagemBox.Show($"{nomeCampo} deve ser uma data valida no formato DD/MM/AAAA.",
                "Data invalida", MessageBoxButton.OK, MessageBoxImage.Warning);
            campo.Focus();
            campo.SelectAll();
            return false;
        }

    }
}
