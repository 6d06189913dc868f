/*
 * Appends a technical error entry to a log file in a logs folder under the application base
 * directory. Each entry holds a timestamp, the entry assembly version, the origin, the exception
 * type and message, and the full exception text. A static lock serializes writes, and any failure
 * while logging is swallowed.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;

namespace Pdv_2._0.Services;

public static class ErroTecnicoService
{
    public static void Registrar(string origem, Exception ex)
    {
        try
        {
            string diretorioLogs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            // CreateDirectory does nothing if the folder already exists, so it can run on every
            // call.
            Directory.CreateDirectory(diretorioLogs);

            string caminho = Path.Combine(diretorioLogs, "erros-tecnicos.log");
            // Falls back to "desconhecida" when there is no entry assembly or it has no version.
            string versaoPdv = System.Reflection.Assembly.GetEntryAssembly()?
                .GetName()
                .Version?
                .ToString() ?? "desconhecida";

            string separador = new string('-', 100);
            string mensagem =
                $"{separador}{Environment.NewLine}" +
                $"Data/hora: {DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}" +
                $"Versao do PDV: {versaoPdv}{Environment.NewLine}" +
                $"Origem: {origem}{Environment.NewLine}" +
                $"Tipo: {ex.GetType().FullName}{Environment.NewLine}" +
                $"Mensagem: {ex.Message}{Environment.NewLine}" +
                $"Detalhes completos:{Environment.NewLine}{ex}{Environment.NewLine}";

            lock (LockArquivo)
            {
                // UTF8Encoding(false) keeps a byte-order mark out of the file.
                File.AppendAllText(caminho, mensagem, new UTF8Encoding(false));
            }
        }
        catch
        {
            // Nunca deixa o log derrubar o fluxo principal do PDV.
        }
    }

    private static readonly object LockArquivo = new();
}
