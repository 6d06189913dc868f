/*
 * Shows the expiry warning when alerta is set, or when diasRestantes is within 7 days (trial) or
 * the subscriber lead clamped to 0–30.
 */
namespace Pdv_2._0.Services;

public static class AvisoVencimentoService
{
    public static bool DeveExibir(int diasRestantes, bool licencaTeste, bool alerta, int diasAntecedenciaAssinante)
    {
        if (alerta)
        {
            return true;
        }

        int diasAntes = licencaTeste ? 7 : Math.Clamp(diasAntecedenciaAssinante, 0, 30);
        return diasRestantes <= diasAntes;
    }
}
