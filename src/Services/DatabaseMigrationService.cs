/*
 * Brings a MySQL database up to the schema the rest of the program reads and writes. Each step
 * checks information_schema before it adds or widens a column, table or index, and the data
 * updates are mostly guarded so that a second run finds little or nothing to change.
 * GarantirEstruturaBase is the main entry point: it calls GarantirColuna, the widening helpers and
 * the per-module table builders in a fixed order, because later data updates read columns and
 * tables that earlier steps create. One process-wide set, keyed by server and database name and
 * guarded by one lock, lets that entry point run once per database per process.
 * MarcarEstruturaBaseComoValidada can fill that set without running anything. Every statement runs
 * on the caller's open connection, and only CorrigirCreditosDeVendasCanceladas opens its own
 * transaction.
 */
using MySqlConnector;

namespace Pdv_2._0.Services;

/// <summary>
/// Static, with no state apart from the two fields below, so every method takes the connection it
/// works on and the caller opens and disposes it.
/// </summary>
public static class DatabaseMigrationService
{
    /// <summary>
    /// One lock shared by every database: while one thread runs GarantirEstruturaBase, any other
    /// thread that calls it or MarcarEstruturaBaseComoValidada waits, even for a different server
    /// or database.
    /// </summary>
    private static readonly object SincronizacaoEstrutura = new();
    /// <summary>
    /// Holds keys of the form DataSource/Database for databases already migrated in this process,
    /// e.g. 'srv1/db1'. The case-insensitive comparer treats 'SRV1/DB1' as the same key. The set
    /// lives only in memory, so a restarted process migrates each database again.
    /// </summary>
    private static readonly HashSet<string> BasesValidadas =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Records a database as already migrated without running any step, so a later
    /// GarantirEstruturaBase for the same DataSource and Database returns at once. The key has to
    /// be built exactly as GarantirEstruturaBase builds it, or the two will not match.
    /// </summary>
    public static void MarcarEstruturaBaseComoValidada(MySqlConnection conexao)
    {
        string chave = $"{conexao.DataSource}/{conexao.Database}";

        // The add happens under the same lock that GarantirEstruturaBase holds while it reads the
        // set, because HashSet has no synchronization of its own.
        lock (SincronizacaoEstrutura)
            BasesValidadas.Add(chave);
    }

    /// <summary>
    /// Adds the IBS/CBS switch to config_fiscal and the per-product tax columns, then creates the
    /// perfis_tributarios table. It neither reads nor updates BasesValidadas, so each call repeats
    /// one information_schema lookup per column. GarantirEstruturaBase makes the same calls, and
    /// whichever of the two runs first adds the columns while the other finds them present.
    /// </summary>
    public static void GarantirEstruturaIbsCbs(
        MySqlConnection conexao)
    {
        GarantirColuna(
            conexao,
            "config_fiscal",
            "rtc_ibs_cbs_ativo",
            "TINYINT(1) NOT NULL DEFAULT 0");

        GarantirColuna(conexao, "produtos", "ibs_cbs_cst",
            "CHAR(3) NULL");
        GarantirColuna(conexao, "produtos", "ibs_cbs_class_trib",
            "CHAR(6) NULL");
        GarantirColuna(conexao, "produtos", "ibs_uf_aliquota",
            "DECIMAL(9,4) NULL");
        GarantirColuna(conexao, "produtos", "ibs_mun_aliquota",
            "DECIMAL(9,4) NULL");
        GarantirColuna(conexao, "produtos", "cbs_aliquota",
            "DECIMAL(9,4) NULL");

        // These three are NOT NULL with default 0, so existing product rows get 0 when the column
        // is added, while the IBS/CBS rates above stay NULL until someone sets them.
        GarantirColuna(conexao, "produtos", "pis_aliquota",
            "DECIMAL(9,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "cofins_aliquota",
            "DECIMAL(9,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "icms_aliquota",
            "DECIMAL(9,4) NOT NULL DEFAULT 0");

        GarantirColuna(conexao, "produtos", "cst_icms_normal",
            "CHAR(2) NULL");
        GarantirColuna(conexao, "produtos", "icms_aliquota_destino",
            "DECIMAL(9,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "icms_aliquota_interestadual",
            "DECIMAL(9,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "fcp_aliquota_destino",
            "DECIMAL(9,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "icms_reducao_base",
            "DECIMAL(9,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "icms_st_base_retida",
            "DECIMAL(18,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "icms_st_aliquota_retida",
            "DECIMAL(9,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "icms_st_valor_retido",
            "DECIMAL(18,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "fcp_st_base_retida",
            "DECIMAL(18,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "fcp_st_aliquota_retida",
            "DECIMAL(9,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "fcp_st_valor_retido",
            "DECIMAL(18,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "icms_credito_sn_aliquota",
            "DECIMAL(9,4) NOT NULL DEFAULT 0");

        GarantirColuna(conexao, "produtos", "gtin_tributavel",
            "VARCHAR(14) NULL");
        GarantirColuna(conexao, "produtos", "unidade_tributavel",
            "VARCHAR(6) NULL");
        // Defaults to 1 rather than 0, so products that exist when the column is added get the
        // value 1.
        GarantirColuna(conexao, "produtos",
            "fator_conversao_tributavel",
            "DECIMAL(18,6) NOT NULL DEFAULT 1");
        GarantirColuna(conexao, "produtos", "cst_ipi",
            "CHAR(2) NULL");
        GarantirColuna(conexao, "produtos", "ipi_aliquota",
            "DECIMAL(9,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "codigo_beneficio_fiscal",
            "VARCHAR(10) NULL");
        GarantirColuna(conexao, "produtos", "nve",
            "VARCHAR(100) NULL");
        GarantirColuna(conexao, "produtos",
            "informacoes_adicionais_fiscais",
            "VARCHAR(500) NULL");

        // Runs after the product columns. CREATE TABLE IF NOT EXISTS inside it leaves an existing
        // perfis_tributarios unchanged.
        GarantirPerfisTributarios(conexao);
    }

    /// <summary>
    /// Runs the whole migration for the connection's database at most once per process. The lock is
    /// taken before the check, so two threads asking for the same database cannot both migrate it.
    /// The key is added only as the very last step: if any statement throws, the exception leaves
    /// the method, the lock is released and the next call starts again from the first step. Steps
    /// are ordered so that every column or table a data update reads is created earlier in this
    /// method.
    /// </summary>
    public static void GarantirEstruturaBase(
        MySqlConnection conexao)
    {
        string chaveBase =
            $"{conexao.DataSource}/{conexao.Database}";

        lock (SincronizacaoEstrutura)
        {
            if (BasesValidadas.Contains(chaveBase))
                return;

        // GarantirColuna only adds a column that is absent and never changes one that exists, so
        // editing a definition here has no effect on databases that already have that column.
        GarantirColuna(conexao, "caixa", "valor_conferido",
            "decimal(10,2) DEFAULT NULL");
        GarantirColuna(conexao, "caixa", "divergencia_caixa",
            "decimal(10,2) DEFAULT NULL");
        GarantirColuna(conexao, "caixa", "observacao_divergencia",
            "varchar(255) DEFAULT NULL");
        GarantirColuna(conexao, "vendas", "tipo_pix",
            "varchar(40) DEFAULT NULL");
        // nfce_status has to exist before the UPDATE below writes it. Rows present when the column
        // is added receive 'NAO_SOLICITADA' from its default.
        GarantirColuna(conexao, "vendas", "nfce_status",
            "VARCHAR(30) NOT NULL DEFAULT 'NAO_SOLICITADA'");
        // Derives nfce_status for sales that have a key or a protocol. Protocol
        // 'CONTINGENCIA_OFFLINE' becomes 'CONTINGENCIA', any other non-empty protocol becomes
        // 'AUTORIZADA', and a sale with only chave_nfe keeps its current status. This runs on
        // every migration of the database, not only when the column is new, and it relies on
        // protocolo_nfe and chave_nfe already existing in vendas.
        using (var cmdDiagnosticoNfce = new MySqlCommand(
            @"
UPDATE vendas
SET nfce_status = CASE
    WHEN protocolo_nfe = 'CONTINGENCIA_OFFLINE' THEN 'CONTINGENCIA'
    WHEN IFNULL(protocolo_nfe, '') <> '' THEN 'AUTORIZADA'
    ELSE nfce_status
END
WHERE IFNULL(chave_nfe, '') <> '' OR IFNULL(protocolo_nfe, '') <> ''",
            conexao))
        {
            cmdDiagnosticoNfce.ExecuteNonQuery();
        }
        // The two card slots repeat the same eight columns. Amounts default to 0 and parcelas to
        // 1, so sales that exist when the columns appear read as one installment with zero card
        // values.
        GarantirColuna(conexao, "vendas", "cartao1_valor",
            "DECIMAL(10,2) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "vendas", "cartao1_liquido",
            "DECIMAL(10,2) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "vendas", "cartao1_taxa",
            "DECIMAL(10,2) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "vendas", "cartao1_tipo",
            "VARCHAR(30) NULL");
        GarantirColuna(conexao, "vendas", "cartao1_parcelas",
            "INT NOT NULL DEFAULT 1");
        GarantirColuna(conexao, "vendas", "cartao1_operadora_id",
            "INT NULL");
        GarantirColuna(conexao, "vendas", "cartao1_operadora_nome",
            "VARCHAR(80) NULL");
        GarantirColuna(conexao, "vendas", "cartao1_taxa_percentual",
            "DECIMAL(7,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "vendas", "cartao2_valor",
            "DECIMAL(10,2) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "vendas", "cartao2_liquido",
            "DECIMAL(10,2) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "vendas", "cartao2_taxa",
            "DECIMAL(10,2) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "vendas", "cartao2_tipo",
            "VARCHAR(30) NULL");
        GarantirColuna(conexao, "vendas", "cartao2_parcelas",
            "INT NOT NULL DEFAULT 1");
        GarantirColuna(conexao, "vendas", "cartao2_operadora_id",
            "INT NULL");
        GarantirColuna(conexao, "vendas", "cartao2_operadora_nome",
            "VARCHAR(80) NULL");
        GarantirColuna(conexao, "vendas", "cartao2_taxa_percentual",
            "DECIMAL(7,4) NOT NULL DEFAULT 0");

        // These are added with a default but without NOT NULL, so existing rows get 5.00, 100.00
        // and 100.00, while the taxa_credito columns below stay NULL.
        GarantirColuna(conexao, "configuracoes",
            "desconto_nivel_1", "decimal(5,2) DEFAULT 5.00");
        GarantirColuna(conexao, "configuracoes",
            "desconto_nivel_2", "decimal(5,2) DEFAULT 100.00");
        GarantirColuna(conexao, "configuracoes",
            "desconto_nivel_3", "decimal(5,2) DEFAULT 100.00");
        GarantirColuna(conexao, "configuracoes",
            "taxa_credito_2x", "decimal(5,2) DEFAULT NULL");
        GarantirColuna(conexao, "configuracoes",
            "taxa_credito_3x", "decimal(5,2) DEFAULT NULL");
        GarantirColuna(conexao, "configuracoes",
            "taxa_credito_4x", "decimal(5,2) DEFAULT NULL");
        GarantirColuna(conexao, "configuracoes",
            "taxa_credito_5x", "decimal(5,2) DEFAULT NULL");
        GarantirColuna(conexao, "configuracoes",
            "taxa_credito_6x", "decimal(5,2) DEFAULT NULL");
        GarantirColuna(conexao, "configuracoes",
            "permitir_venda_sem_estoque",
            "TINYINT(1) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "configuracoes",
            "tema_pdv", "VARCHAR(20) NOT NULL DEFAULT 'ATUAL'");
        GarantirColuna(conexao, "configuracoes",
            "enviar_fiado_whatsapp",
            "TINYINT(1) NOT NULL DEFAULT 1");

        GarantirColuna(conexao, "config_fiscal", "ultima_nota",
            "INT NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "config_fiscal", "csc_id_homologacao",
            "VARCHAR(6) NULL");
        GarantirColuna(conexao, "config_fiscal", "csc_token_homologacao",
            "VARCHAR(80) NULL");
        GarantirColuna(conexao, "config_fiscal", "csc_id_producao",
            "VARCHAR(6) NULL");
        GarantirColuna(conexao, "config_fiscal", "csc_token_producao",
            "VARCHAR(80) NULL");
        // These per-environment counters are filled later by SincronizarContadoresNfcePorAmbiente,
        // which GarantirTabelaNumeracaoNfce calls, so they have to be added here first.
        GarantirColuna(conexao, "config_fiscal",
            "nfce_ultima_nota_homologacao",
            "INT NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "config_fiscal",
            "nfce_ultima_nota_producao",
            "INT NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "config_fiscal", "nfe_serie",
            "INT NOT NULL DEFAULT 1");
        GarantirColuna(conexao, "config_fiscal", "nfe_ultima_nota",
            "INT NOT NULL DEFAULT 0");
        // nfe_ambiente defaults to 2. The sync queries pair ambiente 2 with the homologacao
        // counters and ambiente 1 with the producao counters.
        GarantirColuna(conexao, "config_fiscal", "nfe_ambiente",
            "INT NOT NULL DEFAULT 2");
        // The nfe counters have to exist before GarantirEstruturaNfeModelo55 raises them from
        // nfe_saida further down.
        GarantirColuna(conexao, "config_fiscal",
            "nfe_ultima_nota_homologacao",
            "INT NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "config_fiscal",
            "nfe_ultima_nota_producao",
            "INT NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "config_fiscal",
            "nfe_natureza_operacao",
            "VARCHAR(60) NOT NULL DEFAULT 'VENDA DE MERCADORIA'");
        GarantirColuna(conexao, "config_fiscal", "nome_impressora",
            "VARCHAR(255) DEFAULT NULL");
        GarantirColuna(conexao, "config_fiscal", "ibpt_token",
            "VARCHAR(160) DEFAULT NULL");
        GarantirColuna(conexao, "config_fiscal", "ibpt_api_url",
            "VARCHAR(255) DEFAULT NULL");
        // This is the same column that GarantirEstruturaIbsCbs adds, so repeating it costs only
        // the existence lookup.
        GarantirColuna(conexao, "config_fiscal",
            "rtc_ibs_cbs_ativo",
            "TINYINT(1) NOT NULL DEFAULT 0");
        // ativo defaults to 1, so every existing product stays active when the column appears.
        GarantirColuna(conexao, "produtos", "ativo",
            "TINYINT(1) NOT NULL DEFAULT 1");
        GarantirColuna(conexao, "produtos", "permite_desconto",
            "TINYINT(1) NOT NULL DEFAULT 1");
        GarantirColuna(conexao, "produtos", "lote",
            "VARCHAR(60) DEFAULT NULL");
        GarantirColuna(conexao, "produtos", "validade",
            "DATE DEFAULT NULL");
        GarantirColuna(conexao, "produtos",
            "controla_lote_validade",
            "TINYINT(1) NOT NULL DEFAULT 0");
        // plu_balanca has to exist before GarantirEstruturaBalanca builds its unique index on it.
        GarantirColuna(conexao, "produtos", "plu_balanca",
            "VARCHAR(10) NULL");
        GarantirColuna(conexao, "produtos", "validade_dias_balanca",
            "INT NULL");
        GarantirColuna(conexao, "produtos", "setor_balanca",
            "VARCHAR(20) NULL");
        // The fiscal columns from here on repeat GarantirEstruturaIbsCbs, so one base migration
        // prepares products without a separate call to it.
        GarantirColuna(conexao, "produtos", "ibs_cbs_cst",
            "CHAR(3) NULL");
        GarantirColuna(conexao, "produtos", "ibs_cbs_class_trib",
            "CHAR(6) NULL");
        GarantirColuna(conexao, "produtos", "ibs_uf_aliquota",
            "DECIMAL(9,4) NULL");
        GarantirColuna(conexao, "produtos", "ibs_mun_aliquota",
            "DECIMAL(9,4) NULL");
        GarantirColuna(conexao, "produtos", "cbs_aliquota",
            "DECIMAL(9,4) NULL");
        GarantirColuna(conexao, "produtos", "pis_aliquota",
            "DECIMAL(9,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "cofins_aliquota",
            "DECIMAL(9,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "icms_aliquota",
            "DECIMAL(9,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "cst_icms_normal",
            "CHAR(2) NULL");
        GarantirColuna(conexao, "produtos", "icms_aliquota_destino",
            "DECIMAL(9,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "icms_aliquota_interestadual",
            "DECIMAL(9,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "fcp_aliquota_destino",
            "DECIMAL(9,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "icms_reducao_base",
            "DECIMAL(9,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "icms_st_base_retida",
            "DECIMAL(18,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "icms_st_aliquota_retida",
            "DECIMAL(9,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "icms_st_valor_retido",
            "DECIMAL(18,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "fcp_st_base_retida",
            "DECIMAL(18,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "fcp_st_aliquota_retida",
            "DECIMAL(9,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "fcp_st_valor_retido",
            "DECIMAL(18,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "icms_credito_sn_aliquota",
            "DECIMAL(9,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "gtin_tributavel",
            "VARCHAR(14) NULL");
        GarantirColuna(conexao, "produtos", "unidade_tributavel",
            "VARCHAR(6) NULL");
        GarantirColuna(conexao, "produtos", "fator_conversao_tributavel",
            "DECIMAL(18,6) NOT NULL DEFAULT 1");
        GarantirColuna(conexao, "produtos", "cst_ipi", "CHAR(2) NULL");
        GarantirColuna(conexao, "produtos", "ipi_aliquota",
            "DECIMAL(9,4) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "produtos", "codigo_beneficio_fiscal",
            "VARCHAR(10) NULL");
        GarantirColuna(conexao, "produtos", "nve", "VARCHAR(100) NULL");
        GarantirColuna(conexao, "produtos",
            "informacoes_adicionais_fiscais", "VARCHAR(500) NULL");
        GarantirPerfisTributarios(conexao);
        // Later steps depend on these itens_venda columns. PreencherQuantidadesLegadasItensVenda
        // fills quantidade_credito and quantidade_entregue. GarantirEstruturaTrocasGarantias and
        // GarantirEstruturaFiado read the warranty columns. GarantirPrecisaoCamposEstoque widens
        // all the quantities and skips any column it cannot find.
        GarantirColuna(conexao, "itens_venda",
            "quantidade_credito", "DECIMAL(10,3) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "itens_venda",
            "custo_unitario_venda", "DECIMAL(18,6) NULL");
        GarantirColuna(conexao, "itens_venda",
            "quantidade_entregue", "DECIMAL(10,3) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "itens_venda",
            "quantidade_devolvida_garantia", "DECIMAL(10,3) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "itens_venda",
            "data_devolucao_garantia", "DATETIME NULL");
        GarantirColuna(conexao, "itens_venda",
            "motivo_devolucao_garantia", "VARCHAR(255) NULL");
        GarantirColuna(conexao, "itens_venda",
            "cancelado_fiado", "TINYINT(1) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "itens_venda",
            "quantidade_cancelada_fiado", "DECIMAL(10,3) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "itens_venda",
            "data_cancelamento_fiado", "DATETIME NULL");
        GarantirColuna(conexao, "itens_venda",
            "motivo_cancelamento_fiado", "VARCHAR(255) NULL");

        // These are nullable or have a default, so adding them to a table that already has users
        // needs no value per user. logado defaults to 0.
        GarantirColuna(conexao, "usuarios", "senha_hash",
            "VARCHAR(255) NULL");
        GarantirColuna(conexao, "usuarios", "logado",
            "TINYINT(1) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "usuarios", "ultima_maquina",
            "VARCHAR(100) NULL");
        GarantirColuna(conexao, "usuarios", "token_sessao",
            "VARCHAR(80) NULL");
        GarantirColuna(conexao, "usuarios", "sessao_atualizada_em",
            "DATETIME NULL");
        GarantirColuna(conexao, "usuarios", "ativo",
            "TINYINT(1) NOT NULL DEFAULT 1");

        // Later steps read these movimentacoes columns. GarantirEstruturaAuditoriaContasPagar uses
        // id_conta_pagar and origem. The warranty and fiado migrations use id_venda,
        // forma_pagamento, comprovante and status_estorno. GarantirEstruturaFiado also uses
        // id_conta_receber.
        GarantirColuna(conexao, "movimentacoes", "id_venda",
            "BIGINT NULL");
        GarantirColuna(conexao, "movimentacoes", "id_conta_receber",
            "INT NULL");
        GarantirColuna(conexao, "movimentacoes", "origem",
            "VARCHAR(40) NULL");
        GarantirColuna(conexao, "movimentacoes", "id_funcionario_financeiro",
            "BIGINT NULL");
        GarantirColuna(conexao, "movimentacoes", "id_movimento_origem",
            "BIGINT NULL");
        GarantirColuna(conexao, "movimentacoes", "id_conta_pagar",
            "BIGINT NULL");
        GarantirColuna(conexao, "movimentacoes", "forma_pagamento",
            "VARCHAR(30) NULL");
        GarantirColuna(conexao, "movimentacoes", "forma_pagamento_original",
            "VARCHAR(30) NULL");
        GarantirColuna(conexao, "movimentacoes", "comprovante",
            "VARCHAR(120) NULL");
        GarantirColuna(conexao, "movimentacoes", "status_estorno",
            "VARCHAR(20) NULL");

        // funcionario_id and competencia_funcionario have to exist before
        // GarantirIndiceSalarioFuncionario indexes them. caixa_baixa_id, origem_recurso and the
        // payment fields feed GarantirEstruturaAuditoriaContasPagar.
        GarantirColuna(conexao, "contas_pagar", "funcionario_id",
            "INT NULL");
        GarantirColuna(conexao, "contas_pagar", "competencia_funcionario",
            "CHAR(7) NULL");
        GarantirColuna(conexao, "contas_pagar", "funcionario_pagamento_id",
            "BIGINT NULL");
        GarantirColuna(conexao, "contas_pagar", "local_pagamento",
            "VARCHAR(80) NULL");
        GarantirColuna(conexao, "contas_pagar", "data_pagamento",
            "DATETIME NULL");
        GarantirColuna(conexao, "contas_pagar", "forma_pagamento",
            "VARCHAR(40) NULL");
        GarantirColuna(conexao, "contas_pagar", "origem_recurso",
            "VARCHAR(40) NULL");
        GarantirColuna(conexao, "contas_pagar", "obs_pagamento",
            "VARCHAR(255) NULL");
        GarantirColuna(conexao, "contas_pagar", "comprovante_pagamento",
            "VARCHAR(120) NULL");
        GarantirColuna(conexao, "contas_pagar", "usuario_baixa",
            "VARCHAR(80) NULL");
        GarantirColuna(conexao, "contas_pagar", "caixa_baixa_id",
            "INT NULL");
        GarantirColuna(conexao, "contas_pagar", "origem",
            "VARCHAR(30) NULL");
        GarantirColuna(conexao, "contas_pagar", "boleto_linha_digitavel",
            "VARCHAR(48) NULL");
        GarantirColuna(conexao, "contas_pagar", "boleto_codigo_barras",
            "VARCHAR(44) NULL");
        GarantirColuna(conexao, "contas_pagar", "boleto_tipo",
            "VARCHAR(20) NULL");

        // Garante que os campos são grandes o suficiente (mesmo se o banco já existir com o tipo errado)
        GarantirDefinicoesContasPagar(conexao);
        // From here on the calls build whole tables and run data updates.
        // GarantirEstruturaTrocasGarantias has to follow the itens_venda and movimentacoes columns
        // above. GarantirPrecisaoCamposEstoque has to follow GarantirTabelaBaixasEstoque and
        // GarantirTabelaMovimentosEstoque, because it only widens columns it can find.
        GarantirEstruturaTrocasGarantias(conexao);
        GarantirEstruturaAuditoriaContasPagar(conexao);
        GarantirIndiceSalarioFuncionario(conexao);
        // PermissaoService and ProdutoFornecedorService receive the same open connection. What
        // they create is defined in those services.
        PermissaoService.GarantirEstrutura(conexao);
        GarantirTabelaIbpt(conexao);
        GarantirTabelaBaixasEstoque(conexao);
        GarantirTabelaMovimentosEstoque(conexao);
        ProdutoFornecedorService.GarantirEstrutura(conexao);
        LimparCodigosBarrasInternosXml(conexao);
        GarantirPrecisaoCamposEstoque(conexao);
        GarantirCompatibilidadeCamposVendaCadastro(conexao);
        GarantirEstruturaClientes(conexao);

        // The credit steps run in this order: create the tables, add id_item_venda, link credits
        // to sale items, derive item quantities from the linked credits, then cancel credits of
        // cancelled sales. Each step reads what the one before it wrote.
        GarantirTabelasCreditoCliente(conexao);
        GarantirColuna(conexao, "cliente_credito_produtos",
            "id_item_venda", "BIGINT NULL");
        VincularCreditosAosItensVenda(conexao);
        PreencherQuantidadesLegadasItensVenda(conexao);
        // Opens its own transaction and, if it fails, rolls back and rethrows. The rest of this
        // method is then skipped and the database stays unvalidated.
        CorrigirCreditosDeVendasCanceladas(conexao);

        // Tabelas do módulo de crédito em valor
        GarantirTabelasCreditoValorCliente(conexao);
        // Has to follow the config_fiscal counter columns added above, since it fills them.
        GarantirTabelaNumeracaoNfce(conexao);
        GarantirEstruturaNfeModelo55(conexao);
        GarantirEstruturaFuncionarios(conexao);
        GarantirEstruturaEncargosFolha(conexao);
        GarantirEstruturaPontoFuncionario(conexao);
        // GarantirEstruturaFiado runs before GarantirEstruturaEntregas. Fiado sales without an
        // account first get one; then accounts of sales charged on delivery that have nothing paid
        // are cancelled and those sales lose eh_fiado.
        GarantirEstruturaFiado(conexao);
        GarantirEstruturaBalanca(conexao);
        GarantirEstruturaIntegracaoBalancas(conexao);
        GarantirEstruturaEntregas(conexao);
        // Runs after the entregas tables exist. Its behaviour is defined in EntregaService.
        EntregaService.CorrigirEntregasDeVendasCanceladas(conexao);
        // Reached only when every step above returned, so a failed migration is tried again on the
        // next call.
        BasesValidadas.Add(chaveBase);
        }
    }

    /// <summary>
    /// Creates perfis_tributarios with a unique name per profile. An existing table is left as it
    /// is, so a column added to this statement reaches only databases without the table unless it
    /// is also added with GarantirColuna. cst_pis and cst_cofins default to '49' and the rates
    /// default to 0, except the IBS/CBS fields, which stay NULL.
    /// </summary>
    private static void GarantirPerfisTributarios(
        MySqlConnection conexao)
    {
        using var comando = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS perfis_tributarios (
    id INT NOT NULL AUTO_INCREMENT,
    nome VARCHAR(100) NOT NULL,
    cfop VARCHAR(4) NULL,
    icms_origem CHAR(1) NULL,
    csosn CHAR(3) NULL,
    cst_pis CHAR(2) NOT NULL DEFAULT '49',
    pis_aliquota DECIMAL(9,4) NOT NULL DEFAULT 0,
    cst_cofins CHAR(2) NOT NULL DEFAULT '49',
    cofins_aliquota DECIMAL(9,4) NOT NULL DEFAULT 0,
    icms_aliquota DECIMAL(9,4) NOT NULL DEFAULT 0,
    icms_reducao_base DECIMAL(9,4) NOT NULL DEFAULT 0,
    icms_st_base_retida DECIMAL(18,4) NOT NULL DEFAULT 0,
    icms_st_aliquota_retida DECIMAL(9,4) NOT NULL DEFAULT 0,
    icms_st_valor_retido DECIMAL(18,4) NOT NULL DEFAULT 0,
    fcp_st_base_retida DECIMAL(18,4) NOT NULL DEFAULT 0,
    fcp_st_aliquota_retida DECIMAL(9,4) NOT NULL DEFAULT 0,
    fcp_st_valor_retido DECIMAL(18,4) NOT NULL DEFAULT 0,
    icms_credito_sn_aliquota DECIMAL(9,4) NOT NULL DEFAULT 0,
    ibs_cbs_cst CHAR(3) NULL,
    ibs_cbs_class_trib CHAR(6) NULL,
    ibs_uf_aliquota DECIMAL(9,4) NULL,
    ibs_mun_aliquota DECIMAL(9,4) NULL,
    cbs_aliquota DECIMAL(9,4) NULL,
    ativo TINYINT(1) NOT NULL DEFAULT 1,
    PRIMARY KEY (id),
    UNIQUE KEY uk_perfis_tributarios_nome (nome)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci",
            conexao);
        comando.ExecuteNonQuery();
    }

    /// <summary>
    /// Sets codigo_barras to NULL for values that match the whole pattern: INT- followed by exactly
    /// 32 hexadecimal digits. Because of the ^ and $ anchors, a value with 31 digits or with any
    /// text after the 32 digits is left alone. The update runs on every base migration, so such
    /// codes written between runs are cleared by the next run.
    /// </summary>
    private static void LimparCodigosBarrasInternosXml(
        MySqlConnection conexao)
    {
        using var comando = new MySqlCommand(
            @"
UPDATE produtos
SET codigo_barras = NULL
WHERE codigo_barras REGEXP '^INT-[0-9A-Fa-f]{32}$'", conexao);
        comando.ExecuteNonQuery();
    }

    /// <summary>
    /// Only adds movimentacoes.forma_pagamento_original. GarantirEstruturaTrocasGarantias calls it,
    /// and GarantirEstruturaBase adds the same column directly.
    /// </summary>
    public static void GarantirEstruturaRastreamentoEstornos(
        MySqlConnection conexao)
    {
        GarantirColuna(conexao, "movimentacoes",
            "forma_pagamento_original", "VARCHAR(30) NULL");
    }

    /// <summary>
    /// GarantirEstruturaFuncionarios adds the same column with the same definition, so whichever of
    /// the two runs first adds it.
    /// </summary>
    public static void GarantirEstruturaFolhaInssOpcional(
        MySqlConnection conexao)
    {
        // NULL representa configuração legada. TRUE/FALSE substitui o padrão do cargo.
        GarantirColuna(conexao, "funcionarios",
            "descontar_inss", "TINYINT(1) NULL DEFAULT NULL");
    }

    /// <summary>
    /// Creates the delivery table and its status history, brings existing delivery tables up to the
    /// current columns, then rewrites fiado data for sales charged on delivery. The history table
    /// has to be created second because its foreign key references entregas(id). With ON DELETE
    /// CASCADE, deleting a delivery removes its history rows.
    /// </summary>
    public static void GarantirEstruturaEntregas(
        MySqlConnection conexao)
    {
        using (var cmd = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS entregas (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    id_venda BIGINT NULL,
    id_caixa_origem INT NULL,
    id_cliente INT NULL,
    cliente VARCHAR(160) NOT NULL,
    telefone VARCHAR(40) NULL,
    endereco VARCHAR(500) NOT NULL,
    pagamento VARCHAR(240) NULL,
    cobrar_na_entrega TINYINT(1) NOT NULL DEFAULT 0,
    troco_para DECIMAL(10,2) NULL,
    taxa DECIMAL(10,2) NOT NULL DEFAULT 0,
    total DECIMAL(10,2) NOT NULL DEFAULT 0,
    itens_resumo LONGTEXT NULL,
    status VARCHAR(30) NOT NULL DEFAULT 'AGUARDANDO_SEPARACAO',
    entregador VARCHAR(120) NULL,
    observacao VARCHAR(500) NULL,
    motivo_nao_entrega VARCHAR(500) NULL,
    criado_em DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    atualizado_em DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
    saiu_em DATETIME NULL,
    entregue_em DATETIME NULL,
    recebedor_nome VARCHAR(160) NULL,
    recebedor_documento VARCHAR(40) NULL,
    entrega_confirmada_por VARCHAR(100) NULL,
    forma_recebimento VARCHAR(30) NULL,
    valor_recebido DECIMAL(10,2) NOT NULL DEFAULT 0,
    recebido_em DATETIME NULL,
    recebido_por VARCHAR(100) NULL,
    id_caixa_recebimento INT NULL,
    id_movimentacao_recebimento BIGINT NULL,
    criado_por_id INT NULL,
    criado_por VARCHAR(100) NULL,
    INDEX ix_entregas_status_data (status, criado_em),
    INDEX ix_entregas_cliente (cliente),
    INDEX ix_entregas_venda (id_venda)
)",
            conexao))
        {
            cmd.ExecuteNonQuery();
        }

        using var historico = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS entregas_historico (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    entrega_id BIGINT NOT NULL,
    status_anterior VARCHAR(30) NULL,
    status_novo VARCHAR(30) NOT NULL,
    observacao VARCHAR(500) NULL,
    usuario_id INT NULL,
    usuario VARCHAR(100) NULL,
    entregador VARCHAR(120) NULL,
    recebedor_nome VARCHAR(160) NULL,
    recebedor_documento VARCHAR(40) NULL,
    criado_em DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    INDEX ix_entregas_historico_entrega (entrega_id, criado_em),
    CONSTRAINT fk_entregas_historico_entrega
        FOREIGN KEY (entrega_id) REFERENCES entregas(id)
        ON DELETE CASCADE
)",
            conexao);
        historico.ExecuteNonQuery();

        // CREATE TABLE IF NOT EXISTS does not touch an existing table, so columns that an existing
        // entregas may lack are added one by one here.
        GarantirColuna(conexao, "entregas", "id_venda", "BIGINT NULL");
        GarantirColuna(conexao, "entregas", "id_caixa_origem", "INT NULL");
        GarantirColuna(conexao, "entregas", "cobrar_na_entrega",
            "TINYINT(1) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "entregas", "troco_para",
            "DECIMAL(10,2) NULL");
        // Widens pagamento to at least VARCHAR(240). A longer VARCHAR is kept, and a column of
        // another type is converted.
        GarantirTamanhoVarchar(conexao, "entregas", "pagamento", 240, "NULL");
        GarantirColuna(conexao, "entregas", "recebedor_nome",
            "VARCHAR(160) NULL");
        GarantirColuna(conexao, "entregas", "recebedor_documento",
            "VARCHAR(40) NULL");
        GarantirColuna(conexao, "entregas", "entrega_confirmada_por",
            "VARCHAR(100) NULL");
        GarantirColuna(conexao, "entregas", "forma_recebimento",
            "VARCHAR(30) NULL");
        GarantirColuna(conexao, "entregas", "valor_recebido",
            "DECIMAL(10,2) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "entregas", "recebido_em", "DATETIME NULL");
        GarantirColuna(conexao, "entregas", "recebido_por",
            "VARCHAR(100) NULL");
        GarantirColuna(conexao, "entregas", "id_caixa_recebimento",
            "INT NULL");
        GarantirColuna(conexao, "entregas", "id_movimentacao_recebimento",
            "BIGINT NULL");
        GarantirColuna(conexao, "entregas_historico", "entregador",
            "VARCHAR(120) NULL");
        GarantirColuna(conexao, "entregas_historico", "recebedor_nome",
            "VARCHAR(160) NULL");
        GarantirColuna(conexao, "entregas_historico", "recebedor_documento",
            "VARCHAR(40) NULL");

        // Cancels pending accounts receivable of sales whose delivery collects the payment, as
        // long as nothing was paid. The description keeps its text and gains a suffix, or starts
        // from 'Venda <id>' when empty: sale 42 with an empty description becomes 'Venda 42 |
        // Convertida para recebimento na entrega'. The 'Pendente' filter keeps a cancelled account
        // from matching again, so the suffix is added only once.
        using var corrigirFiadoAntigo = new MySqlCommand(
            @"
UPDATE contas_receber c
INNER JOIN entregas e ON e.id_venda = c.id_venda
SET c.status = 'Cancelado',
    c.descricao = CONCAT(COALESCE(NULLIF(c.descricao, ''), CONCAT('Venda ', c.id_venda)),
                         ' | Convertida para recebimento na entrega')
WHERE e.cobrar_na_entrega = 1
  AND c.status = 'Pendente'
  AND IFNULL(c.valor_pago, 0) = 0",
            conexao);
        corrigirFiadoAntigo.ExecuteNonQuery();

        // Clears eh_fiado on those sales unless some account of the sale already has a payment, in
        // which case the sale stays fiado. The NOT EXISTS ignores account status, so accounts
        // cancelled just above still count if they carry a payment.
        using var corrigirVendaFiada = new MySqlCommand(
            @"
UPDATE vendas v
INNER JOIN entregas e ON e.id_venda = v.id
SET v.eh_fiado = 0
WHERE e.cobrar_na_entrega = 1
  AND NOT EXISTS (
      SELECT 1 FROM contas_receber c
      WHERE c.id_venda = v.id AND IFNULL(c.valor_pago, 0) > 0
  )",
            conexao);
        corrigirVendaFiada.ExecuteNonQuery();
    }

    /// <summary>
    /// Creates the scale settings as a single row with id 1, the barcode layout table with one
    /// seeded layout, and a unique index on produtos.plu_balanca. INSERT IGNORE on the primary key
    /// turns the settings insert into a no-op once row 1 exists. The layout insert fires only while
    /// the table is empty, so deleting every layout brings the seed back on the next run.
    /// </summary>
    private static void GarantirEstruturaBalanca(
        MySqlConnection conexao)
    {
        using (var cmd = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS balanca_configuracao (
    id TINYINT NOT NULL PRIMARY KEY,
    etiqueta_ativa TINYINT(1) NOT NULL DEFAULT 1,
    fallback_id_legado TINYINT(1) NOT NULL DEFAULT 1,
    serial_ativa TINYINT(1) NOT NULL DEFAULT 1,
    porta_serial VARCHAR(30) NOT NULL DEFAULT 'COM3',
    baud_rate INT NOT NULL DEFAULT 9600,
    paridade VARCHAR(20) NOT NULL DEFAULT 'None',
    data_bits INT NOT NULL DEFAULT 8,
    stop_bits VARCHAR(20) NOT NULL DEFAULT 'One',
    protocolo_serial VARCHAR(40) NOT NULL DEFAULT '5_DIGITOS_GRAMAS'
)",
            conexao))
        {
            cmd.ExecuteNonQuery();
        }

        using (var cmd = new MySqlCommand(
            @"
INSERT IGNORE INTO balanca_configuracao
    (id, etiqueta_ativa, fallback_id_legado, serial_ativa, porta_serial, baud_rate, paridade, data_bits, stop_bits, protocolo_serial)
VALUES
    (1, 1, 1, 1, 'COM3', 9600, 'None', 8, 'One', '5_DIGITOS_GRAMAS')",
            conexao))
        {
            cmd.ExecuteNonQuery();
        }

        using (var cmd = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS balanca_layout (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    nome VARCHAR(100) NOT NULL,
    ativo TINYINT(1) NOT NULL DEFAULT 1,
    prefixos VARCHAR(100) NOT NULL DEFAULT '2',
    tamanho_codigo INT NOT NULL DEFAULT 13,
    produto_inicio INT NOT NULL DEFAULT 2,
    produto_tamanho INT NOT NULL DEFAULT 4,
    tipo_conteudo VARCHAR(10) NOT NULL DEFAULT 'PRECO',
    valor_inicio INT NOT NULL DEFAULT 8,
    valor_tamanho INT NOT NULL DEFAULT 5,
    casas_decimais INT NOT NULL DEFAULT 2,
    validar_dv TINYINT(1) NOT NULL DEFAULT 0,
    prioridade INT NOT NULL DEFAULT 100
)",
            conexao))
        {
            cmd.ExecuteNonQuery();
        }

        // The seeded row sets its own values, which differ from the column defaults: prefix '29',
        // product start 3 and length 4, value start 7 and length 6, 2 decimals and validar_dv on.
        using (var cmd = new MySqlCommand(
            @"
INSERT INTO balanca_layout
    (nome, ativo, prefixos, tamanho_codigo, produto_inicio, produto_tamanho,
     tipo_conteudo, valor_inicio, valor_tamanho, casas_decimais, validar_dv, prioridade)
SELECT
    'Etiqueta balança (29PPPPVVVVVVD)', 1, '29', 13, 3, 4,
    'PRECO', 7, 6, 2, 1, 100
WHERE NOT EXISTS (SELECT 1 FROM balanca_layout)",
            conexao))
        {
            cmd.ExecuteNonQuery();
        }

        // Builds the unique PLU index only when information_schema shows no index of that name. A
        // MySQL unique index accepts many NULLs, so products without a PLU do not conflict, while
        // two products with the same PLU make the CREATE fail.
        using (var verificarIndice = new MySqlCommand(
            @"
SELECT COUNT(*)
FROM information_schema.STATISTICS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = 'produtos'
  AND INDEX_NAME = 'uk_produtos_plu_balanca'",
            conexao))
        {
            if (Convert.ToInt32(verificarIndice.ExecuteScalar()) == 0)
            {
                using var indice = new MySqlCommand(
                    "CREATE UNIQUE INDEX uk_produtos_plu_balanca ON produtos (plu_balanca)",
                    conexao);
                indice.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Creates the equipment table, widens formato_arquivo when an existing table has it shorter
    /// than 40 characters, and creates the sync log. The log's foreign key needs
    /// balanca_equipamento to exist first, and its rows are deleted together with their equipment.
    /// </summary>
    private static void GarantirEstruturaIntegracaoBalancas(
        MySqlConnection conexao)
    {
        using (var cmd = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS balanca_equipamento (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    nome VARCHAR(80) NOT NULL,
    fabricante VARCHAR(60) NOT NULL DEFAULT 'GENERICA',
    modelo VARCHAR(80) NULL,
    modo VARCHAR(20) NOT NULL DEFAULT 'ETIQUETA',
    ativo TINYINT(1) NOT NULL DEFAULT 1,
    ip VARCHAR(120) NULL,
    porta INT NULL,
    pasta_arquivo VARCHAR(500) NULL,
    formato_arquivo VARCHAR(40) NOT NULL DEFAULT 'CSV',
    separador VARCHAR(5) NOT NULL DEFAULT ';',
    incluir_cabecalho TINYINT(1) NOT NULL DEFAULT 1,
    encoding_nome VARCHAR(30) NOT NULL DEFAULT 'UTF-8',
    template_linha TEXT NULL,
    ultima_sincronizacao DATETIME NULL,
    ultima_mensagem VARCHAR(500) NULL
)",
            conexao))
        {
            cmd.ExecuteNonQuery();
        }

        // An existing VARCHAR(20) reports 20 and is rewritten as VARCHAR(40) NOT NULL DEFAULT
        // 'CSV'. A length of 40 or more is left alone.
        using (var verificarFormato = new MySqlCommand(
            @"
SELECT IFNULL(CHARACTER_MAXIMUM_LENGTH, 0)
FROM information_schema.COLUMNS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = 'balanca_equipamento'
  AND COLUMN_NAME = 'formato_arquivo'",
            conexao))
        {
            if (Convert.ToInt32(verificarFormato.ExecuteScalar()) < 40)
            {
                using var ampliarFormato = new MySqlCommand(
                    "ALTER TABLE balanca_equipamento MODIFY formato_arquivo VARCHAR(40) NOT NULL DEFAULT 'CSV'",
                    conexao);
                ampliarFormato.ExecuteNonQuery();
            }
        }

        using var historico = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS balanca_sincronizacao (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    balanca_id INT NOT NULL,
    data_hora DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    operacao VARCHAR(30) NOT NULL,
    sucesso TINYINT(1) NOT NULL DEFAULT 0,
    quantidade_produtos INT NOT NULL DEFAULT 0,
    mensagem VARCHAR(1000) NULL,
    usuario VARCHAR(80) NULL,
    INDEX ix_balanca_sincronizacao_data (balanca_id, data_hora),
    CONSTRAINT fk_balanca_sincronizacao_equipamento
        FOREIGN KEY (balanca_id) REFERENCES balanca_equipamento(id)
        ON DELETE CASCADE
)",
            conexao);
        historico.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds address and registration columns to cliente, widens email, normalizes the two blocking
    /// flags and the document numbers, then tries to make cpf and cnpj unique. The document cleanup
    /// has to come before the index attempts, because blank strings count as duplicates while NULLs
    /// do not.
    /// </summary>
    private static void GarantirEstruturaClientes(
        MySqlConnection conexao)
    {
        GarantirColuna(conexao, "cliente", "endereco_numero",
            "VARCHAR(15) NULL");
        GarantirColuna(conexao, "cliente", "endereco_complemento",
            "VARCHAR(80) NULL");
        GarantirColuna(conexao, "cliente", "inscricao_estadual",
            "VARCHAR(20) NULL");
        // indicador_ie defaults to 9, so existing clients get 9 when the column is added.
        GarantirColuna(conexao, "cliente", "indicador_ie",
            "TINYINT NOT NULL DEFAULT 9");
        GarantirColuna(conexao, "cliente", "cod_ibge",
            "VARCHAR(7) NULL");

        // Widens email to VARCHAR(254) when it is shorter. A VARCHAR(100) reports 100 and is
        // rewritten; 254 or more is left as it is.
        using (var comando = new MySqlCommand(
            @"
SELECT IFNULL(CHARACTER_MAXIMUM_LENGTH, 0)
FROM information_schema.COLUMNS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = 'cliente'
  AND COLUMN_NAME = 'email'",
            conexao))
        {
            int tamanho = Convert.ToInt32(comando.ExecuteScalar());
            if (tamanho < 254)
            {
                using var ampliarEmail = new MySqlCommand(
                    "ALTER TABLE cliente MODIFY email VARCHAR(254) NULL",
                    conexao);
                ampliarEmail.ExecuteNonQuery();
            }
        }

        // Rewrites bloqueado and desbloqueado as opposite 'Sim'/'Não' values. SIM, S, 1 or TRUE in
        // bloqueado, after trimming and uppercasing, means blocked; anything else means not
        // blocked. desbloqueado never keeps its own value. MySQL applies single-table SET
        // assignments left to right, so the second CASE reads the new bloqueado, which gives the
        // same answer. The BINARY comparisons make the filter exact, so values like 'sim' or 'Nao'
        // are rewritten, and so are rows where both columns hold the same word.
        using (var normalizarBloqueio = new MySqlCommand(
            @"
UPDATE cliente
SET bloqueado = CASE
        WHEN UPPER(TRIM(IFNULL(bloqueado, ''))) IN ('SIM', 'S', '1', 'TRUE') THEN 'Sim'
        ELSE 'Não'
    END,
    desbloqueado = CASE
        WHEN UPPER(TRIM(IFNULL(bloqueado, ''))) IN ('SIM', 'S', '1', 'TRUE') THEN 'Não'
        ELSE 'Sim'
    END
WHERE NOT (BINARY bloqueado = BINARY 'Sim' OR BINARY bloqueado = BINARY 'Não')
   OR NOT (BINARY desbloqueado = BINARY 'Sim' OR BINARY desbloqueado = BINARY 'Não')
   OR BINARY desbloqueado = BINARY bloqueado",
            conexao))
        {
            normalizarBloqueio.ExecuteNonQuery();
        }

        // Trims cpf and cnpj and turns empty or whitespace-only values into NULL: ' 123 ' becomes
        // '123' and '  ' becomes NULL. There is no WHERE, so every client row is rewritten on each
        // run.
        using (var normalizarDocumentos = new MySqlCommand(
            @"
UPDATE cliente
SET cpf = NULLIF(TRIM(IFNULL(cpf, '')), ''),
    cnpj = NULLIF(TRIM(IFNULL(cnpj, '')), '')",
            conexao))
        {
            normalizarDocumentos.ExecuteNonQuery();
        }

        GarantirIndiceUnicoDocumentoCliente(conexao, "cpf", "uk_cliente_cpf");
        GarantirIndiceUnicoDocumentoCliente(conexao, "cnpj", "uk_cliente_cnpj");
    }

    /// <summary>
    /// Adds a unique key on one cliente document column, but only when the key is absent and no
    /// non-NULL value repeats. The names are checked first because they go into the SQL text inside
    /// backticks rather than as parameters.
    /// </summary>
    private static void GarantirIndiceUnicoDocumentoCliente(
        MySqlConnection conexao,
        string coluna,
        string indice)
    {
        if (!NomeSqlSeguro(coluna) || !NomeSqlSeguro(indice))
            throw new ArgumentException("Nome de coluna ou índice inválido para clientes.");

        using (var comando = new MySqlCommand(
            @"
SELECT COUNT(*)
FROM information_schema.STATISTICS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = 'cliente'
  AND INDEX_NAME = @indice",
            conexao))
        {
            comando.Parameters.AddWithValue("@indice", indice);
            // An existing index of that name ends the method, whatever columns it covers.
            if (Convert.ToInt32(comando.ExecuteScalar()) > 0)
                return;
        }

        // Counts values that occur more than once among non-NULL rows; two clients with the same
        // cpf give 1. When duplicates exist the method returns without creating the index, and the
        // next migration run checks again.
        using (var comando = new MySqlCommand(
            $@"
SELECT COUNT(*)
FROM (
    SELECT `{coluna}`
    FROM cliente
    WHERE `{coluna}` IS NOT NULL
    GROUP BY `{coluna}`
    HAVING COUNT(*) > 1
) duplicados",
            conexao))
        {
            // Não tenta criar a unicidade quando já existem registros conflitantes.
            if (Convert.ToInt32(comando.ExecuteScalar()) > 0)
                return;
        }

        using var criarIndice = new MySqlCommand(
            $"ALTER TABLE cliente ADD UNIQUE KEY `{indice}` (`{coluna}`)",
            conexao);
        criarIndice.ExecuteNonQuery();
    }

    /// <summary>
    /// Creates ibpt_tributos, then normalizes its rates. The unique key spans codigo, tabela,
    /// excecao and chave, and the last three default to '' or '0' rather than NULL. Rows that omit
    /// them therefore still collide on the key, which NULL values would not.
    /// </summary>
    public static void GarantirTabelaIbpt(MySqlConnection conexao)
    {
        using var comando = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS ibpt_tributos (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    codigo VARCHAR(20) NOT NULL,
    excecao VARCHAR(10) NOT NULL DEFAULT '',
    tabela VARCHAR(5) NOT NULL DEFAULT '0',
    descricao VARCHAR(500) NULL,
    aliquota_nacional DECIMAL(10,4) NOT NULL DEFAULT 0,
    aliquota_importado DECIMAL(10,4) NOT NULL DEFAULT 0,
    aliquota_estadual DECIMAL(10,4) NOT NULL DEFAULT 0,
    aliquota_municipal DECIMAL(10,4) NOT NULL DEFAULT 0,
    vigencia_inicio DATE NULL,
    vigencia_fim DATE NULL,
    chave VARCHAR(80) NOT NULL DEFAULT '',
    versao VARCHAR(30) NULL,
    fonte VARCHAR(120) NULL,
    data_importacao DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UNIQUE KEY uk_ibpt_codigo_tabela_ex_chave (codigo, tabela, excecao, chave),
    KEY idx_ibpt_codigo (codigo),
    KEY idx_ibpt_vigencia (vigencia_inicio, vigencia_fim)
)",
            conexao);
        comando.ExecuteNonQuery();

        NormalizarAliquotasIbpt(conexao);
    }

    /// <summary>
    /// Each pass divides only the values above 100: 4500 becomes 45 in one pass, and 500000 needs
    /// two passes (5000, then 50). The WHERE limits the row count to rows that still hold a value
    /// above 100.
    /// </summary>
    private static void NormalizarAliquotasIbpt(MySqlConnection conexao)
    {
        // Divide por 100 as alíquotas acima de 100, repetindo no máximo quatro vezes.
        for (int i = 0; i < 4; i++)
        {
            using var comando = new MySqlCommand(
                @"
UPDATE ibpt_tributos
SET aliquota_nacional = CASE WHEN aliquota_nacional > 100 THEN aliquota_nacional / 100 ELSE aliquota_nacional END,
    aliquota_importado = CASE WHEN aliquota_importado > 100 THEN aliquota_importado / 100 ELSE aliquota_importado END,
    aliquota_estadual = CASE WHEN aliquota_estadual > 100 THEN aliquota_estadual / 100 ELSE aliquota_estadual END,
    aliquota_municipal = CASE WHEN aliquota_municipal > 100 THEN aliquota_municipal / 100 ELSE aliquota_municipal END
WHERE aliquota_nacional > 100
   OR aliquota_importado > 100
   OR aliquota_estadual > 100
   OR aliquota_municipal > 100",
                conexao);

            // A count of 0 means no row still has a rate above 100, so further passes would change
            // nothing.
            if (comando.ExecuteNonQuery() == 0)
                break;
        }
    }

    /// <summary>
    /// Creates estoque_baixas with quantities as DECIMAL(18,3). On an existing table,
    /// GarantirPrecisaoCamposEstoque widens those three columns later in GarantirEstruturaBase.
    /// </summary>
    private static void GarantirTabelaBaixasEstoque(
        MySqlConnection conexao)
    {
        using var comando = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS estoque_baixas (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    id_produto INT NOT NULL,
    codigo_barras VARCHAR(80) NULL,
    descricao_produto VARCHAR(255) NOT NULL,
    unidade VARCHAR(20) NULL,
    quantidade DECIMAL(18,3) NOT NULL DEFAULT 0,
    estoque_anterior DECIMAL(18,3) NOT NULL DEFAULT 0,
    estoque_atual DECIMAL(18,3) NOT NULL DEFAULT 0,
    motivo VARCHAR(255) NOT NULL,
    usuario VARCHAR(100) NULL,
    data_hora DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY idx_baixas_produto (id_produto),
    KEY idx_baixas_data (data_hora),
    KEY idx_baixas_usuario (usuario)
)",
            conexao);
        comando.ExecuteNonQuery();
    }

    /// <summary>
    /// Creates estoque_movimentos. The nullable id_venda, id_item_venda and id_credito_produto
    /// columns let a movement point at a sale, a sale item or a product credit.
    /// </summary>
    private static void GarantirTabelaMovimentosEstoque(
        MySqlConnection conexao)
    {
        using var comando = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS estoque_movimentos (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    id_produto INT NOT NULL,
    descricao_produto VARCHAR(255) NOT NULL,
    tipo VARCHAR(40) NOT NULL,
    quantidade DECIMAL(18,3) NOT NULL DEFAULT 0,
    estoque_anterior DECIMAL(18,3) NOT NULL DEFAULT 0,
    estoque_atual DECIMAL(18,3) NOT NULL DEFAULT 0,
    origem VARCHAR(40) NOT NULL,
    id_venda BIGINT NULL,
    id_item_venda BIGINT NULL,
    id_credito_produto BIGINT NULL,
    usuario VARCHAR(100) NULL,
    observacao VARCHAR(255) NULL,
    data_movimento DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY idx_estoque_mov_produto (id_produto),
    KEY idx_estoque_mov_venda (id_venda),
    KEY idx_estoque_mov_data (data_movimento)
)",
            conexao);
        comando.ExecuteNonQuery();
    }

    /// <summary>
    /// Moves the nfce_numeracao unique key from (serie, numero) to (ambiente, serie, numero), so
    /// the same series and number can be reserved once per environment. The steps have to run in
    /// order: fill NULL ambientes, make the column NOT NULL, then rebuild the index.
    /// </summary>
    private static void GarantirIndiceNumeracaoNfcePorAmbiente(
        MySqlConnection conexao)
    {
        // Preenche o ambiente dos registros anteriores antes de trocar o índice.
        using (var comando = new MySqlCommand(
            @"
UPDATE nfce_numeracao
SET ambiente = COALESCE((SELECT ambiente FROM config_fiscal WHERE id = 1), 2)
WHERE ambiente IS NULL",
            conexao))
        {
            // Rows with no ambiente take the value from config_fiscal row 1, or 2 when that row or
            // its ambiente is NULL.
            comando.ExecuteNonQuery();
        }

        // Done after the fill above. With a NULL still present, changing the column to NOT NULL
        // would fail or turn that NULL into 0, depending on the SQL mode. The statement is issued
        // on every run, even when the column is already NOT NULL.
        using (var comando = new MySqlCommand(
            @"ALTER TABLE nfce_numeracao MODIFY ambiente INT NOT NULL",
            conexao))
        {
            comando.ExecuteNonQuery();
        }

        // GROUP_CONCAT lists the key's columns in key order, e.g. 'serie,numero' for the key
        // created with the table. With no such key it yields NULL, which reaches C# as DBNull,
        // whose ToString is empty, so the ADD branch runs. Any other column list is dropped and
        // re-added in one ALTER.
        using (var verificar = new MySqlCommand(
            @"
SELECT GROUP_CONCAT(COLUMN_NAME ORDER BY SEQ_IN_INDEX SEPARATOR ',')
FROM information_schema.STATISTICS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = 'nfce_numeracao'
  AND INDEX_NAME = 'uk_nfce_numeracao_serie_numero'",
            conexao))
        {
            string colunasIndice = verificar.ExecuteScalar()?.ToString() ?? string.Empty;
            if (string.Equals(colunasIndice, "ambiente,serie,numero",
                StringComparison.OrdinalIgnoreCase))
                return;

            using var alterar = new MySqlCommand(
                string.IsNullOrWhiteSpace(colunasIndice)
                    ? "ALTER TABLE nfce_numeracao ADD UNIQUE KEY uk_nfce_numeracao_serie_numero (ambiente, serie, numero)"
                    : @"ALTER TABLE nfce_numeracao
                    DROP INDEX uk_nfce_numeracao_serie_numero,
                    ADD UNIQUE KEY uk_nfce_numeracao_serie_numero (ambiente, serie, numero)",
                conexao);
            alterar.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Raises each environment's nfce counter in config_fiscal row 1 to the largest of three
    /// values: its current value, the older ultima_nota when the configured ambiente matches, and
    /// the highest number reserved for that environment. With ambiente 2, ultima_nota 150, a
    /// homologacao counter of 0 and 148 reserved in environment 2, the homologacao counter becomes
    /// 150. GREATEST keeps the counters from going down, so a rerun changes nothing.
    /// </summary>
    private static void SincronizarContadoresNfcePorAmbiente(
        MySqlConnection conexao)
    {
        using var comando = new MySqlCommand(
            @"
UPDATE config_fiscal
SET nfce_ultima_nota_homologacao = GREATEST(
        IFNULL(nfce_ultima_nota_homologacao, 0),
        IF(ambiente = 2, IFNULL(ultima_nota, 0), 0),
        IFNULL((SELECT MAX(numero) FROM nfce_numeracao WHERE ambiente = 2), 0)
    ),
    nfce_ultima_nota_producao = GREATEST(
        IFNULL(nfce_ultima_nota_producao, 0),
        IF(ambiente = 1, IFNULL(ultima_nota, 0), 0),
        IFNULL((SELECT MAX(numero) FROM nfce_numeracao WHERE ambiente = 1), 0)
    )
WHERE id = 1",
            conexao);
        comando.ExecuteNonQuery();
    }

    /// <summary>
    /// Widens stock and item quantities to at least 15 integer digits and 3 decimals. Each entry
    /// passes the full trailing definition because MODIFY COLUMN replaces the whole definition.
    /// produtos.estoque gets only DEFAULT 0 and stays nullable, while itens_venda.quantidade gets
    /// NOT NULL with no default.
    /// </summary>
    private static void GarantirPrecisaoCamposEstoque(
        MySqlConnection conexao)
    {
        GarantirPrecisaoDecimal(conexao, "produtos", "estoque", 18, 3,
            "DEFAULT 0");
        GarantirPrecisaoDecimal(conexao, "estoque_baixas", "quantidade", 18, 3,
            "NOT NULL DEFAULT 0");
        GarantirPrecisaoDecimal(conexao, "estoque_baixas", "estoque_anterior", 18, 3,
            "NOT NULL DEFAULT 0");
        GarantirPrecisaoDecimal(conexao, "estoque_baixas", "estoque_atual", 18, 3,
            "NOT NULL DEFAULT 0");
        GarantirPrecisaoDecimal(conexao, "estoque_movimentos", "quantidade", 18, 3,
            "NOT NULL DEFAULT 0");
        GarantirPrecisaoDecimal(conexao, "estoque_movimentos", "estoque_anterior", 18, 3,
            "NOT NULL DEFAULT 0");
        GarantirPrecisaoDecimal(conexao, "estoque_movimentos", "estoque_atual", 18, 3,
            "NOT NULL DEFAULT 0");
        GarantirPrecisaoDecimal(conexao, "itens_venda", "quantidade", 18, 3,
            "NOT NULL");
        GarantirPrecisaoDecimal(conexao, "itens_venda", "quantidade_credito", 18, 3,
            "NOT NULL DEFAULT 0");
        GarantirPrecisaoDecimal(conexao, "itens_venda", "quantidade_entregue", 18, 3,
            "NOT NULL DEFAULT 0");
        GarantirPrecisaoDecimal(conexao, "itens_venda", "quantidade_devolvida_garantia", 18, 3,
            "NOT NULL DEFAULT 0");
        GarantirPrecisaoDecimal(conexao, "itens_venda", "quantidade_cancelada_fiado", 18, 3,
            "NOT NULL DEFAULT 0");
    }

    /// <summary>
    /// Raises itens_venda.nome_produto to at least VARCHAR(255) and produtos.categoria to at least
    /// VARCHAR(50). Columns that are already VARCHAR and long enough are left alone.
    /// </summary>
    private static void GarantirCompatibilidadeCamposVendaCadastro(
        MySqlConnection conexao)
    {
        GarantirTamanhoVarchar(conexao, "itens_venda", "nome_produto",
            255, "NULL");
        GarantirTamanhoVarchar(conexao, "produtos", "categoria",
            50, "NULL");
    }

    /// <summary>
    /// Changes a column to DECIMAL(precisao, escala) unless its current type already holds as many
    /// integer digits and decimals. The current precision and scale come from information_schema. A
    /// column that does not exist returns without change. A column whose precision or scale reads
    /// NULL, such as a VARCHAR, counts as 0 and is therefore converted. definicaoComplementar is
    /// appended exactly as given.
    /// </summary>
    private static void GarantirPrecisaoDecimal(
        MySqlConnection conexao,
        string tabela,
        string coluna,
        int precisao,
        int escala,
        string definicaoComplementar)
    {
        if (!NomeSqlSeguro(tabela) || !NomeSqlSeguro(coluna))
            throw new ArgumentException("Nome de tabela ou coluna invalido para migracao.");

        int precisaoAtual;
        int escalaAtual;

        using (var cmd = new MySqlCommand(
            @"
SELECT NUMERIC_PRECISION, NUMERIC_SCALE
FROM information_schema.COLUMNS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = @tabela
  AND COLUMN_NAME = @coluna
LIMIT 1",
            conexao))
        {
            cmd.Parameters.AddWithValue("@tabela", tabela);
            cmd.Parameters.AddWithValue("@coluna", coluna);

            using (var reader = cmd.ExecuteReader())
            {
                // No row means the column does not exist in this database, so nothing is changed.
                if (!reader.Read()) return;
                precisaoAtual = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
                escalaAtual = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1));
            }
        }

        // The required integer digits are precisao minus escala, which is 15 for DECIMAL(18,3). A
        // DECIMAL(10,3) column, with 7 integer digits, is altered; a DECIMAL(20,4) column, with 16
        // and 4, is kept. A column is never narrowed.
        if (PossuiCapacidadeDecimal(
            precisaoAtual, escalaAtual,
            precisao - escala, escala))
            return;

        // MODIFY COLUMN rewrites the whole column definition, so any NOT NULL, default or comment
        // not present in definicaoComplementar is dropped.
        using var alterar = new MySqlCommand(
            $"ALTER TABLE `{tabela}` MODIFY COLUMN `{coluna}` " +
            $"DECIMAL({precisao},{escala}) {definicaoComplementar}",
            conexao);
        alterar.ExecuteNonQuery();
    }

    /// <summary>
    /// Makes a column a VARCHAR of at least tamanhoMinimo characters. It returns when the column
    /// does not exist or is already a VARCHAR that long; otherwise it rewrites the column as
    /// VARCHAR(tamanhoMinimo) followed by definicaoComplementar. A CHAR(50) or TEXT column is
    /// converted even when it holds more, while a VARCHAR(300) stays as it is when 240 is asked
    /// for.
    /// </summary>
    private static void GarantirTamanhoVarchar(MySqlConnection conexao,
        string tabela, string coluna, int tamanhoMinimo,
        string definicaoComplementar)
    {
        if (!NomeSqlSeguro(tabela) || !NomeSqlSeguro(coluna)
            || tamanhoMinimo <= 0)
            throw new ArgumentException(
                "Nome de tabela, coluna ou tamanho invalido para migracao.");

        string tipoAtual; long tamanhoAtual;
        using (var cmd = new MySqlCommand(
            @"
SELECT DATA_TYPE, IFNULL(CHARACTER_MAXIMUM_LENGTH, 0)
FROM information_schema.COLUMNS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = @tabela
  AND COLUMN_NAME = @coluna
LIMIT 1", conexao))
        {
            cmd.Parameters.AddWithValue("@tabela", tabela);
            cmd.Parameters.AddWithValue("@coluna", coluna);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) return;
            tipoAtual = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
            tamanhoAtual = reader.IsDBNull(1) ? 0
                : Convert.ToInt64(reader.GetValue(1));
        }
        if (string.Equals(tipoAtual, "varchar",
            StringComparison.OrdinalIgnoreCase) && tamanhoAtual >= tamanhoMinimo)
            return;
        using var alterar = new MySqlCommand(
            $"ALTER TABLE `{tabela}` MODIFY COLUMN `{coluna}` " +
            $"VARCHAR({tamanhoMinimo}) {definicaoComplementar}", conexao);
        alterar.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns true when DECIMAL(precisaoAtual, escalaAtual) has at least the required decimals and
    /// integer digits. For (10, 3) against 15 and 3, the scale of 3 is enough but 10 - 3 = 7
    /// integer digits is not, so the result is false. It does no database access.
    /// </summary>
    internal static bool PossuiCapacidadeDecimal(
        int precisaoAtual,
        int escalaAtual,
        int digitosInteirosMinimos,
        int casasDecimaisMinimas)
    {
        return escalaAtual >= casasDecimaisMinimas &&
            precisaoAtual - escalaAtual >= digitosInteirosMinimos;
    }

    /// <summary>
    /// Creates the product-credit table and its movement log. id_item_venda is not part of this
    /// statement; GarantirEstruturaBase adds it right after this call.
    /// </summary>
    private static void GarantirTabelasCreditoCliente(
        MySqlConnection conexao)
    {
        using (var comando = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS cliente_credito_produtos (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    id_cliente INT NOT NULL,
    nome_cliente VARCHAR(150) NOT NULL,
    id_produto INT NOT NULL,
    produto VARCHAR(255) NOT NULL,
    unidade VARCHAR(20) NULL,
    quantidade_original DECIMAL(10,3) NOT NULL DEFAULT 0,
    quantidade_retirada DECIMAL(10,3) NOT NULL DEFAULT 0,
    saldo DECIMAL(10,3) NOT NULL DEFAULT 0,
    valor_unitario DECIMAL(10,2) NOT NULL DEFAULT 0,
    id_venda_origem BIGINT NULL,
    status VARCHAR(20) NOT NULL DEFAULT 'ABERTO',
    observacao VARCHAR(255) NULL,
    data_criacao DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    data_atualizacao DATETIME NULL,
    KEY idx_credito_cliente_status (id_cliente, status),
    KEY idx_credito_produto (id_produto),
    KEY idx_credito_venda (id_venda_origem)
)",
            conexao))
        {
            comando.ExecuteNonQuery();
        }

        using (var comando = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS cliente_credito_movimentos (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    id_credito BIGINT NOT NULL,
    id_cliente INT NOT NULL,
    id_produto INT NOT NULL,
    tipo VARCHAR(30) NOT NULL,
    quantidade DECIMAL(10,3) NOT NULL DEFAULT 0,
    saldo_apos DECIMAL(10,3) NOT NULL DEFAULT 0,
    id_venda BIGINT NULL,
    usuario VARCHAR(100) NULL,
    observacao VARCHAR(255) NULL,
    data_movimento DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY idx_mov_credito (id_credito),
    KEY idx_mov_cliente (id_cliente),
    KEY idx_mov_produto (id_produto)
)",
            conexao))
        {
            comando.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Links each credit that has an origin sale but no item to the lowest itens_venda id of that
    /// sale with the same product. If sale 10 has items 55 and 57 for product 3, a product-3 credit
    /// from sale 10 gets 55. When no item matches, MIN yields NULL, the credit stays unlinked and
    /// the next run tries again.
    /// </summary>
    private static void VincularCreditosAosItensVenda(
        MySqlConnection conexao)
    {
        using var cmd = new MySqlCommand(
            @"
UPDATE cliente_credito_produtos cc
SET cc.id_item_venda = (
    SELECT MIN(i.id)
    FROM itens_venda i
    WHERE i.id_venda = cc.id_venda_origem
      AND i.id_produto = cc.id_produto
)
WHERE cc.id_item_venda IS NULL
  AND cc.id_venda_origem IS NOT NULL",
            conexao);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Fills the two quantities for items whose quantity is positive and whose two quantities are
    /// both still 0. quantidade_credito becomes the sum of quantidade_original over linked credits,
    /// capped at the quantity, and quantidade_entregue takes the rest. An item of 5 with credits
    /// totalling 2 gets 2 and 3; with credits of 8 it gets 5 and 0; with none it gets 0 and 5.
    /// Afterwards at least one of the two is nonzero, so the row never matches again.
    /// </summary>
    private static void PreencherQuantidadesLegadasItensVenda(
        MySqlConnection conexao)
    {
        using var cmd = new MySqlCommand(
            @"
UPDATE itens_venda i
LEFT JOIN (
    SELECT id_item_venda, SUM(quantidade_original) AS quantidade_credito
    FROM cliente_credito_produtos
    WHERE id_item_venda IS NOT NULL
    GROUP BY id_item_venda
) cc ON cc.id_item_venda = i.id
SET i.quantidade_credito = LEAST(i.quantidade, IFNULL(cc.quantidade_credito, 0)),
    i.quantidade_entregue = GREATEST(0, i.quantidade - LEAST(i.quantidade, IFNULL(cc.quantidade_credito, 0)))
WHERE i.quantidade_credito = 0
  AND i.quantidade_entregue = 0
  AND i.quantidade > 0",
            conexao);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Handles credits whose origin sale is cancelled but which are not cancelled themselves. For
    /// each, it returns any open balance through EstoqueMovimentoService.Movimentar, logs a
    /// CANCELAMENTO movement and marks the credit CANCELADO with saldo 0. Everything runs in one
    /// transaction, so stock movements and credit changes are committed together or not at all.
    /// Both status comparisons uppercase the value, so 'Cancelada' and 'cancelado' count like the
    /// uppercase forms.
    /// </summary>
    private static void CorrigirCreditosDeVendasCanceladas(
        MySqlConnection conexao)
    {
        using var transacao = conexao.BeginTransaction();

        try
        {
            // Rows are collected into this list first, because the connection cannot run other
            // commands while a data reader on it is open.
            var pendentes = new List<(
                long Id,
                int IdCliente,
                int IdProduto,
                long IdVenda,
                long? IdItemVenda,
                decimal Saldo)>();

            // FOR UPDATE locks the selected credit rows until the commit, so another session
            // cannot change them between this read and the updates below. Each command receives
            // transacao, which MySqlConnector requires while the connection has a transaction
            // open.
            using (var cmd = new MySqlCommand(
                @"
SELECT
    cc.id,
    cc.id_cliente,
    cc.id_produto,
    cc.id_venda_origem,
    cc.id_item_venda,
    cc.saldo
FROM cliente_credito_produtos cc
INNER JOIN vendas v ON v.id = cc.id_venda_origem
WHERE UPPER(IFNULL(v.status, '')) = 'CANCELADA'
  AND UPPER(IFNULL(cc.status, '')) <> 'CANCELADO'
FOR UPDATE",
                conexao, transacao))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    pendentes.Add((
                        Convert.ToInt64(reader["id"]),
                        Convert.ToInt32(reader["id_cliente"]),
                        Convert.ToInt32(reader["id_produto"]),
                        Convert.ToInt64(reader["id_venda_origem"]),
                        reader["id_item_venda"] == DBNull.Value
                            ? null
                            : Convert.ToInt64(reader["id_item_venda"]),
                        Math.Round(Convert.ToDecimal(reader["saldo"]), 3)));
                }
            }

            foreach (var credito in pendentes)
            {
                // A balance of zero or less skips the stock movement and the log row, and only the
                // status update below runs. For saldo 2.5, Movimentar receives -2.5, and the log
                // row records 2.5 with saldo_apos 0.
                if (credito.Saldo > 0)
                {
                    // Repõe apenas a quantidade ainda reservada pelo crédito.
                    EstoqueMovimentoService.Movimentar(
                        conexao,
                        transacao,
                        credito.IdProduto,
                        -credito.Saldo,
                        true,
                        "SAIDA_CORRECAO_CANCELAMENTO",
                        "MIGRACAO_ESTOQUE",
                        credito.IdVenda,
                        credito.IdItemVenda,
                        credito.Id,
                        "Correção automática de crédito pertencente a venda cancelada.");

                    using var mov = new MySqlCommand(
                        @"
INSERT INTO cliente_credito_movimentos
    (id_credito, id_cliente, id_produto, tipo, quantidade, saldo_apos, id_venda, usuario, observacao)
VALUES
    (@idCredito, @idCliente, @idProduto, 'CANCELAMENTO', @quantidade, 0, @idVenda, 'SISTEMA', @observacao)",
                        conexao, transacao);
                    mov.Parameters.AddWithValue("@idCredito", credito.Id);
                    mov.Parameters.AddWithValue("@idCliente", credito.IdCliente);
                    mov.Parameters.AddWithValue("@idProduto", credito.IdProduto);
                    mov.Parameters.AddWithValue("@quantidade", credito.Saldo);
                    mov.Parameters.AddWithValue("@idVenda", credito.IdVenda);
                    mov.Parameters.AddWithValue("@observacao", "Saldo removido automaticamente porque a venda de origem já estava cancelada.");
                    mov.ExecuteNonQuery();
                }

                // Runs for every selected credit, with or without balance, and appends the note
                // after any earlier observacao text. Once status is CANCELADO the credit no longer
                // matches the SELECT, so the note is added only once.
                using var cmd = new MySqlCommand(
                    @"
UPDATE cliente_credito_produtos
SET saldo = 0,
    status = 'CANCELADO',
    data_atualizacao = NOW(),
    observacao = CONCAT(IFNULL(observacao, ''), ' | Crédito normalizado: venda de origem cancelada.')
WHERE id = @idCredito",
                    conexao, transacao);
                cmd.Parameters.AddWithValue("@idCredito", credito.Id);
                cmd.ExecuteNonQuery();
            }

            // Committed only after every credit is processed, so a failure at any credit undoes
            // all of them, including statements that Movimentar ran on this transaction.
            transacao.Commit();
        }
        catch
        {
            // The rollback is followed by a rethrow, so GarantirEstruturaBase stops and does not
            // mark the database as validated.
            transacao.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Creates nfce_numeracao, then moves its unique key to include ambiente and syncs the
    /// config_fiscal counters. A new table starts with the two-column key (serie, numero), which
    /// the next call replaces straight away, so both new and existing tables end with (ambiente,
    /// serie, numero).
    /// </summary>
    private static void GarantirTabelaNumeracaoNfce(
        MySqlConnection conexao)
    {
        using (var comando = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS nfce_numeracao (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    serie INT NOT NULL,
    numero INT NOT NULL,
    id_venda BIGINT NULL,
    chave_nfe VARCHAR(44) NULL,
    protocolo VARCHAR(40) NULL,
    status VARCHAR(30) NOT NULL DEFAULT 'RESERVADA',
    motivo VARCHAR(500) NULL,
    ambiente INT NULL,
    data_reserva DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    data_atualizacao DATETIME NULL,
    UNIQUE KEY uk_nfce_numeracao_serie_numero (serie, numero),
    KEY idx_nfce_numeracao_venda (id_venda),
    KEY idx_nfce_numeracao_chave (chave_nfe),
    KEY idx_nfce_numeracao_status (status)
)",
            conexao))
        {
            comando.ExecuteNonQuery();
            GarantirIndiceNumeracaoNfcePorAmbiente(conexao);
            SincronizarContadoresNfcePorAmbiente(conexao);
        }
    }

    /// <summary>
    /// Creates nfe_saida, adds columns an existing copy of it may lack, ensures the (ambiente,
    /// serie, numero) key and raises the nfe counters. A freshly created table already has that
    /// key, so the index step returns at its first check.
    /// </summary>
    private static void GarantirEstruturaNfeModelo55(
        MySqlConnection conexao)
    {
        using (var comando = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS nfe_saida (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    id_venda BIGINT NOT NULL,
    numero INT NOT NULL,
    serie INT NOT NULL,
    ambiente INT NOT NULL,
    status VARCHAR(30) NOT NULL DEFAULT 'RESERVADA',
    chave_acesso VARCHAR(44) NULL,
    protocolo VARCHAR(40) NULL,
    cstat VARCHAR(10) NULL,
    motivo VARCHAR(500) NULL,
    natureza_operacao VARCHAR(60) NOT NULL,
    consumidor_final TINYINT(1) NOT NULL DEFAULT 1,
    finalidade INT NOT NULL DEFAULT 1,
    indicador_presenca INT NOT NULL DEFAULT 1,
    modalidade_frete INT NOT NULL DEFAULT 9,
    transportadora_documento VARCHAR(20) NULL,
    transportadora_nome VARCHAR(150) NULL,
    quantidade_volumes INT NOT NULL DEFAULT 0,
    especie_volumes VARCHAR(60) NULL,
    peso_liquido DECIMAL(12,3) NOT NULL DEFAULT 0,
    peso_bruto DECIMAL(12,3) NOT NULL DEFAULT 0,
    numero_parcelas INT NOT NULL DEFAULT 0,
    primeiro_vencimento DATE NULL,
    intervalo_parcelas_dias INT NOT NULL DEFAULT 30,
    valor_produtos DECIMAL(12,2) NOT NULL DEFAULT 0,
    valor_desconto DECIMAL(12,2) NOT NULL DEFAULT 0,
    valor_acrescimo DECIMAL(12,2) NOT NULL DEFAULT 0,
    valor_frete DECIMAL(12,2) NOT NULL DEFAULT 0,
    valor_total DECIMAL(12,2) NOT NULL DEFAULT 0,
    destinatario_id INT NULL,
    destinatario_nome VARCHAR(150) NULL,
    destinatario_documento VARCHAR(20) NULL,
    destinatario_ie VARCHAR(20) NULL,
    destinatario_email VARCHAR(254) NULL,
    destinatario_endereco VARCHAR(180) NULL,
    informacoes_adicionais TEXT NULL,
    xml_documento LONGTEXT NULL,
    xml_cancelamento LONGTEXT NULL,
    data_emissao DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    data_autorizacao DATETIME NULL,
    data_cancelamento DATETIME NULL,
    usuario VARCHAR(100) NULL,
    UNIQUE KEY uk_nfe_saida_serie_numero (ambiente, serie, numero),
    KEY idx_nfe_saida_venda (id_venda),
    KEY idx_nfe_saida_chave (chave_acesso),
    KEY idx_nfe_saida_status (status),
    KEY idx_nfe_saida_emissao (data_emissao)
)",
            conexao))
        {
            comando.ExecuteNonQuery();
            // Only these columns are added to an existing nfe_saida; the other columns in the
            // CREATE statement are not checked.
            GarantirColuna(conexao, "nfe_saida", "finalidade",
                "INT NOT NULL DEFAULT 1");
            GarantirColuna(conexao, "nfe_saida", "indicador_presenca",
                "INT NOT NULL DEFAULT 1");
            GarantirColuna(conexao, "nfe_saida",
                "transportadora_documento", "VARCHAR(20) NULL");
            GarantirColuna(conexao, "nfe_saida",
                "transportadora_nome", "VARCHAR(150) NULL");
            GarantirColuna(conexao, "nfe_saida",
                "quantidade_volumes", "INT NOT NULL DEFAULT 0");
            GarantirColuna(conexao, "nfe_saida",
                "especie_volumes", "VARCHAR(60) NULL");
            GarantirColuna(conexao, "nfe_saida",
                "peso_liquido", "DECIMAL(12,3) NOT NULL DEFAULT 0");
            GarantirColuna(conexao, "nfe_saida",
                "peso_bruto", "DECIMAL(12,3) NOT NULL DEFAULT 0");
            GarantirColuna(conexao, "nfe_saida",
                "numero_parcelas", "INT NOT NULL DEFAULT 0");
            GarantirColuna(conexao, "nfe_saida",
                "primeiro_vencimento", "DATE NULL");
            GarantirColuna(conexao, "nfe_saida",
                "intervalo_parcelas_dias", "INT NOT NULL DEFAULT 30");
            GarantirIndiceNumeracaoNfePorAmbiente(conexao);
            SincronizarContadoresNfePorAmbiente(conexao);
        }
    }

    /// <summary>
    /// Reads the key's columns in order and adds, or drops and re-adds, uk_nfe_saida_serie_numero
    /// unless it is already (ambiente, serie, numero). Unlike the nfce version, it does not fill or
    /// alter ambiente first.
    /// </summary>
    private static void GarantirIndiceNumeracaoNfePorAmbiente(
        MySqlConnection conexao)
    {
        using var verificar = new MySqlCommand(
            @"
SELECT GROUP_CONCAT(COLUMN_NAME ORDER BY SEQ_IN_INDEX SEPARATOR ',')
FROM information_schema.STATISTICS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = 'nfe_saida'
  AND INDEX_NAME = 'uk_nfe_saida_serie_numero'",
            conexao);
        string colunasIndice = verificar.ExecuteScalar()?.ToString() ??
            string.Empty;
        if (string.Equals(colunasIndice, "ambiente,serie,numero",
            StringComparison.OrdinalIgnoreCase))
            return;

        using var alterar = new MySqlCommand(
            string.IsNullOrWhiteSpace(colunasIndice)
                ? "ALTER TABLE nfe_saida ADD UNIQUE KEY uk_nfe_saida_serie_numero (ambiente, serie, numero)"
                : @"ALTER TABLE nfe_saida
                    DROP INDEX uk_nfe_saida_serie_numero,
                    ADD UNIQUE KEY uk_nfe_saida_serie_numero (ambiente, serie, numero)",
            conexao);
        alterar.ExecuteNonQuery();
    }

    /// <summary>
    /// Raises nfe_ultima_nota_homologacao and nfe_ultima_nota_producao in config_fiscal row 1 to at
    /// least the highest nfe_saida number in environment 2 and environment 1, respectively. With
    /// counters of 10 and 0, a highest number of 12 in environment 2 and no rows in environment 1,
    /// the result is 12 and 0. Unlike the nfce version, it does not consult ultima_nota or
    /// nfe_ultima_nota.
    /// </summary>
    private static void SincronizarContadoresNfePorAmbiente(
        MySqlConnection conexao)
    {
        using var comando = new MySqlCommand(
            @"
UPDATE config_fiscal
SET nfe_ultima_nota_homologacao = GREATEST(
        IFNULL(nfe_ultima_nota_homologacao, 0),
        IFNULL((SELECT MAX(numero) FROM nfe_saida WHERE ambiente = 2), 0)
    ),
    nfe_ultima_nota_producao = GREATEST(
        IFNULL(nfe_ultima_nota_producao, 0),
        IFNULL((SELECT MAX(numero) FROM nfe_saida WHERE ambiente = 1), 0)
    )
WHERE id = 1",
            conexao);
        comando.ExecuteNonQuery();
    }

    /// <summary>
    /// Works on funcionarios and its related tables. It makes cpf optional and unique when the data
    /// allows, adds the personal, contract and benefit columns, and creates funcionario_financeiro
    /// and the calculation and closure tables. It then rebuilds closures from payments and adjusts
    /// payment status and competencia text. Several statements run on every call without a check,
    /// such as the MODIFY on cpf and on competencia, so each call rewrites those definitions.
    /// </summary>
    public static void GarantirEstruturaFuncionarios(
        MySqlConnection conexao)
    {
        // Making cpf nullable has to come before the update that writes NULL into blank values,
        // and both have to come before the unique index, which accepts many NULLs but rejects
        // repeated empty strings.
        using (var permitirNulo = new MySqlCommand(
            "ALTER TABLE funcionarios MODIFY cpf VARCHAR(20) NULL", conexao))
        {
            permitirNulo.ExecuteNonQuery();
        }

        using (var normalizarCpf = new MySqlCommand(
            "UPDATE funcionarios SET cpf = NULL WHERE TRIM(IFNULL(cpf, '')) = ''",
            conexao))
        {
            normalizarCpf.ExecuteNonQuery();
        }

        using (var comando = new MySqlCommand(
            @"
SELECT COUNT(*)
FROM information_schema.STATISTICS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = 'funcionarios'
  AND INDEX_NAME = 'uk_funcionarios_cpf'",
            conexao))
        {
            // The index is added only when it is absent and no non-NULL cpf repeats. With
            // duplicates, the step is skipped without an error and checked again on the next run.
            if (Convert.ToInt32(comando.ExecuteScalar()) == 0)
            {
                using var duplicados = new MySqlCommand(
                    @"
SELECT COUNT(*)
FROM (
    SELECT cpf
    FROM funcionarios
    WHERE cpf IS NOT NULL
    GROUP BY cpf
    HAVING COUNT(*) > 1
) duplicados",
                    conexao);

                if (Convert.ToInt32(duplicados.ExecuteScalar()) == 0)
                {
                    using var criarIndice = new MySqlCommand(
                        "ALTER TABLE funcionarios ADD UNIQUE KEY uk_funcionarios_cpf (cpf)",
                        conexao);
                    criarIndice.ExecuteNonQuery();
                }
            }
        }

        GarantirColuna(conexao, "funcionarios", "data_nascimento", "DATE NULL");
        GarantirColuna(conexao, "funcionarios", "nacionalidade",
            "VARCHAR(80) NULL");
        GarantirColuna(conexao, "funcionarios", "naturalidade",
            "VARCHAR(120) NULL");
        GarantirColuna(conexao, "funcionarios", "estado_civil",
            "VARCHAR(40) NULL");
        GarantirColuna(conexao, "funcionarios", "nome_mae",
            "VARCHAR(150) NULL");
        GarantirColuna(conexao, "funcionarios", "nome_pai",
            "VARCHAR(150) NULL");
        GarantirColuna(conexao, "funcionarios", "endereco_numero",
            "VARCHAR(20) NULL");
        GarantirColuna(conexao, "funcionarios", "endereco_complemento",
            "VARCHAR(80) NULL");
        GarantirColuna(conexao, "funcionarios", "bairro",
            "VARCHAR(100) NULL");
        GarantirColuna(conexao, "funcionarios", "cep",
            "VARCHAR(12) NULL");
        GarantirColuna(conexao, "funcionarios", "cidade",
            "VARCHAR(100) NULL");
        GarantirColuna(conexao, "funcionarios", "uf",
            "VARCHAR(2) NULL");
        GarantirColuna(conexao, "funcionarios", "celular",
            "VARCHAR(20) NULL");
        GarantirColuna(conexao, "funcionarios", "email",
            "VARCHAR(150) NULL");
        GarantirColuna(conexao, "funcionarios", "dependentes",
            "TEXT NULL");
        GarantirColuna(conexao, "funcionarios", "rg",
            "VARCHAR(30) NULL");
        GarantirColuna(conexao, "funcionarios", "ctps_numero",
            "VARCHAR(30) NULL");
        GarantirColuna(conexao, "funcionarios", "ctps_serie",
            "VARCHAR(20) NULL");
        GarantirColuna(conexao, "funcionarios", "ctps_emissao",
            "DATE NULL");
        GarantirColuna(conexao, "funcionarios", "pis_pasep",
            "VARCHAR(30) NULL");
        GarantirColuna(conexao, "funcionarios", "titulo_eleitor",
            "VARCHAR(30) NULL");
        GarantirColuna(conexao, "funcionarios", "titulo_zona",
            "VARCHAR(20) NULL");
        GarantirColuna(conexao, "funcionarios", "titulo_secao",
            "VARCHAR(20) NULL");
        GarantirColuna(conexao, "funcionarios", "certificado_reservista",
            "VARCHAR(40) NULL");
        GarantirColuna(conexao, "funcionarios", "cnh_numero",
            "VARCHAR(40) NULL");
        GarantirColuna(conexao, "funcionarios", "cnh_categoria",
            "VARCHAR(10) NULL");
        GarantirColuna(conexao, "funcionarios", "data_admissao",
            "DATE NULL");
        GarantirColuna(conexao, "funcionarios", "jornada_trabalho",
            "VARCHAR(120) NULL");
        GarantirColuna(conexao, "funcionarios", "horario_entrada",
            "VARCHAR(10) NULL");
        GarantirColuna(conexao, "funcionarios", "horario_saida",
            "VARCHAR(10) NULL");
        GarantirColuna(conexao, "funcionarios", "dias_semana",
            "VARCHAR(120) NULL");
        GarantirColuna(conexao, "funcionarios", "tipo_contrato",
            "VARCHAR(60) NULL");
        GarantirColuna(conexao, "funcionarios", "sindicato",
            "VARCHAR(150) NULL");
        // salario_base_modo and periodicidade_pagamento default to 'PERIODO' and 'MENSAL', so
        // employees present when the columns are added get those values.
        GarantirColuna(conexao, "funcionarios", "salario_base",
            "DECIMAL(10,2) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "funcionarios", "salario_base_modo",
            "VARCHAR(20) NOT NULL DEFAULT 'PERIODO'");
        GarantirColuna(conexao, "funcionarios", "dia_pagamento",
            "INT NULL");
        GarantirColuna(conexao, "funcionarios", "periodicidade_pagamento",
            "VARCHAR(10) NOT NULL DEFAULT 'MENSAL'");
        GarantirColuna(conexao, "funcionarios", "dia_semana_pagamento",
            "INT NULL");
        GarantirColuna(conexao, "funcionarios", "pagamento_recorrente",
            "TINYINT(1) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "funcionarios", "forma_pagamento_recorrente",
            "VARCHAR(40) NULL");
        GarantirColuna(conexao, "funcionarios", "banco",
            "VARCHAR(80) NULL");
        GarantirColuna(conexao, "funcionarios", "agencia",
            "VARCHAR(30) NULL");
        GarantirColuna(conexao, "funcionarios", "conta",
            "VARCHAR(40) NULL");
        GarantirColuna(conexao, "funcionarios", "usa_vale_transporte",
            "TINYINT(1) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "funcionarios", "rotas_vale_transporte",
            "TEXT NULL");
        GarantirColuna(conexao, "funcionarios", "beneficios",
            "TEXT NULL");
        GarantirColuna(conexao, "funcionarios", "dependentes_irrf",
            "INT NOT NULL DEFAULT 0");
        // Unlike the other flags it defaults to NULL, so existing employees get NULL here rather
        // than 0 or 1.
        GarantirColuna(conexao, "funcionarios", "descontar_inss",
            "TINYINT(1) NULL DEFAULT NULL");
        GarantirColuna(conexao, "funcionarios", "usar_desconto_simplificado_irrf",
            "TINYINT(1) NOT NULL DEFAULT 1");
        GarantirColuna(conexao, "funcionarios", "pensao_ativa",
            "TINYINT(1) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "funcionarios", "pensao_percentual",
            "DECIMAL(5,2) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "funcionarios", "pensao_valor",
            "DECIMAL(10,2) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "funcionarios", "pensao_processo",
            "VARCHAR(100) NULL");
        GarantirColuna(conexao, "funcionarios", "valor_vale_transporte",
            "DECIMAL(10,2) NOT NULL DEFAULT 0");
        // Existing employees receive these percentage defaults: 6 for percentual_vale_transporte,
        // and further down 8 for fgts_percentual, 20 for inss_patronal_percentual and 0 for
        // rat_fap_percentual.
        GarantirColuna(conexao, "funcionarios", "percentual_vale_transporte",
            "DECIMAL(5,2) NOT NULL DEFAULT 6");
        GarantirColuna(conexao, "funcionarios", "plano_saude_valor",
            "DECIMAL(10,2) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "funcionarios", "plano_saude_autorizado",
            "TINYINT(1) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "funcionarios", "plano_odonto_valor",
            "DECIMAL(10,2) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "funcionarios", "plano_odonto_autorizado",
            "TINYINT(1) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "funcionarios", "vale_alimentacao_valor",
            "DECIMAL(10,2) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "funcionarios", "vale_alimentacao_autorizado",
            "TINYINT(1) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "funcionarios", "consignado_valor",
            "DECIMAL(10,2) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "funcionarios", "consignado_autorizado",
            "TINYINT(1) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "funcionarios", "fgts_percentual",
            "DECIMAL(5,2) NOT NULL DEFAULT 8");
        GarantirColuna(conexao, "funcionarios", "inss_patronal_percentual",
            "DECIMAL(5,2) NOT NULL DEFAULT 20");
        GarantirColuna(conexao, "funcionarios", "rat_fap_percentual",
            "DECIMAL(5,2) NOT NULL DEFAULT 0");
        GarantirColuna(conexao, "funcionarios", "aso_admissional",
            "DATE NULL");
        GarantirColuna(conexao, "funcionarios", "aso_validade",
            "DATE NULL");
        GarantirColuna(conexao, "funcionarios", "observacoes_rh", "TEXT NULL");
        GarantirColuna(conexao, "funcionarios", "ativo",
            "TINYINT(1) NOT NULL DEFAULT 1");

        // Holds one row per financial entry of an employee. id_pagamento_baixa stores the id of
        // another row in this same table, as the closure query below joins it to p.id.
        using var financeiro = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS funcionario_financeiro (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    id_funcionario INT NOT NULL,
    tipo VARCHAR(30) NOT NULL,
    descricao VARCHAR(255) NULL,
    valor DECIMAL(10,2) NOT NULL DEFAULT 0,
    data_movimento DATE NOT NULL,
    competencia VARCHAR(40) NULL,
    forma_pagamento VARCHAR(40) NULL,
    status VARCHAR(20) NOT NULL DEFAULT 'ABERTO',
    id_pagamento_baixa BIGINT NULL,
    data_baixa DATETIME NULL,
    usuario_baixa VARCHAR(100) NULL,
    id_movimento_origem BIGINT NULL,
    motivo_estorno VARCHAR(255) NULL,
    data_estorno DATETIME NULL,
    usuario_estorno VARCHAR(100) NULL,
    usuario VARCHAR(100) NULL,
    observacao TEXT NULL,
    data_registro DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY idx_func_fin_funcionario (id_funcionario),
    KEY idx_func_fin_data (data_movimento),
    KEY idx_func_fin_tipo (tipo),
    KEY idx_func_fin_status (status)
)",
            conexao);
        financeiro.ExecuteNonQuery();

        // The unique key on id_pagamento allows at most one calculation row per payment.
        using var folhaCalculo = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS funcionario_folha_calculo (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    id_pagamento BIGINT NOT NULL,
    id_funcionario INT NOT NULL,
    competencia VARCHAR(40) NOT NULL,
    salario_base DECIMAL(10,2) NOT NULL DEFAULT 0,
    proventos DECIMAL(10,2) NOT NULL DEFAULT 0,
    inss DECIMAL(10,2) NOT NULL DEFAULT 0,
    irrf DECIMAL(10,2) NOT NULL DEFAULT 0,
    pensao DECIMAL(10,2) NOT NULL DEFAULT 0,
    vale_transporte DECIMAL(10,2) NOT NULL DEFAULT 0,
    vales DECIMAL(10,2) NOT NULL DEFAULT 0,
    outros_descontos DECIMAL(10,2) NOT NULL DEFAULT 0,
    plano_saude DECIMAL(10,2) NOT NULL DEFAULT 0,
    plano_odonto DECIMAL(10,2) NOT NULL DEFAULT 0,
    vale_alimentacao DECIMAL(10,2) NOT NULL DEFAULT 0,
    consignado DECIMAL(10,2) NOT NULL DEFAULT 0,
    fgts DECIMAL(10,2) NOT NULL DEFAULT 0,
    inss_patronal DECIMAL(10,2) NOT NULL DEFAULT 0,
    rat_fap DECIMAL(10,2) NOT NULL DEFAULT 0,
    valor_liquido DECIMAL(10,2) NOT NULL DEFAULT 0,
    data_calculo DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UNIQUE KEY uk_folha_pagamento (id_pagamento),
    KEY idx_folha_func_comp (id_funcionario, competencia)
)",
            conexao);
        folhaCalculo.ExecuteNonQuery();

        // uk_funcionario_competencia allows at most one closure per employee and competencia, and
        // the INSERT ... ON DUPLICATE KEY UPDATE below depends on that key.
        using var competenciaFechada = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS funcionario_competencia_fechada (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    id_funcionario INT NOT NULL,
    competencia VARCHAR(40) NOT NULL,
    id_pagamento BIGINT NOT NULL,
    status VARCHAR(20) NOT NULL DEFAULT 'FECHADA',
    data_fechamento DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    usuario_fechamento VARCHAR(100) NULL,
    data_reabertura DATETIME NULL,
    usuario_reabertura VARCHAR(100) NULL,
    motivo_reabertura VARCHAR(255) NULL,
    UNIQUE KEY uk_funcionario_competencia (id_funcionario, competencia),
    KEY idx_competencia_pagamento (id_pagamento),
    KEY idx_competencia_status (status)
)",
            conexao);
        competenciaFechada.ExecuteNonQuery();

        // The next statement reads id_pagamento_baixa, so the column has to exist on an existing
        // table before that statement runs.
        GarantirColuna(conexao, "funcionario_financeiro",
            "id_pagamento_baixa", "BIGINT NULL");
        // Creates or refreshes a FECHADA closure for each paid PAGAMENTO entry with a non-blank
        // competencia that is either marked FECHAMENTO_COMPETENCIA or is pointed to by an entry
        // with status DESCONTADO or FECHADO. When a closure already exists for that employee and
        // competencia, it is set to FECHADA again and takes this payment's id, date and user, so
        // every run repeats that update. The competencia is stored trimmed.
        using var migrarFechamentos = new MySqlCommand(
            @"
INSERT INTO funcionario_competencia_fechada
    (id_funcionario, competencia, id_pagamento, status, data_fechamento, usuario_fechamento)
SELECT p.id_funcionario, TRIM(p.competencia), p.id, 'FECHADA',
       COALESCE(p.data_registro, NOW()), p.usuario
FROM funcionario_financeiro p
WHERE UPPER(TRIM(p.tipo)) = 'PAGAMENTO'
  AND UPPER(TRIM(p.status)) = 'PAGO'
  AND TRIM(IFNULL(p.competencia, '')) <> ''
  AND (
      UPPER(TRIM(IFNULL(p.observacao, ''))) = 'FECHAMENTO_COMPETENCIA'
      OR EXISTS (
          SELECT 1 FROM funcionario_financeiro vinculado
          WHERE vinculado.id_pagamento_baixa = p.id
            AND UPPER(TRIM(vinculado.status)) IN ('DESCONTADO', 'FECHADO')
      )
  )
ON DUPLICATE KEY UPDATE
    id_pagamento = VALUES(id_pagamento), status = 'FECHADA',
    data_fechamento = VALUES(data_fechamento), usuario_fechamento = VALUES(usuario_fechamento)",
            conexao);
        migrarFechamentos.ExecuteNonQuery();

        GarantirColuna(conexao, "funcionario_financeiro",
            "id_pagamento_baixa", "BIGINT NULL");
        GarantirColuna(conexao, "funcionario_financeiro",
            "data_baixa", "DATETIME NULL");
        GarantirColuna(conexao, "funcionario_financeiro",
            "usuario_baixa", "VARCHAR(100) NULL");
        GarantirColuna(conexao, "funcionario_financeiro",
            "id_movimento_origem", "BIGINT NULL");
        GarantirColuna(conexao, "funcionario_financeiro",
            "motivo_estorno", "VARCHAR(255) NULL");
        GarantirColuna(conexao, "funcionario_financeiro",
            "data_estorno", "DATETIME NULL");
        GarantirColuna(conexao, "funcionario_financeiro",
            "usuario_estorno", "VARCHAR(100) NULL");
        // Runs on every call, so competencia is redefined as VARCHAR(40) NULL each time.
        using (var removerObrigatorioCompetencia = new MySqlCommand(
            "ALTER TABLE funcionario_financeiro MODIFY competencia VARCHAR(40) NULL", conexao))
        {
            removerObrigatorioCompetencia.ExecuteNonQuery();
        }

        // Marks PAGAMENTO entries with an empty or ABERTO status as PAGO. This runs after the
        // closure migration, so a payment changed here becomes a closure only on the next call.
        using (var corrigirStatusLocal = new MySqlCommand(
            @"
UPDATE funcionario_financeiro
SET status = 'PAGO'
WHERE UPPER(TRIM(tipo)) = 'PAGAMENTO'
  AND UPPER(TRIM(IFNULL(status, ''))) IN ('', 'ABERTO')", conexao))
        {
            corrigirStatusLocal.ExecuteNonQuery();
        }

        // Linhas antigas ficavam sem competência. Assim, cálculos por mês de pagamento
        // e o registro histórico do funcionário exibiam vazio. Complementa somente os
        // lançamentos financeiros, preservando os históricos de movimento e estorno.
        using var completarCompetencia = new MySqlCommand(
            @"
UPDATE funcionario_financeiro
SET competencia = DATE_FORMAT(data_movimento, '%m/%Y')
WHERE UPPER(TRIM(tipo)) <> 'ESTORNO'
  AND TRIM(IFNULL(competencia, '')) NOT REGEXP '^(0[1-9]|1[0-2])/[0-9]{4}$|^SEMANA (0[1-9]|[1-4][0-9]|5[0-3])/[0-9]{4}$|^AVULSO [0-9]{2}/[0-9]{2}/[0-9]{4}$'",
            conexao);
        // The pattern keeps three forms: 'MM/YYYY' with month 01 to 12, 'SEMANA NN/YYYY' with week
        // 01 to 53, and 'AVULSO DD/MM/YYYY' with two digits each for day and month. Any other
        // text, including NULL and blank, is replaced by the month and year of data_movimento as
        // 'MM/YYYY'. A one-digit month such as '3/' followed by a year does not match and is
        // rewritten.
        completarCompetencia.ExecuteNonQuery();
    }

    /// <summary>
    /// Creates one row per competencia for folha_encargos_competencia, links contas_pagar to it
    /// through folha_encargo_id, and makes that link unique. Each charge row is then tied to at
    /// most one bill, while bills with NULL in that column are unaffected.
    /// </summary>
    public static void GarantirEstruturaEncargosFolha(
        MySqlConnection conexao)
    {
        using var comando = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS folha_encargos_competencia (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    competencia CHAR(7) NOT NULL,
    inss_funcionarios DECIMAL(12,2) NOT NULL DEFAULT 0,
    inss_patronal DECIMAL(12,2) NOT NULL DEFAULT 0,
    rat_fap DECIMAL(12,2) NOT NULL DEFAULT 0,
    fgts DECIMAL(12,2) NOT NULL DEFAULT 0,
    irrf DECIMAL(12,2) NOT NULL DEFAULT 0,
    total_previdenciario_calculado DECIMAL(12,2) NOT NULL DEFAULT 0,
    valor_darf DECIMAL(12,2) NOT NULL DEFAULT 0,
    vencimento_darf DATE NULL,
    numero_guia VARCHAR(80) NULL,
    guia_confirmada TINYINT(1) NOT NULL DEFAULT 0,
    conta_pagar_id BIGINT NULL,
    status VARCHAR(20) NOT NULL DEFAULT 'PENDENTE',
    data_pagamento DATETIME NULL,
    observacao VARCHAR(500) NULL,
    usuario VARCHAR(100) NULL,
    data_atualizacao DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
    data_criacao DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UNIQUE KEY uk_folha_encargos_competencia (competencia),
    KEY idx_folha_encargos_status (status),
    KEY idx_folha_encargos_conta (conta_pagar_id)
)",
            conexao);
        comando.ExecuteNonQuery();

        // The column comes first and the index second, because GarantirIndiceEncargoFolha indexes
        // folha_encargo_id and would fail without it.
        GarantirColuna(conexao, "contas_pagar", "folha_encargo_id", "BIGINT NULL");
        GarantirIndiceEncargoFolha(conexao);
    }

    /// <summary>
    /// Creates the bill reversal log and the per-bill fund movement table. It then links existing
    /// cash movements to their bills and records a SAIDA for paid bills that have no
    /// caixa_baixa_id. Both data steps read columns added earlier in GarantirEstruturaBase, such as
    /// contas_pagar.caixa_baixa_id and movimentacoes.id_conta_pagar.
    /// </summary>
    public static void GarantirEstruturaAuditoriaContasPagar(
        MySqlConnection conexao)
    {
        using (var estornos = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS contas_pagar_estornos (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    conta_pagar_id BIGINT NOT NULL,
    status_anterior VARCHAR(20) NULL,
    valor DECIMAL(12,2) NOT NULL DEFAULT 0,
    data_pagamento DATETIME NULL,
    forma_pagamento VARCHAR(40) NULL,
    origem_recurso VARCHAR(40) NULL,
    local_pagamento VARCHAR(80) NULL,
    caixa_baixa_id INT NULL,
    funcionario_pagamento_id BIGINT NULL,
    comprovante_pagamento VARCHAR(120) NULL,
    obs_pagamento VARCHAR(255) NULL,
    motivo VARCHAR(255) NOT NULL,
    usuario VARCHAR(100) NULL,
    data_estorno DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY idx_contas_pagar_estorno_conta (conta_pagar_id),
    KEY idx_contas_pagar_estorno_data (data_estorno)
)",
            conexao))
        {
            estornos.ExecuteNonQuery();
        }

        using var recursos = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS financeiro_movimentos_recursos (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    conta_pagar_id BIGINT NOT NULL,
    tipo VARCHAR(20) NOT NULL,
    origem_recurso VARCHAR(40) NOT NULL,
    forma_pagamento VARCHAR(40) NOT NULL,
    valor DECIMAL(12,2) NOT NULL,
    comprovante VARCHAR(120) NULL,
    observacao VARCHAR(255) NULL,
    usuario VARCHAR(100) NULL,
    movimento_origem_id BIGINT NULL,
    data_movimento DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY idx_fin_recurso_conta (conta_pagar_id),
    KEY idx_fin_recurso_origem_data (origem_recurso, data_movimento),
    KEY idx_fin_recurso_movimento_origem (movimento_origem_id)
)",
            conexao);
        recursos.ExecuteNonQuery();

        // Vincula saídas antigas quando foram lançadas pela própria baixa.
        using (var vincular = new MySqlCommand(
            @"
UPDATE movimentacoes m
INNER JOIN contas_pagar cp
    ON cp.caixa_baixa_id = m.id_caixa
   AND m.descricao LIKE CONCAT('Pagamento conta #', cp.id, ':%')
SET m.id_conta_pagar = cp.id
WHERE m.origem = 'CONTA_PAGAR'
  AND m.id_conta_pagar IS NULL",
            conexao))
        {
            // A movement matches when it belongs to the bill's caixa_baixa_id register and its
            // descricao starts with 'Pagamento conta #<id>:'. The colon keeps bill 1 from matching
            // 'Pagamento conta #17: ...'. Only CONTA_PAGAR movements without a link are touched,
            // so a rerun links nothing twice.
            vincular.ExecuteNonQuery();
        }

        // Adds a SAIDA for each bill that is PAGO or PAGA, has no caixa_baixa_id, has a non-blank
        // origem_recurso and has no SAIDA yet. origem_recurso and forma_pagamento are trimmed and
        // uppercased, a NULL forma becomes 'OUTRO' and a NULL payment date becomes the current
        // time. The NOT EXISTS makes a second run insert nothing for the same bill.
        using (var migrar = new MySqlCommand(
            @"
INSERT INTO financeiro_movimentos_recursos
    (conta_pagar_id, tipo, origem_recurso, forma_pagamento, valor,
     comprovante, observacao, usuario, data_movimento)
SELECT cp.id, 'SAIDA', UPPER(TRIM(cp.origem_recurso)),
       UPPER(TRIM(IFNULL(cp.forma_pagamento, 'OUTRO'))), cp.valor,
       cp.comprovante_pagamento, cp.obs_pagamento, cp.usuario_baixa,
       COALESCE(cp.data_pagamento, NOW())
FROM contas_pagar cp
WHERE UPPER(TRIM(IFNULL(cp.status, ''))) IN ('PAGO', 'PAGA')
  AND cp.caixa_baixa_id IS NULL
  AND TRIM(IFNULL(cp.origem_recurso, '')) <> ''
  AND NOT EXISTS (
      SELECT 1
      FROM financeiro_movimentos_recursos fm
      WHERE fm.conta_pagar_id = cp.id
        AND fm.tipo = 'SAIDA'
  )",
            conexao))
        {
            migrar.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Ensures the movimentacoes columns the migration reads, creates trocas_garantias, and
    /// rebuilds one record per sale item with a warranty return. The chave_origem
    /// 'LEGADO_ITEM_&lt;item id&gt;', its unique key and INSERT IGNORE together insert each item
    /// only once. Rows with NULL chave_origem never collide, because a unique key accepts many
    /// NULLs.
    /// </summary>
    public static void GarantirEstruturaTrocasGarantias(
        MySqlConnection conexao)
    {
        GarantirColuna(conexao, "movimentacoes",
            "forma_pagamento", "VARCHAR(30) NULL");
        GarantirEstruturaRastreamentoEstornos(conexao);
        GarantirColuna(conexao, "movimentacoes",
            "comprovante", "VARCHAR(120) NULL");
        GarantirColuna(conexao, "movimentacoes",
            "status_estorno", "VARCHAR(20) NULL");

        using (var comando = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS trocas_garantias (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    id_venda INT NOT NULL,
    id_item_venda INT NOT NULL,
    id_produto INT NOT NULL,
    produto VARCHAR(150) NOT NULL,
    quantidade DECIMAL(10,3) NOT NULL,
    unidade VARCHAR(20) NULL,
    valor_referencia DECIMAL(12,2) NOT NULL DEFAULT 0,
    tipo VARCHAR(30) NOT NULL DEFAULT 'TROCA_GARANTIA',
    motivo VARCHAR(500) NOT NULL,
    solucao VARCHAR(80) NOT NULL,
    forma_pagamento VARCHAR(80) NULL,
    comprovante VARCHAR(120) NULL,
    usuario VARCHAR(100) NULL,
    data_ocorrencia DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    origem_registro VARCHAR(30) NOT NULL DEFAULT 'SISTEMA',
    chave_origem VARCHAR(100) NULL,
    KEY idx_trocas_garantias_venda (id_venda),
    KEY idx_trocas_garantias_item (id_item_venda),
    KEY idx_trocas_garantias_data (data_ocorrencia),
    UNIQUE KEY uk_trocas_garantias_origem (chave_origem)
)",
            conexao))
        {
            comando.ExecuteNonQuery();
        }

        // Reconstrói registros antigos sem duplicar ocorrências já migradas.
        using var migrar = new MySqlCommand(
            @"
INSERT IGNORE INTO trocas_garantias
    (id_venda, id_item_venda, id_produto, produto, quantidade, unidade,
     valor_referencia, tipo, motivo, solucao, forma_pagamento, comprovante,
     usuario, data_ocorrencia, origem_registro, chave_origem)
SELECT
    i.id_venda,
    i.id,
    i.id_produto,
    COALESCE(NULLIF(i.nome_produto, ''), p.descricao, 'PRODUTO'),
    IFNULL(i.quantidade_devolvida_garantia, 0),
    COALESCE(NULLIF(p.unidade, ''), 'UN'),
    CASE
        WHEN IFNULL(i.quantidade, 0) > 0
            THEN ROUND((IFNULL(i.subtotal, 0) / i.quantidade) * IFNULL(i.quantidade_devolvida_garantia, 0), 2)
        ELSE 0
    END,
    'TROCA_GARANTIA',
    COALESCE(NULLIF(i.motivo_devolucao_garantia, ''), 'Ocorrencia anterior recuperada do historico da venda'),
    CASE
        WHEN EXISTS (
            SELECT 1 FROM movimentacoes m
            WHERE m.id_venda = i.id_venda
              AND UPPER(IFNULL(m.origem, '')) = 'TROCA_GARANTIA'
              AND UPPER(IFNULL(m.status_estorno, '')) = 'CONFIRMADO'
        ) THEN 'ESTORNO NA FORMA ORIGINAL'
        WHEN EXISTS (
            SELECT 1 FROM movimentacoes m
            WHERE m.id_venda = i.id_venda
              AND UPPER(IFNULL(m.origem, '')) = 'TROCA_GARANTIA'
              AND m.tipo = 'Sangria'
        ) THEN 'DEVOLUCAO EM DINHEIRO'
        ELSE 'REGISTRO ANTERIOR'
    END,
    (
        SELECT NULLIF(m.forma_pagamento, '')
        FROM movimentacoes m
        WHERE m.id_venda = i.id_venda
          AND UPPER(IFNULL(m.origem, '')) = 'TROCA_GARANTIA'
        ORDER BY m.id DESC
        LIMIT 1
    ),
    (
        SELECT NULLIF(m.comprovante, '')
        FROM movimentacoes m
        WHERE m.id_venda = i.id_venda
          AND UPPER(IFNULL(m.origem, '')) = 'TROCA_GARANTIA'
        ORDER BY m.id DESC
        LIMIT 1
    ),
    'MIGRACAO',
    COALESCE(i.data_devolucao_garantia, NOW()),
    'MIGRACAO',
    CONCAT('LEGADO_ITEM_', i.id)
FROM itens_venda i
LEFT JOIN produtos p ON p.id = i.id_produto
WHERE IFNULL(i.quantidade_devolvida_garantia, 0) > 0",
            conexao);
        // valor_referencia is the item's unit price times the returned quantity, rounded to cents:
        // subtotal 30.00 over quantity 3 with 1 returned gives 10.00, and a quantity of 0 gives 0.
        // solucao is 'ESTORNO NA FORMA ORIGINAL' when the sale has a confirmed TROCA_GARANTIA
        // reversal, otherwise 'DEVOLUCAO EM DINHEIRO' when it has a TROCA_GARANTIA Sangria,
        // otherwise 'REGISTRO ANTERIOR'. forma_pagamento and comprovante come from the sale's
        // newest TROCA_GARANTIA movement.
        migrar.ExecuteNonQuery();
    }

    /// <summary>
    /// Creates ponto_configuracao as a single row with id 1, seeded with ativo 0, raio_metros 100,
    /// tolerancia_minutos 10 and both exigir_wifi and exigir_geolocalizacao on. It also creates the
    /// punch record table and a summary table limited by its unique key to one row per employee and
    /// data_referencia. INSERT IGNORE keeps an existing row 1 and any values edited in it.
    /// </summary>
    public static void GarantirEstruturaPontoFuncionario(
        MySqlConnection conexao)
    {
        using (var comandoConfig = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS ponto_configuracao (
    id INT NOT NULL PRIMARY KEY,
    wifi_ssid VARCHAR(120) NULL,
    wifi_bssid VARCHAR(40) NULL,
    latitude DECIMAL(10,7) NULL,
    longitude DECIMAL(10,7) NULL,
    raio_metros INT NOT NULL DEFAULT 100,
    tolerancia_minutos INT NOT NULL DEFAULT 10,
    exigir_wifi TINYINT(1) NOT NULL DEFAULT 1,
    exigir_geolocalizacao TINYINT(1) NOT NULL DEFAULT 1,
    ativo TINYINT(1) NOT NULL DEFAULT 0,
    usuario_atualizacao VARCHAR(100) NULL,
    data_atualizacao DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
)",
            conexao))
        {
            comandoConfig.ExecuteNonQuery();
        }

        using (var inserir = new MySqlCommand(
            @"
INSERT IGNORE INTO ponto_configuracao
    (id, raio_metros, tolerancia_minutos, exigir_wifi, exigir_geolocalizacao, ativo)
VALUES (1, 100, 10, 1, 1, 0)",
            conexao))
        {
            inserir.ExecuteNonQuery();
        }

        using (var comandoRegistros = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS funcionario_ponto_registros (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    id_funcionario INT NOT NULL,
    data_hora DATETIME NOT NULL,
    tipo VARCHAR(30) NOT NULL,
    origem VARCHAR(30) NOT NULL DEFAULT 'ANDROID',
    latitude DECIMAL(10,7) NULL,
    longitude DECIMAL(10,7) NULL,
    precisao_metros DECIMAL(10,2) NULL,
    distancia_empresa_metros DECIMAL(10,2) NULL,
    wifi_ssid VARCHAR(120) NULL,
    wifi_bssid VARCHAR(40) NULL,
    dispositivo_id VARCHAR(160) NULL,
    status VARCHAR(30) NOT NULL DEFAULT 'VALIDO',
    motivo_bloqueio VARCHAR(255) NULL,
    observacao VARCHAR(255) NULL,
    usuario_ajuste VARCHAR(100) NULL,
    data_registro DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY idx_ponto_funcionario_data (id_funcionario, data_hora),
    KEY idx_ponto_status (status),
    KEY idx_ponto_dispositivo (dispositivo_id)
)",
            conexao))
        {
            comandoRegistros.ExecuteNonQuery();
        }

        using var comandoApuracao = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS funcionario_ponto_apuracao (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    id_funcionario INT NOT NULL,
    data_referencia DATE NOT NULL,
    minutos_previstos INT NOT NULL DEFAULT 0,
    minutos_trabalhados INT NOT NULL DEFAULT 0,
    minutos_atraso INT NOT NULL DEFAULT 0,
    minutos_extras INT NOT NULL DEFAULT 0,
    minutos_falta INT NOT NULL DEFAULT 0,
    status VARCHAR(30) NOT NULL DEFAULT 'PENDENTE',
    observacao VARCHAR(255) NULL,
    data_calculo DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UNIQUE KEY uk_ponto_apuracao_func_data (id_funcionario, data_referencia),
    KEY idx_ponto_apuracao_data (data_referencia),
    KEY idx_ponto_apuracao_status (status)
)",
            conexao);
        comandoApuracao.ExecuteNonQuery();
    }

    /// <summary>
    /// Creates the table that splits fiado receipts across accounts and fills it from existing
    /// movements. It then corrects contas_receber: paid amounts of Pago accounts, NULL dates, links
    /// to sales that no longer exist, absent accounts of fiado sales, and values reduced by
    /// warranty refunds. Finally it makes id_venda unique, after orphan links are cleared and
    /// absent accounts are created.
    /// </summary>
    private static void GarantirEstruturaFiado(
        MySqlConnection conexao)
    {
        using (var comando = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS recebimentos_fiado_rateios (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    id_movimentacao BIGINT NOT NULL,
    id_conta_receber INT NOT NULL,
    valor DECIMAL(10,2) NOT NULL DEFAULT 0,
    data_criacao DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UNIQUE KEY uk_rateio_movimento_conta (id_movimentacao, id_conta_receber),
    KEY idx_rateio_conta (id_conta_receber),
    KEY idx_rateio_movimento (id_movimentacao)
)",
            conexao))
        {
            comando.ExecuteNonQuery();
        }

        // Copies each movement that has an account and an origem starting with RECEBIMENTO_FIADO
        // or a tipo containing 'Fiado' as one split carrying the whole movement value. The unique
        // (id_movimentacao, id_conta_receber) key, together with INSERT IGNORE, skips pairs
        // already present.
        using (var comando = new MySqlCommand(
            @"
INSERT IGNORE INTO recebimentos_fiado_rateios
    (id_movimentacao, id_conta_receber, valor)
SELECT m.id, m.id_conta_receber, m.valor
FROM movimentacoes m
WHERE m.id_conta_receber IS NOT NULL
  AND (m.origem LIKE 'RECEBIMENTO_FIADO%' OR m.tipo LIKE '%Fiado%')",
            conexao))
        {
            comando.ExecuteNonQuery();
        }

        // A Pago account whose valor_pago is below valor gets valor_pago = valor; an account of
        // 100 with 60 paid ends with 100 paid.
        using (var comando = new MySqlCommand(
            @"
UPDATE contas_receber
SET valor_pago = IFNULL(valor, 0)
WHERE status = 'Pago'
  AND IFNULL(valor_pago, 0) < IFNULL(valor, 0)",
            conexao))
        {
            comando.ExecuteNonQuery();
        }

        // Fills each NULL date from the sale: lancamento and venda take the sale's date, and
        // vencimento takes 30 days after it. Because of the inner join, only accounts whose sale
        // still exists are covered.
        using (var comando = new MySqlCommand(
            @"
UPDATE contas_receber c
INNER JOIN vendas v ON v.id = c.id_venda
SET c.data_lancamento = COALESCE(c.data_lancamento, DATE(v.data_venda)),
    c.data_venda = COALESCE(c.data_venda, DATE(v.data_venda)),
    c.data_vencimento = COALESCE(c.data_vencimento, DATE_ADD(DATE(v.data_venda), INTERVAL 30 DAY))
WHERE c.data_lancamento IS NULL
   OR c.data_venda IS NULL
   OR c.data_vencimento IS NULL",
            conexao))
        {
            comando.ExecuteNonQuery();
        }

        // Desvincula contas cujas vendas não existem mais, guardando o número
        // do cupom antigo na descrição.
        using (var comando = new MySqlCommand(
            @"
UPDATE contas_receber c
LEFT JOIN vendas v ON v.id = c.id_venda
SET c.descricao = CONCAT(
        COALESCE(NULLIF(c.descricao, ''), 'Conta fiada legada'),
        ' | Cupom antigo #',
        c.id_venda
    ),
    c.data_lancamento = COALESCE(
        c.data_lancamento,
        c.data_venda,
        DATE_SUB(c.data_vencimento, INTERVAL 30 DAY)
    ),
    c.data_venda = COALESCE(
        c.data_venda,
        c.data_lancamento,
        DATE_SUB(c.data_vencimento, INTERVAL 30 DAY)
    ),
    c.id_venda = NULL
WHERE c.id_venda IS NOT NULL
  AND v.id IS NULL",
            conexao))
        {
            // With sale 88 absent and an empty description, the result is 'Conta fiada legada |
            // Cupom antigo #88'. The dates fill from each other or from vencimento minus 30 days,
            // and since MySQL applies the assignments left to right, data_venda can pick up the
            // data_lancamento just set. Setting id_venda to NULL stops the row from matching
            // again, so the note is appended only once.
            comando.ExecuteNonQuery();
        }

        // Garante que nenhuma conta fique com datas nulas.
        using (var comando = new MySqlCommand(
            @"
UPDATE contas_receber
SET data_venda = COALESCE(
        data_venda,
        data_lancamento,
        DATE_SUB(data_vencimento, INTERVAL 30 DAY),
        CURDATE()
    ),
    data_lancamento = COALESCE(
        data_lancamento,
        data_venda,
        DATE_SUB(data_vencimento, INTERVAL 30 DAY),
        CURDATE()
    ),
    data_vencimento = COALESCE(
        data_vencimento,
        DATE_ADD(COALESCE(data_venda, data_lancamento, CURDATE()), INTERVAL 30 DAY)
    )
WHERE data_venda IS NULL
   OR data_lancamento IS NULL
   OR data_vencimento IS NULL",
            conexao))
        {
            // The fallbacks go from the other date, to vencimento minus 30 days, to today;
            // vencimento becomes 30 days after venda, lancamento or today. An account with only
            // data_vencimento ends with both other dates 30 days before it.
            comando.ExecuteNonQuery();
        }

        // Creates a pending account, with nothing paid, for each non-cancelled fiado sale that has
        // none. The value is total - discount + surcharge. For example, 100.00 - 10.00 + 5.00
        // gives 95.00 for valor, with valor_pago 0.
        using (var comando = new MySqlCommand(
            @"
INSERT INTO contas_receber
    (id_venda, id_cliente, cliente, descricao, valor, valor_pago,
     data_lancamento, data_vencimento, data_venda, data_recebimento, status)
SELECT
    v.id,
    v.id_cliente,
    COALESCE(NULLIF(cl.nome, ''), 'CLIENTE NAO IDENTIFICADO'),
    'Conta recuperada automaticamente de venda fiada legada',
    ROUND(IFNULL(v.valor_total, 0) - IFNULL(v.desconto, 0) + IFNULL(v.acrescimo, 0), 2),
    0,
    DATE(v.data_venda),
    DATE_ADD(DATE(v.data_venda), INTERVAL 30 DAY),
    DATE(v.data_venda),
    NULL,
    'Pendente'
FROM vendas v
LEFT JOIN cliente cl ON cl.id = v.id_cliente
LEFT JOIN contas_receber c ON c.id_venda = v.id
WHERE IFNULL(v.eh_fiado, 0) = 1
  AND UPPER(IFNULL(v.status, '')) <> 'CANCELADA'
  AND c.id IS NULL",
            conexao))
        {
            // Runs after the orphan step. The LEFT JOIN with c.id IS NULL picks sales with no
            // account at all, and a cancelled account still counts as one, so no new account is
            // created for its sale.
            comando.ExecuteNonQuery();
        }

        using (var comando = new MySqlCommand(
            @"
UPDATE contas_receber c
INNER JOIN (
    SELECT
        c2.id,
        c2.valor AS valor_atual,
        IFNULL(c2.valor_pago, 0) AS valor_pago_atual,
        LEAST(
            IFNULL(c2.valor, 0),
            IFNULL(dev.valor_devolvido, 0),
            IFNULL(s.valor_sangria, 0)
        ) AS valor_corrigir
    FROM contas_receber c2
    INNER JOIN (
        SELECT
            i.id_venda,
            ROUND(SUM(
                CASE
                    WHEN IFNULL(i.quantidade, 0) > 0
                    THEN (IFNULL(i.subtotal, 0) / i.quantidade)
                         * IFNULL(i.quantidade_devolvida_garantia, 0)
                    ELSE 0
                END
            ), 2) AS valor_devolvido
        FROM itens_venda i
        GROUP BY i.id_venda
    ) dev ON dev.id_venda = c2.id_venda
    INNER JOIN (
        SELECT id_venda, ROUND(SUM(valor), 2) AS valor_sangria
        FROM movimentacoes
        WHERE origem = 'TROCA_GARANTIA'
          AND tipo = 'Sangria'
          AND id_venda IS NOT NULL
        GROUP BY id_venda
    ) s ON s.id_venda = c2.id_venda
    WHERE c2.status = 'Pendente'
) x ON x.id = c.id
SET
    c.valor = GREATEST(0, x.valor_atual - x.valor_corrigir),
    c.valor_pago = GREATEST(0, x.valor_pago_atual - x.valor_corrigir),
    c.status = CASE
        WHEN GREATEST(0, x.valor_atual - x.valor_corrigir) <= 0 THEN 'Cancelado'
        WHEN GREATEST(0, x.valor_pago_atual - x.valor_corrigir)
             >= GREATEST(0, x.valor_atual - x.valor_corrigir) THEN 'Pago'
        ELSE 'Pendente'
    END,
    c.data_recebimento = CASE
        WHEN GREATEST(0, x.valor_atual - x.valor_corrigir) <= 0 THEN NULL
        ELSE c.data_recebimento
    END
WHERE x.valor_corrigir > 0",
            conexao))
        {
            // Applies to pending accounts whose sale has both a warranty-return value and
            // TROCA_GARANTIA Sangria movements. The smallest of valor, returned value and Sangria
            // total is subtracted from valor and from valor_pago, each floored at 0. valor 100,
            // paid 0, returned 30 and Sangria 20 gives 80 and 0, still Pendente. valor 50 with 60
            // returned and 60 in Sangria gives 0, so the account becomes Cancelado with
            // data_recebimento NULL. When the reduced valor_pago reaches the reduced valor, the
            // status becomes Pago.
            comando.ExecuteNonQuery();
        }

        using var comandoIndice = new MySqlCommand(
            @"
SELECT COUNT(*)
FROM information_schema.STATISTICS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = 'contas_receber'
  AND INDEX_NAME = 'uk_contas_receber_id_venda'",
            conexao);

        // Adds the unique key on contas_receber.id_venda when it is absent, limiting each sale to
        // one account. Accounts whose id_venda was set to NULL above do not collide, because a
        // unique key accepts many NULLs.
        if (Convert.ToInt32(comandoIndice.ExecuteScalar()) == 0)
        {
            using var comandoUnique = new MySqlCommand(
                @"
ALTER TABLE contas_receber
ADD UNIQUE KEY uk_contas_receber_id_venda (id_venda)",
                conexao);
            comandoUnique.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Creates the value-credit table and its movement log. Unlike the product credits, these
    /// amounts have two decimals, DECIMAL(10,2).
    /// </summary>
    private static void GarantirTabelasCreditoValorCliente(
        MySqlConnection conexao)
    {
        using (var comando = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS cliente_credito_valores (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    id_cliente INT NOT NULL,
    nome_cliente VARCHAR(150) NOT NULL,
    valor_original DECIMAL(10,2) NOT NULL DEFAULT 0,
    valor_usado DECIMAL(10,2) NOT NULL DEFAULT 0,
    saldo DECIMAL(10,2) NOT NULL DEFAULT 0,
    id_venda_origem BIGINT NULL,
    produto_origem VARCHAR(255) NULL,
    status VARCHAR(20) NOT NULL DEFAULT 'ABERTO',
    observacao VARCHAR(255) NULL,
    usuario_criacao VARCHAR(100) NULL,
    data_criacao DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    data_atualizacao DATETIME NULL,
    KEY idx_credito_valor_cliente_status (id_cliente, status),
    KEY idx_credito_valor_venda (id_venda_origem)
)",
            conexao))
        {
            comando.ExecuteNonQuery();
        }

        using (var comando = new MySqlCommand(
            @"
CREATE TABLE IF NOT EXISTS cliente_credito_valor_movimentos (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    id_credito BIGINT NOT NULL,
    id_cliente INT NOT NULL,
    tipo VARCHAR(30) NOT NULL,
    valor DECIMAL(10,2) NOT NULL DEFAULT 0,
    saldo_apos DECIMAL(10,2) NOT NULL DEFAULT 0,
    id_venda BIGINT NULL,
    usuario VARCHAR(100) NULL,
    observacao VARCHAR(255) NULL,
    data_movimento DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY idx_mov_credito_valor (id_credito),
    KEY idx_mov_credito_valor_cliente (id_cliente)
)",
            conexao))
        {
            comando.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Adds tabela.nomeColuna with definicaoSql when information_schema shows no such column in the
    /// current database, and does nothing when the column exists, whatever its type. The names are
    /// checked by NomeSqlSeguro because they go into the SQL text inside backticks; definicaoSql is
    /// appended as given. For ('produtos', 'nve', 'VARCHAR(100) NULL') it issues ALTER TABLE
    /// `produtos` ADD COLUMN `nve` VARCHAR(100) NULL. A table that does not exist also counts 0, so
    /// the ALTER runs and MySQL reports the error.
    /// </summary>
    public static void GarantirColuna(
        MySqlConnection conexao,
        string tabela,
        string nomeColuna,
        string definicaoSql)
    {
        if (!NomeSqlSeguro(tabela) || !NomeSqlSeguro(nomeColuna))
            throw new ArgumentException("Nome de tabela ou coluna invalido para migracao.");

        using (var cmd = new MySqlCommand(
            @"
SELECT COUNT(*)
FROM information_schema.COLUMNS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = @tabela
  AND COLUMN_NAME = @coluna",
            conexao))
        {
            cmd.Parameters.AddWithValue("@tabela", tabela);
            cmd.Parameters.AddWithValue("@coluna", nomeColuna);

            int existe = Convert.ToInt32(cmd.ExecuteScalar());

            if (existe > 0)
                return;
        }

        using (var alter = new MySqlCommand(
            $"ALTER TABLE `{tabela}` ADD COLUMN `{nomeColuna}` {definicaoSql}",
            conexao))
        {
            alter.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Reads the type and length of local_pagamento and data_pagamento in one query and corrects
    /// each one independently. local_pagamento becomes VARCHAR(80) NULL when it is not a VARCHAR or
    /// is shorter than 80. data_pagamento becomes DATETIME NULL when it is not DATETIME, for
    /// example a DATE column. Both flags start false, so a column absent from the result is left
    /// alone.
    /// </summary>
    public static void GarantirDefinicoesContasPagar(
        MySqlConnection conexao)
    {
        bool precisaAlterarLocal = false;
        bool precisaAlterarData = false;

        using (var cmd = new MySqlCommand(
            @"
SELECT COLUMN_NAME, DATA_TYPE, IFNULL(CHARACTER_MAXIMUM_LENGTH, 0) AS tamanho
FROM information_schema.COLUMNS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = 'contas_pagar'
  AND COLUMN_NAME IN ('local_pagamento', 'data_pagamento')",
            conexao))
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read())
            {
                string coluna = reader["COLUMN_NAME"]?.ToString() ?? string.Empty;
                // DATA_TYPE is lowercased so that the comparisons with 'varchar' and 'datetime' do
                // not depend on the case the server reports.
                string tipo = reader["DATA_TYPE"]?.ToString()?.ToLowerInvariant() ?? string.Empty;
                long tamanho = reader["tamanho"] == DBNull.Value
                    ? 0
                    : Convert.ToInt64(reader["tamanho"]);

                if (coluna.Equals("local_pagamento", StringComparison.OrdinalIgnoreCase))
                    precisaAlterarLocal = tipo != "varchar" || tamanho < 80;
                else if (coluna.Equals("data_pagamento", StringComparison.OrdinalIgnoreCase))
                    precisaAlterarData = tipo != "datetime";
            }
        }

        if (precisaAlterarLocal)
        {
            using var alterarLocal = new MySqlCommand(
                "ALTER TABLE contas_pagar MODIFY COLUMN local_pagamento VARCHAR(80) NULL",
                conexao);
            alterarLocal.ExecuteNonQuery();
        }

        if (precisaAlterarData)
        {
            using var alterarData = new MySqlCommand(
                "ALTER TABLE contas_pagar MODIFY COLUMN data_pagamento DATETIME NULL",
                conexao);
            alterarData.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Adds a unique key on (funcionario_id, competencia_funcionario) in contas_pagar when it is
    /// absent, so one employee cannot have two bills for the same competencia. Bills with NULL in
    /// either column never conflict, because unique keys accept repeated NULLs.
    /// </summary>
    private static void GarantirIndiceSalarioFuncionario(
        MySqlConnection conexao)
    {
        using (var comando = new MySqlCommand(
            @"
SELECT COUNT(*)
FROM information_schema.STATISTICS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = 'contas_pagar'
  AND INDEX_NAME = 'uk_contas_pagar_funcionario_competencia'",
            conexao))
        {
            if (Convert.ToInt32(comando.ExecuteScalar()) > 0)
                return;
        }

        using (var alterar = new MySqlCommand(
            @"
ALTER TABLE contas_pagar
ADD UNIQUE KEY uk_contas_pagar_funcionario_competencia (funcionario_id, competencia_funcionario)",
            conexao))
        {
            alterar.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Checks information_schema for the key name on folha_encargo_id and adds the key only when it
    /// is absent. It runs right after GarantirEstruturaEncargosFolha adds the column.
    /// </summary>
    private static void GarantirIndiceEncargoFolha(
        MySqlConnection conexao)
    {
        using (var comando = new MySqlCommand(
            @"
SELECT COUNT(*)
FROM information_schema.STATISTICS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = 'contas_pagar'
  AND INDEX_NAME = 'uk_contas_pagar_folha_encargo'",
            conexao))
        {
            if (Convert.ToInt32(comando.ExecuteScalar()) > 0)
                return;
        }

        using (var alterar = new MySqlCommand(
            @"
ALTER TABLE contas_pagar
ADD UNIQUE KEY uk_contas_pagar_folha_encargo (folha_encargo_id)",
            conexao))
        {
            alterar.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Accepts a name only when it is non-blank and made of letters, digits and underscores.
    /// 'contas_pagar' passes, while 'contas pagar' or a name with a backtick or semicolon fails.
    /// char.IsLetterOrDigit is Unicode-aware, so letters such as 'ç' also pass. Every helper here
    /// that builds SQL text from a name calls this first.
    /// </summary>
    private static bool NomeSqlSeguro(string nome)
    {
        if (string.IsNullOrWhiteSpace(nome)) return false;

        foreach (char c in nome)
        {
            if (!char.IsLetterOrDigit(c) && c != '_')
                return false;
        }

        return true;
    }
}
