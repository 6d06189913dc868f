/*
 * Looks up an NF-e by its 44-digit access key through the national DF-e distribution service and
 * registers the Ciência da Operação event, using the company settings and A1 certificate read from
 * the config_fiscal table. A key query first goes through the Unimake DistribuicaoDFe service.
 * When that call fails with an access-denied or connection-like error, the same request is rebuilt
 * as a raw SOAP 1.2 post over HttpClient with the certificate attached, and the reply is parsed by
 * hand. Both paths return a ConsultaNfePorChaveResultado with the status, the reason and a summary
 * flag; when the full processed note came back, it also carries the saved XML path and the
 * recipient's name and document. Library failures are rewrapped as InvalidOperationException with
 * user-facing text, and the wording found along the inner-exception chain decides which wrapper
 * applies.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Linq;
using MySqlConnector;
using Unimake.Business.DFe.Servicos;

namespace Pdv_2._0.Services;

public static class NfeDistribuicaoService
{
    public static ConsultaNfePorChaveResultado ConsultarPorChave(string chave)
    {
        // Every non-digit is removed first, so a key pasted with spaces or separators is accepted
        // as long as 44 digits remain.
        chave = SomenteDigitos(chave);
        if (chave.Length != 44)
            throw new InvalidOperationException("A chave da NF-e deve conter exatamente 44 números.");

        var fiscal = CarregarConfiguracaoFiscal();
        var resultado = ConsultarNoAmbiente(chave, fiscal, TipoAmbiente.Producao);
        // Homologation is queried only when production returned neither the full XML nor a summary
        // and its status is not 656. The homologation result replaces the production one only if
        // it found something; otherwise the production status and reason are returned. Exceptions
        // from either call reach the caller.
        if (!resultado.XmlDisponivel && !resultado.PossuiResumo &&
            resultado.CodigoStatus != 656)
        {
            var resultadoHomologacao =
                ConsultarNoAmbiente(chave, fiscal, TipoAmbiente.Homologacao);
            if (resultadoHomologacao.XmlDisponivel || resultadoHomologacao.PossuiResumo)
                return resultadoHomologacao;
        }

        return resultado;
    }

    /// <summary>
    /// Runs one distribution query in the given environment and maps the library's response to a
    /// result. Access-denied or connection-like failures hand over to the direct HTTPS query, which
    /// reuses the certificate from this configuration.
    /// </summary>
    private static ConsultaNfePorChaveResultado ConsultarNoAmbiente(
        string chave,
        ConfiguracaoFiscalDfe fiscal,
        TipoAmbiente ambiente)
    {
        var configuracao = CriarConfiguracaoServico(fiscal);
        // The request asks for a single document by its key (consChNFe), authored as the
        // configured CNPJ and UF.
        var servico = new Unimake.Business.DFe.Servicos.NFe.DistribuicaoDFe(
            new Unimake.Business.DFe.Xml.NFe.DistDFeInt
            {
                Versao = "1.01",
                TpAmb = ambiente,
                CNPJ = fiscal.Cnpj,
                CUFAutor = fiscal.Uf,
                ConsChNFe = new Unimake.Business.DFe.Xml.NFe.ConsChNFe
                {
                    ChNFe = chave
                }
            },
            configuracao);

        try
        {
            // ExecutarComTratamentoDeAcesso rethrows as InvalidOperationException with the
            // original exception as the inner one, and its own messages contain "403" or
            // "conexão". Because both filters below walk the inner chain, the wrapped exception
            // still matches and the direct query runs. Any other exception escapes to the caller.
            ExecutarComTratamentoDeAcesso(servico.Executar, fiscal.Cnpj, "consultar a NF-e");
        }
        catch (Exception ex) when (RespostaIndicaAcessoNegado(ex) ||
                                      RespostaIndicaFalhaDeConexao(ex))
        {
            return ConsultarDiretamenteNoAmbienteNacional(
                chave, fiscal, ambiente, configuracao.CertificadoDigital, ex);
        }

        var statusCode = servico.Result.CStat;
        var motivo = servico.Result.XMotivo ?? string.Empty;
        var documentos = servico.ProcNFes ?? Enumerable.Empty<
            Unimake.Business.DFe.Xml.NFe.NfeProc>();
        // Prefers the processed note whose Id digits equal the requested key. If none matches, it
        // falls back to the first note returned, and it is null when the list is empty.
        var notaCompleta = documentos.FirstOrDefault(nfe =>
            string.Equals(ObterChave(nfe), chave, StringComparison.Ordinal))
            ?? documentos.FirstOrDefault();

        if (notaCompleta is not null)
        {
            // Only this branch saves the XML and sets CaminhoXml; PossuiResumo is forced to false
            // even if summaries also came back.
            var xmlNota = notaCompleta.GerarXML().OuterXml;
            var (nomeDestinatario, documentoDestinatario) = ObterDestinatario(xmlNota);
            var caminhoXml = SalvarXmlConsultado(chave, xmlNota);
            return new ConsultaNfePorChaveResultado
            {
                Chave = chave,
                CodigoStatus = statusCode,
                Motivo = motivo,
                CaminhoXml = caminhoXml,
                PossuiResumo = false,
                AmbienteProducao = ambiente == TipoAmbiente.Producao,
                EmpresaConsultada = fiscal.NomeEmpresa,
                CnpjConsultado = FormatarCnpj(fiscal.Cnpj),
                DestinatarioNome = nomeDestinatario,
                DestinatarioDocumento = documentoDestinatario
            };
        }

        // PossuiResumo is true when at least one resNFe summary came back. A null ResNFes makes
        // the lifted comparison null > 0, which evaluates to false.
        return new ConsultaNfePorChaveResultado
        {
            Chave = chave,
            CodigoStatus = statusCode,
            Motivo = motivo,
            PossuiResumo = servico.ResNFes?.Count > 0,
            AmbienteProducao = ambiente == TipoAmbiente.Producao,
            EmpresaConsultada = fiscal.NomeEmpresa,
            CnpjConsultado = FormatarCnpj(fiscal.Cnpj)
        };
    }

    /// <summary>
    /// Sends the same distDFeInt request as a hand-built SOAP 1.2 envelope, choosing the production
    /// or homologation host from the environment. falhaOriginal is used only to be wrapped together
    /// with any new failure.
    /// </summary>
    private static ConsultaNfePorChaveResultado
        ConsultarDiretamenteNoAmbienteNacional(
            string chave,
            ConfiguracaoFiscalDfe fiscal,
            TipoAmbiente ambiente,
            X509Certificate2 certificado,
            Exception falhaOriginal)
    {
        var endpoint = ambiente == TipoAmbiente.Producao
            ? "https://www1.nfe.fazenda.gov.br/NFeDistribuicaoDFe/" +
              "NFeDistribuicaoDFe.asmx"
            : "https://hom1.nfe.fazenda.gov.br/NFeDistribuicaoDFe/" +
              "NFeDistribuicaoDFe.asmx";

        XNamespace soap =
            "http://www.w3.org/2003/05/soap-envelope";
        XNamespace dfe =
            "http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe";
        XNamespace portal =
            "http://www.portalfiscal.inf.br/nfe";

        // tpAmb and cUFAutor are written as the integer values of the TipoAmbiente and UFBrasil
        // enums. The element names and namespaces must be exactly what the service expects,
        // because nothing here validates them.
        var envelope =
            new XDocument(
                new XElement(soap + "Envelope",
                    new XAttribute(XNamespace.Xmlns + "soap12", soap),
                    new XElement(soap + "Body",
                        new XElement(dfe + "nfeDistDFeInteresse",
                            new XElement(dfe + "nfeDadosMsg",
                                new XElement(portal + "distDFeInt",
                                    new XAttribute("versao", "1.01"),
                                    new XElement(portal + "tpAmb", (int)ambiente),
                                    new XElement(portal + "cUFAutor", (int)fiscal.Uf),
                                    new XElement(portal + "CNPJ", fiscal.Cnpj),
                                    new XElement(portal + "consChNFe",
                                        new XElement(portal + "chNFe", chave))))))));

        try
        {
            // With the Manual option, the certificate added below is the one offered in the TLS
            // handshake. The connection is limited to TLS 1.2, with revocation-list checking on.
            using var handler = new System.Net.Http.HttpClientHandler
            {
                ClientCertificateOptions =
                    System.Net.Http.ClientCertificateOption.Manual,
                SslProtocols = System.Security.Authentication.SslProtocols.Tls12,
                CheckCertificateRevocationList = true
            };
            handler.ClientCertificates.Add(certificado);
            // Send is synchronous and blocks the calling thread for up to the 90-second timeout.
            using var cliente = new System.Net.Http.HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(90)
            };
            using var request = new System.Net.Http.HttpRequestMessage(
                System.Net.Http.HttpMethod.Post, endpoint);
            request.Headers.UserAgent.ParseAdd(
                $"SelviNia-Gestor/{LicencaManager.VersaoAtual}");
            request.Content = new System.Net.Http.StringContent(
                envelope.ToString(SaveOptions.DisableFormatting),
                System.Text.Encoding.UTF8);
            // Replaces StringContent's default text/plain type with the SOAP 1.2 media type, which
            // carries the operation in its action parameter.
            request.Content.Headers.ContentType =
                System.Net.Http.Headers.MediaTypeHeaderValue.Parse(
                    "application/soap+xml; charset=utf-8; action=" +
                    "\"http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe/" +
                    "nfeDistDFeInteresse\"");

            using var response = cliente.Send(request);
            var conteudo = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // Both non-success branches throw InvalidOperationException. The catch filter below
            // lets that type through, so the caller sees these messages without the aggregate
            // wrapper; HTTP 403 gets its own certificate-focused message.
            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    throw new InvalidOperationException(
                        "O Ambiente Nacional recusou o certificado digital também " +
                        "na consulta HTTPS direta (HTTP 403). Confirme se o arquivo " +
                        "A1 pertence ao CNPJ configurado e se a cadeia ICP-Brasil " +
                        "está instalada no Windows.");

                throw new InvalidOperationException(
                    $"O Ambiente Nacional respondeu HTTP {(int)response.StatusCode} " +
                    "na consulta direta.");
            }

            return InterpretarRespostaDistribuicaoDireta(
                conteudo, chave, fiscal, ambiente);
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            // Gives the innermost message, which is empty for HttpClient's generic send message
            // and capped at 300 characters.
            var detalhe = ObterMensagemMaisInterna(ex);
            throw new InvalidOperationException(
                "Não foi possível consultar o Ambiente Nacional nem pela " +
                "comunicação fiscal padrão nem pela consulta HTTPS direta. " +
                (string.IsNullOrWhiteSpace(detalhe)
                    ? string.Empty
                    : "Detalhe: " + detalhe),
                new AggregateException(falhaOriginal, ex));
        }
    }

    private static ConsultaNfePorChaveResultado
        InterpretarRespostaDistribuicaoDireta(
            string conteudo,
            string chave,
            ConfiguracaoFiscalDfe fiscal,
            TipoAmbiente ambiente)
    {
        var documento = XDocument.Parse(conteudo);
        // Elements are matched by local name anywhere in the tree, so SOAP and portal namespaces
        // do not have to match exactly.
        var retorno = documento.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "retDistDFeInt");
        if (retorno is null)
        {
            // When the result element holds the return as escaped text rather than child elements,
            // text that starts with "<" is parsed as its own document and its root is used.
            var resultadoTexto = documento.Descendants().FirstOrDefault(e =>
                e.Name.LocalName == "nfeDistDFeInteresseResult")?.Value?.Trim()
                ?? string.Empty;
            if (resultadoTexto.StartsWith("<", StringComparison.Ordinal))
                retorno = XDocument.Parse(resultadoTexto).Root;
        }

        if (retorno is null)
            throw new InvalidDataException(
                "A resposta da SEFAZ não contém o retorno da Distribuição DF-e.");

        // A missing or non-numeric cStat leaves statusCode at 0 instead of throwing.
        int.TryParse(retorno.Elements().FirstOrDefault(
                e => e.Name.LocalName == "cStat")?.Value,
            out var statusCode);
        var motivo = retorno.Elements().FirstOrDefault(
            e => e.Name.LocalName == "xMotivo")?.Value ?? string.Empty;
        var possuiResumo = false;
        string? conteudoCompleto = null;
        // Each docZip is a base64 gzip document. A nfeProc whose infNFe Id is "NFe" followed by
        // the 44-digit key reduces to exactly those digits and matches; if several match, the last
        // one wins. Roots other than nfeProc and resNFe are ignored.
        foreach (var zipElement in retorno.Descendants().Where(
                     e => e.Name.LocalName == "docZip"))
        {
            var xmlDocumento = DescompactarDocumentoDfe(zipElement.Value);
            if (string.IsNullOrWhiteSpace(xmlDocumento)) continue;
            var xmlDoc = XDocument.Parse(xmlDocumento);
            var tipoDocumento = xmlDoc.Root?.Name.LocalName ?? string.Empty;
            if (tipoDocumento.Equals("nfeProc", StringComparison.OrdinalIgnoreCase))
            {
                var idNota = xmlDoc.Descendants().FirstOrDefault(
                        e => e.Name.LocalName == "infNFe")
                    ?.Attribute("Id")?.Value ?? string.Empty;
                if (SomenteDigitos(idNota).EndsWith(chave, StringComparison.Ordinal))
                    conteudoCompleto = xmlDocumento;
            }
            else if (tipoDocumento.Equals("resNFe",
                         StringComparison.OrdinalIgnoreCase))
            {
                // A summary only sets the flag; its content is not kept.
                possuiResumo = true;
            }
        }

        // PossuiResumo is not set in this branch even when summaries were seen alongside the full
        // note.
        if (!string.IsNullOrWhiteSpace(conteudoCompleto))
        {
            var (nomeDestinatario, documentoDestinatario) =
                ObterDestinatario(conteudoCompleto);
            return new ConsultaNfePorChaveResultado
            {
                Chave = chave,
                CodigoStatus = statusCode,
                Motivo = motivo,
                CaminhoXml = SalvarXmlConsultado(chave, conteudoCompleto),
                AmbienteProducao = ambiente == TipoAmbiente.Producao,
                EmpresaConsultada = fiscal.NomeEmpresa,
                CnpjConsultado = FormatarCnpj(fiscal.Cnpj),
                DestinatarioNome = nomeDestinatario,
                DestinatarioDocumento = documentoDestinatario
            };
        }

        return new ConsultaNfePorChaveResultado
        {
            Chave = chave,
            CodigoStatus = statusCode,
            Motivo = motivo,
            PossuiResumo = possuiResumo,
            AmbienteProducao = ambiente == TipoAmbiente.Producao,
            EmpresaConsultada = fiscal.NomeEmpresa,
            CnpjConsultado = FormatarCnpj(fiscal.Cnpj)
        };
    }

    /// <summary>
    /// Decodes the base64 text, gunzips it and reads it as UTF-8, with a byte-order mark honoured
    /// if present. Bad base64 raises FormatException and corrupt gzip raises InvalidDataException;
    /// the caller's catch wraps both.
    /// </summary>
    private static string? DescompactarDocumentoDfe(string base64)
    {
        using var entrada = new MemoryStream(
            Convert.FromBase64String(base64.Trim()));
        using var gzip = new System.IO.Compression.GZipStream(
            entrada,
            System.IO.Compression.CompressionMode.Decompress);
        using var leitor = new StreamReader(
            gzip,
            System.Text.Encoding.UTF8,
            detectEncodingFromByteOrderMarks: true);
        return leitor.ReadToEnd();
    }

    /// <summary>
    /// Registers the awareness event for the key and returns the reason text, throwing when the
    /// batch or the event is refused. Unlike the key query, the environment comes from the
    /// parameter, and there is no direct-HTTPS fallback.
    /// </summary>
    public static string RegistrarCienciaDaOperacao(string chave, bool ambienteProducao)
    {
        chave = SomenteDigitos(chave);
        if (chave.Length != 44)
            throw new InvalidOperationException("A chave da NF-e deve conter exatamente 44 números.");

        var fiscal = CarregarConfiguracaoFiscal();
        var ambiente = ambienteProducao ? TipoAmbiente.Producao : TipoAmbiente.Homologacao;
        var configuracao = CriarConfiguracaoServico(fiscal);
        // IdLote is the local time down to the millisecond (17 digits), so two calls within the
        // same millisecond get the same batch id.
        var evento = new Unimake.Business.DFe.Xml.NFe.EnvEvento
        {
            Versao = "1.00",
            IdLote = DateTime.Now.ToString("yyyyMMddHHmmssfff"),
            Evento = new System.Collections.Generic.List<Unimake.Business.DFe.Xml.NFe.Evento>
            {
                new Unimake.Business.DFe.Xml.NFe.Evento
                {
                    Versao = "1.00",
                    InfEvento = new Unimake.Business.DFe.Xml.NFe.InfEvento(
                        new Unimake.Business.DFe.Xml.NFe.DetEventoManif
                        {
                            Versao = "1.00",
                            DescEvento = "Ciencia da Operacao"
                        })
                    {
                        // The event is addressed to the national body (UFBrasil.AN) rather than
                        // the company's UF, with sequence number 1.
                        COrgao = UFBrasil.AN,
                        ChNFe = chave,
                        CNPJ = fiscal.Cnpj,
                        DhEvento = DateTime.Now,
                        TpEvento = TipoEventoNFe.ManifestacaoCienciaOperacao,
                        NSeqEvento = 1,
                        VerEvento = "1.00",
                        TpAmb = ambiente
                    }
                }
            }
        };

        var servico = new Unimake.Business.DFe.Servicos.NFe.RecepcaoEvento(evento, configuracao);
        ExecutarComTratamentoDeAcesso(
            servico.Executar, fiscal.Cnpj, "registrar a Ciência da Operação");
        // The batch must report status 128 and hold at least one event result before the first
        // result is read.
        if (servico.Result.CStat != 128 || servico.Result.RetEvento.Count == 0)
            throw new InvalidOperationException(
                $"A SEFAZ não processou a manifestação ({servico.Result.CStat}): {servico.Result.XMotivo}");

        var infoResultado = servico.Result.RetEvento[0].InfEvento;
        var status = infoResultado.CStat;
        var motivo = infoResultado.XMotivo ?? string.Empty;
        // The event counts as accepted only with status 135, 136 or 573; any other status throws
        // with its code and reason.
        if (status != 135 && status != 136 && status != 573)
            throw new InvalidOperationException(
                $"A Ciência da Operação não foi aceita ({status}): {motivo}");

        return motivo;
    }

    /// <summary>
    /// Reads the single config_fiscal row with id 1 and validates its CNPJ and UF. The finally
    /// block closes the connection on every path, including validation errors.
    /// </summary>
    private static ConfiguracaoFiscalDfe CarregarConfiguracaoFiscal()
    {
        var conexao = new Conexao();
        conexao.AbrirConexao();
        try
        {
            // The nfe_ambiente column is created (INT NOT NULL DEFAULT 2) before the SELECT names
            // it, so the query does not fail on a table without that column.
            DatabaseMigrationService.GarantirColuna(conexao.con!,
                "config_fiscal", "nfe_ambiente", "INT NOT NULL DEFAULT 2");
            using var command = new MySqlCommand("""
                SELECT cnpj, uf, razao_social, nome_fantasia, certificado_caminho, certificado_senha, nfe_ambiente
                FROM config_fiscal
                WHERE id = 1
                LIMIT 1
                """, conexao.con);
            using var leitor = command.ExecuteReader();
            if (!leitor.Read())
                throw new InvalidOperationException(
                    "As configurações fiscais não foram encontradas. Configure o CNPJ, a UF e o certificado digital antes de consultar a SEFAZ.");

            // For example, "11.222.333/0001-81" reduces to 14 digits and passes, while an 11-digit
            // CPF is rejected.
            var cnpj = SomenteDigitos(leitor["cnpj"]?.ToString());
            if (cnpj.Length != 14)
                throw new InvalidOperationException("O CNPJ configurado para a empresa é inválido.");

            var ufTexto = (leitor["uf"]?.ToString() ?? string.Empty).Trim().ToUpperInvariant();
            // Parsing ignores case, and a parsed value equal to the enum's default is rejected as
            // well.
            if (!Enum.TryParse(ufTexto, ignoreCase: true, out UFBrasil uf) || uf == default)
                throw new InvalidOperationException("A UF configurada para a empresa é inválida.");

            // A NULL value is treated as 2; only 1 maps to production, and every other value maps
            // to homologation.
            var ambiente = leitor["nfe_ambiente"] == DBNull.Value
                ? 2 : Convert.ToInt32(leitor["nfe_ambiente"]);
            return new ConfiguracaoFiscalDfe(
                cnpj,
                (leitor["razao_social"]?.ToString() ??
                 leitor["nome_fantasia"]?.ToString() ?? string.Empty).Trim(),
                uf,
                ambiente == 1 ? TipoAmbiente.Producao : TipoAmbiente.Homologacao,
                leitor["certificado_caminho"]?.ToString()?.Trim() ?? string.Empty,
                leitor["certificado_senha"]?.ToString() ?? string.Empty);
        }
        finally
        {
            conexao.FecharConexao();
        }
    }

    /// <summary>
    /// Wraps the certificate that FiscalCertificateService resolves from the CNPJ, file path and
    /// password into an NF-e library configuration. ConsultarNoAmbiente also passes that same
    /// certificate object to the direct query.
    /// </summary>
    private static Configuracao CriarConfiguracaoServico(ConfiguracaoFiscalDfe fiscal)
    {
        var certificado = FiscalCertificateService.Resolve(
            fiscal.Cnpj,
            fiscal.CaminhoCertificado,
            fiscal.SenhaCertificado);

        return new Configuracao
        {
            TipoDFe = TipoDFe.NFe,
            CertificadoDigital = certificado.Certificate
        };
    }

    /// <summary>
    /// The access-denied test runs first, so a failure matching both tests gets the 403 message.
    /// Failures matching neither propagate unchanged, and the original exception is always kept as
    /// the inner one.
    /// </summary>
    private static void ExecutarComTratamentoDeAcesso(
        Action executar,
        string cnpj,
        string operacao)
    {
        try
        {
            executar();
        }
        catch (Exception ex) when (RespostaIndicaAcessoNegado(ex))
        {
            throw new InvalidOperationException(
                $"A SEFAZ recusou a conexão segura ao tentar {operacao} (HTTP 403). " +
                $"Verifique se o certificado A1 está válido, possui chave privada e pertence ao CNPJ-base {FormatarCnpj(cnpj)}. " +
                "Se o certificado estiver correto, verifique se proxy, antivírus ou firewall está bloqueando o endereço do Ambiente Nacional da NF-e.",
                ex);
        }
        catch (Exception ex) when (RespostaIndicaFalhaDeConexao(ex))
        {
            var detalhe = ObterMensagemMaisInterna(ex);
            throw new InvalidOperationException(
                $"Não foi possível estabelecer a conexão segura com a SEFAZ para {operacao}. " +
                "Abra a Configuração Fiscal, selecione novamente o certificado A1 (.pfx), confirme a senha e tente outra vez. Se o certificado estiver correto, confira a data e hora do Windows e a liberação do endereço da SEFAZ no antivírus, firewall ou proxy." +
                (string.IsNullOrWhiteSpace(detalhe)
                    ? string.Empty
                    : " Detalhe técnico: " + detalhe),
                ex);
        }
    }

    /// <summary>
    /// Walks the exception and each inner exception, returning true if any message contains "403",
    /// "Forbidden" or "Access is denied", ignoring case.
    /// </summary>
    private static bool RespostaIndicaAcessoNegado(Exception erro)
    {
        for (var atual = erro; atual is not null; atual = atual.InnerException)
        {
            var mensagem = atual.Message ?? string.Empty;
            if (mensagem.Contains("403", StringComparison.OrdinalIgnoreCase) ||
                mensagem.Contains("Forbidden", StringComparison.OrdinalIgnoreCase) ||
                mensagem.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Matching is broad and covers English and Portuguese terms. Any message in the chain
    /// mentioning, for example, "certificate" or "connection" counts, so certificate-loading errors
    /// also take this path.
    /// </summary>
    private static bool RespostaIndicaFalhaDeConexao(Exception erro)
    {
        for (var atual = erro; atual is not null; atual = atual.InnerException)
        {
            var mensagem = atual.Message ?? string.Empty;
            if (mensagem.Contains("sending the request",
                    StringComparison.OrdinalIgnoreCase) ||
                mensagem.Contains("SSL", StringComparison.OrdinalIgnoreCase) ||
                mensagem.Contains("TLS", StringComparison.OrdinalIgnoreCase) ||
                mensagem.Contains("secure channel",
                    StringComparison.OrdinalIgnoreCase) ||
                mensagem.Contains("certificate",
                    StringComparison.OrdinalIgnoreCase) ||
                mensagem.Contains("certificado",
                    StringComparison.OrdinalIgnoreCase) ||
                mensagem.Contains("handshake",
                    StringComparison.OrdinalIgnoreCase) ||
                mensagem.Contains("credentials",
                    StringComparison.OrdinalIgnoreCase) ||
                mensagem.Contains("conexão",
                    StringComparison.OrdinalIgnoreCase) ||
                mensagem.Contains("connection",
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Descends to the innermost exception. HttpClient's generic send message yields an empty
    /// string because it adds nothing to the wrapper text. Longer messages are cut to 300
    /// characters.
    /// </summary>
    private static string ObterMensagemMaisInterna(Exception erro)
    {
        var atual = erro;
        while (atual.InnerException is not null)
            atual = atual.InnerException;

        var mensagem = (atual.Message ?? string.Empty).Trim();
        if (mensagem.Equals(
                "An error occurred while sending the request.",
                StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        return mensagem.Length <= 300
            ? mensagem
            : mensagem[..300];
    }

    /// <summary>
    /// For example, "11222333000181" becomes "11.222.333/0001-81"; a value of any other length is
    /// returned unchanged.
    /// </summary>
    private static string FormatarCnpj(string cnpj) =>
        cnpj.Length == 14
            ? $"{cnpj[..2]}.{cnpj[2..5]}.{cnpj[5..8]}/{cnpj[8..12]}-{cnpj[12..]}"
            : cnpj;

    /// <summary>
    /// Uses the first dest element in the document, and whichever of CNPJ or CPF appears first
    /// under it. Any parse error yields two empty strings, so a malformed note does not block the
    /// result.
    /// </summary>
    private static (string nome, string documento) ObterDestinatario(string xml)
    {
        try
        {
            var documento = XDocument.Parse(xml);
            var destinatario = documento.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "dest");
            var nome = destinatario?.Elements()
                .FirstOrDefault(e => e.Name.LocalName == "xNome")?.Value?.Trim()
                ?? string.Empty;
            var doc = destinatario?.Elements()
                .FirstOrDefault(e => e.Name.LocalName == "CNPJ" ||
                                    e.Name.LocalName == "CPF")?.Value?.Trim()
                ?? string.Empty;
            return (nome, doc);
        }
        catch
        {
            return (string.Empty, string.Empty);
        }
    }

    private static string SalvarXmlConsultado(string chave, string xml)
    {
        // The folder sits under the application base directory, grouped by the current local year
        // and month. Saving the same key again in the same month overwrites the earlier file.
        var pasta = Path.Combine(AppContext.BaseDirectory, "XML_Entradas",
            DateTime.Now.ToString("yyyy_MM"), "SEFAZ");
        Directory.CreateDirectory(pasta);
        var caminho = Path.Combine(pasta, chave + "-procNFe.xml");
        // Written as UTF-8 without a byte-order mark.
        File.WriteAllText(caminho, xml, new System.Text.UTF8Encoding(false));
        return caminho;
    }

    private static string ObterChave(Unimake.Business.DFe.Xml.NFe.NfeProc nota)
    {
        // Drops an optional "NFe" prefix and keeps only digits; a missing NFe or Id gives an empty
        // string, which never equals a 44-digit key.
        var id = nota.NFe?.InfNFeField?.Id ?? string.Empty;
        var chave = id.StartsWith("NFe", StringComparison.OrdinalIgnoreCase)
            ? id[3..] : id;
        return SomenteDigitos(chave);
    }

    /// <summary>
    /// Null becomes an empty string; char.IsDigit also accepts non-ASCII Unicode decimal digits.
    /// </summary>
    private static string SomenteDigitos(string? valor) =>
        new((valor ?? string.Empty).Where(char.IsDigit).ToArray());

    /// <summary>
    /// Carries the values read from config_fiscal to the service calls; Ambiente holds the
    /// nfe_ambiente mapping.
    /// </summary>
    private sealed record ConfiguracaoFiscalDfe(
        string Cnpj,
        string NomeEmpresa,
        UFBrasil Uf,
        TipoAmbiente Ambiente,
        string CaminhoCertificado,
        string SenhaCertificado);
}
