/*
 * Issues, cancels and lists NF-e model 55 invoices built from sales stored in MySQL, talking to
 * SEFAZ through the NFe library's ServicosNFe. Emitir validates the config_fiscal row, the sale's
 * client, its items and the options, then reserves a number in nfe_saida inside a locked
 * transaction. It then builds, signs, schema-validates and sends the note synchronously. Each
 * stage records its outcome on that nfe_saida row, and the row's status steers later calls:
 * pending rows are queried by access key before a new number is reserved, and failed rows hand
 * their number back for reuse.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using DFe.Classes.Entidades;
using DFe.Classes.Flags;
using DFe.Utils;
using MySqlConnector;
using NFe.Classes;
using NFe.Classes.Informacoes;
using NFe.Classes.Informacoes.Cobranca;
using NFe.Classes.Informacoes.Destinatario;
using NFe.Classes.Informacoes.Detalhe;
using NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual;
using NFe.Classes.Informacoes.Detalhe.Tributacao.Federal;
using NFe.Classes.Informacoes.Detalhe.Tributacao.Federal.Tipos;
using NFe.Classes.Informacoes.Emitente;
using NFe.Classes.Informacoes.Identificacao.Tipos;
using NFe.Classes.Informacoes.Pagamento;
using NFe.Classes.Informacoes.Observacoes;
using NFe.Classes.Informacoes.Total;
using NFe.Classes.Informacoes.Total.IbsCbs;
using NFe.Classes.Informacoes.Total.IbsCbs.Ibs;
using NFe.Classes.Informacoes.Total.IbsCbs.Cbs;
using NFe.Classes.Informacoes.Transporte;
using NFe.Classes.Protocolo;
using NFe.Classes.Servicos.Evento;
using NFe.Classes.Servicos.Tipos;
using NFe.Servicos;
using NFe.Servicos.Retorno;
using NFe.Utils;
using NFe.Utils.NFe;

namespace Pdv_2._0.Services;

public sealed class NfeModelo55Service
{
    /// <summary>
    /// Single connection wrapper shared by every instance method. Each database method calls
    /// AbrirConexao, works on con.con (the connection handed to commands and transactions) and
    /// calls FecharConexao in a finally block, so the connection does not stay open between public
    /// calls.
    /// </summary>
    private readonly Conexao con = new Conexao();

    /// <summary>
    /// Dry run of Emitir's checks that reserves no number. Failures are collected as pending items
    /// instead of being thrown, so one call reports every problem found. With a positive idVenda,
    /// the recipient and items of that sale are checked too. The result's flag is true only when no
    /// pending item was added.
    /// </summary>
    public NfeModelo55Diagnostico VerificarProntidao(long? idVenda = null)
    {
        // The licence gate runs before any database access, so an unlicensed install gets this
        // fixed message and no other check.
        if (!LicencaManager.ModuloNfe55Liberado)
        {
            return new NfeModelo55Diagnostico(false,
                "A NF-e modelo 55 está disponível somente no plano fiscal com nota.");
        }

        var aprovacoes = new List<string>();
        var pendencias = new List<string>();

        // The outer catch covers failures outside the per-check blocks, such as ObterEmpresa
        // throwing when config_fiscal has no row with id 1, or CarregarVenda failing; the whole
        // diagnostic then becomes a single failed result carrying the exception text.
        try
        {
            var empresa = ObterEmpresa();

            // Each check has its own try, so an incomplete issuer setup does not hide the
            // certificate or sale checks that follow. The exception message, which ValidarEmitente
            // builds as a bullet list, is stored as one pending item.
            try
            {
                ValidarEmitente(empresa);
                aprovacoes.Add("Cadastro fiscal da empresa completo");
            }
            catch (Exception ex)
            {
                pendencias.Add(ex.Message);
            }

            try
            {
                // Any exception raised while resolving the certificate from the company row
                // becomes a pending item; on success the approval shows the certificate's NotAfter
                // date formatted as dd/MM/yyyy.
                var certificado = FiscalCertificateService.Resolve(empresa);
                aprovacoes.Add($"Certificado válido até {certificado.Certificate.NotAfter:dd/MM/yyyy}");
            }
            catch (Exception ex)
            {
                pendencias.Add(ex.Message);
            }

            var ambienteValor = Int(empresa, "nfe_ambiente", 0);
            // The environment line is only informational here. A value other than 1 or 2 is also
            // reported as a pending item by ValidarEmitente above, which is what keeps the ready
            // flag false.
            aprovacoes.Add(ambienteValor switch { 1 => "Ambiente: produção", 2 => "Ambiente: homologação", _ => "Ambiente inválido" });

            if (idVenda.HasValue && idVenda.Value > 0)
            {
                var dados = CarregarVenda(idVenda.Value);
                // With the null-conditional operator, a missing Venda table compares null against
                // 1 and also counts as not found. The query filters by primary key, so otherwise
                // the row count is 0 or 1.
                if (dados.Tables["Venda"]?.Rows.Count != 1)
                {
                    pendencias.Add("Venda não encontrada.");
                }
                else
                {
                    var venda = dados.Tables["Venda"]!.Rows[0];
                    // ValidarDestinatario returns an empty string when the client is complete;
                    // otherwise it returns one message listing every missing field.
                    var erroDestino = ValidarDestinatario(venda);
                    if (string.IsNullOrWhiteSpace(erroDestino)) aprovacoes.Add("Destinatário completo");
                    else pendencias.Add(erroDestino);

                    var itensVenda = dados.Tables["Itens"];
                    if (itensVenda == null || itensVenda.Rows.Count == 0)
                    {
                        pendencias.Add("A venda não possui itens.");
                    }
                    else
                    {
                        try
                        {
                            // IBS/CBS checks run only when the company flag rtc_ibs_cbs_ativo is
                            // exactly 1. CRT defaults to 1 here when the column is empty or not an
                            // integer.
                            var reformaAtiva = Int(empresa, "rtc_ibs_cbs_ativo", 0) == 1;
                            var crtDiagnostico = Int(empresa, "crt", 1);
                            // The comparison ignores case, and Texto has already trimmed both
                            // values. For example, 'sp' and 'SP' count as internal, while an empty
                            // client state against 'SP' counts as interstate.
                            var interestadual = !string.Equals(Texto(empresa, "uf", ""), Texto(venda, "cliente_estado", ""), StringComparison.OrdinalIgnoreCase);
                            // The last argument passes consumer final as true. For CRT 2 or 3,
                            // every interstate item must therefore have destination and interstate
                            // ICMS rates above zero, even if the real emission is later marked as
                            // not for a final consumer.
                            ValidarItens(itensVenda, reformaAtiva, crtDiagnostico, interestadual, true);
                            aprovacoes.Add($"{itensVenda.Rows.Count} item(ns) com dados fiscais válidos{(reformaAtiva ? " e IBS/CBS conferido" : string.Empty)}");
                        }
                        catch (Exception ex)
                        {
                            pendencias.Add(ex.Message);
                        }
                    }

                    var ufEmitente = Texto(empresa, "uf", "").ToUpperInvariant();
                    var ufDestinatario = Texto(venda, "cliente_estado", "").ToUpperInvariant();
                    // This line only informs; the CFOP prefix and the DIFAL rates for interstate
                    // sales are actually enforced inside ValidarItens.
                    if (!string.Equals(ufEmitente, ufDestinatario, StringComparison.OrdinalIgnoreCase))
                        aprovacoes.Add("Operação interestadual com validação de CFOP e DIFAL por produto");
                }
            }

            // Approvals always come first, followed by either the pending list or the ready
            // sentence. Each entry starts on its own line with a bullet.
            var mensagem = "Verificações aprovadas:\n• " + string.Join("\n• ", aprovacoes);
            if (pendencias.Count > 0)
                mensagem += "\n\nPendências que impedem a emissão:\n• " + string.Join("\n• ", pendencias);
            else
                mensagem += "\n\nA configuração está pronta para validar e transmitir a NF-e neste cenário.";

            return new NfeModelo55Diagnostico(pendencias.Count == 0, mensagem);
        }
        catch (Exception ex)
        {
            return new NfeModelo55Diagnostico(false, "Não foi possível concluir o diagnóstico da NF-e: " + ex.Message);
        }
    }

    /// <summary>
    /// Lists the most recent sales with client name, preferred document and a flag. The flag reads
    /// SIM when any nfe_saida row for the sale is AUTORIZADA, in either environment.
    /// </summary>
    public DataTable ListarVendasRecentes(int limite = 150)
    {
        var tabela = new DataTable();
        con.AbrirConexao();
        try
        {
            DatabaseMigrationService.GarantirEstruturaBase(con.con!);
            // documento takes the CNPJ when it is non-empty, else the CPF, else an empty string.
            // NULLIF turns empty strings into NULL so that COALESCE skips them.
            const string sql = @"
SELECT
    v.id,
    v.data_venda,
    COALESCE(c.nome, 'SEM CLIENTE') AS cliente,
    COALESCE(NULLIF(c.cnpj, ''), NULLIF(c.cpf, ''), '') AS documento,
    v.valor_total,
    v.status,
    CASE
        WHEN EXISTS (
            SELECT 1
            FROM nfe_saida n
            WHERE n.id_venda = v.id
              AND n.status = 'AUTORIZADA'
        ) THEN 'SIM'
        ELSE 'NÃO'
    END AS nfe_emitida
FROM vendas v
LEFT JOIN cliente c ON c.id = v.id_cliente
ORDER BY v.id DESC
LIMIT @limite";
            using var comando = new MySqlCommand(sql, con.con);
            // The requested limit is clamped to 20..500, so 5 becomes 20 and 1000 becomes 500. A
            // zero or negative request still returns up to 20 rows.
            comando.Parameters.AddWithValue("@limite", Math.Clamp(limite, 20, 500));
            using var adp = new MySqlDataAdapter(comando);
            adp.Fill(tabela);
            return tabela;
        }
        finally
        {
            con.FecharConexao();
        }
    }

    /// <summary>
    /// Lists the latest nfe_saida rows, newest id first, with a readable environment label. Values
    /// other than 1 and 2 appear as 'AMBIENTE ' followed by the number. The limit follows the same
    /// 20..500 clamp as the sales list.
    /// </summary>
    public DataTable ListarDocumentos(int limite = 200)
    {
        var tabela = new DataTable();
        con.AbrirConexao();
        try
        {
            DatabaseMigrationService.GarantirEstruturaBase(con.con!);
            const string sql = @"
SELECT
    id,
    id_venda,
    numero,
    serie,
    CASE ambiente
        WHEN 1 THEN 'PRODUÇÃO'
        WHEN 2 THEN 'HOMOLOGAÇÃO'
        ELSE CONCAT('AMBIENTE ', ambiente)
    END AS ambiente_descricao,
    data_emissao,
    destinatario_nome,
    destinatario_documento,
    valor_total,
    status,
    chave_acesso,
    protocolo,
    motivo
FROM nfe_saida
ORDER BY id DESC
LIMIT @limite";
            using var comando = new MySqlCommand(sql, con.con);
            comando.Parameters.AddWithValue("@limite", Math.Clamp(limite, 20, 500));
            using var adp = new MySqlDataAdapter(comando);
            adp.Fill(tabela);
            return tabela;
        }
        finally
        {
            con.FecharConexao();
        }
    }

    /// <summary>
    /// Returns a DataSet with two tables, both filled on one open connection. Venda holds zero or
    /// one sale row joined to its client, with the client columns renamed cliente_*. Itens holds
    /// the sale's items joined to product fiscal data. A sale without a client has every cliente_*
    /// column null because of the left join.
    /// </summary>
    public DataSet CarregarVenda(long idVenda)
    {
        var dados = new DataSet();
        con.AbrirConexao();
        try
        {
            DatabaseMigrationService.GarantirEstruturaBase(con.con!);
            const string sqlVenda = @"
SELECT
    v.*,
    c.nome AS cliente_nome,
    COALESCE(NULLIF(c.cnpj, ''), NULLIF(c.cpf, ''), '') AS cliente_documento,
    c.telefone AS cliente_telefone,
    c.email AS cliente_email,
    c.cep AS cliente_cep,
    c.`end` AS cliente_endereco,
    c.endereco_numero AS cliente_numero,
    c.endereco_complemento AS cliente_complemento,
    c.bairro AS cliente_bairro,
    c.cidade AS cliente_cidade,
    c.estado AS cliente_estado,
    c.inscricao_estadual AS cliente_ie,
    c.indicador_ie AS cliente_indicador_ie,
    c.cod_ibge AS cliente_cod_ibge
FROM vendas v
LEFT JOIN cliente c ON c.id = v.id_cliente
WHERE v.id = @id";

            using (var cmdVenda = new MySqlCommand(sqlVenda, con.con))
            {
                cmdVenda.Parameters.AddWithValue("@id", idVenda);
                using var adpVenda = new MySqlDataAdapter(cmdVenda);
                adpVenda.Fill(dados, "Venda");
            }

            // Items with zero, negative or null quantity are excluded, and the rest keep insertion
            // order. The price falls back from the item's unit price to the product's sale price,
            // and a missing subtotal becomes quantity times that price, e.g. 2 × 5.00 gives 10.00.
            // PIS and COFINS CST default to '49', and a zero or null conversion factor becomes 1.
            // Item discount and surcharge are fixed at 0.
            const string sqlItens = @"
SELECT
    p.id,
    COALESCE(NULLIF(p.descricao, ''), NULLIF(iv.nome_produto, ''), CONCAT('PRODUTO ', iv.id_produto)) AS descricao,
    iv.quantidade AS qtd,
    COALESCE(iv.valor_unitario, p.preco_venda, 0) AS preco_venda,
    COALESCE(iv.subtotal, iv.quantidade * COALESCE(iv.valor_unitario, p.preco_venda, 0)) AS subtotal,
    CAST(0 AS DECIMAL(12,2)) AS desconto_item,
    CAST(0 AS DECIMAL(12,2)) AS acrescimo_item,
    p.codigo_barras,
    p.ncm,
    p.cest,
    p.cfop,
    p.unidade,
    p.icms_origem,
    COALESCE(NULLIF(p.csosn, ''), NULLIF(p.icms_csosn, ''), '') AS csosn,
    COALESCE(NULLIF(p.csosn, ''), NULLIF(p.icms_csosn, ''), '') AS icms_csosn,
    COALESCE(NULLIF(p.cst_pis, ''), '49') AS cst_pis,
    COALESCE(NULLIF(p.cst_cofins, ''), '49') AS cst_cofins,
    COALESCE(p.pis_aliquota, 0) AS pis_aliquota,
    COALESCE(p.cofins_aliquota, 0) AS cofins_aliquota
    ,COALESCE(p.icms_aliquota, 0) AS icms_aliquota
    ,COALESCE(p.icms_reducao_base, 0) AS icms_reducao_base
    ,COALESCE(p.icms_st_base_retida, 0) AS icms_st_base_retida
    ,COALESCE(p.icms_st_aliquota_retida, 0) AS icms_st_aliquota_retida
    ,COALESCE(p.icms_st_valor_retido, 0) AS icms_st_valor_retido
    ,COALESCE(p.fcp_st_base_retida, 0) AS fcp_st_base_retida
    ,COALESCE(p.fcp_st_aliquota_retida, 0) AS fcp_st_aliquota_retida
    ,COALESCE(p.fcp_st_valor_retido, 0) AS fcp_st_valor_retido
    ,COALESCE(p.icms_credito_sn_aliquota, 0) AS icms_credito_sn_aliquota
    ,p.gtin_tributavel
    ,p.unidade_tributavel
    ,COALESCE(NULLIF(p.fator_conversao_tributavel, 0), 1) AS fator_conversao_tributavel
    ,p.cst_ipi
    ,COALESCE(p.ipi_aliquota, 0) AS ipi_aliquota
    ,p.codigo_beneficio_fiscal
    ,p.nve
    ,p.informacoes_adicionais_fiscais
    ,p.ibs_cbs_cst
    ,p.ibs_cbs_class_trib
    ,COALESCE(p.ibs_uf_aliquota, 0) AS ibs_uf_aliquota
    ,COALESCE(p.ibs_mun_aliquota, 0) AS ibs_mun_aliquota
    ,COALESCE(p.cbs_aliquota, 0) AS cbs_aliquota
    ,p.cst_icms_normal
    ,COALESCE(p.icms_aliquota_destino, 0) AS icms_aliquota_destino
    ,COALESCE(p.icms_aliquota_interestadual, 0) AS icms_aliquota_interestadual
    ,COALESCE(p.fcp_aliquota_destino, 0) AS fcp_aliquota_destino
FROM itens_venda iv
LEFT JOIN produtos p ON p.id = iv.id_produto
WHERE iv.id_venda = @id
  AND COALESCE(iv.quantidade, 0) > 0
ORDER BY iv.id";

            using (var cmdItens = new MySqlCommand(sqlItens, con.con))
            {
                cmdItens.Parameters.AddWithValue("@id", idVenda);
                using var adpItens = new MySqlDataAdapter(cmdItens);
                adpItens.Fill(dados, "Itens");
            }

            return dados;
        }
        finally
        {
            con.FecharConexao();
        }
    }

    /// <summary>
    /// Links a client to a sale inside one transaction. The sale row is locked FOR UPDATE, and the
    /// update runs only if the sale exists and is not cancelled, no authorized NF-e exists for it
    /// and the client exists. Any exception skips Commit, and disposing the uncommitted transaction
    /// rolls it back.
    /// </summary>
    public void VincularClienteVenda(long idVenda, int idCliente)
    {
        // Zero or negative ids are rejected before the database is opened.
        if (idVenda <= 0 || idCliente <= 0)
            throw new InvalidOperationException("Venda ou cliente inválido.");

        con.AbrirConexao();
        try
        {
            DatabaseMigrationService.GarantirEstruturaBase(con.con!);
            using var tx = con.con!.BeginTransaction();

            using (var cmd = new MySqlCommand("SELECT status FROM vendas WHERE id = @id FOR UPDATE", con.con, tx))
            {
                cmd.Parameters.AddWithValue("@id", idVenda);
                var status = cmd.ExecuteScalar();
                if (status == null)
                    throw new InvalidOperationException("A venda selecionada não existe mais.");
                // Any status containing CANCEL, in any case, counts as cancelled, e.g. 'CANCELADA'
                // or 'cancelada'.
                if ((status?.ToString() ?? string.Empty).Contains("CANCEL", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Não é possível vincular destinatário a uma venda cancelada.");
            }

            // An authorized note in either environment blocks the change, because the query does
            // not filter by ambiente.
            using (var cmd = new MySqlCommand(@"
SELECT 1
FROM nfe_saida
WHERE id_venda = @venda AND status = 'AUTORIZADA'
LIMIT 1", con.con, tx))
            {
                cmd.Parameters.AddWithValue("@venda", idVenda);
                if (cmd.ExecuteScalar() != null)
                    throw new InvalidOperationException("A venda já possui NF-e autorizada e o destinatário não pode ser trocado.");
            }

            using (var cmd = new MySqlCommand("SELECT 1 FROM cliente WHERE id = @id LIMIT 1", con.con, tx))
            {
                cmd.Parameters.AddWithValue("@id", idCliente);
                if (cmd.ExecuteScalar() == null)
                    throw new InvalidOperationException("O cliente selecionado não existe mais.");
            }

            using (var cmd = new MySqlCommand("UPDATE vendas SET id_cliente = @cliente WHERE id = @venda", con.con, tx))
            {
                cmd.Parameters.AddWithValue("@cliente", idCliente);
                cmd.Parameters.AddWithValue("@venda", idVenda);
                // The update must report exactly one affected row; otherwise the exception leaves
                // the transaction uncommitted and it is rolled back on dispose.
                if (cmd.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("A venda não pôde ser atualizada.");
            }

            tx.Commit();
        }
        finally
        {
            con.FecharConexao();
        }
    }

    /// <summary>
    /// Runs the whole issuance: it checks and normalises input, tries to recover an earlier pending
    /// attempt, reserves a number, builds and signs the note, stores the signed XML, validates it,
    /// sends it synchronously and records the outcome. Failures found before the reservation return
    /// without creating a row. After the reservation, every exit tries to write a status on the
    /// reserved row.
    /// </summary>
    public NfeModelo55Resultado Emitir(long idVenda, NfeModelo55OpcoesEmissao opcoes)
    {
        if (!LicencaManager.ModuloNfe55Liberado)
        {
            return new NfeModelo55Resultado(false,
                "A NF-e modelo 55 não está liberada no pacote deste cliente.",
                0, "", "");
        }

        // Declared outside the try so that the final catch knows whether a number was already
        // reserved and must be marked FALHA_EMISSAO.
        long idDocumento = 0;
        try
        {
            var dados = CarregarVenda(idVenda);
            if (dados.Tables["Venda"]?.Rows.Count != 1)
                return new NfeModelo55Resultado(false, "Venda não encontrada.", 0, "", "");
            // An empty item list stops here. ValidarItens would accept an empty table, because it
            // only loops over rows.
            if (dados.Tables["Itens"]?.Rows.Count == 0)
                return new NfeModelo55Resultado(false, "A venda não possui itens para emissão.", 0, "", "");

            var venda = dados.Tables["Venda"]!.Rows[0];
            var itens = dados.Tables["Itens"]!;

            // The status is trimmed and checked for CANCEL case-insensitively, the same rule
            // VincularClienteVenda applies.
            var statusVenda = venda["status"]?.ToString()?.Trim() ?? string.Empty;
            if (statusVenda.Contains("CANCEL", StringComparison.OrdinalIgnoreCase))
                return new NfeModelo55Resultado(false, "Não é possível emitir NF-e para uma venda cancelada.", 0, "", "");

            // This runs before ValidarDestinatario, which for a sale without a client would report
            // every client field as missing.
            if (venda["id_cliente"] == DBNull.Value)
                return new NfeModelo55Resultado(false, "Vincule um cliente completo à venda antes de emitir a NF-e.", 0, "", "");

            var erroDestino = ValidarDestinatario(venda);
            if (!string.IsNullOrWhiteSpace(erroDestino))
                return new NfeModelo55Resultado(false, erroDestino, 0, "", "");

            var empresa = ObterEmpresa();
            ValidarEmitente(empresa);
            // CRT is read directly from the row. A null value makes Convert throw, and the call
            // ends in the final catch before any number is reserved.
            var crtEmitente = Convert.ToInt32(empresa["crt"]);
            var operacaoInterestadual = !string.Equals(
                Texto(empresa, "uf", ""),
                Texto(venda, "cliente_estado", ""),
                StringComparison.OrdinalIgnoreCase);
            // Only CRT 1, 2 or 3 goes on. ValidarItens uses CRT to choose CSOSN checks for 1 and
            // regime-normal CST checks for the others.
            if (crtEmitente is not (1 or 2 or 3))
                return new NfeModelo55Resultado(false,
                    "CRT não suportado. Configure a empresa como Simples Nacional (1), excesso de sublimite (2) ou regime normal/lucro presumido (3).",
                    0, "", "");
            // Unlike the diagnostic, this passes the real consumer-final option. DIFAL rates are
            // therefore required only for interstate sales to final consumers under CRT 2 or 3.
            ValidarItens(itens, Int(empresa, "rtc_ibs_cbs_ativo", 0) == 1, crtEmitente, operacaoInterestadual, opcoes.ConsumidorFinal);
            // A blank option falls back to the company's nfe_natureza_operacao column, or to
            // 'VENDA DE MERCADORIA' when that column is null. A typed value is trimmed and
            // uppercased.
            var naturezaInformada = string.IsNullOrWhiteSpace(opcoes.NaturezaOperacao)
                ? Texto(empresa, "nfe_natureza_operacao", "VENDA DE MERCADORIA")
                : opcoes.NaturezaOperacao.Trim().ToUpperInvariant();
            // Normalises the options once so that validation, reservation and the XML all see the
            // same values. Freight is rounded to cents away from zero and negatives become 0, e.g.
            // 12.345 becomes 12.35 and -3 becomes 0. The carrier document keeps only its digits,
            // and the carrier UF is trimmed and uppercased.
            opcoes = opcoes with
            {
                NaturezaOperacao = naturezaInformada,
                ValorFrete = Math.Max(0m, Math.Round(opcoes.ValorFrete, 2, MidpointRounding.AwayFromZero)),
                TransportadoraDocumento = Digitos(opcoes.TransportadoraDocumento),
                TransportadoraUf = opcoes.TransportadoraUf.Trim().ToUpperInvariant()
            };
            // The on-credit amount is passed so that installments are refused when the sale has
            // nothing to bill later.
            ValidarOpcoes(opcoes, ObterValorAPrazo(venda));

            // The cast relies on the 1 or 2 already enforced by ValidarEmitente. The environment
            // then scopes both the recovery lookup and the numbering.
            var ambiente = (TipoAmbiente)Convert.ToInt32(empresa["nfe_ambiente"]);
            var serie = Convert.ToInt32(empresa["nfe_serie"]);
            // Throws when the company UF does not parse as an Estado member, which ends in the
            // final catch.
            var estado = ObterEstado(Texto(empresa, "uf", ""));
            var certificadoResolvido = FiscalCertificateService.Resolve(empresa);
            var cfg = CriarConfiguracao(empresa, ambiente, estado, certificadoResolvido.Configuration);

            // Must run before ReservarNumeracao, because a row left in VALIDANDO or
            // FALHA_COMUNICACAO may already be authorized, so it is queried by key first. A
            // non-null result ends the call. Null means SEFAZ did not find that key; the row is
            // now NAO_ENCONTRADA, and the reservation below can reuse its number.
            var pendente = TentarRecuperarPendencia(idVenda, ambiente, cfg);
            if (pendente != null) return pendente;

            // Returns either the number of an earlier failed row for this sale or the next free
            // number. In both cases the row is committed as RESERVADA before the note is built.
            var reserva = ReservarNumeracao(idVenda, serie, ambiente, opcoes, venda);
            idDocumento = reserva.IdDocumento;
            var numero = reserva.Numero;
            var nfe = MontarNfe(empresa, venda, itens, idVenda, numero, serie, ambiente, estado, opcoes);

            // Signing comes before reading the XML and the key. The key is taken from infNFe.Id
            // with its 'NFe' prefix removed, leaving only the key digits.
            ExtNFe.Assina(nfe, cfg, null);
            var xmlAssinadoSemProtocolo = ExtNFe.ObterXmlString(nfe);
            var chave = (nfe.infNFe.Id ?? string.Empty).Replace("NFe", string.Empty).Trim();
            // The signed XML and the key are saved before the note is sent. If the process stops
            // during validation or transmission, the row stays VALIDANDO with enough data for
            // TentarRecuperarPendencia to query it later.
            AtualizarDocumento(idDocumento, "VALIDANDO", chave, null, null, null, xmlAssinadoSemProtocolo);

            try
            {
                // A schema failure marks the row FALHA_VALIDACAO. Passing null XML keeps the
                // stored signed XML, and ReservarNumeracao reuses this number on the next attempt.
                ExtNFe.Valida(nfe, cfg);
            }
            catch (Exception ex)
            {
                AtualizarDocumento(idDocumento, "FALHA_VALIDACAO", chave, null, null, ex.Message, null);
                return new NfeModelo55Resultado(false, "A NF-e não passou na validação fiscal: " + ex.Message, idDocumento, chave, "");
            }

            RetornoNFeAutorizacao retorno;
            try
            {
                using var servicos = new ServicosNFe(cfg, null);
                // Sends this single note in synchronous mode; the ServicosNFe instance is disposed
                // as soon as the call returns or throws.
                retorno = servicos.NFeAutorizacao(1, IndicadorSincronizacao.Sincrono, new List<NFe.Classes.NFe> { nfe });
            }
            catch (Exception ex)
            {
                // A transport failure is not treated as a rejection. The row is marked
                // FALHA_COMUNICACAO and the key is queried at once. An authorized, cancelled or
                // unconfirmed answer is returned as is. Only a not-found answer, which comes back
                // as null, falls through to the message that asks the user to check before
                // retrying.
                ErroTecnicoService.Registrar("NfeModelo55Service.Autorizacao", ex);
                var msg = ex.GetBaseException().Message;
                AtualizarDocumento(idDocumento, "FALHA_COMUNICACAO", chave, null, null, msg, xmlAssinadoSemProtocolo);
                var recuperacao = ConsultarAutorizacaoPelaChave(cfg, idDocumento, chave, xmlAssinadoSemProtocolo);
                if (recuperacao != null) return recuperacao;
                return new NfeModelo55Resultado(false,
                    "A SEFAZ não respondeu. A NF-e não foi considerada autorizada e não foi gerado DANFE válido. Consulte a situação antes de tentar novamente.\n\n" + msg,
                    idDocumento, chave, "");
            }

            // The response is serialised back to XML and parsed with regexes. When it has no
            // infProt block, the first cStat and xMotivo of the whole response are used, so a
            // batch-level rejection still yields a code and a reason, with an empty protocol
            // number.
            var (cStat, xMotivo, protocolo) = ExtrairResultadoProtocolo(FuncoesXml.ClasseParaXmlString(retorno.Retorno));
            // Codes 100 and 150 are both treated as authorized.
            if (cStat == "100" || cStat == "150")
            {
                // Uses the protocol object from the response. If that object is absent, one is
                // built from the parsed code, reason and protocol number so that the nfeProc can
                // still be assembled.
                var protocoloObjeto = retorno.Retorno.protNFe ?? new NFe.Classes.Protocolo.protNFe
                {
                    infProt = new NFe.Classes.Protocolo.infProt
                    {
                        chNFe = chave,
                        cStat = Convert.ToInt32(cStat, System.Globalization.CultureInfo.InvariantCulture),
                        xMotivo = xMotivo,
                        nProt = protocolo
                    }
                };
                // The nfeProc pairs the signed note with its protocol. A failure while writing the
                // file is only logged, so the row is still marked AUTORIZADA with the full XML
                // stored in the database.
                var proc = new NFe.Classes.nfeProc { versao = "4.00", NFe = nfe, protNFe = protocoloObjeto };
                var xmlProc = FuncoesXml.ClasseParaXmlString(proc);
                try { SalvarXmlFisico(chave, xmlProc); }
                catch (Exception ex) { ErroTecnicoService.Registrar("NfeModelo55Service.SalvarXml", ex); }
                AtualizarDocumento(idDocumento, "AUTORIZADA", chave, protocolo, cStat, xMotivo, xmlProc);
                return new NfeModelo55Resultado(true, "NF-e autorizada com sucesso.", idDocumento, chave, protocolo);
            }

            // Any other code is stored as REJEITADA with its code and reason. The signed XML stays
            // stored, and ReservarNumeracao can reuse the number.
            AtualizarDocumento(idDocumento, "REJEITADA", chave, null, cStat, xMotivo, null);
            return new NfeModelo55Resultado(false, "NF-e rejeitada pela SEFAZ (" + cStat + "): " + xMotivo, idDocumento, chave, "");
        }
        catch (Exception ex)
        {
            // Only a reserved row is marked. The null key keeps any key already stored by the
            // VALIDANDO update.
            if (idDocumento > 0)
            {
                AtualizarDocumento(idDocumento, "FALHA_EMISSAO", null, null, null, ex.Message, null);
            }
            ErroTecnicoService.Registrar("NfeModelo55Service.Emitir", ex);
            return new NfeModelo55Resultado(false, "Não foi possível emitir a NF-e: " + ex.Message, idDocumento, "", "");
        }
    }


    /// <summary>
    /// Cancels an authorized note through the SEFAZ cancellation event. It checks the licence and
    /// the justification, loads the document and company rows, and sends the event. It then
    /// requires 128 for the batch and 135, 136 or 155 for the event, assembles the procEventoNFe
    /// XML, writes it to disk and finally sets the row to CANCELADA.
    /// </summary>
    public NfeModelo55Resultado Cancelar(long idDocumento, string justificativa)
    {
        if (!LicencaManager.ModuloNfe55Liberado)
        {
            return new NfeModelo55Resultado(false,
                "O cancelamento de NF-e está disponível somente no plano fiscal com nota.",
                idDocumento, "", "");
        }

        justificativa = justificativa?.Trim() ?? string.Empty;
        // Length is measured after trimming, and null becomes empty and fails. For example, a
        // 14-character text is refused and a 15-character one is accepted.
        if (justificativa.Length < 15 || justificativa.Length > 255)
            return new NfeModelo55Resultado(false, "A justificativa deve ter entre 15 e 255 caracteres.", 0, "", "");

        try
        {
            var doc = ObterDocumento(idDocumento);
            if (!string.Equals(Texto(doc, "status", ""), "AUTORIZADA", StringComparison.OrdinalIgnoreCase))
                return new NfeModelo55Resultado(false, "Somente uma NF-e autorizada pode ser cancelada.", 0, "", "");

            var empresa = ObterEmpresa();
            // Only the digits of the stored key are sent. The environment comes from the document
            // row, not from the current company setting, so a note is cancelled in the environment
            // it was authorized in.
            var chave = Digitos(Texto(doc, "chave_acesso", ""));
            var protocolo = Texto(doc, "protocolo", "");
            var ambiente = (TipoAmbiente)Convert.ToInt32(doc["ambiente"]);
            var estado = ObterEstado(Texto(empresa, "uf", ""));
            var cnpj = Digitos(Texto(empresa, "cnpj", ""));
            var certificadoResolvido = FiscalCertificateService.Resolve(empresa);
            var cfg = CriarConfiguracao(empresa, ambiente, estado, certificadoResolvido.Configuration);
            // The cancellation event is requested in service version 4.00.
            cfg.VersaoRecepcaoEventoCceCancelamento = VersaoServico.Versao400;

            using var servicos = new ServicosNFe(cfg, null);
            // Sends the stored protocol, the digits-only key, the justification and the company
            // CNPJ. The ServicosNFe instance is disposed when the method leaves this scope.
            var resposta = servicos.RecepcaoEventoCancelamento(1, 1, protocolo, chave, justificativa, cnpj);

            // Any batch code other than 128 returns its reason without touching the row.
            if (resposta.Retorno.cStat != 128)
                return new NfeModelo55Resultado(false, "Lote de cancelamento rejeitado: " + resposta.Retorno.xMotivo, 0, "", "");

            // Only the first event result is checked. A missing event makes the pattern test true
            // and returns a rejection, so evento is non-null below.
            var evento = resposta.Retorno.retEvento.FirstOrDefault();
            if (evento?.infEvento?.cStat is not (135 or 136 or 155))
                return new NfeModelo55Resultado(false, "Cancelamento rejeitado: " + evento?.infEvento?.xMotivo, 0, "", "");

            // The stored cancellation XML joins the sent evento element and the returned retEvento
            // element under a single procEventoNFe root.
            var xmlCancelamento = MontarXmlCancelamento(resposta.EnvioStr, resposta.RetornoStr);
            SalvarXmlCancelamentoFisico(chave, xmlCancelamento);

            // The status update runs after the file is written. It takes the reason from the
            // event, or a fixed text when SEFAZ sent none.
            con.AbrirConexao();
            try
            {
                const string sql = @"
UPDATE nfe_saida
SET status = 'CANCELADA',
    motivo = @motivo,
    xml_cancelamento = @xml,
    data_cancelamento = NOW()
WHERE id = @id";
                using var cmd = new MySqlCommand(sql, con.con);
                cmd.Parameters.AddWithValue("@motivo", evento.infEvento.xMotivo ?? "Cancelamento homologado");
                cmd.Parameters.AddWithValue("@xml", xmlCancelamento);
                cmd.Parameters.AddWithValue("@id", idDocumento);
                cmd.ExecuteNonQuery();
            }
            finally
            {
                con.FecharConexao();
            }

            return new NfeModelo55Resultado(true, "NF-e cancelada na SEFAZ.", idDocumento, chave, protocolo);
        }
        catch (Exception ex)
        {
            ErroTecnicoService.Registrar("NfeModelo55Service.Cancelar", ex);
            return new NfeModelo55Resultado(false, "Não foi possível cancelar a NF-e: " + ex.Message, idDocumento, "", "");
        }
    }

    /// <summary>
    /// Returns the stored xml_documento. This is the full nfeProc once authorized, the signed note
    /// without protocol for pending or failed attempts, and an empty string when the row is missing
    /// or the column is null.
    /// </summary>
    public string ObterXml(long idDocumento)
    {
        con.AbrirConexao();
        try
        {
            DatabaseMigrationService.GarantirEstruturaBase(con.con!);
            using var cmd = new MySqlCommand("SELECT xml_documento FROM nfe_saida WHERE id = @id LIMIT 1", con.con);
            cmd.Parameters.AddWithValue("@id", idDocumento);
            return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
        }
        finally
        {
            con.FecharConexao();
        }
    }

    /// <summary>
    /// Reads the configured default nature of operation. Null, empty or blank values fall back to
    /// 'VENDA DE MERCADORIA'.
    /// </summary>
    public string ObterNaturezaOperacaoPadrao()
    {
        con.AbrirConexao();
        try
        {
            DatabaseMigrationService.GarantirEstruturaBase(con.con!);
            using var cmd = new MySqlCommand("SELECT nfe_natureza_operacao FROM config_fiscal WHERE id = 1", con.con);
            var valor = cmd.ExecuteScalar()?.ToString()?.Trim();
            return valor?.Length > 0 ? valor : "VENDA DE MERCADORIA";
        }
        finally
        {
            con.FecharConexao();
        }
    }

    /// <summary>
    /// A missing or non-integer nfe_ambiente counts as 2, so this reports homologation unless the
    /// column holds another integer. A missing config row throws from ObterEmpresa.
    /// </summary>
    public bool EmAmbienteHomologacao() => Int(ObterEmpresa(), "nfe_ambiente", 2) == 2;

    /// <summary>
    /// Builds the NF-e object. Note-level discount and surcharge are reconciled with the item
    /// subtotals, and identification, issuer and recipient come from the company and sale rows.
    /// Item tax groups come from NfceService. Totals, transport, billing, payments and additional
    /// information are then derived from those items and the options.
    /// </summary>
    private NFe.Classes.NFe MontarNfe(DataRow empresa, DataRow venda, DataTable itens, long idVenda, int numero, int serie,
        TipoAmbiente ambiente, Estado estadoEmitente, NfeModelo55OpcoesEmissao opcoes)
    {
        // The products value is the sum of the item subtotals, with null subtotals counting 0. It
        // becomes vProd and the base for every total below.
        var valorProdutos = itens.AsEnumerable().Sum(r => r["subtotal"] == DBNull.Value ? 0m : Convert.ToDecimal(r["subtotal"], System.Globalization.CultureInfo.InvariantCulture));
        // valor_total is the gross before item discounts, which the item subtotals already carry
        // and the sale's discount counts too. The gap comes off the discount (a negative rest goes
        // to the surcharge), so the note total stays the sale's net total.
        var desconto = Decimal(venda, "desconto") - (Decimal(venda, "valor_total") - valorProdutos);
        // Example: subtotals summing to 100.00, a sale valor_total of 110.00 and a desconto of
        // 15.00 give 15 - 10 = 5.00 of discount. With a desconto of 5.00 the result is -5.00, so
        // the surcharge grows by 5.00 and the discount becomes 0.
        var acrescimo = Decimal(venda, "acrescimo") + Math.Max(0m, -desconto);
        desconto = Math.Max(0m, desconto);
        // Example: 100.00 of products, a 5.00 discount, no surcharge and 10.00 of freight give
        // 105.00. IPI is added later to reach vNF.
        var valorTotalNota = CalcularValorTotalNfe(valorProdutos, desconto, acrescimo, opcoes.ValorFrete);
        var documentoDestinatario = Digitos(Texto(venda, "cliente_documento", ""));
        // A missing indicator defaults to 9. ValidarDestinatario has already limited the stored
        // value to 1, 2 or 9 before this runs.
        var indicadorIe = Int(venda, "cliente_indicador_ie", 9);
        var nfe = new NFe.Classes.NFe
        {
            infNFe = new NFe.Classes.Informacoes.infNFe { versao = "4.00" }
        };

        // Issue and exit dates both take the local clock at build time. Finalidade and presence
        // are cast from option integers that ValidarOpcoes has checked. cNF is a random number
        // from 10000000 to 99999998, because the upper bound of Next is exclusive.
        nfe.infNFe.ide = new NFe.Classes.Informacoes.Identificacao.ide
        {
            cUF = estadoEmitente,
            natOp = opcoes.NaturezaOperacao,
            mod = ModeloDocumento.NFe,
            serie = serie,
            nNF = numero,
            dhEmi = DateTime.Now,
            dhSaiEnt = DateTime.Now,
            tpNF = TipoNFe.tnSaida,
            idDest = ObterDestinoOperacao(
                Texto(empresa, "uf", ""),
                Texto(venda, "cliente_estado", "")),
            cMunFG = Convert.ToInt32(Texto(empresa, "cod_ibge", ""), System.Globalization.CultureInfo.InvariantCulture),
            tpImp = TipoImpressao.tiRetrato,
            tpEmis = TipoEmissao.teNormal,
            tpAmb = ambiente,
            finNFe = (FinalidadeNFe)opcoes.Finalidade,
            indFinal = opcoes.ConsumidorFinal ? ConsumidorFinal.cfConsumidorFinal : ConsumidorFinal.cfNao,
            indPres = (PresencaComprador)opcoes.IndicadorPresenca,
            indIntermed = NFe.Classes.Informacoes.Identificacao.Tipos.IndicadorIntermediador.iiSemIntermediador,
            procEmi = ProcessoEmissao.peAplicativoContribuinte,
            verProc = ObterVersaoAplicativo(),
            cNF = Random.Shared.Next(10000000, 99999999).ToString(System.Globalization.CultureInfo.InvariantCulture)
        };

        nfe.infNFe.emit = new emit
        {
            CNPJ = Digitos(Texto(empresa, "cnpj", "")),
            xNome = Texto(empresa, "razao_social", ""),
            xFant = Texto(empresa, "nome_fantasia", ""),
            IE = Digitos(Texto(empresa, "inscricao_estadual", "")),
            CRT = (NFe.Classes.Informacoes.Emitente.CRT)Convert.ToInt32(empresa["crt"], System.Globalization.CultureInfo.InvariantCulture),
            enderEmit = new enderEmit
            {
                xLgr = Texto(empresa, "logradouro", ""),
                nro = Texto(empresa, "numero", ""),
                xBairro = Texto(empresa, "bairro", ""),
                cMun = Convert.ToInt32(Texto(empresa, "cod_ibge", ""), System.Globalization.CultureInfo.InvariantCulture),
                xMun = Texto(empresa, "cidade", "").ToUpperInvariant(),
                UF = estadoEmitente,
                CEP = Digitos(Texto(empresa, "cep", ""))
            }
        };

        // In homologation the recipient name is replaced by the fixed test text. The state
        // registration is sent only when the indicator is 1. A phone with no digits becomes null.
        var destinatario = new dest(VersaoServico.Versao400)
        {
            xNome = ambiente == TipoAmbiente.Homologacao
                ? "NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL"
                : Texto(venda, "cliente_nome", ""),
            indIEDest = (indIEDest)indicadorIe,
            IE = indicadorIe == 1 ? Digitos(Texto(venda, "cliente_ie", "")) : string.Empty,
            email = Texto(venda, "cliente_email", ""),
            enderDest = new enderDest
            {
                xLgr = Texto(venda, "cliente_endereco", ""),
                nro = Texto(venda, "cliente_numero", ""),
                xCpl = Texto(venda, "cliente_complemento", ""),
                xBairro = Texto(venda, "cliente_bairro", ""),
                cMun = Convert.ToInt64(Texto(venda, "cliente_cod_ibge", ""), System.Globalization.CultureInfo.InvariantCulture),
                xMun = Texto(venda, "cliente_cidade", "").ToUpperInvariant(),
                UF = Texto(venda, "cliente_estado", "").ToUpperInvariant(),
                CEP = Digitos(Texto(venda, "cliente_cep", "")),
                cPais = 1058,
                xPais = "BRASIL",
                fone = LongNulo(Digitos(Texto(venda, "cliente_telefone", "")))
            }
        };
        // ValidarDestinatario accepted only 11 or 14 digits, so anything that is not a CPF here is
        // a 14-digit CNPJ.
        if (documentoDestinatario.Length == 11) destinatario.CPF = documentoDestinatario;
        else destinatario.CNPJ = documentoDestinatario;
        nfe.infNFe.dest = destinatario;

        // Item lines, including their tax groups, are produced by NfceService. It receives the
        // note-level discount, surcharge and freight and returns the approximate tax total and its
        // source through out parameters. The flags recomputed here use the same rules as those
        // passed to ValidarItens in Emitir.
        var fiscal = new NfceService();
        var reformaAtiva = Int(empresa, "rtc_ibs_cbs_ativo", 0) == 1;
        var crtEmitente = Int(empresa, "crt", 1);
        var operacaoInterestadual = !string.Equals(
            Texto(empresa, "uf", ""),
            Texto(venda, "cliente_estado", ""),
            StringComparison.OrdinalIgnoreCase);
        nfe.infNFe.det = fiscal.GerarItensDocumentoFiscal(
            itens,
            ambiente,
            desconto,
            acrescimo,
            opcoes.ValorFrete,
            reformaAtiva,
            crtEmitente,
            operacaoInterestadual,
            opcoes.ConsumidorFinal,
            out var totalTributosAprox,
            out var fonteTributosAprox);

        // Totals are summed from the generated items by checking each concrete tax type. PIS and
        // COFINS only count the Aliq and Outr groups, and any other group adds 0.
        var totalPis = nfe.infNFe.det.Sum(d => (d.imposto.PIS.TipoPIS as PISAliq)?.vPIS ??
                                               ((d.imposto.PIS.TipoPIS as PISOutr)?.vPIS ?? 0m));
        var totalCofins = nfe.infNFe.det.Sum(d => (d.imposto.COFINS.TipoCOFINS as COFINSAliq)?.vCOFINS ??
                                                  ((d.imposto.COFINS.TipoCOFINS as COFINSOutr)?.vCOFINS ?? 0m));
        // ICMS base and value come from the helpers below, which read only the groups that carry
        // those fields.
        var totalVbc = nfe.infNFe.det.Sum(d => ObterBaseIcms(d.imposto.ICMS.TipoICMS));
        var totalIcms = nfe.infNFe.det.Sum(d => ObterValorIcms(d.imposto.ICMS.TipoICMS));
        var totalBcSt = nfe.infNFe.det.Sum(d => ObterBaseIcmsSt(d.imposto.ICMS.TipoICMS));
        var totalVSt = nfe.infNFe.det.Sum(d => ObterValorIcmsSt(d.imposto.ICMS.TipoICMS));
        // DIFAL totals sum each item's ICMSUFDest group when it is present: the destination FCP,
        // the destination ICMS share and the sender ICMS share.
        var totalFcpUfDest = nfe.infNFe.det.Sum(d => d.imposto.ICMSUFDest?.vFCPUFDest ?? 0m);
        var totalIcmsUfDest = nfe.infNFe.det.Sum(d => d.imposto.ICMSUFDest?.vICMSUFDest ?? 0m);
        var totalIcmsUfRemetente = nfe.infNFe.det.Sum(d => d.imposto.ICMSUFDest?.vICMSUFRemet ?? 0m);
        // Retained FCP ST is taken only from CSOSN 500 groups; every other group adds 0.
        var totalFcpSt = nfe.infNFe.det.Sum(d =>
            (d.imposto.ICMS.TipoICMS as ICMSSN500)?.vFCPSTRet ?? 0m);
        var totalIpi = nfe.infNFe.det.Sum(d =>
            (d.imposto.IPI?.TipoIPI as IPITrib)?.vIPI ?? 0m);
        // vNF adds IPI to the note total, e.g. 105.00 plus 3.50 of IPI gives 108.50. This figure,
        // not vNFTot, is what the payments must cover.
        var valorTotalNotaComIpi = Math.Round(valorTotalNota + totalIpi, 2, MidpointRounding.AwayFromZero);
        // IBS and CBS totals come from each item's gIBSCBS group and are written to the total only
        // when the reform flag is on. vNFTot then adds IBS UF, IBS municipal and CBS on top of
        // vNF.
        var totalBaseReforma = nfe.infNFe.det.Sum(d => d.imposto.IBSCBS?.gIBSCBS?.vBC ?? 0m);
        var totalIbsUf = nfe.infNFe.det.Sum(d => d.imposto.IBSCBS?.gIBSCBS?.gIBSUF?.vIBSUF ?? 0m);
        var totalIbsMunicipio = nfe.infNFe.det.Sum(d => d.imposto.IBSCBS?.gIBSCBS?.gIBSMun?.vIBSMun ?? 0m);
        var totalCbs = nfe.infNFe.det.Sum(d => d.imposto.IBSCBS?.gIBSCBS?.gCBS?.vCBS ?? 0m);
        // vProd is valorProdutos, the item subtotals' sum, so it matches the products in the items.

        nfe.infNFe.total = new total
        {
            ICMSTot = new ICMSTot
            {
                vICMSDeson = 0m,
                vFCPUFDest = totalFcpUfDest,
                vICMSUFDest = totalIcmsUfDest,
                vICMSUFRemet = totalIcmsUfRemetente,
                vFCP = 0m,
                vBCST = totalBcSt,
                vST = totalVSt,
                vFCPST = 0m,
                vFCPSTRet = totalFcpSt,
                vProd = valorProdutos,
                vFrete = opcoes.ValorFrete,
                vSeg = 0m,
                vDesc = desconto,
                vII = 0m,
                vIPI = totalIpi,
                vIPIDevol = 0m,
                vPIS = totalPis,
                vCOFINS = totalCofins,
                vOutro = acrescimo,
                vTotTrib = totalTributosAprox,
                vBC = totalVbc,
                vICMS = totalIcms,
                vNF = valorTotalNotaComIpi
            },
            IBSCBSTot = reformaAtiva ? new IBSCBSTot
            {
                vBCIBSCBS = totalBaseReforma,
                gIBS = new gIBS
                {
                    gIBSUF = new gIBSUFTotal
                    {
                        vDif = 0m,
                        vDevTrib = 0m,
                        vIBSUF = totalIbsUf
                    },
                    gIBSMun = new gIBSMunTotal
                    {
                        vDif = 0m,
                        vDevTrib = 0m,
                        vIBSMun = totalIbsMunicipio
                    },
                    vIBS = totalIbsUf + totalIbsMunicipio,
                    vCredPres = 0m,
                    vCredPresCondSus = 0m
                },
                gCBS = new gCBSTotal
                {
                    vDif = 0m,
                    vDevTrib = 0m,
                    vCBS = totalCbs,
                    vCredPres = 0m,
                    vCredPresCondSus = 0m
                }
            } : null,
            vNFTot = reformaAtiva
                ? Math.Round(valorTotalNotaComIpi + totalIbsUf + totalIbsMunicipio + totalCbs, 2, MidpointRounding.AwayFromZero)
                : null
        };

        nfe.infNFe.transp = CriarTransporte(opcoes);

        // Billing is added only when installments were requested and the sale has an on-credit
        // amount. The installments split that amount, not the note total.
        var valorAPrazo = ObterValorAPrazo(venda);
        if (opcoes.NumeroParcelas > 0 && valorAPrazo > 0m)
        {
            nfe.infNFe.cobr = CriarCobranca(idVenda, valorAPrazo, opcoes);
        }

        // Payments are matched against the note total including IPI.
        var pagamentos = CriarPagamentos(venda, valorTotalNotaComIpi);
        nfe.infNFe.pag = new System.Collections.Generic.List<pag>
        {
            new pag { detPag = pagamentos }
        };

        // infCpl joins, separated by spaces, the approximate-tax sentence (only when that total is
        // positive), the sale reference and any user text. A blank tax source falls back to a
        // fixed name.
        var infoFiscal = new List<string>();
        if (totalTributosAprox > 0)
        {
            var fonte = string.IsNullOrWhiteSpace(fonteTributosAprox) ? "IBPT" : fonteTributosAprox;
            infoFiscal.Add($"Valor aproximado dos tributos: R$ {totalTributosAprox:N2}. Fonte: {fonte}. Lei 12.741/2012.");
        }
        infoFiscal.Add($"Documento referente à venda {idVenda}.");
        if (!string.IsNullOrWhiteSpace(opcoes.InformacoesAdicionais))
            infoFiscal.Add(opcoes.InformacoesAdicionais.Trim());
        nfe.infNFe.infAdic = new infAdic { infCpl = string.Join(" ", infoFiscal) };

        return nfe;
    }

    /// <summary>
    /// Reads the ICMS base from the group types that carry one. Null fields and every unlisted
    /// group count 0, so items under those groups add nothing to vBC.
    /// </summary>
    private static decimal ObterBaseIcms(object icms) => icms switch
    {
        ICMSSN900 c => c.vBC ?? 0m,
        ICMS00 a => a.vBC,
        ICMS10 b => b.vBC,
        ICMS20 c => c.vBC,
        ICMS51 d => d.vBC ?? 0m,
        ICMS70 e => e.vBC,
        ICMS90 f => f.vBC ?? 0m,
        _ => 0m
    };

    private static decimal ObterValorIcms(object icms) => icms switch
    {
        ICMSSN900 c => c.vICMS ?? 0m,
        ICMS00 a => a.vICMS,
        ICMS10 b => b.vICMS,
        ICMS20 c => c.vICMS,
        ICMS51 d => d.vICMS ?? 0m,
        ICMS70 e => e.vICMS,
        ICMS90 f => f.vICMS ?? 0m,
        _ => 0m
    };

    /// <summary>
    /// The ST base and value are read only from the 10, 30, 70 and 90 groups; every other group
    /// adds 0 to vBCST and vST.
    /// </summary>
    private static decimal ObterBaseIcmsSt(object icms) => icms switch
    {
        ICMS10 a => a.vBCST,
        ICMS30 b => b.vBCST,
        ICMS70 c => c.vBCST,
        ICMS90 d => d.vBCST ?? 0m,
        _ => 0m
    };

    private static decimal ObterValorIcmsSt(object icms) => icms switch
    {
        ICMS10 a => a.vICMSST,
        ICMS30 b => b.vICMSST,
        ICMS70 c => c.vICMSST,
        ICMS90 d => d.vICMSST ?? 0m,
        _ => 0m
    };

    /// <summary>
    /// Modality 9 returns only the modality, with no carrier and no volumes. Otherwise a carrier
    /// block is added when a name or an 11- or 14-digit document was given, and a volume block when
    /// any count or weight is positive.
    /// </summary>
    private static transp CriarTransporte(NfeModelo55OpcoesEmissao opcoes)
    {
        var transp = new transp { modFrete = (ModalidadeFrete)opcoes.ModalidadeFrete };
        if (opcoes.ModalidadeFrete == 9)
            return transp;

        var documento = Digitos(opcoes.TransportadoraDocumento);
        if (!string.IsNullOrWhiteSpace(opcoes.TransportadoraNome) || documento.Length is 11 or 14)
        {
            var responsavel = new transporta
            {
                xNome = opcoes.TransportadoraNome.Trim(),
                IE = Digitos(opcoes.TransportadoraIe),
                xEnder = opcoes.TransportadoraEndereco.Trim(),
                xMun = opcoes.TransportadoraMunicipio.Trim().ToUpperInvariant(),
                UF = opcoes.TransportadoraUf.Trim().ToUpperInvariant()
            };
            // The document goes into CPF or CNPJ by its length. ValidarOpcoes has already refused
            // other lengths when carrier data is present.
            if (documento.Length == 11) responsavel.CPF = documento;
            else if (documento.Length == 14) responsavel.CNPJ = documento;
            transp.transporta = responsavel;
        }

        if (opcoes.QuantidadeVolumes > 0 || opcoes.PesoLiquido > 0m || opcoes.PesoBruto > 0m)
        {
            transp.vol = new System.Collections.Generic.List<vol>
            {
                new vol
                {
                    // Zero values become null, so only a positive count and positive weights are
                    // set.
                    qVol = opcoes.QuantidadeVolumes > 0 ? opcoes.QuantidadeVolumes : null,
                    esp = opcoes.EspecieVolumes.Trim(),
                    pesoL = opcoes.PesoLiquido > 0m ? opcoes.PesoLiquido : null,
                    pesoB = opcoes.PesoBruto > 0m ? opcoes.PesoBruto : null
                }
            };
        }

        return transp;
    }

    /// <summary>
    /// The first due date defaults to today plus the interval. The invoice is numbered with the
    /// sale id and has equal original and net values. Each duplicate gets a three-digit number,
    /// e.g. 001, 002.
    /// </summary>
    private static cobr CriarCobranca(long idVenda, decimal valor, NfeModelo55OpcoesEmissao opcoes)
    {
        var parcelas = CalcularParcelas(valor, opcoes.NumeroParcelas,
            opcoes.PrimeiroVencimento ?? DateTime.Today.AddDays(opcoes.IntervaloParcelasDias),
            opcoes.IntervaloParcelasDias);

        return new cobr
        {
            fat = new fat
            {
                nFat = idVenda.ToString(System.Globalization.CultureInfo.InvariantCulture),
                vOrig = valor,
                vLiq = valor
            },
            dup = parcelas.Select(p => new dup
            {
                nDup = p.Numero.ToString("000", System.Globalization.CultureInfo.InvariantCulture),
                dVenc = p.Vencimento,
                vDup = p.Valor
            }).ToList()
        };
    }

    /// <summary>
    /// Splits a value into installments without losing cents. Each installment gets the value
    /// divided by the count and truncated to cents, and the leftover cents go one each to the first
    /// installments. Example: 100.00 in 3 gives a base of 33.33 and one leftover cent, so 33.34,
    /// 33.33, 33.33. Due dates are the first date plus (i - 1) × interval days, with the time part
    /// dropped.
    /// </summary>
    public static IReadOnlyList<NfeModelo55Parcela> CalcularParcelas(
        decimal valor, int quantidade, DateTime primeiroVencimento, int intervaloDias)
    {
        if (valor <= 0m) throw new ArgumentOutOfRangeException(nameof(valor), "O valor da cobrança deve ser maior que zero.");
        if (quantidade is < 1 or > 120) throw new ArgumentOutOfRangeException(nameof(quantidade), "A quantidade deve ficar entre 1 e 120 parcelas.");
        if (intervaloDias is < 1 or > 365) throw new ArgumentOutOfRangeException(nameof(intervaloDias), "O intervalo deve ficar entre 1 e 365 dias.");

        var base2 = Math.Floor(valor * 100m / quantidade) / 100m;
        // The leftover cents are rounded to a whole number, so a value with more than two decimals
        // still splits, e.g. 10.005 in one installment gives a base of 10.00 plus one extra cent,
        // 10.01.
        var centavosExtras = Convert.ToInt32(Math.Round((valor - base2 * quantidade) * 100m,
            0, MidpointRounding.AwayFromZero), System.Globalization.CultureInfo.InvariantCulture);
        var resultado = new List<NfeModelo55Parcela>(quantidade);
        for (var i = 1; i <= quantidade; i++)
        {
            var valorParcela = base2 + (i <= centavosExtras ? 0.01m : 0m);
            resultado.Add(new NfeModelo55Parcela(
                i, primeiroVencimento.Date.AddDays((i - 1) * intervaloDias), valorParcela));
        }
        return resultado;
    }

    /// <summary>
    /// Trims both UFs and ignores case. Two null or blank values compare equal and count as
    /// internal.
    /// </summary>
    public static DestinoOperacao ObterDestinoOperacao(string? ufEmitente, string? ufDestinatario)
    {
        return string.Equals(ufEmitente?.Trim(), ufDestinatario?.Trim(), StringComparison.OrdinalIgnoreCase)
            ? DestinoOperacao.doInterna
            : DestinoOperacao.doInterestadual;
    }

    public static string ObterVersaoAplicativo()
    {
        var versao = typeof(NfeModelo55Service).Assembly.GetName().Version;
        return versao is null ? "1.0.0" : $"{versao.Major}.{versao.Minor}.{versao.Build}";
    }

    /// <summary>
    /// Rounds products minus discount plus other expenses plus freight to cents, with midpoints
    /// away from zero. IPI and IBS/CBS are not included.
    /// </summary>
    public static decimal CalcularValorTotalNfe(
        decimal valorProdutos, decimal desconto, decimal outrasDespesas, decimal frete)
    {
        return Math.Round(valorProdutos - desconto + outrasDespesas + frete,
            2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Throws on the first option the note cannot carry. Only finalidade 1 passes, and presence and
    /// freight modality must be listed codes. Freight needs a responsible party, and weights and
    /// counts must not be negative. Carrier data must be complete once any of it is given.
    /// Installments need an on-credit amount, at most 120 parcels and an interval of 1 to 365 days.
    /// </summary>
    private static void ValidarOpcoes(NfeModelo55OpcoesEmissao opcoes, decimal valorFiado)
    {
        if (opcoes.Finalidade is < 1 or > 4)
            throw new InvalidOperationException("Selecione uma finalidade válida para a NF-e.");
        if (opcoes.Finalidade != 1)
            throw new InvalidOperationException("Notas complementares, de ajuste ou devolução exigem documento fiscal referenciado. Esta emissão está liberada apenas para NF-e normal.");
        if (opcoes.IndicadorPresenca is not (0 or 1 or 2 or 3 or 4 or 5 or 9))
            throw new InvalidOperationException("Selecione um indicador de presença válido.");
        if (opcoes.ModalidadeFrete is not (0 or 1 or 2 or 3 or 4 or 9))
            throw new InvalidOperationException("Selecione uma modalidade de frete válida.");
        if (opcoes.ValorFrete > 0m && opcoes.ModalidadeFrete == 9)
            throw new InvalidOperationException("Há valor de frete informado. Selecione quem é o responsável pelo transporte.");
        if (opcoes.PesoLiquido < 0m || opcoes.PesoBruto < 0m || opcoes.QuantidadeVolumes < 0)
            throw new InvalidOperationException("Quantidade de volumes e pesos não podem ser negativos.");
        // The comparison applies only to a positive gross weight, so a net weight with a zero
        // gross weight passes.
        if (opcoes.PesoBruto > 0m && opcoes.PesoLiquido > opcoes.PesoBruto)
            throw new InvalidOperationException("O peso líquido não pode ser maior que o peso bruto.");
        if (opcoes.ModalidadeFrete != 9)
        {
            var documentoTransportadora = Digitos(opcoes.TransportadoraDocumento);
            var dadosInformados = !string.IsNullOrWhiteSpace(opcoes.TransportadoraNome) ||
                                  !string.IsNullOrWhiteSpace(documentoTransportadora);
            // Carrier data counts as given when there is a name or any document digit. The
            // document must then have CPF or CNPJ length, and a name, a municipality and a
            // two-letter UF are required.
            if (dadosInformados && documentoTransportadora.Length is not (11 or 14))
                throw new InvalidOperationException("O CPF/CNPJ da transportadora deve ter 11 ou 14 dígitos.");
            if (dadosInformados &&
                (string.IsNullOrWhiteSpace(opcoes.TransportadoraNome) ||
                 string.IsNullOrWhiteSpace(opcoes.TransportadoraMunicipio) ||
                 opcoes.TransportadoraUf.Trim().Length != 2))
            {
                throw new InvalidOperationException("Preencha nome, município e UF da transportadora.");
            }
        }
        if (opcoes.NumeroParcelas > 0 && valorFiado <= 0m)
            throw new InvalidOperationException("Só é possível gerar duplicatas quando a venda possui valor a prazo/fiado.");
        if (opcoes.NumeroParcelas > 120)
            throw new InvalidOperationException("A cobrança aceita no máximo 120 parcelas.");
        if (opcoes.NumeroParcelas > 0 && opcoes.IntervaloParcelasDias is < 1 or > 365)
            throw new InvalidOperationException("O intervalo das parcelas deve ficar entre 1 e 365 dias.");
    }

    /// <summary>
    /// Builds payment lines from the sale columns in this order: net cash, PIX, card, then
    /// on-credit. Each amount is rounded to cents and skipped when it is not positive. Overpayment
    /// beyond one cent throws, a shortfall is filled with an 'other' line, and when there is no
    /// line at all a single no-payment entry of 0 is added.
    /// </summary>
    private static List<detPag> CriarPagamentos(DataRow venda, decimal totalVenda)
    {
        var pagamentos = new List<detPag>();

        // pago_dinheiro/valor_dinheiro podem conter o valor entregue, não o líquido com troco.
        var dinheiroEntregue = Maior(Decimal(venda, "pago_dinheiro"), Decimal(venda, "valor_dinheiro"));
        var troco = Decimal(venda, "troco");
        // Example: 120.00 handed over with 11.50 of change gives 108.50 of cash. Change larger
        // than the cash handed over gives 0.
        var dinheiroLiquido = Math.Max(0m, dinheiroEntregue - troco);
        AdicionarPagamento(pagamentos, FormaPagamento.fpDinheiro, dinheiroLiquido);
        AdicionarPagamento(pagamentos, FormaPagamento.fpPagamentoInstantaneoPIXEstatico,
            Maior(Decimal(venda, "pago_pix"), Decimal(venda, "valor_pix")));

        // The card amount is the largest of the paid card value, the gross card value and the sum
        // of the two card slots, so a card amount recorded in several columns is counted once. The
        // type is credit when tipo_cartao contains CRED, otherwise debit.
        var cartao = Maior(Maior(Decimal(venda, "pago_cartao"), Decimal(venda, "valor_cartao_bruto")),
            Decimal(venda, "cartao1_valor") + Decimal(venda, "cartao2_valor"));
        if (cartao > 0m)
        {
            var tipoCartao = Texto(venda, "tipo_cartao", "");
            var forma = tipoCartao.ToUpperInvariant().Contains("CRED", StringComparison.OrdinalIgnoreCase)
                ? FormaPagamento.fpCartaoCredito
                : FormaPagamento.fpCartaoDebito;
            AdicionarPagamento(pagamentos, forma, cartao);
        }

        AdicionarPagamento(pagamentos, FormaPagamento.fpPagamentoPosterior, ObterValorAPrazo(venda));

        var totalRegistrado = pagamentos.Sum(p => p.vPag);
        // The tolerance is one cent: 108.51 against a total of 108.50 passes and 108.52 throws.
        if (totalRegistrado > totalVenda + 0.01m)
            throw new InvalidOperationException(
                $"Os pagamentos registrados na venda ({totalRegistrado:C2}) ultrapassam o total da NF-e ({totalVenda:C2}). Corrija a venda antes de emitir.");

        // Example: a total of 108.50 with 100.00 of cash and nothing else leaves 8.50, which is
        // added as 'other'.
        var diferenca = Math.Round(totalVenda - totalRegistrado, 2, MidpointRounding.AwayFromZero);
        if (diferenca > 0m)
            AdicionarPagamento(pagamentos, FormaPagamento.fpOutro, diferenca);

        // Reached only when the rounded note total is not positive and no payment was recorded.
        if (pagamentos.Count == 0)
            pagamentos.Add(new detPag { tPag = FormaPagamento.fpSemPagamento, vPag = 0m });

        return pagamentos;
    }

    /// <summary>
    /// Returns valor_fiado when it is positive. Otherwise, for a sale flagged eh_fiado = 1, it
    /// returns valor_total - desconto + acrescimo rounded and floored at 0, e.g. 200.00 - 20.00 + 0
    /// = 180.00. Any other sale returns 0.
    /// </summary>
    private static decimal ObterValorAPrazo(DataRow venda)
    {
        var fiado = Decimal(venda, "valor_fiado");
        if (fiado > 0m) return fiado;
        if (Int(venda, "eh_fiado", 0) != 1) return 0m;

        return Math.Max(0m, Math.Round(Decimal(venda, "valor_total") - Decimal(venda, "desconto") +
                                       Decimal(venda, "acrescimo"), 2, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Rounds to cents first, so tiny amounts vanish, e.g. 0.004 is dropped and 0.005 becomes 0.01.
    /// </summary>
    private static void AdicionarPagamento(
        List<detPag> pagamentos,
        FormaPagamento forma,
        decimal valor)
    {
        valor = Math.Round(valor, 2, MidpointRounding.AwayFromZero);
        if (valor > 0m)
        {
            pagamentos.Add(new detPag
            {
                tPag = forma,
                vPag = valor
            });
        }
    }

    /// <summary>
    /// Reserves a number for the sale in one transaction. An authorized note for the same sale and
    /// environment aborts the reservation. Otherwise the latest reusable row for the same sale,
    /// environment and series is reset to RESERVADA and keeps its number. Failing that, a new row
    /// is inserted with the next number and the company counter is advanced. Rows in VALIDANDO or
    /// FALHA_COMUNICACAO are not in the reusable list.
    /// </summary>
    private (long IdDocumento, int Numero) ReservarNumeracao(
        long idVenda,
        int serie,
        TipoAmbiente ambiente,
        NfeModelo55OpcoesEmissao opcoes,
        DataRow venda)
    {
        con.AbrirConexao();
        try
        {
            DatabaseMigrationService.GarantirEstruturaBase(con.con!);
            using var tx = con.con!.BeginTransaction();

            // FOR UPDATE locks any matching row until the transaction ends.
            using (var cmd = new MySqlCommand(@"
SELECT id
FROM nfe_saida
WHERE id_venda = @venda
  AND ambiente = @ambiente
  AND status = 'AUTORIZADA'
LIMIT 1
FOR UPDATE", con.con, tx))
            {
                cmd.Parameters.AddWithValue("@venda", idVenda);
                cmd.Parameters.AddWithValue("@ambiente", (int)ambiente);
                if (cmd.ExecuteScalar() != null)
                    throw new InvalidOperationException("Esta venda já possui uma NF-e autorizada neste ambiente.");
            }

            using (var cmd = new MySqlCommand(@"
SELECT id, numero
FROM nfe_saida
WHERE id_venda = @venda
  AND ambiente = @ambiente
  AND serie = @serie
  AND status IN ('RESERVADA', 'REJEITADA', 'FALHA_VALIDACAO', 'FALHA_EMISSAO', 'NAO_ENCONTRADA')
ORDER BY id DESC
LIMIT 1
FOR UPDATE", con.con, tx))
            {
                cmd.Parameters.AddWithValue("@venda", idVenda);
                cmd.Parameters.AddWithValue("@ambiente", (int)ambiente);
                cmd.Parameters.AddWithValue("@serie", serie);
                // Only the most recent reusable row is picked. Its key, protocol, code, reason,
                // XML and authorization date are cleared, while the options and values stored at
                // its first insert stay unchanged.
                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    var idExistente = reader.GetInt64("id");
                    var numeroExistente = reader.GetInt32("numero");
                    // The reader is closed before the reset command runs, because the connection
                    // cannot run another command while a reader is open on it.
                    reader.Close();
                    using var reset = new MySqlCommand(@"
UPDATE nfe_saida
SET status='RESERVADA', chave_acesso=NULL, protocolo=NULL, cstat=NULL,
    motivo=NULL, xml_documento=NULL, data_autorizacao=NULL
WHERE id=@id", con.con, tx);
                    reset.Parameters.AddWithValue("@id", idExistente);
                    reset.ExecuteNonQuery();
                    tx.Commit();
                    return (idExistente, numeroExistente);
                }
            }

            // The counter column is one of two fixed names chosen by environment, so the
            // interpolated SQL only ever names those two columns.
            var colunaEmpresa = ambiente == TipoAmbiente.Producao
                ? "nfe_ultima_nota_producao"
                : "nfe_ultima_nota_homologacao";

            int ultimaEmpresa;
            // Locking the single config_fiscal row serialises new numbers, so two concurrent
            // reservations cannot read the same counter value.
            using (var cmdNum = new MySqlCommand(
                       $"SELECT {colunaEmpresa} FROM config_fiscal WHERE id = 1 FOR UPDATE", con.con, tx))
            {
                var valor = cmdNum.ExecuteScalar();
                if (valor == null)
                    throw new InvalidOperationException("Configuração fiscal não encontrada.");
                ultimaEmpresa = Convert.ToInt32(valor, System.Globalization.CultureInfo.InvariantCulture);
            }

            int maiorExistente;
            using (var cmdMax = new MySqlCommand(
                       "SELECT COALESCE(MAX(numero), 0) FROM nfe_saida WHERE ambiente = @ambiente AND serie = @serie",
                       con.con, tx))
            {
                cmdMax.Parameters.AddWithValue("@ambiente", (int)ambiente);
                cmdMax.Parameters.AddWithValue("@serie", serie);
                maiorExistente =
                    Convert.ToInt32(cmdMax.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
            }

            // The next number is one past the larger of the company counter and the highest number
            // already used in this environment and series. Example: a counter of 41 and a highest
            // number of 45 give 46, and the counter is then set to 46.
            var novoNumero = Math.Max(ultimaEmpresa, maiorExistente) + 1;

            // The insert and LAST_INSERT_ID run as one command, so ExecuteScalar returns the new
            // row's id.
            const string insert = @"
INSERT INTO nfe_saida
    (id_venda, numero, serie, ambiente, status, natureza_operacao,
     consumidor_final, finalidade, indicador_presenca, modalidade_frete,
     transportadora_documento, transportadora_nome, quantidade_volumes,
     especie_volumes, peso_liquido, peso_bruto, numero_parcelas,
     primeiro_vencimento, intervalo_parcelas_dias, valor_produtos, valor_desconto,
     valor_acrescimo, valor_frete, valor_total, destinatario_id,
     destinatario_nome, destinatario_documento, destinatario_ie,
     destinatario_email, destinatario_endereco, informacoes_adicionais, usuario)
VALUES
    (@venda, @numero, @serie, @ambiente, 'RESERVADA', @natureza,
     @consumidor, @finalidade, @presenca, @modalidadeFrete,
     @transportadoraDocumento, @transportadoraNome, @quantidadeVolumes,
     @especieVolumes, @pesoLiquido, @pesoBruto, @numeroParcelas,
     @primeiroVencimento, @intervaloParcelas, @produtos, @desconto,
     @acrescimo, @frete, @total, @destinatarioId,
     @nome, @documento, @ie, @email, @endereco, @informacoes, @usuario);
SELECT LAST_INSERT_ID();";

            using var insCmd = new MySqlCommand(insert, con.con, tx);
            insCmd.Parameters.AddWithValue("@venda", idVenda);
            insCmd.Parameters.AddWithValue("@numero", novoNumero);
            insCmd.Parameters.AddWithValue("@serie", serie);
            insCmd.Parameters.AddWithValue("@ambiente", (int)ambiente);
            insCmd.Parameters.AddWithValue("@natureza", opcoes.NaturezaOperacao);
            insCmd.Parameters.AddWithValue("@consumidor", opcoes.ConsumidorFinal ? 1 : 0);
            insCmd.Parameters.AddWithValue("@finalidade", opcoes.Finalidade);
            insCmd.Parameters.AddWithValue("@presenca", opcoes.IndicadorPresenca);
            insCmd.Parameters.AddWithValue("@modalidadeFrete", opcoes.ModalidadeFrete);
            insCmd.Parameters.AddWithValue("@transportadoraDocumento", Digitos(opcoes.TransportadoraDocumento));
            insCmd.Parameters.AddWithValue("@transportadoraNome", opcoes.TransportadoraNome.Trim());
            insCmd.Parameters.AddWithValue("@quantidadeVolumes", opcoes.QuantidadeVolumes);
            insCmd.Parameters.AddWithValue("@especieVolumes", opcoes.EspecieVolumes.Trim());
            insCmd.Parameters.AddWithValue("@pesoLiquido", opcoes.PesoLiquido);
            insCmd.Parameters.AddWithValue("@pesoBruto", opcoes.PesoBruto);
            insCmd.Parameters.AddWithValue("@numeroParcelas", opcoes.NumeroParcelas);
            insCmd.Parameters.AddWithValue("@primeiroVencimento",
                opcoes.PrimeiroVencimento?.Date as object ?? DBNull.Value);
            insCmd.Parameters.AddWithValue("@intervaloParcelas", opcoes.IntervaloParcelasDias);
            // The stored amounts come straight from the sale row. valor_produtos holds the sale's
            // valor_total, and valor_total applies CalcularValorTotalNfe to the sale's own
            // valor_total, desconto and acrescimo, without IPI. The XML figures are computed
            // separately in MontarNfe.
            insCmd.Parameters.AddWithValue("@produtos", Decimal(venda, "valor_total"));
            insCmd.Parameters.AddWithValue("@desconto", Decimal(venda, "desconto"));
            insCmd.Parameters.AddWithValue("@acrescimo", Decimal(venda, "acrescimo"));
            insCmd.Parameters.AddWithValue("@frete", opcoes.ValorFrete);
            insCmd.Parameters.AddWithValue("@total", CalcularValorTotalNfe(
                Decimal(venda, "valor_total"), Decimal(venda, "desconto"),
                Decimal(venda, "acrescimo"), opcoes.ValorFrete));
            insCmd.Parameters.AddWithValue("@destinatarioId", venda["id_cliente"]);
            insCmd.Parameters.AddWithValue("@nome", Texto(venda, "cliente_nome", ""));
            insCmd.Parameters.AddWithValue("@documento",
                Digitos(Texto(venda, "cliente_documento", "")));
            insCmd.Parameters.AddWithValue("@ie", Texto(venda, "cliente_ie", ""));
            insCmd.Parameters.AddWithValue("@email", Texto(venda, "cliente_email", ""));
            insCmd.Parameters.AddWithValue("@endereco",
                $"{Texto(venda, "cliente_endereco", "")}, {Texto(venda, "cliente_numero", "")} - {Texto(venda, "cliente_bairro", "")} - {Texto(venda, "cliente_cidade", "")}/{Texto(venda, "cliente_estado", "")}");
            insCmd.Parameters.AddWithValue("@informacoes", opcoes.InformacoesAdicionais ?? string.Empty);
            // The session user name is stored, or SISTEMA when none is set.
            insCmd.Parameters.AddWithValue("@usuario", (Sessao.NomeUsuario ?? "SISTEMA"));

            var idDocumento =
                Convert.ToInt64(insCmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);

            // The counter advances inside the same transaction, so a failure before Commit leaves
            // both the row and the counter unchanged.
            using (var updCmd = new MySqlCommand(
                       $"UPDATE config_fiscal SET {colunaEmpresa} = @numero WHERE id = 1", con.con, tx))
            {
                updCmd.Parameters.AddWithValue("@numero", novoNumero);
                updCmd.ExecuteNonQuery();
            }

            tx.Commit();
            return (idDocumento, novoNumero);
        }
        finally
        {
            con.FecharConexao();
        }
    }

    /// <summary>
    /// Writes a stage outcome to an nfe_saida row. An empty or null key, protocol, code or XML
    /// keeps the stored value through NULLIF and COALESCE, while the reason is always replaced. The
    /// authorization date is set only for AUTORIZADA. Errors are logged and swallowed, so a failed
    /// status write does not interrupt the emission or the query flow.
    /// </summary>
    private void AtualizarDocumento(long id, string status, string? chave, string? protocolo, string? cStat,
        string? motivo, string? xml)
    {
        // An id of 0 or less means no row was reserved, and the call is ignored.
        if (id <= 0) return;
        try
        {
            con.AbrirConexao();
            const string sql = @"
UPDATE nfe_saida
SET status = @status,
    chave_acesso = COALESCE(NULLIF(@chave, ''), chave_acesso),
    protocolo = COALESCE(NULLIF(@protocolo, ''), protocolo),
    cstat = COALESCE(NULLIF(@cstat, ''), cstat),
    motivo = @motivo,
    xml_documento = COALESCE(NULLIF(@xml, ''), xml_documento),
    data_autorizacao = CASE WHEN @status = 'AUTORIZADA' THEN NOW() ELSE data_autorizacao END
WHERE id = @id";
            using var cmd = new MySqlCommand(sql, con.con);
            cmd.Parameters.AddWithValue("@status", status);
            cmd.Parameters.AddWithValue("@chave", chave ?? string.Empty);
            cmd.Parameters.AddWithValue("@protocolo", protocolo ?? string.Empty);
            cmd.Parameters.AddWithValue("@cstat", cStat ?? string.Empty);
            // The reason is trimmed and cut to 500 characters; null becomes an empty string.
            cmd.Parameters.AddWithValue("@motivo", Limitar(motivo, 500));
            cmd.Parameters.AddWithValue("@xml", xml ?? string.Empty);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            ErroTecnicoService.Registrar("NfeModelo55Service.AtualizarDocumento", ex);
        }
        finally
        {
            con.FecharConexao();
        }
    }

    /// <summary>
    /// Loads the row with id 1 from config_fiscal and throws when there is none. The DataRow stays
    /// readable after the connection closes because it lives in a local DataTable.
    /// </summary>
    private DataRow ObterEmpresa()
    {
        con.AbrirConexao();
        try
        {
            DatabaseMigrationService.GarantirEstruturaBase(con.con!);
            var tabela = new DataTable();
            var sql = "SELECT * FROM config_fiscal WHERE id = 1";
            using var adp = new MySqlDataAdapter(sql, con.con);
            adp.Fill(tabela);
            if (tabela.Rows.Count == 0)
                throw new InvalidOperationException("Configuração fiscal não encontrada.");
            return tabela.Rows[0];
        }
        finally
        {
            con.FecharConexao();
        }
    }

    /// <summary>
    /// Loads one nfe_saida row by id and throws when none exists.
    /// </summary>
    private DataRow ObterDocumento(long idDocumento)
    {
        con.AbrirConexao();
        try
        {
            DatabaseMigrationService.GarantirEstruturaBase(con.con!);
            var tabela = new DataTable();
            var sql = "SELECT * FROM nfe_saida WHERE id = @id LIMIT 1";
            using var cmd = new MySqlCommand(sql, con.con);
            cmd.Parameters.AddWithValue("@id", idDocumento);
            using var adp = new MySqlDataAdapter(cmd);
            adp.Fill(tabela);
            if (tabela.Rows.Count == 0)
                throw new InvalidOperationException("NF-e não encontrada.");
            return tabela.Rows[0];
        }
        finally
        {
            con.FecharConexao();
        }
    }

    /// <summary>
    /// Every SEFAZ call built from this uses TLS 1.2 with server certificate validation and a 60000
    /// ms timeout. It also uses the fiscal schema folder shared with NfceService and an XML output
    /// folder under the application's base directory.
    /// </summary>
    private static ConfiguracaoServico CriarConfiguracao(DataRow empresa, TipoAmbiente ambiente, Estado estado, ConfiguracaoCertificado certificado)
    {
        return new ConfiguracaoServico
        {
            tpAmb = ambiente,
            tpEmis = TipoEmissao.teNormal,
            cUF = estado,
            ModeloDocumento = ModeloDocumento.NFe,
            VersaoNFeAutorizacao = VersaoServico.Versao400,
            ProtocoloDeSeguranca = SecurityProtocolType.Tls12,
            ValidarCertificadoDoServidor = true,
            TimeOut = 60000,
            DiretorioSchemas = NfceService.ObterDiretorioSchemasFiscal(),
            DiretorioSalvarXml = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XML_Saidas", "NFe55"),
            Certificado = certificado
        };
    }

    /// <summary>
    /// Finds the newest attempt for this sale and environment that was left in VALIDANDO or
    /// FALHA_COMUNICACAO with both key and XML stored, whatever its series, and asks SEFAZ about
    /// it. Returns null when there is no such row, or when SEFAZ does not know the key.
    /// </summary>
    private NfeModelo55Resultado? TentarRecuperarPendencia(long idVenda, TipoAmbiente ambiente, ConfiguracaoServico cfg)
    {
        con.AbrirConexao();
        try
        {
            const string sql = @"
SELECT id, chave_acesso, xml_documento
FROM nfe_saida
WHERE id_venda = @venda
  AND ambiente = @ambiente
  AND status IN ('VALIDANDO', 'FALHA_COMUNICACAO')
  AND IFNULL(chave_acesso, '') <> ''
  AND IFNULL(xml_documento, '') <> ''
ORDER BY id DESC
LIMIT 1";
            using var cmd = new MySqlCommand(sql, con.con);
            cmd.Parameters.AddWithValue("@venda", idVenda);
            cmd.Parameters.AddWithValue("@ambiente", (int)ambiente);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) return null;
            var id = reader.GetInt64("id");
            var chave = reader.GetString("chave_acesso");
            var xml = reader.GetString("xml_documento");
            // The reader is closed before the SEFAZ query, because that path calls
            // AtualizarDocumento, which uses the same connection.
            reader.Close();
            return ConsultarAutorizacaoPelaChave(cfg, id, chave, xml);
        }
        finally
        {
            con.FecharConexao();
        }
    }

    /// <summary>
    /// Queries the status by key. It returns a result only if the invoice is authorized (100/150)
    /// or cancelled (101). Only 217, not found, returns null so the caller carries on, and marks
    /// the number as reusable by ReservarNumeracao. Any other code or an exception gives a failure
    /// result, because the earlier attempt may still be authorized.
    /// </summary>
    private NfeModelo55Resultado? ConsultarAutorizacaoPelaChave(ConfiguracaoServico cfg, long idDocumento,
        string chave, string xmlAssinado)
    {
        try
        {
            using var servicos = new ServicosNFe(cfg, null);
            var consulta = servicos.NfeConsultaProtocolo(chave);
            var cStat = consulta.Retorno.cStat;
            var xMotivo = consulta.Retorno.xMotivo ?? string.Empty;
            var protocoloSefaz = consulta.Retorno.protNFe;

            // A note counts as authorized when either the query's own code or its protocol's code
            // is 100 or 150.
            if (cStat != 100 && cStat != 150 && protocoloSefaz?.infProt?.cStat is not (100 or 150))
            {
                if (cStat == 101 || protocoloSefaz?.infProt?.cStat == 101)
                {
                    // The stored code prefers the protocol's code and falls back to the query's
                    // code when the protocol is missing or reports 0.
                    AtualizarDocumento(idDocumento, "CANCELADA", chave, protocoloSefaz?.infProt?.nProt,
                        (protocoloSefaz?.infProt?.cStat is null or 0 ? cStat : protocoloSefaz.infProt.cStat).ToString(System.Globalization.CultureInfo.InvariantCulture),
                        xMotivo, xmlAssinado);
                    return new NfeModelo55Resultado(false,
                        "A NF-e foi localizada, mas está cancelada na SEFAZ.", idDocumento, chave, "");
                }
                if (cStat == 217)
                {
                    AtualizarDocumento(idDocumento, "NAO_ENCONTRADA", chave, null, cStat.ToString(System.Globalization.CultureInfo.InvariantCulture), xMotivo, xmlAssinado);
                    return null;
                }
                return new NfeModelo55Resultado(false,
                    "A situação da NF-e pendente não pôde ser confirmada na SEFAZ (" + cStat + "): " + xMotivo + ". Consulte novamente antes de emitir outra nota.",
                    idDocumento, chave, "");
            }

            // An authorized status without a protocol leaves the row unchanged and returns a
            // failure, because the nfeProc needs that protocol.
            if (protocoloSefaz == null)
                return new NfeModelo55Resultado(false,
                    "A NF-e consta como autorizada na SEFAZ, mas o protocolo não foi retornado. Consulte novamente antes de emitir outra nota.",
                    idDocumento, chave, "");

            // The stored signed note is parsed back and paired with the SEFAZ protocol, so the
            // saved nfeProc has the same shape as the one Emitir writes after a direct
            // authorization.
            var nfeAssinada = FuncoesXml.XmlStringParaClasse<NFe.Classes.NFe>(xmlAssinado, false);
            var xmlProc = ExtNfeProc.ObterXmlString(new NFe.Classes.nfeProc { versao = "4.00", NFe = nfeAssinada, protNFe = protocoloSefaz });
            var nProt = protocoloSefaz.infProt?.nProt ?? string.Empty;
            var motivo = protocoloSefaz.infProt?.xMotivo ?? xMotivo;
            try { SalvarXmlFisico(chave, xmlProc); }
            catch (Exception ex) { ErroTecnicoService.Registrar("NfeModelo55Service.SalvarXml", ex); }
            AtualizarDocumento(idDocumento, "AUTORIZADA", chave, nProt,
                (protocoloSefaz.infProt?.cStat is null or 0 ? cStat : protocoloSefaz.infProt.cStat).ToString(System.Globalization.CultureInfo.InvariantCulture), motivo, xmlProc);
            return new NfeModelo55Resultado(true,
                "A NF-e já estava autorizada e foi recuperada pela chave de acesso.", idDocumento, chave, "");
        }
        catch (Exception ex)
        {
            ErroTecnicoService.Registrar("NfeModelo55Service.ConsultarPendencia", ex);
            return new NfeModelo55Resultado(false,
                "Não foi possível consultar a situação da NF-e pendente na SEFAZ. Consulte novamente antes de emitir outra nota.\n\n" + ex.GetBaseException().Message,
                idDocumento, chave, "");
        }
    }

    /// <summary>
    /// Returns an empty string when the client data can be used, otherwise one message listing
    /// every missing item. It returns the message rather than throwing, so the diagnostic records a
    /// pending item and Emitir returns a failed result.
    /// </summary>
    private static string ValidarDestinatario(DataRow venda)
    {
        var faltantes = new List<string>();
        var documento = Digitos(Texto(venda, "cliente_documento", ""));
        // The document must have 11 or 14 digits with valid check digits; punctuation is removed
        // before counting.
        if (!DocumentoFiscalValido(documento)) faltantes.Add("CPF ou CNPJ válido, inclusive os dígitos verificadores");
        if (string.IsNullOrWhiteSpace(Texto(venda, "cliente_nome", ""))) faltantes.Add("nome/razão social");
        if (string.IsNullOrWhiteSpace(Texto(venda, "cliente_endereco", ""))) faltantes.Add("logradouro");
        if (string.IsNullOrWhiteSpace(Texto(venda, "cliente_numero", ""))) faltantes.Add("número do endereço");
        if (string.IsNullOrWhiteSpace(Texto(venda, "cliente_bairro", ""))) faltantes.Add("bairro");
        if (string.IsNullOrWhiteSpace(Texto(venda, "cliente_cidade", ""))) faltantes.Add("cidade");
        // Texto trims the value, so ' SP ' passes as a two-letter UF. Only the length is checked
        // here.
        if (Texto(venda, "cliente_estado", "").Length != 2) faltantes.Add("UF");
        if (Digitos(Texto(venda, "cliente_cep", "")).Length != 8) faltantes.Add("CEP com 8 dígitos");
        if (Digitos(Texto(venda, "cliente_cod_ibge", "")).Length != 7) faltantes.Add("código IBGE do município");
        var indicadorIe = Int(venda, "cliente_indicador_ie", 9);
        // Only indicators 1, 2 and 9 are accepted. Indicator 1 also needs a state registration of
        // at least two digits.
        if (indicadorIe is not (1 or 2 or 9)) faltantes.Add("indicador de contribuinte ICMS");
        if (indicadorIe == 1 && Digitos(Texto(venda, "cliente_ie", "")).Length < 2)
            faltantes.Add("inscrição estadual do destinatário");
        return faltantes.Count == 0
            ? string.Empty
            : "Complete o cadastro fiscal do cliente antes de emitir:\n• " + string.Join("\n• ", faltantes);
    }

    /// <summary>
    /// Collects every missing company field and throws them as one message. VerificarProntidao
    /// turns that message into a pending item, while Emitir ends in its final catch.
    /// </summary>
    private static void ValidarEmitente(DataRow empresa)
    {
        var faltantes = new List<string>();
        if (!CnpjValido(Digitos(Texto(empresa, "cnpj", "")))) faltantes.Add("CNPJ válido");
        if (string.IsNullOrWhiteSpace(Texto(empresa, "razao_social", ""))) faltantes.Add("razão social");
        if (Digitos(Texto(empresa, "inscricao_estadual", "")).Length < 2) faltantes.Add("inscrição estadual");
        if (string.IsNullOrWhiteSpace(Texto(empresa, "logradouro", ""))) faltantes.Add("logradouro");
        if (string.IsNullOrWhiteSpace(Texto(empresa, "numero", ""))) faltantes.Add("número");
        if (string.IsNullOrWhiteSpace(Texto(empresa, "bairro", ""))) faltantes.Add("bairro");
        if (string.IsNullOrWhiteSpace(Texto(empresa, "cidade", ""))) faltantes.Add("cidade");
        if (Digitos(Texto(empresa, "cod_ibge", "")).Length != 7) faltantes.Add("código IBGE");
        if (Texto(empresa, "uf", "").Length != 2) faltantes.Add("UF");
        if (Digitos(Texto(empresa, "cep", "")).Length != 8) faltantes.Add("CEP");
        if (Int(empresa, "nfe_serie", 0) <= 0) faltantes.Add("série da NF-e");
        var ambiente = Int(empresa, "nfe_ambiente", 0);
        if (ambiente is not (1 or 2)) faltantes.Add("ambiente da NF-e");
        if (faltantes.Count > 0)
            throw new InvalidOperationException("Complete a configuração fiscal da empresa:\n• " + string.Join("\n• ", faltantes));
    }

    /// <summary>
    /// Checks each item's fiscal data and throws one message listing, per item, everything that is
    /// wrong. The CFOP must have four digits starting with 5 for internal or 6 for interstate
    /// sales, e.g. 5102 and 6102. CRT 1 needs a listed CSOSN. Other CRTs need a regime-normal CST,
    /// plus DIFAL rates for interstate final consumers. With the reform flag, IBS/CBS codes are
    /// checked against the catalog, and rates must lie between 0 and 100 unless the CST is 410.
    /// </summary>
    private static void ValidarItens(DataTable itens, bool validarIbsCbs, int crt = 1,
        bool interestadual = false, bool consumidorFinal = false)
    {
        var problemas = new List<string>();
        var valoresCstIcmsNormal = new HashSet<string>(StringComparer.Ordinal)
        {
            "00", "10", "20", "30", "40", "41", "50", "51", "60", "70", "90"
        };
        foreach (DataRow r in itens.Rows)
        {
            var descricao = Texto(r, "descricao", "Produto sem descrição");
            var ncm = Digitos(Texto(r, "ncm", ""));
            var cfop = Digitos(Texto(r, "cfop", ""));
            var unidade = Texto(r, "unidade", "").Trim();
            // A missing origin defaults to -1, so it fails the 0..8 range check.
            var origem = Int(r, "icms_origem", -1);
            var csosn = Digitos(Texto(r, "csosn", ""));
            var itemProblemas = new List<string>();
            if (ncm.Length != 8) itemProblemas.Add("NCM com 8 dígitos");
            var prefixoCfop = interestadual ? "6" : "5";
            if (cfop.Length != 4 || !cfop.StartsWith(prefixoCfop, StringComparison.Ordinal))
                itemProblemas.Add("CFOP " + (interestadual ? "interestadual" : "interno") +
                                  " iniciado por " + prefixoCfop);
            if (string.IsNullOrWhiteSpace(unidade)) itemProblemas.Add("unidade");
            if (origem is < 0 or > 8) itemProblemas.Add("origem do ICMS");
            if (crt == 1 &&
                csosn is not ("102" or "103" or "300" or "400" or "500" or "900"))
                itemProblemas.Add("CSOSN compatível");
            if (crt != 1)
            {
                var cstIcmsNormal = Digitos(Texto(r, "cst_icms_normal", ""));
                if (!valoresCstIcmsNormal.Contains(cstIcmsNormal))
                    itemProblemas.Add("CST ICMS do regime normal");
                if (interestadual && consumidorFinal &&
                    (Decimal(r, "icms_aliquota_destino") <= 0m ||
                     Decimal(r, "icms_aliquota_interestadual") <= 0m))
                    itemProblemas.Add("alíquotas de DIFAL (destino e interestadual)");
            }
            if (validarIbsCbs)
            {
                var ibsCst = Digitos(Texto(r, "ibs_cbs_cst", ""));
                var ibsClassTrib = Digitos(Texto(r, "ibs_cbs_class_trib", ""));
                if (!IbsCbsClassificacaoService.ValidarParaNfeSuportada(ibsCst, ibsClassTrib, DateTime.Now,
                        out _, out var erroCatalogo))
                {
                    itemProblemas.Add(erroCatalogo);
                }
                else if (ibsCst != "410")
                {
                    if (Decimal(r, "ibs_uf_aliquota") is < 0m or > 100m)
                        itemProblemas.Add("alíquota IBS UF entre 0 e 100");
                    if (Decimal(r, "ibs_mun_aliquota") is < 0m or > 100m)
                        itemProblemas.Add("alíquota IBS Município entre 0 e 100");
                    if (Decimal(r, "cbs_aliquota") is < 0m or > 100m)
                        itemProblemas.Add("alíquota CBS entre 0 e 100");
                }
            }
            if (itemProblemas.Count > 0) problemas.Add(descricao + ": " + string.Join(", ", itemProblemas));
            // Stops once eight items have problems, so a large sale reports only its first eight
            // faulty items.
            if (problemas.Count >= 8) break;
        }
        if (problemas.Count > 0)
            throw new InvalidOperationException("Corrija os dados fiscais dos produtos antes de reservar a numeração da NF-e:\n• " + string.Join("\n• ", problemas));
    }

    /// <summary>
    /// Parses the UF into the Estado enum, ignoring case; a null or unknown name throws.
    /// Enum.TryParse also accepts any integer string, so a number parses as well.
    /// </summary>
    private static Estado ObterEstado(string uf)
    {
        if (!Enum.TryParse<Estado>(uf?.Trim().ToUpperInvariant(), true, out var estado))
            throw new InvalidOperationException("UF inválida na configuração fiscal: " + uf);
        return estado;
    }

    /// <summary>
    /// Returns the trimmed text between the first opening and closing pair of the named tag,
    /// ignoring case and spanning lines. An opening tag with attributes or a namespace prefix is
    /// not matched, and a missing tag gives an empty string.
    /// </summary>
    private static string ExtrairTag(string xml, string tag)
    {
        var m = Regex.Match(xml ?? string.Empty, $"<{Regex.Escape(tag)}>(.*?)</{Regex.Escape(tag)}>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        return m.Success ? m.Groups[1].Value.Trim() : string.Empty;
    }

    /// <summary>
    /// Searches inside the infProt block first, so its cStat wins over the batch-level cStat that
    /// appears earlier in the response. Without infProt, the whole XML is searched.
    /// </summary>
    private static (string CStat, string Motivo, string Protocolo) ExtrairResultadoProtocolo(string xml)
    {
        var bloco = Regex.Match(xml ?? string.Empty, "<infProt\\b.*?>(.*?)</infProt>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        var texto = bloco.Success ? bloco.Groups[1].Value : xml ?? string.Empty;
        return (
            ExtrairTag(texto, "cStat"),
            ExtrairTag(texto, "xMotivo"),
            ExtrairTag(texto, "nProt"));
    }

    /// <summary>
    /// Wraps the first evento from the sent XML and the first retEvento from the response in a
    /// procEventoNFe root. If either is missing it throws, and Cancelar reports a failure even
    /// though SEFAZ has already accepted the event.
    /// </summary>
    private static string MontarXmlCancelamento(string envio, string retorno)
    {
        var evento = Regex.Match(envio ?? string.Empty, "<evento\\b.*?</evento>", RegexOptions.Singleline);
        var retEvento = Regex.Match(retorno ?? string.Empty, "<retEvento\\b.*?</retEvento>", RegexOptions.Singleline);
        if (!evento.Success || !retEvento.Success)
            throw new InvalidOperationException("A SEFAZ confirmou o cancelamento, mas o XML do evento não pôde ser montado.");
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
               "<procEventoNFe versao=\"1.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">" +
               evento.Value + retEvento.Value + "</procEventoNFe>";
    }

    /// <summary>
    /// Writes into a folder named after the current year and month in yyyy_MM form, under
    /// XML_Saidas/NFe55. An existing file for the same key is overwritten.
    /// </summary>
    private static void SalvarXmlFisico(string chave, string xml)
    {
        var pasta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XML_Saidas", "NFe55",
            DateTime.Now.ToString("yyyy_MM", System.Globalization.CultureInfo.InvariantCulture));
        Directory.CreateDirectory(pasta);
        File.WriteAllText(Path.Combine(pasta, chave + "-procNFe.xml"), xml);
    }

    /// <summary>
    /// Uses the same folder scheme as SalvarXmlFisico, with a -canc.xml suffix for the cancellation
    /// event.
    /// </summary>
    private static void SalvarXmlCancelamentoFisico(string chave, string xml)
    {
        var pasta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XML_Saidas", "NFe55",
            DateTime.Now.ToString("yyyy_MM", System.Globalization.CultureInfo.InvariantCulture));
        Directory.CreateDirectory(pasta);
        File.WriteAllText(Path.Combine(pasta, chave + "-canc.xml"), xml);
    }

    /// <summary>
    /// Missing columns and database nulls return the default. Any other value is converted to a
    /// string and trimmed, so a blank value returns an empty string rather than the default.
    /// </summary>
    private static string Texto(DataRow row, string coluna, string padrao = "")
    {
        if (!row.Table.Columns.Contains(coluna) || row[coluna] == DBNull.Value) return padrao;
        return row[coluna]?.ToString()?.Trim() ?? padrao;
    }

    /// <summary>
    /// Missing columns and nulls give 0. Other values are converted with the invariant culture and
    /// throw when they are not numeric.
    /// </summary>
    private static decimal Decimal(DataRow row, string coluna)
    {
        if (!row.Table.Columns.Contains(coluna) || row[coluna] == DBNull.Value) return 0m;
        return Convert.ToDecimal(row[coluna], System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parses the value's string form, so a missing, null or non-integer value returns padrao, e.g.
    /// for '1.0' or 'True'.
    /// </summary>
    private static int Int(DataRow row, string coluna, int padrao)
    {
        if (!row.Table.Columns.Contains(coluna) || row[coluna] == DBNull.Value) return padrao;
        return int.TryParse(row[coluna]?.ToString(), out var valor) ? valor : padrao;
    }

    /// <summary>
    /// Empty or non-numeric text gives null instead of 0.
    /// </summary>
    private static long? LongNulo(string valor)
    {
        return long.TryParse(valor, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;
    }

    private static decimal Maior(decimal a, decimal b) => Math.Max(a, b);

    /// <summary>
    /// Keeps only the characters that char.IsDigit accepts, e.g. '12.345-678' becomes '12345678';
    /// null gives an empty string.
    /// </summary>
    private static string Digitos(string? texto) => new string((texto ?? string.Empty).Where(char.IsDigit).ToArray());

    /// <summary>
    /// Chooses the check by length: 11 digits are checked as a CPF and 14 as a CNPJ, and any other
    /// length is invalid.
    /// </summary>
    private static bool DocumentoFiscalValido(string documento)
    {
        if (documento.Length == 11) return CpfValido(documento);
        if (documento.Length == 14) return CnpjValido(documento);
        return false;
    }

    /// <summary>
    /// Computes both CPF check digits. The first comes from the nine leading digits weighted 10
    /// down to 2, and the second from ten digits weighted 11 down to 2. A result of 11 - (sum mod
    /// 11) that reaches 10 or 11 becomes 0. Example: a first sum of 162 leaves remainder 8, so the
    /// digit must be 3.
    /// </summary>
    internal static bool CpfValido(string cpf)
    {
        cpf = Digitos(cpf);
        // Repeated-digit numbers are refused before the checksum, because some of them pass it.
        // For eleven 1s, 54 mod 11 = 10 and 65 mod 11 = 10 give check digits 1 and 1.
        if (cpf.Length != 11 || cpf.All(c => c == cpf[0])) return false;
        int soma = 0;
        for (var i = 0; i < 9; i++) soma += (cpf[i] - '0') * (10 - i);
        var primeiro = 11 - (soma % 11); if (primeiro >= 10) primeiro = 0;
        soma = 0;
        for (var i = 0; i < 10; i++) soma += (cpf[i] - '0') * (11 - i);
        var segundo = 11 - (soma % 11); if (segundo >= 10) segundo = 0;
        return cpf[9] - '0' == primeiro && cpf[10] - '0' == segundo;
    }

    /// <summary>
    /// Applies the two CNPJ weight tables to the first 12 and then the first 13 digits. A remainder
    /// below 2 gives 0, otherwise the digit is 11 minus the remainder. Example: a first sum of 58
    /// leaves remainder 3, so the first check digit must be 8. Repeated-digit numbers are rejected
    /// before the checksum.
    /// </summary>
    internal static bool CnpjValido(string cnpj)
    {
        cnpj = Digitos(cnpj);
        if (cnpj.Length != 14 || cnpj.All(c => c == cnpj[0])) return false;
        int[] p1 = { 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
        int[] p2 = { 6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
        var soma = 0;
        for (var i = 0; i < 12; i++) soma += (cnpj[i] - '0') * p1[i];
        var r = soma % 11;
        var dv1 = r < 2 ? 0 : 11 - r;
        soma = 0;
        for (var i = 0; i < 13; i++) soma += (cnpj[i] - '0') * p2[i];
        r = soma % 11;
        var dv2 = r < 2 ? 0 : 11 - r;
        return cnpj[12] - '0' == dv1 && cnpj[13] - '0' == dv2;
    }

    /// <summary>
    /// Trims first, then keeps at most tamanho characters; null gives an empty string.
    /// </summary>
    private static string Limitar(string? texto, int tamanho)
    {
        var valor = texto?.Trim() ?? string.Empty;
        return valor.Length <= tamanho ? valor : valor[..tamanho];
    }
}
