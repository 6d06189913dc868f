namespace Pdv_2._0.Services
{
    /// <summary>A window that repaints its own parts when the theme changes (AppTemaService calls it).</summary>
    public interface ITemaLocalAplicavel
    {
        void AplicarTemaLocalConfigurado();
    }
}
