namespace Pdv_2._0
{
    /// <summary>The choice made in FrmRecuperarLicenca.</summary>
    public enum AcaoRecuperacaoLicenca
    {
        Nenhuma,
        CorrigirDocumento,
        TentarNovamente,
        ConfigurarServidor
    }
}
