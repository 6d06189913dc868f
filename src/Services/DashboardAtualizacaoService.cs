/*
 * Broadcasts refresh requests through one static event shared by all callers; a request with no
 * subscribers does nothing.
 */
namespace Pdv_2._0.Services;

public static class DashboardAtualizacaoService {
  public static event Action? AtualizacaoSolicitada;

  public static void SolicitarAtualizacao() {
    AtualizacaoSolicitada?.Invoke();
  }
}
