/*
 * Downloads an update over HTTPS from two allowed hosts, checks it against the published SHA-256
 * and the announced version, and writes a batch script that applies it after this process exits.
 * BaixarEPrepararAtualizacaoAsync drives the preparation: download, hash check, then one of three
 * paths, each ending in a generated script. The paths are a direct installer, a zip holding
 * exactly one installer-named executable, or a zip whose folder is copied over the app directory.
 * IniciarAtualizacaoPreparada then runs that script elevated. The script polls until the preparing
 * process's PID is gone, so the app must exit after starting it. Preparation failures come back as
 * a result with Sucesso false rather than as exceptions.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace Pdv_2._0.Services;

public static class AtualizadorService
{
    /// <summary>
    /// Size caps: 1 GiB for the download as sent, 512 MiB for any single entry and 2 GiB for the
    /// sum of entries as declared inside the zip, plus at most 20,000 entries; enforced by
    /// BaixarArquivoAsync and ValidarPacoteZip.
    /// </summary>
    private const long TamanhoMaximoDownload = 1024L * 1024 * 1024;
    private const long TamanhoMaximoArquivoExtraido = 512L * 1024 * 1024;
    private const long TamanhoMaximoTotalExtraido = 2L * 1024 * 1024 * 1024;
    private const int QuantidadeMaximaEntradasZip = 20_000;
    /// <summary>
    /// Automatic redirects are off so BaixarArquivoAsync can check every redirect target against
    /// the host allow-list before following it; this one shared instance serves every download.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    /// <summary>
    /// CaminhoScript is set only on success. The PID written into the script is this process's, so
    /// the same process must later call IniciarAtualizacaoPreparada and then exit.
    /// </summary>
    public static async Task<AtualizacaoResultado> BaixarEPrepararAtualizacaoAsync(
        LicencaManager.AtualizacaoDisponivelInfo atualizacao,
        IProgress<int>? progresso = null,
        CancellationToken cancellationToken = default)
    {
        if (atualizacao == null)
        {
            return Falha("Nenhuma atualização foi informada.");
        }

        // Rejects before any disk work: the URL must be absolute and pass the same allow-list that
        // every redirect hop is checked against.
        if (string.IsNullOrWhiteSpace(atualizacao.UrlDownload) || !Uri.TryCreate(atualizacao.UrlDownload, UriKind.Absolute, out Uri? uri) || !UriDownloadPermitida(uri))
        {
            return Falha("O link de download da atualização não é válido.");
        }

        // Trailing separators are trimmed so %APP_DIR%\%EXE_NAME% in the script joins with a
        // single separator.
        string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The executable's file name found here is what the zip path later searches for and what
        // the script restarts.
        string exePath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
        {
            return Falha("Nao foi possivel localizar o executavel atual do sistema.");
        }
        string nomeExe = Path.GetFileName(exePath);
        // Each run gets its own folder under local app data, named by local time to the second
        // (yyyyMMddHHmmss); the script deletes it after a successful update.
        string trabalhoDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelviNiaGestor",
            "Atualizacoes",
            DateTime.Now.ToString("yyyyMMddHHmmss"));

        // The saved name follows the URL path's extension: a path ending in .exe is kept as an
        // installer, and anything else, including no extension, is treated as a zip.
        string pacoteBaixado = Path.Combine(trabalhoDir,
            Path.GetExtension(uri.LocalPath).Equals(".exe", StringComparison.OrdinalIgnoreCase)
                ? "instalador.exe"
                : "pacote.zip");
        string extracaoDir = Path.Combine(trabalhoDir, "extraido");
        string scriptPath = Path.Combine(trabalhoDir, "aplicar_atualizacao.bat");

        try
        {
            Directory.CreateDirectory(trabalhoDir);
            Directory.CreateDirectory(extracaoDir);

            // The hash is verified before the file is opened as a zip or read for version info, so
            // a mismatched download is never parsed or extracted.
            await BaixarArquivoAsync(uri, pacoteBaixado, progresso, cancellationToken);
            await ValidarHashSha256Async(pacoteBaixado, atualizacao.Sha256Download, cancellationToken);

            if (Path.GetExtension(pacoteBaixado).Equals(".exe", StringComparison.OrdinalIgnoreCase))
            {
                ValidarVersaoArquivoAtualizacao(pacoteBaixado, atualizacao.NovaVersao);
                CriarScriptInstalador(scriptPath, pacoteBaixado, appDir, nomeExe, Environment.ProcessId, trabalhoDir);
            }
            else
            {
                // Entries are screened before extraction, so a rejected package writes nothing
                // into the extraction folder.
                ValidarPacoteZip(pacoteBaixado);
                ZipFile.ExtractToDirectory(pacoteBaixado, extracaoDir, overwriteFiles: true);
                // A zip with exactly one installer-named .exe is run as an installer; with none or
                // several, it is treated as a copy of the app folder.
                string? instaladorPacote = ResolverInstaladorPacote(extracaoDir);
                if (!string.IsNullOrWhiteSpace(instaladorPacote))
                {
                    ValidarVersaoArquivoAtualizacao(instaladorPacote, atualizacao.NovaVersao);
                    CriarScriptInstalador(scriptPath, instaladorPacote, appDir, nomeExe, Environment.ProcessId, trabalhoDir);
                }
                else
                {
                    string pastaOrigem = ResolverPastaPacote(extracaoDir, nomeExe);
                    // If the executable is absent from the chosen folder, this call throws, so a
                    // zip without it fails here.
                    ValidarVersaoArquivoAtualizacao(Path.Combine(pastaOrigem, nomeExe), atualizacao.NovaVersao);
                    CriarScriptAtualizacao(scriptPath, pastaOrigem, appDir, nomeExe, Environment.ProcessId, trabalhoDir);
                }
            }

            return new AtualizacaoResultado
            {
                Sucesso = true,
                Mensagem = "Atualização preparada e pronta para ser aplicada.",
                CaminhoScript = scriptPath
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is caught before the general handler so that it reports its own
            // message.
            return Falha("Atualização cancelada.");
        }
        catch (Exception ex)
        {
            // Messages from the internal checks start in lowercase because they are appended to
            // this prefix.
            return Falha("Não foi possível preparar a atualização: " + ex.Message);
        }
    }

    /// <summary>
    /// Only launches the script and does not end this process; the script waits until this process
    /// exits. The runas verb requests elevation, which requires UseShellExecute, and declining the
    /// prompt makes Process.Start throw.
    /// </summary>
    public static void IniciarAtualizacaoPreparada(AtualizacaoResultado resultado)
    {
        ArgumentNullException.ThrowIfNull(resultado);
        if (!resultado.Sucesso || string.IsNullOrWhiteSpace(resultado.CaminhoScript))
        {
            throw new InvalidOperationException("A atualização ainda não foi preparada.");
        }

        if (!File.Exists(resultado.CaminhoScript))
        {
            throw new FileNotFoundException("O arquivo de aplicação da atualização não foi encontrado.", resultado.CaminhoScript);
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = resultado.CaminhoScript,
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Normal
        });
    }

    /// <summary>
    /// Follows up to five redirects by hand, re-checking each hop, then streams the body to destino
    /// with size limits and progress reporting.
    /// </summary>
    private static async Task BaixarArquivoAsync(
        Uri uri,
        string destino,
        IProgress<int>? progresso,
        CancellationToken cancellationToken)
    {
        Uri uriAtual = uri;
        HttpResponseMessage? response = null;
        const int maxRedirecionamentos = 5;
        // At most six requests are made: the first plus five redirects. If the sixth answer is
        // still a redirect, response is left null and the check after the loop reports the limit.
        for (int redirecionamentos = 0; redirecionamentos <= maxRedirecionamentos; redirecionamentos++)
        {
            if (!UriDownloadPermitida(uriAtual))
            {
                throw new InvalidDataException("o servidor tentou redirecionar a atualização para um endereço não autorizado.");
            }

            // ResponseHeadersRead returns once the headers arrive, so the body can be streamed and
            // size-checked instead of buffered in memory.
            response = await Client.GetAsync(uriAtual, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!EhRedirecionamento(response.StatusCode))
            {
                break;
            }

            Uri? location = response.Headers.Location;
            // The redirect response is disposed before the next request, and nulling it keeps the
            // post-loop null check meaningful.
            response.Dispose();
            response = null;
            if (location == null)
            {
                throw new InvalidDataException("o servidor retornou um redirecionamento sem destino.");
            }

            // A relative Location such as /pkg/v2.zip is resolved against the current hop, then
            // validated at the top of the next iteration.
            uriAtual = location.IsAbsoluteUri ? location : new Uri(uriAtual, location);
        }

        if (response == null)
        {
            throw new InvalidDataException("a atualização excedeu o limite de redirecionamentos permitidos.");
        }

        using (response)
        {
            // Any remaining non-success status, such as 404 or a 3xx code not treated as a
            // redirect, throws here.
            response.EnsureSuccessStatusCode();
            long? total = response.Content.Headers.ContentLength;
            // A declared length lets an oversize package fail before any bytes are read; the
            // running count below still enforces the cap when the header is absent or understated.
            if (total.HasValue && total.Value > TamanhoMaximoDownload)
            {
                throw new InvalidDataException("o pacote de atualização excede o limite de 1 GB.");
            }

            await using Stream origem = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using FileStream arquivo = new(destino, FileMode.Create, FileAccess.Write, FileShare.None);
            byte[] buffer = new byte[81920];
            long baixado = 0;
            int lidos;
            while ((lidos = await origem.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
            {
                await arquivo.WriteAsync(buffer.AsMemory(0, lidos), cancellationToken);
                baixado += lidos;
                // Checked after each write, so at most one 80 KB buffer beyond the cap reaches
                // disk before the throw.
                if (baixado > TamanhoMaximoDownload)
                {
                    throw new InvalidDataException("o pacote de atualização excede o limite de 1 GB.");
                }

                // Percent needs a positive declared length: 30 MB of 120 MB gives 30*100/120 = 25.
                // Without one, only the final 100 is reported, and the clamp holds the value at
                // 100 if more bytes arrive than declared.
                if (total.HasValue && total.Value > 0)
                {
                    progresso?.Report((int)Math.Clamp(baixado * 100 / total.Value, 0, 100));
                }
            }

            progresso?.Report(100);
        }
    }

    /// <summary>
    /// Accepts only absolute HTTPS URLs on the default port with no user info, whose host matches
    /// one of the two names below case-insensitively.
    /// </summary>
    private static bool UriDownloadPermitida(Uri uri)
    {
        if (!uri.IsAbsoluteUri ||
            !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !uri.IsDefaultPort ||
            !string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        return uri.Host.Equals("atualizacoes.example", StringComparison.OrdinalIgnoreCase) ||
               uri.Host.Equals("www.atualizacoes.example", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Covers 301, 302, 303, 307 and 308; other 3xx codes, such as 304, fall through to
    /// EnsureSuccessStatusCode.
    /// </summary>
    private static bool EhRedirecionamento(HttpStatusCode statusCode) => statusCode is
        HttpStatusCode.MovedPermanently or
        HttpStatusCode.Redirect or
        HttpStatusCode.RedirectMethod or
        HttpStatusCode.TemporaryRedirect or
        HttpStatusCode.PermanentRedirect;

    /// <summary>
    /// The expected value must be exactly 64 hex characters after trimming, in either case; a
    /// missing or malformed hash fails the update instead of skipping the check.
    /// </summary>
    private static async Task ValidarHashSha256Async(
        string caminhoArquivo,
        string hashEsperado,
        CancellationToken cancellationToken)
    {
        string hashNormalizado = (hashEsperado ?? string.Empty).Trim();
        if (hashNormalizado.Length != 64 || !hashNormalizado.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("a atualização não possui um SHA-256 válido publicado pela SelviNia.");
        }

        byte[] esperado = Convert.FromHexString(hashNormalizado);
        byte[] encontrado;
        await using (FileStream arquivo = new(caminhoArquivo, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            encontrado = await SHA256.HashDataAsync(arquivo, cancellationToken);
        }

        // FixedTimeEquals compares the two 32-byte digests without stopping early. On a mismatch
        // the file is deleted, ignoring any deletion error, before the throw.
        if (!CryptographicOperations.FixedTimeEquals(encontrado, esperado))
        {
            try { File.Delete(caminhoArquivo); } catch { }
            throw new InvalidDataException("o arquivo baixado não corresponde ao SHA-256 publicado. A atualização foi cancelada por segurança.");
        }
    }

    /// <summary>
    /// Inspects every entry without extracting it: path escape, link entries, per-entry and total
    /// declared sizes, and protected folders or file names. Any violation throws
    /// InvalidDataException.
    /// </summary>
    private static void ValidarPacoteZip(string caminhoZip)
    {
        using ZipArchive zip = ZipFile.OpenRead(caminhoZip);
        if (zip.Entries.Count == 0)
        {
            throw new InvalidDataException("o pacote baixado esta vazio.");
        }

        if (zip.Entries.Count > QuantidadeMaximaEntradasZip)
        {
            throw new InvalidDataException("o pacote contém arquivos demais para uma atualização válida.");
        }

        // A temp path used only as a root for resolving entry names; nothing is written there. The
        // trailing separator in the prefix stops a sibling such as selvinia-validacao-zip2 from
        // passing the StartsWith test.
        string destinoCompleto = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "selvinia-validacao-zip")).TrimEnd(Path.DirectorySeparatorChar);
        string prefixoDestino = destinoCompleto + Path.DirectorySeparatorChar;
        long totalDescompactado = 0;
        // Local configuration, licence, database and log files that a package must not contain;
        // the scripts' robocopy /XF lists exclude the same names.
        string[] nomesProibidos =
        [
            "mariadb.msi", "mysqldump.exe", "banco_inicial.sql", "servidor.txt", "servidor.txt.txt",
            "gestor_remoto.json", "appsettings.json", "config.json",
            "terminal.uid", "licenca.cache", "dados_licenca.cache", "aviso_vencimento.cache",
            "atualizacao_ignorada.cache", "licenca_rede.log", "impressora_padrao.txt", "preferencias_impressao.json"
        ];

        foreach (ZipArchiveEntry entry in zip.Entries)
        {
            // Backslashes are normalised so both separator styles resolve alike; an entry such as
            // ../x or ..\x resolves outside the root and is rejected.
            string nomeNormalizado = entry.FullName.Replace('\\', '/');
            string nomeArquivo = Path.GetFileName(nomeNormalizado);
            string caminhoCompleto = Path.GetFullPath(Path.Combine(destinoCompleto, nomeNormalizado.Replace('/', Path.DirectorySeparatorChar)));
            if (!caminhoCompleto.StartsWith(prefixoDestino, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("o pacote contém um caminho inválido: " + entry.FullName);
            }

            // Windows archivers record the reparse-point attribute in the low bits of the external
            // attributes, while Unix archivers store the file mode in the high 16 bits, where type
            // 0xA000 marks a symbolic link.
            const int ReparsePointFlag = 0x0400;
            const int UnixSymlinkMode = 0xA000;
            if ((entry.ExternalAttributes & ReparsePointFlag) != 0 ||
                ((entry.ExternalAttributes >> 16) & 0xF000) == UnixSymlinkMode)
            {
                throw new InvalidDataException("o pacote contém um link não permitido: " + entry.FullName);
            }

            // entry.Length is the uncompressed size the archive declares, so these limits bound
            // what extraction is told to write.
            if (entry.Length > TamanhoMaximoArquivoExtraido)
            {
                throw new InvalidDataException("o pacote contém um arquivo maior que 512 MB: " + entry.FullName);
            }

            try
            {
                // checked turns an overflowing sum into an error instead of a wrapped value that
                // could slip under the 2 GiB test.
                totalDescompactado = checked(totalDescompactado + entry.Length);
            }
            catch (OverflowException)
            {
                throw new InvalidDataException("o tamanho descompactado informado pelo pacote é inválido.");
            }

            if (totalDescompactado > TamanhoMaximoTotalExtraido)
            {
                throw new InvalidDataException("o pacote excede o limite descompactado de 2 GB.");
            }

            // Any path segment matching a protected folder name rejects the entry, for example
            // app/logs/x.txt or LOGS/ on its own.
            bool usaPastaProtegida = nomeNormalizado
                .Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Any(parte =>
                    parte.Equals("logs", StringComparison.OrdinalIgnoreCase) ||
                    parte.Equals("XML_Entradas", StringComparison.OrdinalIgnoreCase) ||
                    parte.Equals("XML_Saidas", StringComparison.OrdinalIgnoreCase) ||
                    parte.Equals("ServidorBD", StringComparison.OrdinalIgnoreCase));
            // Besides the exact names, any file ending in .user.config or with a .pdb or .mdb
            // extension is refused.
            bool nomeProibido = nomesProibidos.Contains(nomeArquivo, StringComparer.OrdinalIgnoreCase) ||
                                nomeArquivo.EndsWith(".user.config", StringComparison.OrdinalIgnoreCase) ||
                                Path.GetExtension(nomeArquivo).Equals(".pdb", StringComparison.OrdinalIgnoreCase) ||
                                Path.GetExtension(nomeArquivo).Equals(".mdb", StringComparison.OrdinalIgnoreCase);
            if (usaPastaProtegida || nomeProibido)
            {
                throw new InvalidDataException("o pacote contem arquivo local protegido: " + entry.FullName);
            }
        }
    }

    /// <summary>
    /// Looks for the executable at the extraction root, then one level down, in the order
    /// GetDirectories returns. It falls back to the root and leaves the later version check to
    /// report the missing file.
    /// </summary>
    private static string ResolverPastaPacote(string extracaoDir, string nomeExe)
    {
        string exeDireto = Path.Combine(extracaoDir, nomeExe);
        if (File.Exists(exeDireto))
        {
            return extracaoDir;
        }

        foreach (string dir in Directory.GetDirectories(extracaoDir))
        {
            string exeNaSubpasta = Path.Combine(dir, nomeExe);
            if (File.Exists(exeNaSubpasta))
            {
                return dir;
            }
        }

        return extracaoDir;
    }

    /// <summary>
    /// Searches all depths for .exe files named Setup or starting with Instalar_, Installer_ or
    /// Setup_, and returns a path only when exactly one matches.
    /// </summary>
    private static string? ResolverInstaladorPacote(string extracaoDir)
    {
        string[] instaladores = Directory.GetFiles(extracaoDir, "*.exe", SearchOption.AllDirectories)
            .Where(caminho =>
            {
                string nome = Path.GetFileNameWithoutExtension(caminho);
                return nome.StartsWith("Instalar_", StringComparison.OrdinalIgnoreCase) ||
                       nome.StartsWith("Installer_", StringComparison.OrdinalIgnoreCase) ||
                       nome.StartsWith("Setup_", StringComparison.OrdinalIgnoreCase) ||
                       nome.Equals("Setup", StringComparison.OrdinalIgnoreCase);
            })
            .ToArray();

        return instaladores.Length == 1 ? instaladores[0] : null;
    }

    /// <summary>
    /// Requires the file to exist and its ProductVersion, or FileVersion when that is null, to
    /// equal the announced version after both are normalised.
    /// </summary>
    private static void ValidarVersaoArquivoAtualizacao(string caminhoArquivo, string versaoAnunciada)
    {
        if (!File.Exists(caminhoArquivo))
        {
            throw new InvalidDataException("o pacote não contém o executável esperado.");
        }

        if (!TentarNormalizarVersao(versaoAnunciada, out Version? versaoEsperada))
        {
            throw new InvalidDataException("a versão anunciada pelo servidor é inválida.");
        }

        FileVersionInfo info = FileVersionInfo.GetVersionInfo(caminhoArquivo);
        string versaoEncontrada = info.ProductVersion ?? info.FileVersion ?? string.Empty;
        if (!TentarNormalizarVersao(versaoEncontrada, out Version? versaoBaixada) || versaoBaixada != versaoEsperada)
        {
            throw new InvalidDataException($"o pacote baixado é da versão {versaoEncontrada.Trim()}, mas o servidor anunciou {versaoAnunciada.Trim()}.");
        }
    }

    private static bool TentarNormalizarVersao(string valor, out Version? versao)
    {
        string numerica = new(((valor ?? string.Empty).Trim()).TakeWhile(c => char.IsDigit(c) || c == '.').ToArray());
        if (!Version.TryParse(numerica, out Version? parsed) || parsed == null)
        {
            versao = null;
            return false;
        }

        versao = new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build));
        return true;
    }

    /// <summary>
    /// Script for folder packages: wait for the app's PID to end, back up the app folder, copy the
    /// new files over it, and restore the backup if copying fails. Then restart the app and delete
    /// the work folder.
    /// </summary>
    private static void CriarScriptAtualizacao(
        string scriptPath,
        string origem,
        string destino,
        string nomeExe,
        int pidAtual,
        string trabalhoDir)
    {
        StringBuilder sb = new();
        sb.AppendLine("@echo off");
        sb.AppendLine("chcp 65001 >nul");
        sb.AppendLine("setlocal");
        sb.AppendLine("title Atualizando SelviNia Gestor");
        sb.AppendLine("echo Atualizando o sistema. Aguarde...");
        sb.AppendLine($"set \"APP_DIR={destino}\"");
        sb.AppendLine($"set \"SRC_DIR={origem}\"");
        sb.AppendLine($"set \"EXE_NAME={nomeExe}\"");
        sb.AppendLine($"set \"APP_PID={pidAtual}\"");
        sb.AppendLine($"set \"WORK_DIR={trabalhoDir}\"");
        sb.AppendLine("set \"BACKUP_DIR=%WORK_DIR%\\backup\"");
        sb.AppendLine("set \"LOG_DIR=%LOCALAPPDATA%\\SelviNiaGestor\\Logs\"");
        sb.AppendLine("set \"LOG_FILE=%LOG_DIR%\\atualizador.log\"");
        sb.AppendLine("if not exist \"%LOG_DIR%\" mkdir \"%LOG_DIR%\"");
        sb.AppendLine("echo [%date% %time%] Inicio da atualizacao.>>\"%LOG_FILE%\"");
        sb.AppendLine(":aguardar");
        // find sets errorlevel 0 while the PID still appears in the tasklist output, so the script
        // polls once a second until the process has exited.
        sb.AppendLine("tasklist /FI \"PID eq %APP_PID%\" | find \"%APP_PID%\" >nul");
        sb.AppendLine("if not errorlevel 1 (");
        sb.AppendLine("    timeout /t 1 /nobreak >nul");
        sb.AppendLine("    goto aguardar");
        sb.AppendLine(")");
        sb.AppendLine("if exist \"%BACKUP_DIR%\" rd /s /q \"%BACKUP_DIR%\"");
        sb.AppendLine("mkdir \"%BACKUP_DIR%\"");
        // The backup and the copy skip the same protected folders and files that the zip check
        // rejects, so local data in the app folder is not overwritten.
        sb.AppendLine("robocopy \"%APP_DIR%\" \"%BACKUP_DIR%\" /E /R:2 /W:1 /XD logs XML_Entradas XML_Saidas ServidorBD /XF mariadb.msi mysqldump.exe banco_inicial.sql servidor.txt servidor.txt.txt gestor_remoto.json appsettings.json config.json *.user.config terminal.uid licenca.cache dados_licenca.cache aviso_vencimento.cache atualizacao_ignorada.cache licenca_rede.log impressora_padrao.txt preferencias_impressao.json *.pdb *.mdb >>\"%LOG_FILE%\" 2>&1");
        sb.AppendLine("set \"BACKUP_EXIT=%ERRORLEVEL%\"");
        // Robocopy exit codes below 8 mean success, whether or not files were copied; 8 and above
        // mean failure.
        sb.AppendLine("if %BACKUP_EXIT% GEQ 8 (");
        sb.AppendLine("    echo [%date% %time%] Falha ao criar backup. Codigo %BACKUP_EXIT%.>>\"%LOG_FILE%\"");
        sb.AppendLine("    echo Nao foi possivel criar o backup de seguranca. Atualizacao cancelada.");
        sb.AppendLine("    pause");
        sb.AppendLine("    exit /b %BACKUP_EXIT%");
        sb.AppendLine(")");
        sb.AppendLine("robocopy \"%SRC_DIR%\" \"%APP_DIR%\" /E /R:3 /W:2 /XD logs XML_Entradas XML_Saidas ServidorBD /XF mariadb.msi mysqldump.exe banco_inicial.sql servidor.txt servidor.txt.txt gestor_remoto.json appsettings.json config.json *.user.config terminal.uid licenca.cache dados_licenca.cache aviso_vencimento.cache atualizacao_ignorada.cache licenca_rede.log impressora_padrao.txt preferencias_impressao.json *.pdb *.mdb");
        sb.AppendLine("set \"ROBOCOPY_EXIT=%ERRORLEVEL%\"");
        sb.AppendLine("if %ROBOCOPY_EXIT% GEQ 8 (");
        sb.AppendLine("    echo [%date% %time%] Falha ao aplicar arquivos. Codigo %ROBOCOPY_EXIT%. Restaurando backup.>>\"%LOG_FILE%\"");
        // On failure, the backup taken just before is copied back over the app folder, and the
        // robocopy output is appended to the log.
        sb.AppendLine("    robocopy \"%BACKUP_DIR%\" \"%APP_DIR%\" /E /R:3 /W:2 >>\"%LOG_FILE%\" 2>&1");
        sb.AppendLine("    echo Falha ao copiar os arquivos da atualizacao. Codigo: %ROBOCOPY_EXIT%");
        sb.AppendLine("    echo Os arquivos anteriores foram restaurados.");
        sb.AppendLine("    pause");
        sb.AppendLine("    exit /b %ROBOCOPY_EXIT%");
        sb.AppendLine(")");
        sb.AppendLine("echo [%date% %time%] Atualizacao aplicada com sucesso.>>\"%LOG_FILE%\"");
        sb.AppendLine("echo Atualizacao concluida.");
        sb.AppendLine("start \"\" \"%APP_DIR%\\%EXE_NAME%\"");
        sb.AppendLine("timeout /t 2 /nobreak >nul");
        sb.AppendLine("rd /s /q \"%WORK_DIR%\" >nul 2>nul");
        sb.AppendLine("exit /b 0");

        // Written without a byte-order mark, which cmd would otherwise read as part of the first
        // command.
        File.WriteAllText(scriptPath, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Installer variant: it waits for the PID the same way, runs the installer silently into the
    /// app folder, and on any nonzero exit code stops without restarting the app.
    /// </summary>
    private static void CriarScriptInstalador(
        string scriptPath,
        string instaladorPath,
        string appDir,
        string nomeExe,
        int pidAtual,
        string trabalhoDir)
    {
        StringBuilder sb = new();
        sb.AppendLine("@echo off");
        sb.AppendLine("chcp 65001 >nul");
        sb.AppendLine("setlocal");
        sb.AppendLine("title Atualizando SelviNia Gestor");
        sb.AppendLine("echo Atualizando o sistema. Aguarde...");
        sb.AppendLine($"set \"INSTALLER={instaladorPath}\"");
        sb.AppendLine($"set \"APP_DIR={appDir}\"");
        sb.AppendLine($"set \"EXE_NAME={nomeExe}\"");
        sb.AppendLine($"set \"APP_PID={pidAtual}\"");
        sb.AppendLine($"set \"WORK_DIR={trabalhoDir}\"");
        sb.AppendLine(":aguardar");
        sb.AppendLine("tasklist /FI \"PID eq %APP_PID%\" | find \"%APP_PID%\" >nul");
        sb.AppendLine("if not errorlevel 1 (");
        sb.AppendLine("    timeout /t 1 /nobreak >nul");
        sb.AppendLine("    goto aguardar");
        sb.AppendLine(")");
        // These switches request an unattended run with no message boxes and no reboot, installing
        // into the current app folder.
        sb.AppendLine("\"%INSTALLER%\" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /DIR=\"%APP_DIR%\"");
        sb.AppendLine("if errorlevel 1 (");
        sb.AppendLine("    echo Falha ao executar o instalador da atualizacao.");
        sb.AppendLine("    pause");
        sb.AppendLine("    exit /b 1");
        sb.AppendLine(")");
        sb.AppendLine("echo Atualizacao concluida.");
        sb.AppendLine("start \"\" \"%APP_DIR%\\%EXE_NAME%\"");
        sb.AppendLine("timeout /t 2 /nobreak >nul");
        sb.AppendLine("rd /s /q \"%WORK_DIR%\" >nul 2>nul");
        sb.AppendLine("exit /b 0");

        File.WriteAllText(scriptPath, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Failure results leave CaminhoScript empty, which IniciarAtualizacaoPreparada rejects.
    /// </summary>
    private static AtualizacaoResultado Falha(string mensagem) => new()
    {
        Sucesso = false,
        Mensagem = mensagem
    };
}
