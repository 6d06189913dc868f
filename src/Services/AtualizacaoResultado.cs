/*
 * Result of an update: success flag, message and path of a script.
 */
namespace Pdv_2._0.Services;

public sealed class AtualizacaoResultado
{
    public bool Sucesso { get; init; }
    public string Mensagem { get; init; } = string.Empty;
    public string CaminhoScript { get; init; } = string.Empty;
}
