/*
 * Creates and maintains the local MySQL database for the point-of-sale app, and reads and writes
 * the single company row (id 1) of config_fiscal. GarantirBancoInicial is the startup path. It
 * tests whether the application account can connect, and if not it uses root credentials to create
 * the database and that account. It then imports the bundled SQL script when usuarios is missing
 * and applies one-time migrations whose keys are stored in sistema_migracoes. Each public method
 * opens its own connection through AbrirConexaoBanco, which tests the application account again
 * and otherwise falls back to root with the database selected. The config_fiscal upserts compare
 * the digits of the stored CNPJ with the incoming ones to decide whether identity fields are kept
 * or replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace Pdv_2._0.Services;

public static class PrimeiroAcessoService
{
    /// <summary>
    /// Database name used in both connection strings, in CREATE/ALTER DATABASE and in the GRANT
    /// given to the application account.
    /// </summary>
    private const string NomeBanco = "pdv";
    /// <summary>
    /// Applied on creation and again by ALTER DATABASE, so a database that already existed with
    /// other defaults gets these defaults for tables created afterwards.
    /// </summary>
    private const string CharsetBanco = "utf8mb4";
    private const string CollationBanco = "utf8mb4_general_ci";

    /// <summary>
    /// Order matters: the database must exist before connecting with it selected, sistema_migracoes
    /// must exist before any migration key is read, and each key is recorded only after its step
    /// returns, so a step that throws runs again on the next startup.
    /// </summary>
    public static void GarantirBancoInicial()
    {
        // Evaluated once and reused below. Only MySqlExceptions accepted by
        // Conexao.DeveTentarFallbackRoot turn into false; any other error propagates and aborts
        // startup.
        bool bancoExisteComAcessoAplicacao = BancoExisteComAcessoAplicacao();

        if (!bancoExisteComAcessoAplicacao)
        {
            // No database in this connection string, because the database may not exist yet.
            using var conexaoServidor = new MySqlConnection(CriarStringConexaoRoot(false));
            conexaoServidor.Open();

            using (var comandoBanco = new MySqlCommand(
                $"CREATE DATABASE IF NOT EXISTS `{NomeBanco}` CHARACTER SET {CharsetBanco} COLLATE {CollationBanco}",
                conexaoServidor))
            {
                comandoBanco.ExecuteNonQuery();
            }

            // Runs even when CREATE found an existing database, so its default charset and
            // collation are reset to the constants.
            using var comandoCharset = new MySqlCommand(
                $"ALTER DATABASE `{NomeBanco}` CHARACTER SET {CharsetBanco} COLLATE {CollationBanco}",
                conexaoServidor);
            comandoCharset.ExecuteNonQuery();

            // Creates or refreshes the application account so that later connection tests succeed
            // without root.
            GarantirUsuarioAplicacao(conexaoServidor);
        }

        // Still uses the earlier test result, so after root created everything, the rest of this
        // call runs as root against the pdv database.
        using var conexaoBanco = new MySqlConnection(bancoExisteComAcessoAplicacao
            ? CriarStringConexaoAplicacao()
            : CriarStringConexaoRoot(true));
        conexaoBanco.Open();

        // usuarios is treated as the marker of an imported schema; when it is absent the whole
        // bundled script is run.
        bool tabelaPrincipalExiste = TabelaExiste(conexaoBanco, "usuarios");
        if (!tabelaPrincipalExiste)
            ImportarBancoInicial(conexaoBanco);

        // Must run before the first MigracaoJaAplicada, which queries this table.
        GarantirControleMigracoes(conexaoBanco);

        // Once the key is recorded, the column step is never repeated on this database.
        if (!MigracaoJaAplicada(conexaoBanco, "controle_lote_validade_produto_v1"))
        {
            DatabaseMigrationService.GarantirColuna(conexaoBanco, "produtos", "controla_lote_validade", "TINYINT(1) NOT NULL DEFAULT 0");
            RegistrarMigracao(conexaoBanco, "controle_lote_validade_produto_v1");
        }

        // The key embeds LicencaManager.VersaoAtual, so each distinct version value triggers the
        // base-structure block once. The other two keys force it once on databases that predate
        // them.
        string chaveMigracaoEstrutura = $"estrutura_{LicencaManager.VersaoAtual}";
        bool migracaoEstruturaNova = !MigracaoJaAplicada(conexaoBanco, chaveMigracaoEstrutura);
        bool migracaoEstoqueCreditoAdicionada = !MigracaoJaAplicada(conexaoBanco, "estrutura_estoque_credito_v3");
        bool migracaoFornecedoresLotesAdicionada = !MigracaoJaAplicada(conexaoBanco, "produto_fornecedores_lotes_v1");

        // The block runs if any of the four conditions holds. Afterwards only the keys that were
        // pending are recorded; on a fresh import all three get recorded at once.
        if (!tabelaPrincipalExiste || migracaoEstruturaNova || migracaoEstoqueCreditoAdicionada || migracaoFornecedoresLotesAdicionada)
        {
            DatabaseMigrationService.GarantirEstruturaBase(conexaoBanco);
            GarantirDadosPadrao(conexaoBanco);
            if (migracaoFornecedoresLotesAdicionada)
                RegistrarMigracao(conexaoBanco, "produto_fornecedores_lotes_v1");
            if (migracaoEstruturaNova)
                RegistrarMigracao(conexaoBanco, chaveMigracaoEstrutura);
            if (migracaoEstoqueCreditoAdicionada)
                RegistrarMigracao(conexaoBanco, "estrutura_estoque_credito_v3");
        }
        else
            DatabaseMigrationService.MarcarEstruturaBaseComoValidada(conexaoBanco);

        // These three run on every startup, outside the migration-key mechanism.
        DatabaseMigrationService.GarantirEstruturaRastreamentoEstornos(conexaoBanco);
        DatabaseMigrationService.GarantirEstruturaIbsCbs(conexaoBanco);
        FechamentoCaixaService.GarantirEstruturaSnapshot(conexaoBanco);

        // One-time correction of legacy data; the key is written only after CorrigirDadosLegados
        // returns.
        if (!MigracaoJaAplicada(conexaoBanco, "codificacao_mojibake_cp1252_utf8_v1"))
        {
            CodificacaoDadosService.CorrigirDadosLegados(conexaoBanco);
            RegistrarMigracao(conexaoBanco, "codificacao_mojibake_cp1252_utf8_v1");
        }
    }

    /// <summary>
    /// True when usuarios is missing or has no row with nivel 3, the level that CriarAdministrador
    /// writes.
    /// </summary>
    public static bool PrecisaCriarAdministrador()
    {
        using var conexao = AbrirConexaoBanco();
        conexao.Open();

        if (!TabelaExiste(conexao, "usuarios"))
            return true;

        using var comando = new MySqlCommand(
            "SELECT COUNT(*) FROM usuarios WHERE nivel = 3",
            conexao);
        return Convert.ToInt32(comando.ExecuteScalar()) == 0;
    }

    /// <summary>
    /// Rejects an existing login with InvalidOperationException before inserting. GarantirEstrutura
    /// runs first so the senha_hash column is available to the INSERT.
    /// </summary>
    public static void CriarAdministrador(string nome, string usuario, string senha)
    {
        using var conexao = AbrirConexaoBanco();
        conexao.Open();
        UsuarioSenhaService.GarantirEstrutura(conexao);

        using (var comandoValidarUsuario = new MySqlCommand(
            "SELECT COUNT(*) FROM usuarios WHERE usuario = @usuario",
            conexao))
        {
            comandoValidarUsuario.Parameters.AddWithValue("@usuario", usuario);
            if (Convert.ToInt32(comandoValidarUsuario.ExecuteScalar()) > 0)
                throw new InvalidOperationException("Este usuario ja esta cadastrado.");
        }

        // Only the hash is stored. The plain senha column gets an empty string, the user gets
        // level 3, no linked employee, a zero cash fund and a logged-out state.
        using var comando = new MySqlCommand(
            """
            INSERT INTO usuarios (nome, usuario, senha, senha_hash, nivel, id_funcionario, fundo_caixa, logado, ultima_maquina)
            VALUES (@nome, @usuario, '', @senhaHash, 3, NULL, 0.00, 0, NULL)
            """,
            conexao);
        comando.Parameters.AddWithValue("@nome", nome);
        comando.Parameters.AddWithValue("@usuario", usuario);
        comando.Parameters.AddWithValue("@senhaHash", UsuarioSenhaService.CriarHash(senha));
        comando.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns empty strings when the table or row is missing. The CNPJ keeps only digits (e.g.
    /// "12.345.678/0001-90" becomes "12345678000190"), and the name falls back to razao_social when
    /// nome_fantasia is blank.
    /// </summary>
    public static (string cnpj, string nomeLoja) ObterDadosLicencaLocal()
    {
        using var conexao = AbrirConexaoBanco();
        conexao.Open();

        if (!TabelaExiste(conexao, "config_fiscal"))
            return (string.Empty, string.Empty);

        using var comando = new MySqlCommand(
            "SELECT cnpj, nome_fantasia, razao_social FROM config_fiscal WHERE id = 1 LIMIT 1",
            conexao);
        using var dados = comando.ExecuteReader();
        if (!dados.Read())
            return (string.Empty, string.Empty);

        string cnpj = Regex.Replace(dados["cnpj"]?.ToString() ?? string.Empty, "[^0-9]", string.Empty);
        string nomeLoja = dados["nome_fantasia"]?.ToString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(nomeLoja))
            nomeLoja = dados["razao_social"]?.ToString() ?? string.Empty;

        return (cnpj, nomeLoja.Trim());
    }

    /// <summary>
    /// Same name and CNPJ rules as ObterDadosLicencaLocal. It also returns the trimmed phone and
    /// the CEP reduced to digits ("01310-100" becomes "01310100"), or four empty strings when no
    /// row id 1 exists.
    /// </summary>
    public static (string cnpj, string nomeLoja, string telefone, string cep) ObterDadosEmpresaInicial()
    {
        using var conexao = AbrirConexaoBanco();
        conexao.Open();

        using var comando = new MySqlCommand(
            "SELECT cnpj, nome_fantasia, razao_social, telefone, cep FROM config_fiscal WHERE id = 1 LIMIT 1",
            conexao);
        using var dados = comando.ExecuteReader();
        if (!dados.Read())
            return (string.Empty, string.Empty, string.Empty, string.Empty);

        string nomeLoja = dados["nome_fantasia"]?.ToString();
        if (nomeLoja == null || string.IsNullOrWhiteSpace(nomeLoja))
        {
            nomeLoja = dados["razao_social"]?.ToString() ?? string.Empty;
        }

        string cnpj = Regex.Replace(dados["cnpj"]?.ToString() ?? string.Empty, "[^0-9]", string.Empty);
        string telefone = dados["telefone"]?.ToString()?.Trim() ?? string.Empty;
        string cep = Regex.Replace(dados["cep"]?.ToString() ?? string.Empty, "[^0-9]", string.Empty);
        return (cnpj, nomeLoja.Trim(), telefone, cep);
    }

    /// <summary>
    /// Reads the address of row id 1 with each field trimmed and NULL turned into an empty string.
    /// The CEP keeps only digits and the UF is upper-cased.
    /// </summary>
    public static (string telefone, string cep, string logradouro, string numero, string complemento, string bairro, string cidade, string uf) ObterContatoEmpresaParaLicenca()
    {
        using var conexao = AbrirConexaoBanco();
        conexao.Open();

        using var comando = new MySqlCommand(
            """
            SELECT telefone, cep, logradouro, numero, complemento, bairro, cidade, uf
            FROM config_fiscal WHERE id = 1 LIMIT 1
            """,
            conexao);
        using var dados = comando.ExecuteReader();
        if (!dados.Read())
            return (string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);

        return (
            dados["telefone"]?.ToString()?.Trim() ?? string.Empty,
            Regex.Replace(dados["cep"]?.ToString() ?? string.Empty, "[^0-9]", string.Empty),
            dados["logradouro"]?.ToString()?.Trim() ?? string.Empty,
            dados["numero"]?.ToString()?.Trim() ?? string.Empty,
            dados["complemento"]?.ToString()?.Trim() ?? string.Empty,
            dados["bairro"]?.ToString()?.Trim() ?? string.Empty,
            dados["cidade"]?.ToString()?.Trim() ?? string.Empty,
            dados["uf"]?.ToString()?.Trim().ToUpperInvariant() ?? string.Empty);
    }

    /// <summary>
    /// Writes the company identity and trial plan to row id 1, then delegates contact and address
    /// to PreencherDadosEmpresaOnline. A blank store name becomes "Cliente", and a blank razão
    /// social or fantasia falls back to that name.
    /// </summary>
    public static void SalvarDadosLicencaInicial(
        string cnpj,
        string nomeLoja,
        string telefone = "",
        string cep = "",
        string numero = "",
        string planoTeste = "ESSENCIAL",
        string logradouro = "",
        string complemento = "",
        string bairro = "",
        string cidade = "",
        string uf = "",
        string razaoSocial = "",
        string fantasia = "",
        string inscricaoEstadual = "",
        string codigoIbge = "")
    {
        cnpj = Regex.Replace(cnpj ?? string.Empty, "[^0-9]", string.Empty);
        nomeLoja = string.IsNullOrWhiteSpace(nomeLoja) ? "Cliente" : nomeLoja.Trim();

        using var conexao = AbrirConexaoBanco();
        conexao.Open();

        // The plano_teste column is added on demand so the INSERT below can reference it on older
        // schemas.
        using (var comandoPlano = new MySqlCommand(
            "ALTER TABLE config_fiscal ADD COLUMN IF NOT EXISTS plano_teste VARCHAR(20) NOT NULL DEFAULT 'ESSENCIAL'",
            conexao))
            comandoPlano.ExecuteNonQuery();

        planoTeste = NormalizarPlanoTeste(planoTeste);

        // On an existing row the plan is always overwritten. Each identity field is replaced only
        // when the stored CNPJ digits differ from @cnpj or the field is blank. cnpj is assigned
        // last because MySQL applies assignments left to right, so the CASE tests still see the
        // old CNPJ.
        using var comando = new MySqlCommand(
            """
            INSERT INTO config_fiscal (id, cnpj, razao_social, nome_fantasia, inscricao_estadual, nome_impressora, plano_teste)
            VALUES (1, @cnpj, @razao, @fantasia, @ie, '', @planoTeste)
            ON DUPLICATE KEY UPDATE
                plano_teste = @planoTeste,
                razao_social = CASE WHEN COALESCE(REGEXP_REPLACE(cnpj, '[^0-9]', ''), '') <> @cnpj OR NULLIF(TRIM(razao_social), '') IS NULL THEN @razao ELSE razao_social END,
                nome_fantasia = CASE WHEN COALESCE(REGEXP_REPLACE(cnpj, '[^0-9]', ''), '') <> @cnpj OR NULLIF(TRIM(nome_fantasia), '') IS NULL THEN @fantasia ELSE nome_fantasia END,
                inscricao_estadual = CASE WHEN COALESCE(REGEXP_REPLACE(cnpj, '[^0-9]', ''), '') <> @cnpj OR NULLIF(TRIM(inscricao_estadual), '') IS NULL THEN @ie ELSE inscricao_estadual END,
                cnpj = @cnpj
            """,
            conexao);

        comando.Parameters.AddWithValue("@cnpj", cnpj);
        comando.Parameters.AddWithValue("@nome", nomeLoja);
        comando.Parameters.AddWithValue("@razao", string.IsNullOrWhiteSpace(razaoSocial) ? nomeLoja : razaoSocial.Trim());
        comando.Parameters.AddWithValue("@fantasia", string.IsNullOrWhiteSpace(fantasia) ? nomeLoja : fantasia.Trim());
        comando.Parameters.AddWithValue("@ie", inscricaoEstadual?.Trim() ?? string.Empty);
        comando.Parameters.AddWithValue("@planoTeste", planoTeste);
        comando.ExecuteNonQuery();

        // With sobrescrever true and preservarIdentidade true, contact and address are overwritten
        // while identity fields are only filled when blank. This step does nothing unless the CNPJ
        // has 14 digits.
        PreencherDadosEmpresaOnline(cnpj, nomeLoja, telefone, cep, logradouro, numero, complemento, bairro, cidade, uf, sobrescrever: true, razaoSocial, fantasia, inscricaoEstadual, codigoIbge, preservarIdentidade: true);
    }

    /// <summary>
    /// Stores only the document number in row id 1. When the stored CNPJ digits differ, every
    /// identity and address field is cleared; when they match, the existing data is kept. cnpj is
    /// assigned last so the IF tests compare against the old value.
    /// </summary>
    public static void SalvarDocumentoReinstalacao(string cnpj)
    {
        cnpj = Regex.Replace(cnpj ?? string.Empty, "[^0-9]", string.Empty);

        using var conexao = AbrirConexaoBanco();
        conexao.Open();

        using var comando = new MySqlCommand(
            """
            INSERT INTO config_fiscal (id, cnpj, razao_social, nome_fantasia, inscricao_estadual, nome_impressora)
            VALUES (1, @cnpj, '', NULL, '', '')
            ON DUPLICATE KEY UPDATE
                razao_social = IF(COALESCE(REGEXP_REPLACE(cnpj, '[^0-9]', ''), '') <> @cnpj, '', razao_social),
                nome_fantasia = IF(COALESCE(REGEXP_REPLACE(cnpj, '[^0-9]', ''), '') <> @cnpj, NULL, nome_fantasia),
                inscricao_estadual = IF(COALESCE(REGEXP_REPLACE(cnpj, '[^0-9]', ''), '') <> @cnpj, '', inscricao_estadual),
                telefone = IF(COALESCE(REGEXP_REPLACE(cnpj, '[^0-9]', ''), '') <> @cnpj, '', telefone),
                cep = IF(COALESCE(REGEXP_REPLACE(cnpj, '[^0-9]', ''), '') <> @cnpj, '', cep),
                logradouro = IF(COALESCE(REGEXP_REPLACE(cnpj, '[^0-9]', ''), '') <> @cnpj, '', logradouro),
                numero = IF(COALESCE(REGEXP_REPLACE(cnpj, '[^0-9]', ''), '') <> @cnpj, '', numero),
                complemento = IF(COALESCE(REGEXP_REPLACE(cnpj, '[^0-9]', ''), '') <> @cnpj, '', complemento),
                bairro = IF(COALESCE(REGEXP_REPLACE(cnpj, '[^0-9]', ''), '') <> @cnpj, '', bairro),
                cidade = IF(COALESCE(REGEXP_REPLACE(cnpj, '[^0-9]', ''), '') <> @cnpj, '', cidade),
                uf = IF(COALESCE(REGEXP_REPLACE(cnpj, '[^0-9]', ''), '') <> @cnpj, '', uf),
                cod_ibge = IF(COALESCE(REGEXP_REPLACE(cnpj, '[^0-9]', ''), '') <> @cnpj, '', cod_ibge),
                cnpj = @cnpj
            """,
            conexao);
        comando.Parameters.AddWithValue("@cnpj", cnpj);
        comando.ExecuteNonQuery();
    }

    /// <summary>
    /// Any failure, including an unreachable server, yields "ESSENCIAL". A missing row or NULL
    /// becomes an empty string through Convert.ToString and is then normalised to "ESSENCIAL".
    /// </summary>
    public static string ObterPlanoTeste()
    {
        try
        {
            using var conexao = AbrirConexaoBanco();
            conexao.Open();

            using (var comandoPlano = new MySqlCommand(
                "ALTER TABLE config_fiscal ADD COLUMN IF NOT EXISTS plano_teste VARCHAR(20) NOT NULL DEFAULT 'ESSENCIAL'",
                conexao))
                comandoPlano.ExecuteNonQuery();

            using var comando = new MySqlCommand(
                "SELECT plano_teste FROM config_fiscal WHERE id = 1 LIMIT 1",
                conexao);
            return NormalizarPlanoTeste(Convert.ToString(comando.ExecuteScalar()) ?? string.Empty);
        }
        catch
        {
            return "ESSENCIAL";
        }
    }

    /// <summary>
    /// Case-insensitive match against the two other plans; anything else, including null, empty or
    /// padded text such as " FISCAL", maps to "ESSENCIAL". Example: "fiscal" becomes "FISCAL".
    /// </summary>
    private static string NormalizarPlanoTeste(string plano)
    {
        if (string.Equals(plano, "PROFISSIONAL", StringComparison.OrdinalIgnoreCase))
            return "PROFISSIONAL";

        return string.Equals(plano, "FISCAL", StringComparison.OrdinalIgnoreCase) ? "FISCAL" : "ESSENCIAL";
    }

    /// <summary>
    /// Updates only row id 1 and never inserts. Without sobrescrever, each field is written only
    /// when the stored value is blank. Razão social and fantasia additionally require a non-blank
    /// incoming value, while the IE does not.
    /// </summary>
    public static void PreencherDadosEmpresaOnline(string cnpj, string nome, string telefone, string cep, string logradouro, string numero, string complemento, string bairro, string cidade, string uf, bool sobrescrever = false, string razaoSocial = null, string fantasia = null, string inscricaoEstadual = null, string codigoIbge = null, bool preservarIdentidade = false)
    {
        cnpj = Regex.Replace(cnpj ?? string.Empty, "[^0-9]", string.Empty);
        // Only 14-digit numbers (CNPJ length) proceed; an 11-digit CPF returns without touching
        // the database.
        if (cnpj.Length != 14)
            return;

        using var conexao = AbrirConexaoBanco();
        conexao.Open();

        // Both columns are added on demand so the UPDATE can set them on older schemas.
        using (var comandoColunas = new MySqlCommand(
            "ALTER TABLE config_fiscal ADD COLUMN IF NOT EXISTS telefone VARCHAR(40) NULL",
            conexao))
            comandoColunas.ExecuteNonQuery();

        using (var comandoComplemento = new MySqlCommand(
            "ALTER TABLE config_fiscal ADD COLUMN IF NOT EXISTS complemento VARCHAR(120) NULL",
            conexao))
            comandoComplemento.ExecuteNonQuery();

        // The WHERE strips only dots, slashes and hyphens from the stored CNPJ. A stored value
        // with other separators therefore matches no row and nothing changes.
        using var comando = new MySqlCommand(
            """
            UPDATE config_fiscal
            SET razao_social = CASE WHEN @sobrescreverIdentidade = 1 OR (NULLIF(TRIM(razao_social), '') IS NULL AND NULLIF(TRIM(@razao), '') IS NOT NULL) THEN @razao ELSE razao_social END,
                nome_fantasia = CASE WHEN @sobrescreverIdentidade = 1 OR (NULLIF(TRIM(nome_fantasia), '') IS NULL AND NULLIF(TRIM(@fantasia), '') IS NOT NULL) THEN @fantasia ELSE nome_fantasia END,
                inscricao_estadual = CASE WHEN @sobrescreverIdentidade = 1 OR NULLIF(TRIM(inscricao_estadual), '') IS NULL THEN @ie ELSE inscricao_estadual END,
                telefone = CASE WHEN @sobrescrever = 1 OR NULLIF(TRIM(telefone), '') IS NULL THEN @telefone ELSE telefone END,
                cep = CASE WHEN @sobrescrever = 1 OR NULLIF(TRIM(cep), '') IS NULL THEN @cep ELSE cep END,
                logradouro = CASE WHEN @sobrescrever = 1 OR NULLIF(TRIM(logradouro), '') IS NULL THEN @logradouro ELSE logradouro END,
                numero = CASE WHEN @sobrescrever = 1 OR NULLIF(TRIM(numero), '') IS NULL THEN @numero ELSE numero END,
                complemento = CASE WHEN @sobrescrever = 1 OR NULLIF(TRIM(complemento), '') IS NULL THEN @complemento ELSE complemento END,
                bairro = CASE WHEN @sobrescrever = 1 OR NULLIF(TRIM(bairro), '') IS NULL THEN @bairro ELSE bairro END,
                cidade = CASE WHEN @sobrescrever = 1 OR NULLIF(TRIM(cidade), '') IS NULL THEN @cidade ELSE cidade END,
                uf = CASE WHEN @sobrescrever = 1 OR NULLIF(TRIM(uf), '') IS NULL THEN @uf ELSE uf END,
                cod_ibge = CASE WHEN @sobrescrever = 1 OR NULLIF(TRIM(cod_ibge), '') IS NULL THEN @ibge ELSE cod_ibge END
            WHERE id = 1 AND REPLACE(REPLACE(REPLACE(cnpj, '.', ''), '/', ''), '-', '') = @cnpj
            """,
            conexao);
        comando.Parameters.AddWithValue("@cnpj", cnpj);
        comando.Parameters.AddWithValue("@nome", (nome ?? string.Empty).Trim());
        comando.Parameters.AddWithValue("@razao", string.IsNullOrWhiteSpace(razaoSocial) ? (nome ?? string.Empty).Trim() : razaoSocial.Trim());
        comando.Parameters.AddWithValue("@fantasia", string.IsNullOrWhiteSpace(fantasia) ? (nome ?? string.Empty).Trim() : fantasia.Trim());
        // The IE, CEP and IBGE code are reduced to digits, the UF is upper-cased, and the
        // remaining text fields are trimmed.
        comando.Parameters.AddWithValue("@ie", Regex.Replace(inscricaoEstadual ?? string.Empty, "[^0-9]", string.Empty));
        comando.Parameters.AddWithValue("@telefone", (telefone ?? string.Empty).Trim());
        comando.Parameters.AddWithValue("@cep", Regex.Replace(cep ?? string.Empty, "[^0-9]", string.Empty));
        comando.Parameters.AddWithValue("@logradouro", (logradouro ?? string.Empty).Trim());
        comando.Parameters.AddWithValue("@numero", (numero ?? string.Empty).Trim());
        comando.Parameters.AddWithValue("@complemento", (complemento ?? string.Empty).Trim());
        comando.Parameters.AddWithValue("@bairro", (bairro ?? string.Empty).Trim());
        comando.Parameters.AddWithValue("@cidade", (cidade ?? string.Empty).Trim());
        comando.Parameters.AddWithValue("@uf", (uf ?? string.Empty).Trim().ToUpperInvariant());
        comando.Parameters.AddWithValue("@ibge", Regex.Replace(codigoIbge ?? string.Empty, "[^0-9]", string.Empty));
        comando.Parameters.AddWithValue("@sobrescrever", sobrescrever ? 1 : 0);
        // Identity is overwritten only when sobrescrever is true and preservarIdentidade is false.
        // Example: SalvarDadosLicencaInicial passes true and true, giving 0 here and 1 for
        // @sobrescrever.
        comando.Parameters.AddWithValue("@sobrescreverIdentidade", sobrescrever && !preservarIdentidade ? 1 : 0);
        comando.ExecuteNonQuery();
    }

    /// <summary>
    /// Both DocumentoService checks must pass and the name must be non-blank, otherwise
    /// InvalidOperationException is thrown before any connection. On an existing row nome_fantasia
    /// is always replaced, razão social only when the CNPJ digits changed or it is blank, and the
    /// IE is left as is.
    /// </summary>
    public static void CorrigirDadosLicenca(string cnpj, string nomeLoja)
    {
        cnpj = Regex.Replace(cnpj ?? string.Empty, "[^0-9]", string.Empty);
        nomeLoja = (nomeLoja ?? string.Empty).Trim();

        if (!DocumentoService.ValidarCpfOuCnpj(cnpj) ||
            DocumentoService.Identificar(cnpj) == TipoDocumento.Invalido)
            throw new InvalidOperationException("O CPF ou CNPJ informado e invalido.");

        if (string.IsNullOrWhiteSpace(nomeLoja))
            throw new InvalidOperationException("Informe o nome da empresa.");

        using var conexao = AbrirConexaoBanco();
        conexao.Open();

        using var comando = new MySqlCommand(
            """
            INSERT INTO config_fiscal (id, cnpj, razao_social, nome_fantasia, inscricao_estadual, nome_impressora)
            VALUES (1, @cnpj, @nome, @nome, '', '')
            ON DUPLICATE KEY UPDATE
                nome_fantasia = @nome,
                razao_social = CASE WHEN COALESCE(REGEXP_REPLACE(cnpj, '[^0-9]', ''), '') <> @cnpj OR NULLIF(TRIM(razao_social), '') IS NULL THEN @nome ELSE razao_social END,
                cnpj = @cnpj
            """,
            conexao);
        comando.Parameters.AddWithValue("@cnpj", cnpj);
        comando.Parameters.AddWithValue("@nome", nomeLoja);
        comando.ExecuteNonQuery();
    }

    /// <summary>
    /// Looks for banco_inicial.sql beside the executable, then in a bin/Debug subfolder under it,
    /// and throws FileNotFoundException if neither exists. Seed INSERTs for usuarios, funcionarios
    /// and config_fiscal are removed, so those tables start empty and are filled later by
    /// CriarAdministrador and the license methods.
    /// </summary>
    private static void ImportarBancoInicial(MySqlConnection conexao)
    {
        string caminhoScript = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "banco_inicial.sql");
        if (!File.Exists(caminhoScript))
        {
            // Fallback para ambientes em que o script ainda não foi copiado para o diretório de saída.
            string caminhoFonteProjeto = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "bin",
                "Debug",
                "net10.0-windows",
                "banco_inicial.sql");
            if (File.Exists(caminhoFonteProjeto))
                caminhoScript = caminhoFonteProjeto;
        }
        if (!File.Exists(caminhoScript))
            throw new FileNotFoundException("Arquivo banco_inicial.sql nao encontrado para criar a base inicial.", caminhoScript);

        string script = File.ReadAllText(caminhoScript, Encoding.UTF8);
        // Only statements naming the table in backticks are removed, and each match ends at the
        // first semicolon after the table name.
        script = RemoverInsertInicial(script, "usuarios");
        script = RemoverInsertInicial(script, "funcionarios");
        script = RemoverInsertInicial(script, "config_fiscal");
        // Statements are run one command at a time, in script order, on the same connection.
        // Fragments that are blank after trimming are skipped.
        foreach (string comandoSql in SepararComandos(script))
        {
            string sqlLimpo = comandoSql.Trim();
            if (string.IsNullOrWhiteSpace(sqlLimpo))
                continue;

            using var comando = new MySqlCommand(sqlLimpo, conexao);
            comando.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Seeds configuracoes only when it has no rows at all. Each cargo is inserted by id only if
    /// that id is absent, so an existing id with another name is left untouched.
    /// </summary>
    private static void GarantirDadosPadrao(MySqlConnection conexao)
    {
        using (var comandoConfiguracoes = new MySqlCommand(
            """
            INSERT INTO configuracoes (id, taxa_credito, taxa_debito, taxa_credito_2x, taxa_credito_3x, taxa_credito_4x, taxa_credito_5x, taxa_credito_6x, nome_loja)
            SELECT 1, 3.00, 3.50, 3.00, 3.00, 3.00, 3.00, 3.00, 'Minha Loja'
            WHERE NOT EXISTS (SELECT 1 FROM configuracoes LIMIT 1)
            """,
            conexao))
            comandoConfiguracoes.ExecuteNonQuery();

        // The raw literal ends right after the final semicolon, so SepararComandos yields exactly
        // three statements. Any text after the last semicolon would become an extra command,
        // because this loop does not skip blanks.
        const string cargos = """
            INSERT INTO cargos (id, cargo)
            SELECT 1, 'Gerente' WHERE NOT EXISTS (SELECT 1 FROM cargos WHERE id = 1);
            INSERT INTO cargos (id, cargo)
            SELECT 2, 'Vendedor' WHERE NOT EXISTS (SELECT 1 FROM cargos WHERE id = 2);
            INSERT INTO cargos (id, cargo)
            SELECT 3, 'Supervisor' WHERE NOT EXISTS (SELECT 1 FROM cargos WHERE id = 3);
            """;
        foreach (string comandoSql in SepararComandos(cargos))
        {
            using var comando = new MySqlCommand(comandoSql, conexao);
            comando.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Scoped to DATABASE(), so the connection must have a database selected; with none selected,
    /// DATABASE() is NULL and the count is 0.
    /// </summary>
    private static bool TabelaExiste(MySqlConnection conexao, string tabela)
    {
        using var comando = new MySqlCommand(
            """
            SELECT COUNT(*)
            FROM information_schema.TABLES
            WHERE TABLE_SCHEMA = DATABASE()
              AND TABLE_NAME = @tabela
            """,
            conexao);
        comando.Parameters.AddWithValue("@tabela", tabela);
        return Convert.ToInt32(comando.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// IF NOT EXISTS lets this run on every startup. chave is the primary key, so each migration
    /// key can be stored once.
    /// </summary>
    private static void GarantirControleMigracoes(MySqlConnection conexao)
    {
        using var comando = new MySqlCommand(
            """
            CREATE TABLE IF NOT EXISTS sistema_migracoes (
                chave VARCHAR(120) NOT NULL PRIMARY KEY,
                aplicada_em DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
            )
            """,
            conexao);
        comando.ExecuteNonQuery();
    }

    private static bool MigracaoJaAplicada(MySqlConnection conexao, string chave)
    {
        using var comando = new MySqlCommand(
            "SELECT COUNT(*) FROM sistema_migracoes WHERE chave = @chave",
            conexao);
        comando.Parameters.AddWithValue("@chave", chave);
        return Convert.ToInt32(comando.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// The upsert keeps a repeated registration from failing on the primary key; it only refreshes
    /// aplicada_em.
    /// </summary>
    private static void RegistrarMigracao(MySqlConnection conexao, string chave)
    {
        using var comando = new MySqlCommand(
            """
            INSERT INTO sistema_migracoes (chave, aplicada_em)
            VALUES (@chave, NOW())
            ON DUPLICATE KEY UPDATE aplicada_em = VALUES(aplicada_em)
            """,
            conexao);
        comando.Parameters.AddWithValue("@chave", chave);
        comando.ExecuteNonQuery();
    }

    /// <summary>
    /// Opens and immediately disposes a connection as the application account. It is called again
    /// by every AbrirConexaoBanco, so each public method pays one extra connection attempt, bounded
    /// by the 5-second connect timeout.
    /// </summary>
    private static bool BancoExisteComAcessoAplicacao()
    {
        try
        {
            using var conexao = new MySqlConnection(CriarStringConexaoAplicacao());
            conexao.Open();
            return true;
        }
        catch (MySqlException ex) when (Conexao.DeveTentarFallbackRoot(ex))
        {
            return false;
        }
    }

    private static void GarantirUsuarioAplicacao(MySqlConnection conexaoServidor)
    {
        // MySQL matches an account by client host, so the account is created for both local and
        // remote connections.
        foreach (string host in new[] { "localhost", "%" })
        {
            using (var comandoCriar = new MySqlCommand(
                $"CREATE USER IF NOT EXISTS 'pdv_app'@'{host}' IDENTIFIED BY '{Conexao.SenhaAplicacao}'",
                conexaoServidor))
                comandoCriar.ExecuteNonQuery();

            // ALTER after CREATE IF NOT EXISTS resets an existing account to the current
            // Conexao.SenhaAplicacao, so the application connection string and the server stay in
            // step.
            using (var comandoSenha = new MySqlCommand(
                $"ALTER USER 'pdv_app'@'{host}' IDENTIFIED BY '{Conexao.SenhaAplicacao}'",
                conexaoServidor))
                comandoSenha.ExecuteNonQuery();

            using var comandoPermissoes = new MySqlCommand(
                $"""
                GRANT ALL PRIVILEGES ON `{NomeBanco}`.* TO 'pdv_app'@'{host}'
                """,
                conexaoServidor);
            comandoPermissoes.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns an unopened connection; callers open it and dispose it with using.
    /// </summary>
    private static MySqlConnection AbrirConexaoBanco() =>
        new(BancoExisteComAcessoAplicacao() ? CriarStringConexaoAplicacao() : CriarStringConexaoRoot(true));

    private static string RemoverInsertInicial(string script, string tabela)
    {
        string padrao = "INSERT\\s+INTO\\s+`" + Regex.Escape(tabela) + "`[\\s\\S]*?;\\s*";
        return Regex.Replace(script, padrao, string.Empty, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Splits on semicolons outside single or double quotes and drops the separators. Example:
    /// "INSERT INTO t VALUES ('a;b');SELECT 1" yields "INSERT INTO t VALUES ('a;b')" and "SELECT
    /// 1".
    /// </summary>
    private static IEnumerable<string> SepararComandos(string script)
    {
        var atual = new StringBuilder();
        bool emAspasSimples = false;
        bool emAspasDuplas = false;
        bool escape = false;

        foreach (char c in script)
        {
            // The character after a backslash inside quotes is copied without being examined, so
            // an escaped quote does not close the string.
            if (escape)
            {
                atual.Append(c);
                escape = false;
                continue;
            }

            if (c == '\\' && (emAspasSimples || emAspasDuplas))
            {
                atual.Append(c);
                escape = true;
                continue;
            }

            // A quote of one kind inside the other kind does not toggle state. A doubled quote
            // such as 'it''s' toggles twice, leaving the state unchanged and correct.
            if (c == '\'' && !emAspasDuplas) emAspasSimples = !emAspasSimples;
            else if (c == '"' && !emAspasSimples) emAspasDuplas = !emAspasDuplas;

            if (c == ';' && !emAspasSimples && !emAspasDuplas)
            {
                yield return atual.ToString();
                atual.Clear();
            }
            else
                atual.Append(c);
        }

        // Text after the last semicolon is yielded as a final statement, possibly only whitespace;
        // ImportarBancoInicial trims and skips such fragments.
        if (atual.Length > 0)
            yield return atual.ToString();
    }

    private static string CriarStringConexao(bool incluirBanco)
    {
        return CriarStringConexaoRoot(incluirBanco);
    }

    /// <summary>
    /// Uses the configured host with fixed port 3306, utf8mb4, a 5-second connect timeout and a
    /// 30-second command timeout. Persist Security Info=False keeps the password out of
    /// ConnectionString once the connection is open.
    /// </summary>
    private static string CriarStringConexaoAplicacao()
    {
        string servidor = ObterServidorConfigurado();
        return $"server={servidor};port=3306;user id=pdv_app;password={Conexao.SenhaAplicacao};database={NomeBanco};" +
               "Character Set=utf8mb4;Persist Security Info=False;Connection Timeout=5;Default Command Timeout=30;";
    }

    /// <summary>
    /// With incluirBanco false the database clause is omitted, which is required for CREATE
    /// DATABASE before pdv exists.
    /// </summary>
    private static string CriarStringConexaoRoot(bool incluirBanco)
    {
        string servidor = ObterServidorConfigurado();
        string banco = incluirBanco ? $"database={NomeBanco};" : string.Empty;
        return $"server={servidor};port=3306;user id={Conexao.UsuarioRoot};password={Conexao.SenhaRoot};{banco}" +
               $"Character Set=utf8mb4;Persist Security Info=False;Connection Timeout=5;Default Command Timeout=30;";
    }

    /// <summary>
    /// Reads servidor.txt beside the executable on every call and uses its whole trimmed content as
    /// the host. A missing or blank file gives "localhost".
    /// </summary>
    internal static string ObterServidorConfigurado()
    {
        string caminhoConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "servidor.txt");
        string servidor = "localhost";
        if (File.Exists(caminhoConfig))
        {
            string configurado = File.ReadAllText(caminhoConfig).Trim();
            if (!string.IsNullOrWhiteSpace(configurado))
                servidor = configurado;
        }
        return servidor;
    }
}
