/*
 * Shows an on-screen receipt for a cash-drawer movement and prints it on demand. The constructor
 * stores the movement details, sizes the window for the configured receipt roll, reads the company
 * name and tax ID from the fiscal configuration table, and then fills the labels. Printing does
 * not capture the WPF visual. It redraws the receipt through the static drawing routine on
 * FrmMovimentacaoCaixa, passing the stored fields plus the company text already loaded into the
 * labels.
 */
using MySqlConnector;
using Pdv_2._0.Services;
using System.Windows;
using System.Windows.Controls;

namespace Pdv_2._0;

public partial class FrmComprovanteMovimentacao : Window
{
    private readonly long idMovimentacao;
    private readonly int idCaixa;
    private readonly DateTime dataHora;
    private readonly string tipo;
    private readonly decimal valor;
    private readonly string destino;
    private readonly string motivo;
    private readonly string usuario;

    public FrmComprovanteMovimentacao(long idMovimentacao, int idCaixa, DateTime dataHora, string tipo, decimal valor,
        string destino, string motivo, string usuario)
    {
        InitializeComponent();
        this.idMovimentacao = idMovimentacao;
        this.idCaixa = idCaixa;
        this.dataHora = dataHora;
        this.tipo = tipo;
        this.valor = valor;
        this.destino = destino;
        this.motivo = motivo;
        this.usuario = usuario;
        AplicarLayoutBobina();
        // If the query fails or finds no row, the company labels keep their markup defaults, and
        // those are what gets printed.
        CarregarEmpresa();
        PreencherCupom();
    }

    private void AplicarLayoutBobina()
    {
        bool compacto = ThermalPrintHelper.IsCompactReceipt();
        // A compact roll gives a 280-wide window with an 8-unit margin; otherwise the window is
        // 350 wide with a 14-unit margin.
        Width = compacto ? 280 : 350;
        CupomMovimentacao.Margin = compacto ? new Thickness(8) : new Thickness(14);
    }

    private void CarregarEmpresa()
    {
        Conexao c = new();
        try
        {
            // Errors are only logged, so the receipt still opens without company data, and the
            // finally block closes the connection in every case.
            c.AbrirConexao();
            using MySqlCommand cmd = new("SELECT nome_fantasia, cnpj FROM config_fiscal WHERE id = 1 LIMIT 1", c.con);
            using MySqlDataReader reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                // The null-conditional guards a null value. The name is upper-cased with invariant
                // rules so the result does not depend on the machine's culture.
                lblEmpresa.Text = (reader["nome_fantasia"]?.ToString() ?? string.Empty).ToUpperInvariant();
                lblCnpj.Text = "CNPJ: " + (reader["cnpj"]?.ToString() ?? string.Empty);
            }
        }
        catch (Exception ex)
        {
            ErroTecnicoService.Registrar("FrmComprovanteMovimentacao.CarregarEmpresa", ex);
        }
        finally { c.FecharConexao(); }
    }

    private void PreencherCupom()
    {
        lblTitulo.Text = "COMPROVANTE DE " + tipo.ToUpperInvariant();
        lblNumero.Text = "NÚMERO: " + idMovimentacao;
        lblCaixa.Text = "CAIXA: " + idCaixa;
        lblDataHora.Text = "DATA/HORA: " + dataHora.ToString("dd/MM/yyyy HH:mm:ss");
        // "C2" formats with the current culture's currency symbol and two decimals.
        lblValor.Text = valor.ToString("C2");
        lblDestino.Text = "DESTINO: " + destino.ToUpperInvariant();
        lblMotivo.Text = "MOTIVO: " + motivo.ToUpperInvariant();
        // A blank or whitespace user name prints a fixed fallback text instead of an empty field.
        lblUsuario.Text = "USUÁRIO RESPONSÁVEL: " + (string.IsNullOrWhiteSpace(usuario) ? "NÃO IDENTIFICADO" : usuario.ToUpperInvariant());
    }

    private void Imprimir_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The button is disabled while printing to block repeat clicks. The finally block
            // re-enables it after both success and failure.
            btnImprimir.IsEnabled = false;
            // The callback receives the drawing surface and renders from the fields, so the paper
            // copy matches the window's data.
            ThermalPrintHelper.PrintDrawnReceipt("Comprovante " + tipo, ThermalPrintHelper.GetConfiguredPaperName(), ThermalPrintHelper.GetConfiguredPaperWidth(),
                g => FrmMovimentacaoCaixa.DesenharComprovanteMovimentacao(g, idMovimentacao, idCaixa, dataHora, tipo, valor,
                    destino, motivo, usuario, lblEmpresa.Text, lblCnpj.Text));
        }
        catch (Exception ex)
        {
            ErroTecnicoService.Registrar("FrmComprovanteMovimentacao.Imprimir", ex);
            // The failure is logged first, then shown to the operator with the exception message,
            // and the window stays open.
            MensagemBox.Show("Não foi possível imprimir o comprovante.\n\nDetalhe: " + ex.Message, "Falha na impressão", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { btnImprimir.IsEnabled = true; }
    }

    private void Fechar_Click(object sender, RoutedEventArgs e) => Close();
}
