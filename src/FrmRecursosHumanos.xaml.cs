/*
 * Opens human-resources screens from a hub window and recolors its own controls with a fixed light
 * palette. Each button handler calls PermissaoService.Exigir with a permission key and an action
 * label, and stops if that returns false. Otherwise it creates the target window owned by this
 * one, passes it to App.PrepararJanelaAntesDeMostrar and shows it modally. Four buttons go through
 * AbrirFuncionario, which opens FrmFuncionario with a different ModuloFuncionario value. Cargos,
 * encargos and ponto each open their own window, and Escape closes the hub.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Pdv_2._0.Services;

namespace Pdv_2._0;

/// <summary>
/// Hub de recursos humanos: gestão de pessoas (Cadastro, Folha, Encargos) e saúde ocupacional.
/// </summary>
public partial class FrmRecursosHumanos : Window, ITemaLocalAplicavel
{
    public FrmRecursosHumanos()
    {
        InitializeComponent();
    }

    /// <summary>
    /// When the neon theme is active this returns at once and the XAML colors stay as they are.
    /// Otherwise the window background, header, flow banner, each card and the footer get fixed hex
    /// colors through AppTemaService.Brush.
    /// </summary>
    public void AplicarTemaLocalConfigurado()
    {
        if (AppTemaService.TemaNeonAtivo())
        {
            return;
        }

        SolidColorBrush fundo = AppTemaService.Brush("#EEF2F7");
        Background = fundo;
        grdRaiz.Background = fundo;
        brdIconeCabecalho.Background = AppTemaService.Brush("#DBEAFE");
        icoCabecalho.Foreground = AppTemaService.Brush("#2563EB");
        txtTitulo.Foreground = AppTemaService.Brush("#0F172A");
        txtSubtitulo.Foreground = AppTemaService.Brush("#475569");

        brdFluxo.Background = AppTemaService.Brush("#EFF6FF");
        brdFluxo.BorderBrush = AppTemaService.Brush("#BFDBFE");
        icoFluxo.Foreground = AppTemaService.Brush("#2563EB");
        txtFluxo.Foreground = AppTemaService.Brush("#1E40AF");

        // Each card takes an accent, an icon-background and a border color. For example, the
        // payroll card gets green accent #059669 on an #ECFDF5 icon background with an #A7F3D0
        // border.
        AplicarPaletaCard(btnFuncionarios, "#2563EB", "#EFF6FF", "#BFDBFE");
        AplicarPaletaCard(btnFolha, "#059669", "#ECFDF5", "#A7F3D0");
        AplicarPaletaCard(btnEncargos, "#D97706", "#FFFBEB", "#FDE68A");
        AplicarPaletaCard(btnTributos, "#7C3AED", "#F5F3FF", "#DDD6FE");
        AplicarPaletaCard(btnExames, "#E11D48", "#FFF1F2", "#FECDD3");
        AplicarPaletaCard(btnCargos, "#0891B2", "#ECFEFF", "#A5F3FC");
        AplicarPaletaCard(btnPonto, "#4F46E5", "#EEF2FF", "#C7D2FE");
        txtRodape.Foreground = AppTemaService.Brush("#475569");

        brdAndroid.Background = AppTemaService.Brush("#DBEAFE");
        icoAndroid.Foreground = AppTemaService.Brush("#2563EB");
        txtAndroid.Foreground = AppTemaService.Brush("#1D4ED8");
    }

    /// <summary>
    /// The button itself always gets a white background, the given border and the accent as
    /// foreground. The inner recoloring expects Content to be a StackPanel with at least four
    /// children, in the order icon Border, title, description and arrow. With any other content, or
    /// fewer children, only the button is recolored. Each child is recolored only when it has the
    /// expected type, so a child of another type is skipped without error.
    /// </summary>
    private static void AplicarPaletaCard(
        System.Windows.Controls.Button botao,
        string destaque,
        string fundoIcone,
        string borda)
    {
        // A single brush serves the button foreground, the icon glyph and the arrow, so all three
        // always share the accent.
        SolidColorBrush b = AppTemaService.Brush(destaque);
        botao.Background = AppTemaService.Brush("#FFFFFF");
        botao.BorderBrush = AppTemaService.Brush(borda);
        botao.Foreground = b;

        if (botao.Content is not StackPanel pilha || pilha.Children.Count < 4)
        {
            return;
        }

        if (pilha.Children[0] is System.Windows.Controls.Border icone)
        {
            icone.Background = AppTemaService.Brush(fundoIcone);
            if (icone.Child is TextBlock glifo)
            {
                glifo.Foreground = b;
            }
        }

        if (pilha.Children[1] is TextBlock titulo)
        {
            titulo.Foreground = AppTemaService.Brush("#0F172A");
        }

        if (pilha.Children[2] is TextBlock descricao)
        {
            descricao.Foreground = AppTemaService.Brush("#475569");
        }

        if (pilha.Children[3] is TextBlock seta)
        {
            seta.Foreground = b;
        }
    }

    private void btnFuncionarios_Click(object sender, RoutedEventArgs e)
    {
        AbrirFuncionario(ModuloFuncionario.Cadastro, "Cadastro de funcionários");
    }

    private void btnFolha_Click(object sender, RoutedEventArgs e)
    {
        AbrirFuncionario(ModuloFuncionario.FolhaHolerites, "Folha, pagamentos e holerites");
    }

    private void btnTributosBeneficios_Click(object sender, RoutedEventArgs e)
    {
        AbrirFuncionario(ModuloFuncionario.TributosBeneficios, "Tributos e benefícios");
    }

    private void btnExames_Click(object sender, RoutedEventArgs e)
    {
        AbrirFuncionario(
            ModuloFuncionario.SaudeOcupacional,
            "Exames médicos");
    }

    private void btnCargos_Click(object sender, RoutedEventArgs e)
    {
        // This button checks the "cargos" permission key, while every other button here checks
        // "funcionarios".
        if (!Pdv_2._0.Services.PermissaoService.Exigir("cargos", "Cargos e funções"))
        {
            return;
        }

        var janela = new FrmCargo
        {
            Owner = this
        };
        // Owner is set before preparation and ShowDialog, so the dialog is tied to this hub and
        // blocks it until the dialog closes.
        App.PrepararJanelaAntesDeMostrar(janela);
        janela.ShowDialog();
    }

    private void btnEncargos_Click(object sender, RoutedEventArgs e)
    {
        if (!Pdv_2._0.Services.PermissaoService.Exigir("funcionarios", "Encargos da folha"))
        {
            return;
        }

        var janela = new FrmEncargosFolha
        {
            Owner = this
        };
        App.PrepararJanelaAntesDeMostrar(janela);
        janela.ShowDialog();
    }

    private void btnPonto_Click(object sender, RoutedEventArgs e)
    {
        if (!Pdv_2._0.Services.PermissaoService.Exigir("funcionarios", "Ponto eletrônico"))
        {
            return;
        }

        var janela = new FrmPontoFuncionario
        {
            Owner = this
        };
        App.PrepararJanelaAntesDeMostrar(janela);
        janela.ShowDialog();
    }

    /// <summary>
    /// This is the shared path for the four employee-module buttons, and its permission key is
    /// always "funcionarios". The acao text is only the label given to the permission check. The
    /// modulo value is passed to the FrmFuncionario constructor.
    /// </summary>
    private void AbrirFuncionario(ModuloFuncionario modulo, string acao)
    {
        if (!Pdv_2._0.Services.PermissaoService.Exigir("funcionarios", acao))
        {
            return;
        }

        var janela = new FrmFuncionario(modulo)
        {
            Owner = this
        };
        App.PrepararJanelaAntesDeMostrar(janela);
        janela.ShowDialog();
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        Close();
        // Marking the key handled after Close stops Escape from being routed any further.
        e.Handled = true;
    }
}
