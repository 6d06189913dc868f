/*
 * Renders a one-page payslip as a bitmap for a payment movement of the employee currently shown in
 * the form. CriarImagemHoleritePagamento gathers header data from the form's fields and the
 * movement row, then asks ObterItensHoleritePagamento for the earning and deduction lines. That
 * method reads a detailed payroll row from the database when one exists for the payment, or
 * otherwise sums the employee's financial entries by type. The image method then adds a balancing
 * line so the totals match the paid amount, and draws boxes, the table, the totals and the
 * signature area. Drawing goes through three small helpers that share one text routine.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using MySqlConnector;

namespace Pdv_2._0
{
    public partial class FrmFuncionario : Window
    {
        /// <summary>
        /// Returns a new bitmap that the caller owns and must dispose; the Graphics object and all
        /// fonts are disposed when the using block ends, after the return value is taken.
        /// </summary>
        private System.Drawing.Bitmap CriarImagemHoleritePagamento(DataRowView movimento)
        {
            // 794 x 1123 pixels at 96 dpi is the A4 page size, and every coordinate below assumes
            // this canvas.
            var imagem = new System.Drawing.Bitmap(794, 1123, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            imagem.SetResolution(96f, 96f);

            using (var g = System.Drawing.Graphics.FromImage(imagem))
            using (var fonteTitulo = new System.Drawing.Font("Arial", 20f, System.Drawing.FontStyle.Bold))
            using (var fonteEmpresa = new System.Drawing.Font("Arial", 15f, System.Drawing.FontStyle.Bold))
            using (var fonteNormal = new System.Drawing.Font("Arial", 10f, System.Drawing.FontStyle.Regular))
            using (var fonteLabel = new System.Drawing.Font("Arial", 9f, System.Drawing.FontStyle.Bold))
            using (var fonteValor = new System.Drawing.Font("Arial", 10f, System.Drawing.FontStyle.Regular))
            using (var fonteTabela = new System.Drawing.Font("Arial", 9.5f, System.Drawing.FontStyle.Bold))
            using (var fonteTotal = new System.Drawing.Font("Arial", 12f, System.Drawing.FontStyle.Bold))
            using (var fonteValorLiquido = new System.Drawing.Font("Arial", 19f, System.Drawing.FontStyle.Bold))
            {
                // Paints the whole page white first so that every later drawing sits on a white
                // background.
                g.Clear(System.Drawing.Color.White);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                // Only the first three of the five returned values are used; the others are
                // discarded.
                var (nome, cnpj, telefone, _, _) = ObterDadosEmpresaCupomVale();

                string nomeFuncionario = string.IsNullOrWhiteSpace(txtNome.Text)
                    ? "FUNCIONARIO"
                    : txtNome.Text.Trim().ToUpperInvariant();

                // The selected id is padded to five digits, so "42" prints as "00042"; the blank
                // check above is what allows the null-forgiving operator.
                string codigoFuncionario = string.IsNullOrWhiteSpace(idSelecionado)
                    ? "-"
                    : idSelecionado!.PadLeft(5, '0');

                string documento = Services.DocumentoService.FormatarCpfCnpj(txtCpf.Text);
                string cargo = string.IsNullOrWhiteSpace(cbCargo.Text)
                    ? "NAO INFORMADO"
                    : cbCargo.Text.Trim().ToUpperInvariant();

                DateTime dataPagamento = DataMovimento(movimento, "data_movimento");
                string competencia = TextoMovimento(movimento, "competencia").Trim();

                if (string.IsNullOrWhiteSpace(competencia))
                {
                    // An empty competence falls back to the payment date in "MM/yyyy" form, the
                    // same form the fallback query compares against the entry's movement month.
                    competencia = dataPagamento.ToString("MM/yyyy", cultura);
                }

                string formaPagamento = TextoMovimento(movimento, "forma_pagamento").Trim().ToUpperInvariant();
                decimal liquido = DecimalMovimento(movimento, "valor");
                // The base salary comes from a form member, not from the movement row.
                decimal salarioBase = ObterSalarioBaseDaCompetencia();

                // If the id does not parse, idPagamento stays 0, so the item list holds only the
                // base-salary line and the footer number prints as "000000".
                long.TryParse(TextoMovimento(movimento, "id"), out long idPagamento);
                // When no positive base salary is known, the net amount itself is shown as the
                // base salary line and in the summary.
                decimal salarioReferencia = salarioBase > 0 ? salarioBase : liquido;

                var itens = ObterItensHoleritePagamento(idPagamento, competencia, salarioReferencia);
                decimal totalVenc = 0m;
                decimal totalDesc = 0m;

                foreach (var item in itens)
                {
                    totalVenc += item.Vencimentos;
                    totalDesc += item.Descontos;
                }

                // Informative rows carry zero in both value columns, so they never change these
                // sums.
                decimal liquidoCalculado = totalVenc - totalDesc;
                // Any difference between the paid amount and the computed net becomes an
                // adjustment line. For example, a payment of 1500.00 with lines totalling 2000.00
                // in earnings and 450.00 in deductions gives 1550.00, an adjustment of -50.00, and
                // a "999" deduction line of 50.00.
                decimal ajuste = liquido - liquidoCalculado;

                // The 0.009 margin ignores differences under one cent, so rounding leftovers
                // produce no extra line.
                if (ajuste > 0.009m)
                {
                    itens.Add(("099", "AJUSTE DE VENCIMENTOS", competencia, ajuste, 0m));
                }
                else if (ajuste < -0.009m)
                {
                    itens.Add(("999", "OUTROS DESCONTOS / AJUSTE", competencia, 0m, Math.Abs(ajuste)));
                }

                // Totals are summed again because an adjustment line may have been appended; after
                // that, earnings minus deductions equals the paid amount to within a cent.
                decimal totalVencimentosFinal = 0m;
                decimal totalDescontosFinal = 0m;

                foreach (var item in itens)
                {
                    totalVencimentosFinal += item.Vencimentos;
                    totalDescontosFinal += item.Descontos;
                }

                // The boxes and the table all start at x = 48 and are 698 wide, ending at 746.
                var cabecalho = new System.Drawing.RectangleF(48f, 42f, 698f, 132f);
                g.DrawRectangle(System.Drawing.Pens.Black, cabecalho.X, cabecalho.Y, cabecalho.Width, cabecalho.Height);

                DesenharTextoHolerite(
                    g,
                    nome,
                    fonteTitulo,
                    new System.Drawing.RectangleF(58f, 55f, 678f, 32f),
                    System.Drawing.StringAlignment.Center);

                string documentoEmpresa = MontarDocumentoEmpresa(cnpj, telefone);

                if (!string.IsNullOrWhiteSpace(documentoEmpresa))
                {
                    DesenharTextoHolerite(
                        g,
                        documentoEmpresa,
                        fonteNormal,
                        new System.Drawing.RectangleF(58f, 90f, 678f, 22f),
                        System.Drawing.StringAlignment.Center);
                }

                DesenharTextoHolerite(
                    g,
                    "RECIBO DE PAGAMENTO DE SALARIO",
                    fonteEmpresa,
                    new System.Drawing.RectangleF(58f, 127f, 678f, 30f),
                    System.Drawing.StringAlignment.Center);

                var quadroFuncionario = new System.Drawing.RectangleF(48f, 192f, 698f, 94f);
                g.DrawRectangle(System.Drawing.Pens.Black, quadroFuncionario.X, quadroFuncionario.Y, quadroFuncionario.Width, quadroFuncionario.Height);

                // Employee fields sit in two rows of three, at y = 201 and y = 244, inside the
                // 94-pixel employee box.
                DesenharRotuloValorHolerite(g, "CODIGO", codigoFuncionario, 58f, 201f, 105f, fonteLabel, fonteValor);
                DesenharRotuloValorHolerite(g, "FUNCIONARIO", nomeFuncionario, 173f, 201f, 365f, fonteLabel, fonteValor);
                DesenharRotuloValorHolerite(g, "REFERENCIA", FormatarReferenciaVale(competencia, dataPagamento), 553f, 201f, 170f, fonteLabel, fonteValor);
                DesenharRotuloValorHolerite(g, "CPF", string.IsNullOrWhiteSpace(documento) ? "NAO INFORMADO" : documento, 58f, 244f, 230f, fonteLabel, fonteValor);
                DesenharRotuloValorHolerite(g, "FUNCAO", cargo, 303f, 244f, 260f, fonteLabel, fonteValor);
                DesenharRotuloValorHolerite(g, "DATA PAGAMENTO", dataPagamento.ToString("dd/MM/yyyy"), 578f, 244f, 145f, fonteLabel, fonteValor);

                float tabelaY = 310f;
                // The five column widths add up to 698, the same width as the boxes above.
                float[] larguras = { 58f, 292f, 105f, 122f, 121f };
                string[] cabecalhos = { "COD.", "DESCRICAO", "REFERENCIA", "VENCIMENTOS", "DESCONTOS" };

                float xTabela = 48f;

                for (int i = 0; i < cabecalhos.Length; i++)
                {
                    DesenharCelulaHolerite(
                        g,
                        new System.Drawing.RectangleF(xTabela, tabelaY, larguras[i], 40f),
                        cabecalhos[i],
                        fonteTabela,
                        System.Drawing.StringAlignment.Center,
                        true);

                    xTabela += larguras[i];
                }

                // The table always shows at least 10 rows. When there are more items, rows shrink
                // from 34 to at most 30, and further if needed so all rows fit in 378 pixels and
                // the signature block stays above the footer. For example, 14 items take
                // 14 x 27 = 378 pixels, against 340 pixels for 10 rows at 34.
                int linhasVisiveis = Math.Max(10, itens.Count);
                // With up to 10 items the rows are 34 high; 11 items give min(30, 34.4) = 30, and
                // 20 items give 18.9.
                float alturaLinha = linhasVisiveis > 10 ? Math.Min(30f, 378f / linhasVisiveis) : 34f;

                for (int i = 0; i < linhasVisiveis; i++)
                {
                    float y = tabelaY + 40f + (i * alturaLinha);
                    // Rows past the last item get an empty placeholder tuple so the grid is still
                    // drawn with blank cells.
                    var item = i < itens.Count ? itens[i] : (Codigo: string.Empty, Descricao: string.Empty, Referencia: string.Empty, Vencimentos: 0m, Descontos: 0m);

                    xTabela = 48f;

                    // Zero amounts print as blank cells, so each line shows a value only in its
                    // earnings or its deductions column.
                    string[] linha =
                    {
                        i < itens.Count ? item.Codigo : string.Empty,
                        i < itens.Count ? item.Descricao : string.Empty,
                        i < itens.Count ? item.Referencia : string.Empty,
                        i < itens.Count && item.Vencimentos != 0m ? item.Vencimentos.ToString("N2", cultura) : string.Empty,
                        i < itens.Count && item.Descontos != 0m ? item.Descontos.ToString("N2", cultura) : string.Empty
                    };

                    for (int col = 0; col < linha.Length; col++)
                    {
                        // Amount columns are right-aligned, the description is left-aligned, and
                        // the code and reference columns are centred.
                        System.Drawing.StringAlignment alinhamentoColuna = col >= 3
                            ? System.Drawing.StringAlignment.Far
                            : col == 1
                                ? System.Drawing.StringAlignment.Near
                                : System.Drawing.StringAlignment.Center;

                        DesenharCelulaHolerite(
                            g,
                            new System.Drawing.RectangleF(xTabela, y, larguras[col], alturaLinha),
                            linha[col],
                            fonteValor,
                            alinhamentoColuna,
                            false);

                        xTabela += larguras[col];
                    }
                }

                // The totals row begins right below the last table row, so everything after it
                // moves with the table height.
                float totalY = tabelaY + 40f + (linhasVisiveis * alturaLinha);

                // The "TOTAIS" label cell spans the first three columns, 58 + 292 + 105 = 455
                // pixels.
                DesenharCelulaHolerite(
                    g,
                    new System.Drawing.RectangleF(48f, totalY, larguras[0] + larguras[1] + larguras[2], 45f),
                    "TOTAIS",
                    fonteTotal,
                    System.Drawing.StringAlignment.Far,
                    true);

                DesenharCelulaHolerite(
                    g,
                    new System.Drawing.RectangleF(48f + larguras[0] + larguras[1] + larguras[2], totalY, larguras[3], 45f),
                    totalVencimentosFinal.ToString("N2", cultura),
                    fonteTotal,
                    System.Drawing.StringAlignment.Far,
                    true);

                DesenharCelulaHolerite(
                    g,
                    new System.Drawing.RectangleF(48f + larguras[0] + larguras[1] + larguras[2] + larguras[3], totalY, larguras[4], 45f),
                    totalDescontosFinal.ToString("N2", cultura),
                    fonteTotal,
                    System.Drawing.StringAlignment.Far,
                    true);

                // With 10 rows the totals row is at 690 and this text at 754; with the maximum
                // 378-pixel table they are at 728 and 792.
                float liquidoY = totalY + 64f;

                DesenharTextoHolerite(
                    g,
                    "LIQUIDO A RECEBER",
                    fonteTotal,
                    new System.Drawing.RectangleF(438f, liquidoY, 300f, 26f),
                    System.Drawing.StringAlignment.Far);

                // Prints the paid amount from the movement row, not the computed net; the
                // adjustment line keeps the totals consistent with it.
                DesenharTextoHolerite(
                    g,
                    Moeda(liquido),
                    fonteValorLiquido,
                    new System.Drawing.RectangleF(413f, liquidoY + 28f, 325f, 42f),
                    System.Drawing.StringAlignment.Far);

                float assinaturaY = liquidoY + 92f;
                g.DrawLine(System.Drawing.Pens.Black, 48f, assinaturaY, 746f, assinaturaY);

                DesenharTextoHolerite(
                    g,
                    "Declaro ter recebido a importancia liquida discriminada neste holerite.",
                    fonteValor,
                    new System.Drawing.RectangleF(56f, assinaturaY + 18f, 682f, 35f),
                    System.Drawing.StringAlignment.Near);

                DesenharTextoHolerite(
                    g,
                    "Forma de pagamento: " + formaPagamento,
                    fonteNormal,
                    new System.Drawing.RectangleF(56f, assinaturaY + 55f, 330f, 25f),
                    System.Drawing.StringAlignment.Near);

                DesenharTextoHolerite(
                    g,
                    "Salario base: " + Moeda(salarioReferencia),
                    fonteNormal,
                    new System.Drawing.RectangleF(403f, assinaturaY + 55f, 335f, 25f),
                    System.Drawing.StringAlignment.Far);

                // The signature line sits 145 pixels below the separator line: at 991 for 10 rows
                // and 1029 for the tallest table. Its caption therefore ends by 1060.
                float linhaAssinaturaY = assinaturaY + 145f;
                g.DrawLine(System.Drawing.Pens.Black, 88f, linhaAssinaturaY, 443f, linhaAssinaturaY);
                g.DrawLine(System.Drawing.Pens.Black, 523f, linhaAssinaturaY, 713f, linhaAssinaturaY);

                DesenharTextoHolerite(
                    g,
                    "ASSINATURA DO FUNCIONARIO",
                    fonteNormal,
                    new System.Drawing.RectangleF(88f, linhaAssinaturaY + 6f, 355f, 25f),
                    System.Drawing.StringAlignment.Center);

                DesenharTextoHolerite(
                    g,
                    "DATA",
                    fonteNormal,
                    new System.Drawing.RectangleF(523f, linhaAssinaturaY + 6f, 190f, 25f),
                    System.Drawing.StringAlignment.Center);

                // The footer is drawn at a fixed y = 1065, independent of the table height; the
                // payment id is padded to six digits and the time stamp is the local time of
                // generation.
                DesenharTextoHolerite(
                    g,
                    $"Holerite No {idPagamento.ToString().PadLeft(6, '0')} - Emitido em {DateTime.Now:dd/MM/yyyy HH:mm}",
                    fonteNormal,
                    new System.Drawing.RectangleF(48f, 1065f, 698f, 24f),
                    System.Drawing.StringAlignment.Center);

                return imagem;
            }
        }

        /// <summary>
        /// Builds the payslip lines for a payment. It starts with a single base-salary line,
        /// replaces it with the detailed payroll row when one exists, or otherwise adds grouped
        /// financial entries. On any exception the error is logged and the lines gathered up to
        /// that point are returned.
        /// </summary>
        private List<(string Codigo, string Descricao, string Referencia, decimal Vencimentos, decimal Descontos)> ObterItensHoleritePagamento(
            long idPagamento,
            string competencia,
            decimal salarioBase)
        {
            var itens = new List<(string, string, string, decimal, decimal)>
            {
                ("001", "SALARIO BASE", competencia, salarioBase, 0m)
            };

            // Payments without a valid id skip the database entirely and get only the base-salary
            // line.
            if (idPagamento <= 0)
            {
                return itens;
            }

            var conexao = new Conexao();

            try
            {
                conexao.AbrirConexao();

                using (var cmdFolha = new MySqlCommand(@"
SELECT salario_base, proventos, inss, irrf, pensao, vale_transporte, vales,
       outros_descontos, plano_saude, plano_odonto, vale_alimentacao, consignado,
       fgts, inss_patronal, rat_fap
FROM funcionario_folha_calculo
WHERE id_pagamento = @id_pagamento
LIMIT 1", conexao.con))
                {
                    cmdFolha.Parameters.AddWithValue("@id_pagamento", idPagamento);

                    // The reader is disposed when this using block ends, before the second command
                    // runs on the same connection.
                    using var folha = cmdFolha.ExecuteReader();

                    // Null columns read as 0; other values are converted with the form's culture.
                    decimal Valor(string coluna)
                    {
                        if (folha[coluna] != DBNull.Value)
                        {
                            return Convert.ToDecimal(folha[coluna], cultura);
                        }

                        return 0m;
                    }

                    // When the detailed row exists, the initial base-salary line is discarded and
                    // the detailed lines replace it. The method returns here, so the fallback
                    // query never runs. With no row the initial line is kept and the fallback adds
                    // to it.
                    if (folha.Read())
                    {
                        itens.Clear();

                        // Zero or negative values are not listed, so a detailed row may yield no
                        // base-salary line at all.
                        AdicionarItemHolerite(itens, "001", "SALARIO BASE", competencia, Valor("salario_base"), false);
                        AdicionarItemHolerite(itens, "199", "PROVENTOS", competencia, Valor("proventos"), false);
                        AdicionarItemHolerite(itens, "900", "VALES / ADIANTAMENTOS", competencia, Valor("vales"), true);
                        AdicionarItemHolerite(itens, "910", "FALTAS, ATRASOS E OUTROS", competencia, Valor("outros_descontos"), true);
                        AdicionarItemHolerite(itens, "920", "INSS", competencia, Valor("inss"), true);
                        AdicionarItemHolerite(itens, "930", "IRRF", competencia, Valor("irrf"), true);
                        AdicionarItemHolerite(itens, "940", "PENSAO ALIMENTICIA", competencia, Valor("pensao"), true);
                        AdicionarItemHolerite(itens, "950", "VALE-TRANSPORTE", competencia, Valor("vale_transporte"), true);
                        AdicionarItemHolerite(itens, "960", "PLANO DE SAUDE", competencia, Valor("plano_saude"), true);
                        AdicionarItemHolerite(itens, "961", "PLANO ODONTOLOGICO", competencia, Valor("plano_odonto"), true);
                        AdicionarItemHolerite(itens, "962", "VALE-ALIMENTACAO/REFEICAO", competencia, Valor("vale_alimentacao"), true);
                        AdicionarItemHolerite(itens, "963", "EMPRESTIMO CONSIGNADO", competencia, Valor("consignado"), true);
                        // Employer-side amounts are informative: the formatted money goes in the
                        // reference column, both value columns are zero, and they are listed even
                        // when zero.
                        AdicionarItemHolerite(itens, "I01", "FGTS (INFORMATIVO EMPRESA)", Moeda(Valor("fgts")), 0m, false);
                        AdicionarItemHolerite(itens, "I02", "INSS PATRONAL (INFORMATIVO)", Moeda(Valor("inss_patronal")), 0m, false);
                        AdicionarItemHolerite(itens, "I03", "RAT/FAP (INFORMATIVO)", Moeda(Valor("rat_fap")), 0m, false);

                        return itens;
                    }
                }

                // Fallback para pagamentos sem a tabela detalhada.
                using (var cmd = new MySqlCommand(@"
SELECT UPPER(TRIM(tipo)) AS tipo,
       COUNT(*) AS quantidade,
       COALESCE(SUM(valor), 0) AS total
FROM funcionario_financeiro
WHERE id_funcionario = @id_funcionario
  AND UPPER(TRIM(status)) <> 'ESTORNADO'
  AND (
      (UPPER(TRIM(tipo)) = 'VALE'
       AND id_pagamento_baixa = @id_pagamento
       AND UPPER(TRIM(status)) = 'DESCONTADO')
      OR
      (UPPER(TRIM(tipo)) IN
          ('COMISSAO', 'HORA EXTRA', 'ADICIONAL', 'BENEFICIO', 'OUTRO PROVENTO',
           'FALTA', 'ATRASO', 'OUTRO DESCONTO')
       AND (
           id_pagamento_baixa = @id_pagamento
           OR (
               id_pagamento_baixa IS NULL
               AND (
                   TRIM(IFNULL(competencia, '')) = @competencia
                   OR (@mensal = 1 AND TRIM(IFNULL(competencia, '')) = '' AND DATE_FORMAT(data_movimento, '%m/%Y') = @competencia)
               )
               AND data_registro <= COALESCE(
                   (SELECT p.data_registro FROM funcionario_financeiro p WHERE p.id = @id_pagamento),
                   data_registro)
           )
       ))
  )
GROUP BY UPPER(TRIM(tipo))
ORDER BY CASE UPPER(TRIM(tipo))
    WHEN 'COMISSAO' THEN 1
    WHEN 'HORA EXTRA' THEN 2
    WHEN 'ADICIONAL' THEN 3
    WHEN 'BENEFICIO' THEN 4
    WHEN 'OUTRO PROVENTO' THEN 5
    WHEN 'VALE' THEN 6
    WHEN 'FALTA' THEN 7
    WHEN 'ATRASO' THEN 8
    WHEN 'OUTRO DESCONTO' THEN 9
    ELSE 10
END", conexao.con))
                {
                    // The query skips reversed entries and counts advances only when this payment
                    // already settled them with status "DESCONTADO". Other types count when
                    // settled by this payment, or when still unsettled, in this competence and
                    // registered no later than the payment entry. If the payment entry is not
                    // found, the date test compares a row with itself and always passes.
                    cmd.Parameters.AddWithValue("@id_pagamento", idPagamento);
                    // The employee filter uses the form's selected id, not a value from the
                    // movement row.
                    cmd.Parameters.AddWithValue("@id_funcionario", idSelecionado);
                    cmd.Parameters.AddWithValue("@competencia", competencia);
                    // Only an exact "MENSAL" periodicity lets entries with a blank competence
                    // match by the month of their movement date.
                    cmd.Parameters.AddWithValue("@mensal", periodicidadePagamento == "MENSAL" ? 1 : 0);

                    using var dr = cmd.ExecuteReader();

                    while (dr.Read())
                    {
                        string tipo = dr["tipo"]?.ToString()?.Trim().ToUpperInvariant() ?? string.Empty;
                        int quantidade = dr["quantidade"] == DBNull.Value ? 0 : Convert.ToInt32(dr["quantidade"]);
                        decimal total = dr["total"] == DBNull.Value ? 0m : Convert.ToDecimal(dr["total"], cultura);

                        // Groups whose sum is not positive are left out of the payslip.
                        if (total <= 0)
                        {
                            continue;
                        }

                        // The five earning types go to the earnings column; advances, absences,
                        // lateness and any other type go to deductions.
                        bool provento = tipo is "COMISSAO" or "HORA EXTRA" or "ADICIONAL" or "BENEFICIO" or "OUTRO PROVENTO";

                        // Advances show how many entries were summed, for example three advances
                        // give "VALES / ADIANTAMENTOS (3)".
                        var (codigoItem, descricaoItem) = tipo switch
                        {
                            "COMISSAO" => ("100", "COMISSAO"),
                            "HORA EXTRA" => ("110", "HORA EXTRA"),
                            "ADICIONAL" => ("120", "ADICIONAL"),
                            "BENEFICIO" => ("130", "BENEFICIO"),
                            "OUTRO PROVENTO" => ("199", "OUTRO PROVENTO"),
                            "VALE" => ("900", $"VALES / ADIANTAMENTOS ({quantidade})"),
                            "FALTA" => ("910", "FALTAS"),
                            "ATRASO" => ("920", "ATRASOS"),
                            _ => ("999", "OUTRO DESCONTO")
                        };

                        itens.Add(provento
                            ? (codigoItem, descricaoItem, competencia, total, 0m)
                            : (codigoItem, descricaoItem, competencia, 0m, total));
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the payslip is still drawn with
                // whatever lines exist.
                Services.ErroTecnicoService.Registrar("FrmFuncionario.ObterItensHoleritePagamento", ex);
            }
            finally
            {
                // The connection is closed on every path, including the early return after the
                // detailed row.
                conexao.FecharConexao();
            }

            return itens;
        }

        /// <summary>
        /// Adds a line only for positive values, except codes starting with "I", which are always
        /// added. The desconto flag picks which of the two value columns receives the amount.
        /// </summary>
        private static void AdicionarItemHolerite(
            List<(string Codigo, string Descricao, string Referencia, decimal Vencimentos, decimal Descontos)> itens,
            string codigo,
            string descricao,
            string referencia,
            decimal valor,
            bool desconto)
        {
            if (valor <= 0m && !codigo.StartsWith("I", StringComparison.Ordinal))
            {
                return;
            }

            itens.Add(desconto
                ? (codigo, descricao, referencia, 0m, valor)
                : (codigo, descricao, referencia, valor, 0m));
        }

        /// <summary>
        /// Draws a bold label in a 17-pixel strip with the value in a 22-pixel strip right below
        /// it; both are left-aligned and share the given width.
        /// </summary>
        private static void DesenharRotuloValorHolerite(
            System.Drawing.Graphics g,
            string rotulo,
            string valor,
            float x,
            float y,
            float largura,
            System.Drawing.Font fonteRotulo,
            System.Drawing.Font fonteValor)
        {
            DesenharTextoHolerite(
                g,
                rotulo,
                fonteRotulo,
                new System.Drawing.RectangleF(x, y, largura, 17f),
                System.Drawing.StringAlignment.Near);

            DesenharTextoHolerite(
                g,
                valor,
                fonteValor,
                new System.Drawing.RectangleF(x, y + 17f, largura, 22f),
                System.Drawing.StringAlignment.Near);
        }

        /// <summary>
        /// The grey fill is drawn before the border so the border stays visible on top.
        /// </summary>
        private static void DesenharCelulaHolerite(
            System.Drawing.Graphics g,
            System.Drawing.RectangleF area,
            string texto,
            System.Drawing.Font fonte,
            System.Drawing.StringAlignment alinhamento,
            bool destacar)
        {
            if (destacar)
            {
                g.FillRectangle(System.Drawing.Brushes.Gainsboro, area);
            }

            g.DrawRectangle(System.Drawing.Pens.Black, area.X, area.Y, area.Width, area.Height);

            // Text is inset 5 pixels on each side and 3 pixels top and bottom; Math.Max keeps the
            // text area at least 1 pixel for very small cells.
            DesenharTextoHolerite(
                g,
                texto,
                fonte,
                new System.Drawing.RectangleF(area.X + 5f, area.Y + 3f, Math.Max(1f, area.Width - 10f), Math.Max(1f, area.Height - 6f)),
                alinhamento);
        }

        /// <summary>
        /// Every text element goes through here: it is centred vertically in its area and cut with
        /// an ellipsis when it does not fit. A null string is drawn as empty.
        /// </summary>
        private static void DesenharTextoHolerite(
            System.Drawing.Graphics g,
            string texto,
            System.Drawing.Font fonte,
            System.Drawing.RectangleF area,
            System.Drawing.StringAlignment alinhamento)
        {
            using var formato = new System.Drawing.StringFormat
            {
                Alignment = alinhamento,
                LineAlignment = System.Drawing.StringAlignment.Center,
                Trimming = System.Drawing.StringTrimming.EllipsisCharacter
            };

            g.DrawString(texto ?? string.Empty, fonte, System.Drawing.Brushes.Black, area, formato);
        }
    }
}
