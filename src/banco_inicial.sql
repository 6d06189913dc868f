-- Base schema of the pdv database, imported once by PrimeiroAcessoService.GarantirBancoInicial
-- when the usuarios table is absent. It holds the base tables, with the columns the program
-- reads and writes before DatabaseMigrationService adds its own (those are left to the migrations),
-- and the official CFOPs of the sales a shop makes.
-- The importer splits on semicolons and does not know comments: no quotes or semicolons in them.

CREATE TABLE IF NOT EXISTS usuarios (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    nome VARCHAR(100) NOT NULL,
    usuario VARCHAR(50) NOT NULL,
    senha VARCHAR(255) NOT NULL DEFAULT '',
    nivel INT NOT NULL DEFAULT 1,
    id_funcionario INT NULL,
    fundo_caixa DECIMAL(10,2) NOT NULL DEFAULT 0.00,
    UNIQUE KEY uk_usuarios_usuario (usuario)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS config_fiscal (
    id INT NOT NULL PRIMARY KEY,
    cnpj VARCHAR(20) NULL,
    razao_social VARCHAR(150) NULL,
    nome_fantasia VARCHAR(150) NULL,
    inscricao_estadual VARCHAR(20) NULL,
    cep VARCHAR(10) NULL,
    logradouro VARCHAR(150) NULL,
    numero VARCHAR(20) NULL,
    bairro VARCHAR(100) NULL,
    cidade VARCHAR(100) NULL,
    uf CHAR(2) NULL,
    cod_ibge VARCHAR(7) NULL,
    telefone VARCHAR(40) NULL,
    complemento VARCHAR(120) NULL,
    plano_teste VARCHAR(20) NOT NULL DEFAULT 'ESSENCIAL',
    certificado_caminho VARCHAR(255) NULL,
    certificado_senha VARCHAR(255) NULL,
    csc_id VARCHAR(20) NULL,
    csc_token VARCHAR(100) NULL,
    ambiente INT NOT NULL DEFAULT 2,
    serie INT NOT NULL DEFAULT 1,
    crt INT NOT NULL DEFAULT 1
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS configuracoes (
    id INT NOT NULL PRIMARY KEY,
    taxa_credito DECIMAL(5,2) NOT NULL DEFAULT 0.00,
    taxa_debito DECIMAL(5,2) NOT NULL DEFAULT 0.00,
    nome_loja VARCHAR(100) NULL,
    repassar_taxa_cartao TINYINT(1) NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS cargos (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    cargo VARCHAR(100) NOT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS funcionarios (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    nome VARCHAR(150) NOT NULL,
    cpf VARCHAR(20) NULL,
    telefone VARCHAR(20) NULL,
    cargo VARCHAR(100) NULL,
    endereco VARCHAR(200) NULL,
    data DATE NULL,
    foto LONGBLOB NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS cliente (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    nome VARCHAR(150) NOT NULL,
    cpf VARCHAR(14) NULL,
    cnpj VARCHAR(18) NULL,
    telefone VARCHAR(20) NULL,
    email VARCHAR(254) NULL,
    cep VARCHAR(10) NULL,
    `end` VARCHAR(200) NULL,
    bairro VARCHAR(100) NULL,
    cidade VARCHAR(100) NULL,
    estado CHAR(2) NULL,
    Bloqueado VARCHAR(5) NOT NULL DEFAULT 'Não',
    desbloqueado VARCHAR(5) NOT NULL DEFAULT 'Sim',
    em_aberto DECIMAL(10,2) NOT NULL DEFAULT 0.00,
    obs TEXT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS fornecedores (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    nome VARCHAR(150) NOT NULL,
    cnpj VARCHAR(18) NULL,
    inscricao_estadual VARCHAR(20) NULL,
    telefone VARCHAR(20) NULL,
    email VARCHAR(150) NULL,
    cep VARCHAR(10) NULL,
    endereco VARCHAR(200) NULL,
    numero VARCHAR(20) NULL,
    bairro VARCHAR(100) NULL,
    cidade VARCHAR(100) NULL,
    uf CHAR(2) NULL,
    contato VARCHAR(100) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS categorias (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    nome VARCHAR(100) NOT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS produtos (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    codigo_barras VARCHAR(50) NULL,
    descricao VARCHAR(200) NOT NULL,
    categoria VARCHAR(100) NULL,
    marca VARCHAR(100) NULL,
    fornecedor_id INT NULL,
    unidade VARCHAR(20) NOT NULL DEFAULT 'UN',
    preco_custo DECIMAL(10,2) NOT NULL DEFAULT 0.00,
    preco_venda DECIMAL(10,2) NOT NULL DEFAULT 0.00,
    estoque DECIMAL(10,3) NOT NULL DEFAULT 0.000,
    estoque_minimo DECIMAL(10,3) NOT NULL DEFAULT 0.000,
    obs TEXT NULL,
    ncm VARCHAR(10) NULL,
    cest VARCHAR(10) NULL,
    cfop VARCHAR(10) NULL,
    icms_origem INT NULL DEFAULT 0,
    csosn VARCHAR(5) NULL,
    icms_csosn VARCHAR(5) NULL,
    cst_pis VARCHAR(5) NULL,
    cst_cofins VARCHAR(5) NULL,
    KEY ix_produtos_codigo_barras (codigo_barras)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS caixa (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    usuario_id INT NULL,
    operador VARCHAR(100) NULL,
    nome_caixa VARCHAR(100) NULL,
    status VARCHAR(20) NOT NULL DEFAULT 'Aberto',
    valor_inicial DECIMAL(10,2) NOT NULL DEFAULT 0.00,
    valor_final DECIMAL(10,2) NULL,
    total_vendas DECIMAL(10,2) NULL,
    data_abertura DATETIME NULL,
    data_fechamento DATETIME NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS vendas (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    data_venda DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    id_caixa INT NULL,
    id_cliente INT NULL,
    id_usuario INT NULL,
    valor_total DECIMAL(10,2) NOT NULL DEFAULT 0.00,
    desconto DECIMAL(10,2) NOT NULL DEFAULT 0.00,
    acrescimo DECIMAL(10,2) NOT NULL DEFAULT 0.00,
    pago_dinheiro DECIMAL(10,2) NOT NULL DEFAULT 0.00,
    pago_cartao DECIMAL(10,2) NOT NULL DEFAULT 0.00,
    pago_pix DECIMAL(10,2) NOT NULL DEFAULT 0.00,
    troco DECIMAL(10,2) NOT NULL DEFAULT 0.00,
    eh_fiado TINYINT(1) NOT NULL DEFAULT 0,
    tipo_cartao VARCHAR(20) NULL,
    taxa_cartao DECIMAL(10,2) NOT NULL DEFAULT 0.00,
    valor_cartao_bruto DECIMAL(10,2) NOT NULL DEFAULT 0.00,
    valor_cartao_liquido DECIMAL(10,2) NOT NULL DEFAULT 0.00,
    status VARCHAR(20) NOT NULL DEFAULT 'Concluida',
    chave_nfe VARCHAR(44) NULL,
    protocolo_nfe VARCHAR(20) NULL,
    KEY ix_vendas_data (data_venda),
    KEY ix_vendas_caixa (id_caixa)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS itens_venda (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    id_venda INT NOT NULL,
    id_produto INT NULL,
    nome_produto VARCHAR(200) NULL,
    quantidade DECIMAL(10,3) NOT NULL DEFAULT 0.000,
    valor_unitario DECIMAL(10,2) NOT NULL DEFAULT 0.00,
    subtotal DECIMAL(10,2) NOT NULL DEFAULT 0.00,
    KEY ix_itens_venda_venda (id_venda)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS contas_receber (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    id_venda INT NULL,
    id_cliente INT NULL,
    cliente VARCHAR(150) NULL,
    descricao VARCHAR(255) NULL,
    valor DECIMAL(10,2) NOT NULL DEFAULT 0.00,
    valor_pago DECIMAL(10,2) NOT NULL DEFAULT 0.00,
    data_lancamento DATE NULL,
    data_venda DATE NULL,
    data_vencimento DATE NULL,
    data_recebimento DATETIME NULL,
    status VARCHAR(20) NOT NULL DEFAULT 'Pendente'
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS contas_pagar (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    descricao VARCHAR(255) NOT NULL,
    fornecedor_id INT NULL,
    numero_nota VARCHAR(50) NULL,
    parcela VARCHAR(20) NULL,
    valor DECIMAL(10,2) NOT NULL DEFAULT 0.00,
    data_emissao DATE NULL,
    data_vencimento DATE NULL,
    status VARCHAR(20) NOT NULL DEFAULT 'ABERTO',
    obs TEXT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS movimentacoes (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    data_hora DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    tipo VARCHAR(50) NOT NULL,
    valor DECIMAL(10,2) NOT NULL DEFAULT 0.00,
    motivo VARCHAR(255) NULL,
    descricao VARCHAR(255) NULL,
    usuario VARCHAR(100) NULL,
    id_caixa INT NULL,
    KEY ix_movimentacoes_caixa (id_caixa)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS logs_sistema (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    data_hora DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    usuario VARCHAR(100) NULL,
    acao VARCHAR(100) NULL,
    detalhes TEXT NULL,
    nivel VARCHAR(20) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS notas_entrada (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    numero_nota VARCHAR(50) NULL,
    chave_acesso VARCHAR(44) NULL,
    fornecedor_id INT NULL,
    valor_total DECIMAL(10,2) NOT NULL DEFAULT 0.00,
    data_entrada DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    xml_documento LONGTEXT NULL,
    KEY ix_notas_entrada_chave (chave_acesso)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS ncms (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    codigo VARCHAR(10) NOT NULL,
    descricao VARCHAR(500) NULL,
    UNIQUE KEY uk_ncms_codigo (codigo)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS cest (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    cest VARCHAR(10) NOT NULL,
    descricao VARCHAR(500) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS tab_cest (
    NCM VARCHAR(10) NOT NULL,
    CEST VARCHAR(10) NOT NULL,
    DESCRICAO VARCHAR(500) NULL,
    KEY ix_tab_cest_ncm (NCM)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS cfop (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    codigo VARCHAR(10) NOT NULL,
    descricao VARCHAR(500) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Official CFOP titles of the sales a shop makes (Ajuste SINIEF 07/01 table as used on NF-e), the
-- list the product form offers. A code already in the table is left as it is.
INSERT INTO cfop (codigo, descricao)
SELECT oficiais.codigo, oficiais.descricao FROM (
    SELECT '5101' AS codigo, 'Venda de produção do estabelecimento.' AS descricao
    UNION ALL SELECT '5102', 'Venda de mercadoria adquirida ou recebida de terceiros, ou qualquer venda de mercadoria efetuada pelo MEI com exceção das saídas classificadas nos códigos 5.501, 5.502, 5.504 e 5.505.'
    UNION ALL SELECT '5103', 'Venda de produção do estabelecimento, efetuada fora do estabelecimento.'
    UNION ALL SELECT '5104', 'Venda de mercadoria adquirida ou recebida de terceiros, efetuada fora do estabelecimento.'
    UNION ALL SELECT '5401', 'Venda de produção do estabelecimento em operação com produto sujeito ao regime de substituição tributária, na condição de contribuinte substituto.'
    UNION ALL SELECT '5403', 'Venda de mercadoria adquirida ou recebida de terceiros em operação com mercadoria sujeita ao regime de substituição tributária, na condição de contribuinte substituto.'
    UNION ALL SELECT '5405', 'Venda de mercadoria adquirida ou recebida de terceiros em operação com mercadoria sujeita ao regime de substituição tributária, na condição de contribuinte substituído.'
    UNION ALL SELECT '6101', 'Venda de produção do estabelecimento.'
    UNION ALL SELECT '6102', 'Venda de mercadoria adquirida ou recebida de terceiros, ou qualquer venda de mercadoria efetuada pelo MEI com exceção das saídas classificadas nos códigos 6.501, 6.502, 6.504 e 6.505.'
    UNION ALL SELECT '6103', 'Venda de produção do estabelecimento, efetuada fora do estabelecimento.'
    UNION ALL SELECT '6104', 'Venda de mercadoria adquirida ou recebida de terceiros, efetuada fora do estabelecimento.'
    UNION ALL SELECT '6107', 'Venda de produção do estabelecimento, destinada a não contribuinte.'
    UNION ALL SELECT '6108', 'Venda de mercadoria adquirida ou recebida de terceiros, destinada a não contribuinte.'
    UNION ALL SELECT '6401', 'Venda de produção do estabelecimento em operação com produto sujeito ao regime de substituição tributária, na condição de contribuinte substituto.'
    UNION ALL SELECT '6403', 'Venda de mercadoria adquirida ou recebida de terceiros em operação com mercadoria sujeita ao regime de substituição tributária, na condição de contribuinte substituto.'
    UNION ALL SELECT '6404', 'Venda de mercadoria sujeita ao regime de substituição tributária, cujo imposto já tenha sido retido anteriormente.'
) AS oficiais
WHERE NOT EXISTS (SELECT 1 FROM cfop WHERE cfop.codigo = oficiais.codigo);

CREATE TABLE IF NOT EXISTS sugestoes_fiscais (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    palavra_chave VARCHAR(100) NOT NULL,
    ncm VARCHAR(10) NULL,
    cest VARCHAR(10) NULL,
    cfop_padrao VARCHAR(10) NULL,
    UNIQUE KEY uk_sugestoes_fiscais_palavra (palavra_chave)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
