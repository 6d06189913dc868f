namespace Pdv_2._0.Services
{
    /// <summary>What a document number is, by its digit count (DocumentoService.Identificar).</summary>
    public enum TipoDocumento
    {
        Vazio,
        Cpf,
        Cnpj,
        Invalido
    }
}
