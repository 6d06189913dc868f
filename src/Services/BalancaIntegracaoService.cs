using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;

namespace Pdv_2._0.Services;

// Scale devices and product loads, used by FrmBalancasIntegracao and FrmProduto. Tables
// balanca_equipamento and balanca_sincronizacao come from
// DatabaseMigrationService.GarantirEstruturaIntegracaoBalancas.

/// <summary>A row of balanca_equipamento.</summary>
public sealed class BalancaEquipamento
{
    public int Id { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string Fabricante { get; set; } = "GENÉRICA";
    public string Modelo { get; set; } = string.Empty;
    /// <summary>ETIQUETA, ARQUIVO, TCP or SERIAL.</summary>
    public string ModoTexto { get; set; } = "ETIQUETA";
    public bool Ativo { get; set; } = true;
    /// <summary>IP or host name in TCP mode; the COM port name in SERIAL mode.</summary>
    public string Ip { get; set; } = string.Empty;
    /// <summary>Null when not given, -1 when the typed text was not a number.</summary>
    public int? Porta { get; set; }
    public string PastaArquivo { get; set; } = string.Empty;
    /// <summary>CSV, TOLEDO_PRECOMGV, ELGIN_L42_TOLEDO or RAMUZA_CSV.</summary>
    public string FormatoArquivo { get; set; } = "CSV";
    public string Separador { get; set; } = ";";
    public bool IncluirCabecalho { get; set; } = true;
    public string EncodingNome { get; set; } = "UTF-8";
    public string TemplateLinha { get; set; } = string.Empty;
    public DateTime? UltimaSincronizacao { get; set; }
    public string UltimaMensagem { get; set; } = string.Empty;
}

public sealed class ResultadoIntegracaoBalanca
{
    public bool Sucesso { get; set; }
    public string Mensagem { get; set; } = string.Empty;
    public string ArquivoGerado { get; set; } = string.Empty;
    public int QuantidadeProdutos { get; set; }
}

/// <summary>A product as it goes into a scale load.</summary>
public sealed class ProdutoCargaBalanca
{
    public string Plu { get; set; } = string.Empty;
    public string Descricao { get; set; } = string.Empty;
    /// <summary>Price per kg (or per unit for products sold by the piece).</summary>
    public decimal Preco { get; set; }
    public int ValidadeDias { get; set; }
    public string Setor { get; set; } = string.Empty;
    public string Unidade { get; set; } = string.Empty;
    public string CodigoBarras { get; set; } = string.Empty;
}

public static class BalancaIntegracaoService
{
    private static readonly string[] Modos = { "ETIQUETA", "ARQUIVO", "TCP", "SERIAL" };
    private static readonly string[] Formatos = { "CSV", "TOLEDO_PRECOMGV", "ELGIN_L42_TOLEDO", "RAMUZA_CSV" };
    private const int TempoLimiteTcpMs = 5000;

    /// <summary>
    /// NULL text columns read back as empty strings, not the class defaults, so a NULL separador
    /// gives "" rather than ";". Equal names are ordered by id.
    /// </summary>
    public static List<BalancaEquipamento> ListarEquipamentos(MySqlConnection conexao)
    {
        var lista = new List<BalancaEquipamento>();
        using var cmd = new MySqlCommand(
            @"SELECT id, nome, fabricante, modelo, modo, ativo, ip, porta, pasta_arquivo, formato_arquivo,
                     separador, incluir_cabecalho, encoding_nome, template_linha, ultima_sincronizacao, ultima_mensagem
              FROM balanca_equipamento ORDER BY nome, id", conexao);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            lista.Add(new BalancaEquipamento
            {
                Id = Convert.ToInt32(reader["id"]),
                Nome = Texto(reader["nome"]),
                Fabricante = Texto(reader["fabricante"]),
                Modelo = Texto(reader["modelo"]),
                ModoTexto = Texto(reader["modo"]),
                Ativo = Convert.ToBoolean(reader["ativo"]),
                Ip = Texto(reader["ip"]),
                Porta = reader["porta"] == DBNull.Value ? null : Convert.ToInt32(reader["porta"]),
                PastaArquivo = Texto(reader["pasta_arquivo"]),
                FormatoArquivo = Texto(reader["formato_arquivo"]),
                Separador = Texto(reader["separador"]),
                IncluirCabecalho = Convert.ToBoolean(reader["incluir_cabecalho"]),
                EncodingNome = Texto(reader["encoding_nome"]),
                TemplateLinha = Texto(reader["template_linha"]),
                UltimaSincronizacao = reader["ultima_sincronizacao"] == DBNull.Value ? null : Convert.ToDateTime(reader["ultima_sincronizacao"]),
                UltimaMensagem = Texto(reader["ultima_mensagem"])
            });
        }
        return lista;
    }

    /// <summary>Throws InvalidOperationException naming the first field the mode needs and lacks.</summary>
    public static void ValidarEquipamento(BalancaEquipamento balanca)
    {
        if (string.IsNullOrWhiteSpace(balanca.Nome))
            throw new InvalidOperationException("Informe o nome da balança.");
        // The mode is matched after trimming and upper-casing, so " tcp " passes as TCP.
        string modo = (balanca.ModoTexto ?? string.Empty).Trim().ToUpperInvariant();
        if (!Modos.Contains(modo))
            throw new InvalidOperationException("Modo de funcionamento inválido: " + balanca.ModoTexto);

        if (modo == "TCP")
        {
            if (string.IsNullOrWhiteSpace(balanca.Ip))
                throw new InvalidOperationException("Informe o IP ou nome de rede da balança.");
            // Porta -1, which is stored for text that was not a number, is caught here by the
            // lower bound.
            if (balanca.Porta is null or < 1 or > 65535)
                throw new InvalidOperationException("Informe uma porta TCP entre 1 e 65535.");
        }
        else if (modo == "SERIAL")
        {
            if (string.IsNullOrWhiteSpace(balanca.Ip))
                throw new InvalidOperationException("Informe a porta serial da balança (ex.: COM3).");
        }
        else if (modo == "ARQUIVO" && string.IsNullOrWhiteSpace(balanca.PastaArquivo))
        {
            throw new InvalidOperationException("Informe a pasta onde a carga será gravada.");
        }

        // SERIAL and ETIQUETA never build lines, so format, separator and encoding are checked
        // only for the modes that do.
        if (modo == "ARQUIVO" || modo == "TCP")
        {
            // Unlike the mode, the format is compared exactly, without trimming or case folding.
            if (!Formatos.Contains(balanca.FormatoArquivo ?? string.Empty))
                throw new InvalidOperationException("Formato de carga inválido: " + balanca.FormatoArquivo);
            if (string.IsNullOrEmpty(balanca.Separador))
                throw new InvalidOperationException("Informe o separador da carga.");
            // Called only for its exception on an unknown encoding name. The result is discarded.
            ObterEncoding(balanca.EncodingNome);
        }
    }

    /// <summary>INSERT when Id is 0, else UPDATE. Returns the device id.</summary>
    public static int SalvarEquipamento(MySqlConnection conexao, BalancaEquipamento balanca)
    {
        ValidarEquipamento(balanca);
        // Id 0 means a new device. Any other value updates that row, and an id with no row updates
        // nothing.
        string sql = balanca.Id == 0
            ? @"INSERT INTO balanca_equipamento
                  (nome, fabricante, modelo, modo, ativo, ip, porta, pasta_arquivo, formato_arquivo,
                   separador, incluir_cabecalho, encoding_nome, template_linha)
                VALUES (@nome, @fabricante, @modelo, @modo, @ativo, @ip, @porta, @pasta, @formato,
                   @separador, @cabecalho, @encoding, @template)"
            : @"UPDATE balanca_equipamento SET nome = @nome, fabricante = @fabricante, modelo = @modelo,
                   modo = @modo, ativo = @ativo, ip = @ip, porta = @porta, pasta_arquivo = @pasta,
                   formato_arquivo = @formato, separador = @separador, incluir_cabecalho = @cabecalho,
                   encoding_nome = @encoding, template_linha = @template
                WHERE id = @id";

        using var cmd = new MySqlCommand(sql, conexao);
        // The INSERT does not use @id. Binding it for both statements keeps one parameter list.
        cmd.Parameters.AddWithValue("@id", balanca.Id);
        cmd.Parameters.AddWithValue("@nome", balanca.Nome.Trim());
        cmd.Parameters.AddWithValue("@fabricante", string.IsNullOrWhiteSpace(balanca.Fabricante) ? "GENERICA" : balanca.Fabricante.Trim());
        cmd.Parameters.AddWithValue("@modelo", ValorOuNulo(balanca.Modelo));
        // The mode is stored trimmed and upper-cased, so later reads compare against the canonical
        // names.
        cmd.Parameters.AddWithValue("@modo", balanca.ModoTexto.Trim().ToUpperInvariant());
        cmd.Parameters.AddWithValue("@ativo", balanca.Ativo);
        cmd.Parameters.AddWithValue("@ip", ValorOuNulo(balanca.Ip));
        cmd.Parameters.AddWithValue("@porta", (object?)balanca.Porta ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@pasta", ValorOuNulo(balanca.PastaArquivo));
        cmd.Parameters.AddWithValue("@formato", string.IsNullOrWhiteSpace(balanca.FormatoArquivo) ? "CSV" : balanca.FormatoArquivo);
        cmd.Parameters.AddWithValue("@separador", string.IsNullOrEmpty(balanca.Separador) ? ";" : balanca.Separador);
        cmd.Parameters.AddWithValue("@cabecalho", balanca.IncluirCabecalho);
        cmd.Parameters.AddWithValue("@encoding", string.IsNullOrWhiteSpace(balanca.EncodingNome) ? "UTF-8" : balanca.EncodingNome.Trim());
        cmd.Parameters.AddWithValue("@template", ValorOuNulo(balanca.TemplateLinha));
        cmd.ExecuteNonQuery();

        // For an update the caller's Id is returned as is.
        return balanca.Id == 0 ? (int)cmd.LastInsertedId : balanca.Id;
    }

    /// <summary>The foreign key removes the device's history with it.</summary>
    public static void ExcluirEquipamento(MySqlConnection conexao, int id)
    {
        using var cmd = new MySqlCommand("DELETE FROM balanca_equipamento WHERE id = @id", conexao);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// TCP: opens and closes a connection. ARQUIVO: creates the folder and writes and removes a
    /// probe file. SERIAL: looks for the port among the machine's ports. ETIQUETA: nothing to test.
    /// </summary>
    public static async Task<ResultadoIntegracaoBalanca> TestarAsync(BalancaEquipamento balanca)
    {
        try
        {
            ValidarEquipamento(balanca);
            // After validation the mode is one of the four, so default only ever means ETIQUETA.
            switch (balanca.ModoTexto.Trim().ToUpperInvariant())
            {
                case "TCP":
                    // Disposing right after the connect means the test only shows the port accepts
                    // connections. Nothing is sent.
                    using (var cliente = await ConectarAsync(balanca))
                        return Ok($"Conexão aberta com {balanca.Ip}:{balanca.Porta}.");
                case "ARQUIVO":
                    Directory.CreateDirectory(balanca.PastaArquivo);
                    // The probe name is fixed, so an existing teste_balanca.tmp in the folder is
                    // overwritten and deleted.
                    string teste = Path.Combine(balanca.PastaArquivo, "teste_balanca.tmp");
                    await File.WriteAllTextAsync(teste, "teste");
                    File.Delete(teste);
                    return Ok("A pasta da carga existe e aceita gravação: " + balanca.PastaArquivo);
                case "SERIAL":
                    // The port name is held in Ip. It is trimmed and matched ignoring case.
                    bool existe = SerialPort.GetPortNames().Any(p => string.Equals(p, balanca.Ip.Trim(), StringComparison.OrdinalIgnoreCase));
                    return existe
                        ? Ok($"A porta {balanca.Ip.Trim()} existe neste computador.")
                        : Falha($"A porta {balanca.Ip.Trim()} não foi encontrada neste computador.");
                default:
                    return Ok("Modo etiqueta: a balança imprime a etiqueta e o PDV só lê o código; não há conexão a testar.");
            }
        }
        catch (Exception ex)
        {
            // Validation errors land here as well, so the caller always gets a result to show and
            // record.
            return Falha(ex.Message);
        }
    }

    /// <summary>Active products with a numeric PLU, in PLU order.</summary>
    public static List<ProdutoCargaBalanca> CarregarProdutos(MySqlConnection conexao)
    {
        var lista = new List<ProdutoCargaBalanca>();
        // A NULL ativo counts as active. The PLU must be digits only after trimming, and the cast
        // orders numerically, so 9 comes before 10.
        using var cmd = new MySqlCommand(
            @"SELECT TRIM(plu_balanca) AS plu, descricao, preco_venda, validade_dias_balanca, setor_balanca,
                     unidade, codigo_barras
              FROM produtos
              WHERE IFNULL(ativo, 1) = 1
                AND TRIM(IFNULL(plu_balanca, '')) REGEXP '^[0-9]+$'
              ORDER BY CAST(TRIM(plu_balanca) AS UNSIGNED)", conexao);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            lista.Add(new ProdutoCargaBalanca
            {
                Plu = EtiquetaBalancaService.NormalizarPlu(Texto(reader["plu"])),
                Descricao = Texto(reader["descricao"]).Trim(),
                Preco = reader["preco_venda"] == DBNull.Value ? 0m : Convert.ToDecimal(reader["preco_venda"]),
                ValidadeDias = reader["validade_dias_balanca"] == DBNull.Value ? 0 : Convert.ToInt32(reader["validade_dias_balanca"]),
                Setor = Texto(reader["setor_balanca"]).Trim(),
                Unidade = Texto(reader["unidade"]).Trim(),
                CodigoBarras = Texto(reader["codigo_barras"]).Trim()
            });
        }
        return lista;
    }

    /// <summary>
    /// ARQUIVO writes the load file(s) of the chosen format into the folder; TCP sends the same
    /// lines to the device. Errors come back as a failed result so that they can be recorded.
    /// </summary>
    public static async Task<ResultadoIntegracaoBalanca> EnviarCargaAsync(BalancaEquipamento balanca, List<ProdutoCargaBalanca> produtos)
    {
        try
        {
            ValidarEquipamento(balanca);
            string modo = balanca.ModoTexto.Trim().ToUpperInvariant();
            // These modes pass validation but have no load to receive.
            if (modo == "ETIQUETA" || modo == "SERIAL")
                return Falha("Este modo não recebe carga de produtos.");
            // An empty list fails before any write, so a previous load file is never replaced by
            // an empty one.
            if (produtos == null || produtos.Count == 0)
                return Falha("Nenhum produto ativo com PLU de balança cadastrado.");

            Encoding encoding = ObterEncoding(balanca.EncodingNome);
            // Lines are built before the folder or socket is touched. A value that does not fit
            // its column fails the whole load and leaves the previous file or device untouched.
            List<string> linhas = MontarLinhas(balanca, produtos);

            if (modo == "TCP")
            {
                using var cliente = await ConectarAsync(balanca);
                using var stream = cliente.GetStream();
                // The same lines as the file, header included, each ending in CRLF, including the
                // last.
                byte[] dados = encoding.GetBytes(string.Join("\r\n", linhas) + "\r\n");
                await stream.WriteAsync(dados);
                await stream.FlushAsync();
                return new ResultadoIntegracaoBalanca
                {
                    Sucesso = true,
                    QuantidadeProdutos = produtos.Count,
                    Mensagem = $"{produtos.Count} produto(s) enviados para {balanca.Ip}:{balanca.Porta}."
                };
            }

            Directory.CreateDirectory(balanca.PastaArquivo);
            string arquivo = Path.Combine(balanca.PastaArquivo, NomeArquivo(balanca.FormatoArquivo));
            // Overwrites any file of the same name, and the name depends only on the format.
            await File.WriteAllTextAsync(arquivo, string.Join("\r\n", linhas) + "\r\n", encoding);
            if (balanca.FormatoArquivo == "TOLEDO_PRECOMGV")
            {
                // The flag file tells MGV that PRECOMGV.TXT is complete and may be read.
                await File.WriteAllTextAsync(Path.Combine(balanca.PastaArquivo, "ARQSOK.TXT"), string.Empty, encoding);
            }

            return new ResultadoIntegracaoBalanca
            {
                Sucesso = true,
                QuantidadeProdutos = produtos.Count,
                ArquivoGerado = arquivo,
                Mensagem = $"Carga gerada com {produtos.Count} produto(s)."
            };
        }
        catch (Exception ex)
        {
            return Falha(ex.Message);
        }
    }

    /// <summary>Adds a history row and stamps the device with the time and message.</summary>
    public static void RegistrarResultado(MySqlConnection conexao, BalancaEquipamento equipamento, string operacao, ResultadoIntegracaoBalanca resultado, string usuario)
    {
        // A null message is recorded as empty.
        string mensagem = resultado.Mensagem ?? string.Empty;
        using (var cmd = new MySqlCommand(
            @"INSERT INTO balanca_sincronizacao (balanca_id, operacao, sucesso, quantidade_produtos, mensagem, usuario)
              VALUES (@id, @operacao, @sucesso, @quantidade, @mensagem, @usuario)", conexao))
        {
            cmd.Parameters.AddWithValue("@id", equipamento.Id);
            cmd.Parameters.AddWithValue("@operacao", operacao);
            cmd.Parameters.AddWithValue("@sucesso", resultado.Sucesso);
            cmd.Parameters.AddWithValue("@quantidade", resultado.QuantidadeProdutos);
            // Long exception messages and user names are cut to length rather than rejected.
            cmd.Parameters.AddWithValue("@mensagem", Cortar(mensagem, 1000));
            cmd.Parameters.AddWithValue("@usuario", Cortar(usuario ?? string.Empty, 80));
            cmd.ExecuteNonQuery();
        }

        // The device stamp is a separate statement from the history row and takes its time from
        // the server via NOW().
        using (var cmd = new MySqlCommand(
            "UPDATE balanca_equipamento SET ultima_sincronizacao = NOW(), ultima_mensagem = @mensagem WHERE id = @id", conexao))
        {
            cmd.Parameters.AddWithValue("@id", equipamento.Id);
            // The prefix counts toward the 500 characters.
            cmd.Parameters.AddWithValue("@mensagem", Cortar((resultado.Sucesso ? "SUCESSO: " : "FALHA: ") + mensagem, 500));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Rewrites TXITENS.TXT for every active file-mode device with the Elgin L42DT profile, after a
    /// product is saved. The connection is already open and is left open.
    /// </summary>
    public static async Task AtualizarCargasAutomaticasElginL42Async(MySqlConnection conexao, string usuario)
    {
        // Only ARQUIVO devices are refreshed, not a TCP device with the same format. The mode
        // ignores case, but the format must match exactly.
        var equipamentos = ListarEquipamentos(conexao)
            .Where(b => b.Ativo
                && string.Equals(b.ModoTexto, "ARQUIVO", StringComparison.OrdinalIgnoreCase)
                && b.FormatoArquivo == "ELGIN_L42_TOLEDO")
            .ToList();
        if (equipamentos.Count == 0)
            return;

        // Products are read once and shared by every device in the loop.
        var produtos = CarregarProdutos(conexao);
        foreach (var equipamento in equipamentos)
        {
            // EnviarCargaAsync returns failures instead of throwing, so one failing device does
            // not stop the rest. Each device gets its own history row.
            var resultado = await EnviarCargaAsync(equipamento, produtos);
            RegistrarResultado(conexao, equipamento, "CARGA_AUTO_L42DT", resultado, usuario);
        }
    }

    private static List<string> MontarLinhas(BalancaEquipamento balanca, List<ProdutoCargaBalanca> produtos)
    {
        var linhas = new List<string>();
        switch (balanca.FormatoArquivo)
        {
            // PLU 42 at 12.50 gives "000042001250". A price of 10000.00 needs seven digits and
            // aborts the load.
            case "TOLEDO_PRECOMGV":
                // PLU and price (in cents), six digits each.
                foreach (var p in produtos)
                    linhas.Add(Numero(p.Plu, 6, "PLU", p) + Numero(Centavos(p.Preco), 6, "preço", p));
                break;

            // Each record is 68 characters (2+1+6+6+3+25+25). Sector "Setor 3", unit KG, PLU 42,
            // price 29.90 and 5 days give "03" "0" "000042" "002990" "005", then the two
            // description columns.
            case "ELGIN_L42_TOLEDO":
                // Toledo item layout: department (2), type (1: 0 weighed, 1 by unit), PLU (6),
                // price in cents (6), validity in days (3), two description lines of 25.
                foreach (var p in produtos)
                {
                    // Line breaks become spaces so a description cannot split one record into two.
                    // Text beyond 50 characters is dropped.
                    string descricao = p.Descricao.Replace("\r", " ").Replace("\n", " ");
                    linhas.Add(
                        Numero(SomenteDigitos(p.Setor, "1"), 2, "setor", p)
                        + (PorPeso(p) ? "0" : "1")
                        + Numero(p.Plu, 6, "PLU", p)
                        + Numero(Centavos(p.Preco), 6, "preço", p)
                        + Numero(p.ValidadeDias.ToString(CultureInfo.InvariantCulture), 3, "validade", p)
                        + Coluna(descricao, 0, 25)
                        + Coluna(descricao, 25, 25));
                }
                break;

            // This layout ignores the device's separator and header setting: it always uses ";"
            // and always writes the header. The price uses a comma decimal, so 12.5 gives "12,50".
            case "RAMUZA_CSV":
                linhas.Add("PLU;DESCRICAO;PRECO;VALIDADE;SETOR;UNIDADE;EAN");
                foreach (var p in produtos)
                {
                    linhas.Add(string.Join(";",
                        p.Plu,
                        Limpar(p.Descricao, ";"),
                        p.Preco.ToString("0.00", new CultureInfo("pt-BR")),
                        p.ValidadeDias.ToString(CultureInfo.InvariantCulture),
                        Limpar(p.Setor, ";"),
                        Limpar(p.Unidade, ";"),
                        Limpar(p.CodigoBarras, ";")));
                }
                break;

            default:
                string separador = balanca.Separador;
                bool template = !string.IsNullOrWhiteSpace(balanca.TemplateLinha);
                // With a template the header is never written, whatever IncluirCabecalho says.
                if (balanca.IncluirCabecalho && !template)
                    linhas.Add(string.Join(separador, "PLU", "DESCRICAO", "PRECO_KG", "VALIDADE_DIAS", "SETOR"));
                foreach (var p in produtos)
                {
                    // Invariant culture gives "12.50" for 12.5 on any machine.
                    string preco = p.Preco.ToString("0.00", CultureInfo.InvariantCulture);
                    if (template)
                    {
                        // Placeholders are matched case-sensitively, and unknown ones stay in the
                        // line. Only the description is stripped of line breaks; the other fields
                        // go in as stored.
                        linhas.Add(balanca.TemplateLinha
                            .Replace("{PLU}", p.Plu)
                            .Replace("{DESCRICAO}", Limpar(p.Descricao, string.Empty))
                            .Replace("{PRECO}", preco)
                            .Replace("{VALIDADE}", p.ValidadeDias.ToString(CultureInfo.InvariantCulture))
                            .Replace("{SETOR}", p.Setor)
                            .Replace("{UNIDADE}", p.Unidade)
                            .Replace("{EAN}", p.CodigoBarras));
                    }
                    else
                    {
                        linhas.Add(string.Join(separador,
                            p.Plu,
                            Limpar(p.Descricao, separador),
                            preco,
                            p.ValidadeDias.ToString(CultureInfo.InvariantCulture),
                            Limpar(p.Setor, separador)));
                    }
                }
                break;
        }
        return linhas;
    }

    /// <summary>
    /// Fixed names per format, so each load replaces the last one in the folder.
    /// </summary>
    private static string NomeArquivo(string formato) => formato switch
    {
        "TOLEDO_PRECOMGV" => "PRECOMGV.TXT",
        "ELGIN_L42_TOLEDO" => "TXITENS.TXT",
        "RAMUZA_CSV" => "CARGA_RAMUZA.csv",
        _ => "CARGA_BALANCA.csv"
    };

    /// <summary>
    /// The caller owns and must dispose the returned client. Porta is non-null here because every
    /// caller has passed ValidarEquipamento in TCP mode.
    /// </summary>
    private static async Task<TcpClient> ConectarAsync(BalancaEquipamento balanca)
    {
        var cliente = new TcpClient();
        using var limite = new CancellationTokenSource(TempoLimiteTcpMs);
        try
        {
            await cliente.ConnectAsync(balanca.Ip.Trim(), balanca.Porta!.Value, limite.Token);
            return cliente;
        }
        catch (OperationCanceledException)
        {
            // The token fires after TempoLimiteTcpMs (5000 ms, reported as 5 seconds). The client
            // is disposed before the timeout is reported.
            cliente.Dispose();
            throw new InvalidOperationException($"A balança {balanca.Ip}:{balanca.Porta} não respondeu em {TempoLimiteTcpMs / 1000} segundos.");
        }
        catch
        {
            // Any other connection error also disposes the client and propagates unchanged.
            cliente.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Only the name UTF-8, in any case, maps to an encoder without a byte-order mark, so files and
    /// TCP data start with the first record. Other names go through the code-page provider, which
    /// .NET Core needs for code pages such as 1252.
    /// </summary>
    private static Encoding ObterEncoding(string nome)
    {
        string normalizado = string.IsNullOrWhiteSpace(nome) ? "UTF-8" : nome.Trim();
        if (string.Equals(normalizado, "UTF-8", StringComparison.OrdinalIgnoreCase))
            return new UTF8Encoding(false);
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        try
        {
            return Encoding.GetEncoding(normalizado);
        }
        catch (ArgumentException)
        {
            // Unknown names throw ArgumentException, which is turned into the same exception type
            // as the other validation errors.
            throw new InvalidOperationException("Codificação desconhecida: " + nome);
        }
    }

    /// <summary>
    /// A blank unit counts as weighed, as do KG and G in any case. Anything else is sold by unit.
    /// </summary>
    private static bool PorPeso(ProdutoCargaBalanca p)
        => string.IsNullOrWhiteSpace(p.Unidade) || p.Unidade.Trim().ToUpperInvariant() is "KG" or "G";

    /// <summary>
    /// Rounds half away from zero: 12.345 gives "1235" and 12.5 gives "1250". A negative price
    /// gives "-1250", which Numero then rejects.
    /// </summary>
    private static string Centavos(decimal valor)
        => Math.Round(valor * 100m, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Left-pads with zeros and rejects both overflow and a minus sign. PLU "42" at 6 gives
    /// "000042", while "1234567" or "-5" throws. Other non-digits are not checked.
    /// </summary>
    private static string Numero(string valor, int tamanho, string campo, ProdutoCargaBalanca p)
    {
        if (valor.Length > tamanho || valor.StartsWith("-", StringComparison.Ordinal))
            throw new InvalidOperationException($"O {campo} do produto PLU {p.Plu} ({p.Descricao}) não cabe em {tamanho} dígitos.");
        return valor.PadLeft(tamanho, '0');
    }

    /// <summary>
    /// Keeps only digit characters, so "Setor 12" gives "12". Text with no digits gives the
    /// default.
    /// </summary>
    private static string SomenteDigitos(string texto, string padrao)
    {
        string digitos = new string((texto ?? string.Empty).Where(char.IsDigit).ToArray());
        return digitos.Length == 0 ? padrao : digitos;
    }

    /// <summary>
    /// Always returns exactly tamanho characters. "ABC" from 0 at 5 gives "ABC  ", and a start past
    /// the end gives all spaces.
    /// </summary>
    private static string Coluna(string texto, int inicio, int tamanho)
        => (texto.Length > inicio ? texto.Substring(inicio, Math.Min(tamanho, texto.Length - inicio)) : string.Empty).PadRight(tamanho);

    /// <summary>
    /// string.Replace throws on an empty old value, so an empty separator only strips line breaks,
    /// as the template path needs.
    /// </summary>
    private static string Limpar(string texto, string separador)
    {
        string limpo = (texto ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
        return separador.Length > 0 ? limpo.Replace(separador, " ") : limpo;
    }

    /// <summary>
    /// Keeps the first tamanho characters. texto must not be null.
    /// </summary>
    private static string Cortar(string texto, int tamanho) => texto.Length > tamanho ? texto.Substring(0, tamanho) : texto;

    /// <summary>
    /// Blank becomes NULL; other text is stored trimmed.
    /// </summary>
    private static object ValorOuNulo(string texto) => string.IsNullOrWhiteSpace(texto) ? DBNull.Value : texto.Trim();

    /// <summary>
    /// DBNull and null both become an empty string.
    /// </summary>
    private static string Texto(object valor) => valor == DBNull.Value ? string.Empty : Convert.ToString(valor) ?? string.Empty;

    private static ResultadoIntegracaoBalanca Ok(string mensagem) => new() { Sucesso = true, Mensagem = mensagem };

    private static ResultadoIntegracaoBalanca Falha(string mensagem) => new() { Sucesso = false, Mensagem = mensagem };
}
