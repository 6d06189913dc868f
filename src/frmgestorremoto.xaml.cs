/*
 * Edits the remote manager settings (active flag, server URL, token). The constructor loads the
 * saved settings into the controls, and Ler builds a fresh, trimmed settings object from whatever
 * the controls hold at that moment. Testing uses these unsaved values, saving stores them and
 * closes the window, and syncing stores them first, because the sync call takes no settings. Every
 * error is shown in the status text instead of a dialog.
 */
using System;
using System.Windows;
using Pdv_2._0.Services;

namespace Pdv_2._0;

public partial class FrmGestorRemoto : Window
{
    public FrmGestorRemoto()
    {
        InitializeComponent();
        var configuracao = GestorRemotoService.Carregar();
        chkAtivo.IsChecked = configuracao.Ativo;
        txtUrl.Text = configuracao.UrlServidor;
        txtToken.Text = configuracao.Token;
    }

    private GestorRemotoConfiguracao Ler() => new()
    {
        Ativo = chkAtivo.IsChecked == true,
        UrlServidor = txtUrl.Text.Trim(),
        Token = txtToken.Text.Trim()
    };

    private void Compras_Click(object sender, RoutedEventArgs e)
    {
        var janela = new FrmComprasPortal { Owner = this };
        // Opens the purchases window as a modal dialog owned by this window.
        janela.ShowDialog();
    }

    private void Salvar_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            GestorRemotoService.Salvar(Ler());
            // The window closes only after a successful save; on an error it stays open showing
            // the message.
            Close();
        }
        catch (Exception ex)
        {
            txtStatus.Text = ex.Message;
        }
    }

    private async void Testar_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            txtStatus.Text = "Testando conexão...";
            // The status line shows whatever text the test returns.
            txtStatus.Text = await GestorRemotoService.TestarConexaoAsync(Ler());
        }
        catch (Exception ex)
        {
            txtStatus.Text = ex.Message;
        }
    }

    private async void Sincronizar_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Saves before syncing so the sync, which receives no settings, runs with the values
            // shown on screen.
            GestorRemotoService.Salvar(Ler());
            txtStatus.Text = "Enviando dados...";
            await GestorRemotoService.SincronizarAsync();
            txtStatus.Text = "Estoque e contas a pagar enviados com sucesso.";
        }
        catch (Exception ex)
        {
            txtStatus.Text = ex.Message;
        }
    }
}
