using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    /// <summary>
    /// The program's start: the login window at once, then the database bootstrap, the first-run
    /// setup when there is no administrator yet, and the login's own checks (licence first).
    /// </summary>
    public partial class App : Application
    {
        private static readonly List<Action> acoesAposEncerramento = new List<Action>();

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            CampoMoedaFocusService.Inicializar();

            var login = new FrmLogin(false, true);
            PrepararJanelaAntesDeMostrar(login);
            login.Show();
            _ = ThermalPrintHelper.VerificarImpressoraNaInicializacaoAsync();

            // The bootstrap runs off the UI thread so that the login window paints while it waits.
            bool bancoOk = await Task.Run(() => TentarGarantirEstruturaBanco(out _));
            if (bancoOk)
            {
                AppTemaService.InicializarCacheTema();
                if (PrimeiroAcessoService.PrecisaCriarAdministrador())
                {
                    var primeiroAcesso = new FrmPrimeiroAcesso();
                    PrepararJanelaAntesDeMostrar(primeiroAcesso);
                    primeiroAcesso.ShowDialog();
                    if (!primeiroAcesso.AdministradorCriado)
                    {
                        Shutdown();
                        return;
                    }
                }
            }

            await login.ConcluirVerificacaoBancoAsync(bancoOk);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            foreach (var acao in acoesAposEncerramento)
            {
                try { acao(); }
                catch (Exception ex) { ErroTecnicoService.Registrar("App.OnExit", ex); }
            }
            base.OnExit(e);
        }

        /// <summary>Theme, visual shortcuts and keyboard navigation, applied to every window before it shows.</summary>
        public static void PrepararJanelaAntesDeMostrar(Window janela)
        {
            AppTemaService.AplicarTemaGenericoConfigurado(janela);
            AtalhoVisualService.Aplicar(janela);
            NavegacaoTecladoService.Aplicar(janela);
        }

        public static void TrazerJanelaParaFrente(Window janela)
        {
            if (janela.WindowState == WindowState.Minimized)
                janela.WindowState = WindowState.Normal;
            if (!janela.IsVisible)
                janela.Show();
            janela.Activate();
            janela.Topmost = true;
            janela.Topmost = false;
            janela.Focus();
        }

        /// <summary>Creates or brings up to date the database; false (with the error) when the server can't be used.</summary>
        public static bool TentarGarantirEstruturaBanco(out Exception? erro)
        {
            try
            {
                PrimeiroAcessoService.GarantirBancoInicial();
                erro = null;
                return true;
            }
            catch (Exception ex)
            {
                erro = ex;
                return false;
            }
        }

        /// <summary>Runs the action once the application has shut down (e.g. an update installer).</summary>
        public static void AgendarAcaoAposEncerramento(Action acao)
        {
            acoesAposEncerramento.Add(acao);
        }
    }
}
