/*
 * Holds a backup outcome: success, ignored-as-terminal flag, file path and error message, with
 * strings defaulting to empty, not null.
 */
namespace Pdv_2._0.Services;

public sealed class BackupResultado
{
    public bool Sucesso { get; init; }
    public bool IgnoradoPorSerTerminal { get; init; }
    public string CaminhoArquivo { get; init; } = string.Empty;
    public string Erro { get; init; } = string.Empty;
}
