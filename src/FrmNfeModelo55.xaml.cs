/*
 * Code-behind for a WPF window that issues, lists, prints, exports and cancels NF-e model 55
 * documents for existing sales, delegating all fiscal and database work to one NfeModelo55Service
 * instance. On load it fills defaults and both grids; selecting a sale loads its recipient and
 * items, runs a local completeness check and enables emission. Emission validates the form, builds
 * an NfeModelo55OpcoesEmissao, runs the service on a worker thread and reloads both grids. The
 * history grid feeds the DANFE, XML export and cancellation handlers through
 * ObterDocumentoSelecionado, while the two id fields carry the selected sale between handlers.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DanfeSharp;
using DanfeSharp.Model;
using Microsoft.Win32;
using Pdv_2._0.Services;

namespace Pdv_2._0;

/// <summary>Janela responsável pela emissão fiscal NF-e modelo 55.</summary>
public partial class FrmNfeModelo55 : Window
{
    /// <summary>
    /// Single service instance shared by every handler, including the Emitir and Cancelar calls
    /// that run on thread-pool threads.
    /// </summary>
    private readonly NfeModelo55Service service = new();
    /// <summary>
    /// Zero means no usable sale is selected; it is set only after the sale's single row loads, and
    /// cleared by LimparVenda.
    /// </summary>
    private long idVendaSelecionada;
    /// <summary>
    /// Zero when the sale has no linked client (id_cliente is DBNull), which also fails the basic
    /// registration check.
    /// </summary>
    private int idClienteSelecionado;

    /// <summary>Inicializa a tela de emissão NF-e modelo 55.</summary>
    public FrmNfeModelo55()
    {
        InitializeComponent();
    }

    /// <summary>Prepara a tela, valores padrão e listas após a janela ser carregada.</summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Called here so the maximize glyph and tooltip match the window's initial state before
        // any StateChanged event.
        AtualizarBotaoMaximizar();
        avisoHomologacao.Visibility = service.EmAmbienteHomologacao()
            ? Visibility.Visible
            : Visibility.Collapsed;
        txtNaturezaOperacao.Text = service.ObterNaturezaOperacaoPadrao();
        // Default first installment due date is 30 days after today; the user may change or clear
        // it, and a null date is passed on as is.
        dtPrimeiroVencimento.SelectedDate = DateTime.Today.AddDays(30);
        CarregarVendas();
        CarregarDocumentos();
    }

    /// <summary>Interpreta cliques da barra de título para maximizar, restaurar ou mover a janela.</summary>
    private void BarraTitulo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks that start inside a button are ignored here, so pressing the title-bar buttons
        // neither drags nor toggles the window.
        if (e.OriginalSource is DependencyObject origem && OrigemDentroDeBotao(origem))
            return;

        // A double-click toggles maximization instead of starting a drag.
        if (e.ClickCount == 2)
        {
            AlternarMaximizacao();
            return;
        }

        // DragMove is only valid while the left button is held; WPF throws if it is called
        // otherwise.
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    /// <summary>Verifica se o clique original aconteceu dentro de um botão da barra de título.</summary>
    private static bool OrigemDentroDeBotao(DependencyObject origem)
    {
        // Walks up the visual tree from the clicked element until a Button is found or GetParent
        // returns null at the root.
        DependencyObject? atual = origem;
        while (atual is not null)
        {
            if (atual is Button)
                return true;
            atual = VisualTreeHelper.GetParent(atual);
        }

        return false;
    }

    /// <summary>Minimiza a janela atual.</summary>
    private void BtnMinimizarJanela_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    /// <summary>Alterna entre janela maximizada e restaurada.</summary>
    private void BtnMaximizarJanela_Click(object sender, RoutedEventArgs e)
    {
        AlternarMaximizacao();
    }

    /// <summary>Fecha a janela atual acionada pela barra de título.</summary>
    private void BtnFecharJanela_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>Atualiza o ícone do botão quando o estado da janela muda.</summary>
    private void Window_StateChanged(object? sender, EventArgs e)
    {
        AtualizarBotaoMaximizar();
    }

    /// <summary>Alterna o estado atual da janela entre maximizada e normal.</summary>
    private void AlternarMaximizacao()
    {
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    /// <summary>Atualiza o ícone e a descrição do botão de maximização pela janela atual.</summary>
    private void AtualizarBotaoMaximizar()
    {
        // Returns quietly if the named button has not been assigned yet, since state events can
        // arrive outside the loaded window.
        if (btnMaximizarJanela is null)
            return;

        bool maximizada = WindowState == WindowState.Maximized;
        // Picks one of two icon-font glyphs: the first when maximized, for restore, the second
        // otherwise.
        btnMaximizarJanela.Content = maximizada ? "\uE923" : "\uE922";
        btnMaximizarJanela.ToolTip = maximizada ? "Restaurar" : "Maximizar";
    }

    /// <summary>Carrega a lista de vendas recentes usada para selecionar o documento fiscal.</summary>
    private void CarregarVendas()
    {
        try
        {
            // The grid binds to the table's DefaultView, so its rows are DataRowView objects; the
            // selection handler and SelecionarVendaNaLista rely on that. At most 150 sales are
            // requested.
            gridVendas.ItemsSource = service.ListarVendasRecentes(150).DefaultView;
        }
        catch (Exception ex)
        {
            // On failure the previous ItemsSource stays bound and only a message is shown.
            MensagemBox.Show(
                "Não foi possível carregar as vendas: " + ex.Message,
                "NF-e",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>Carrega o histórico de documentos e seus estados na SEFAZ.</summary>
    private void CarregarDocumentos()
    {
        try
        {
            // Up to 200 history documents; rows are DataRowView, which ObterDocumentoSelecionado
            // reads by the id and status columns.
            gridDocumentos.ItemsSource = service.ListarDocumentos(200).DefaultView;
        }
        catch (Exception ex)
        {
            MensagemBox.Show(
                "Não foi possível carregar o histórico de NF-e: " + ex.Message,
                "NF-e",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>Carrega destinatário, endereço e itens da venda selecionada.</summary>
    private void gridVendas_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A non-row selection, such as the cleared selection after a reload, or an id that does
        // not parse as long, resets the panel.
        if (gridVendas.SelectedItem is not DataRowView linha
            || !long.TryParse(linha["id"]?.ToString(), out long idVenda))
        {
            LimparVenda();
            return;
        }

        try
        {
            var dados = service.CarregarVenda(idVenda);
            var venda = dados.Tables["Venda"];
            // The Venda table must hold exactly one row; zero or several rows are treated as no
            // selection.
            if (venda is null || venda.Rows.Count != 1)
            {
                LimparVenda();
                return;
            }

            DataRow registro = venda.Rows[0];
            idVendaSelecionada = idVenda;
            idClienteSelecionado = registro["id_cliente"] == DBNull.Value
                ? 0
                : Convert.ToInt32(registro["id_cliente"], CultureInfo.InvariantCulture);

            string documento = Texto(registro, "cliente_documento");
            string ie = Texto(registro, "cliente_ie");
            // The IE indicator defaults to "9" when the column is absent or null;
            // DescricaoIndicadorIe shows anything but "1" or "2" as non-contributor.
            string indicadorIe = Texto(registro, "cliente_indicador_ie", "9");

            // Sale date is converted with the current culture and the total with invariant
            // culture; the C2 format then shows the total in the current culture's currency.
            txtVendaSelecionada.Text =
                $"Venda {idVenda} • {Convert.ToDateTime(registro["data_venda"], CultureInfo.CurrentCulture):dd/MM/yyyy HH:mm} • Total {Convert.ToDecimal(registro["valor_total"], CultureInfo.InvariantCulture):C2}";
            txtDestinatario.Text =
                $"Destinatário: {Texto(registro, "cliente_nome", "SEM CLIENTE")} • Documento: {FormatarDocumento(documento)} • IE: {(string.IsNullOrWhiteSpace(ie) ? "não informada" : ie)} • Indicador IE: {DescricaoIndicadorIe(indicadorIe)}";
            txtEnderecoDestinatario.Text =
                $"{Texto(registro, "cliente_endereco")}, {Texto(registro, "cliente_numero")} - {Texto(registro, "cliente_bairro")} - {Texto(registro, "cliente_cidade")}/{Texto(registro, "cliente_estado")} • CEP {Texto(registro, "cliente_cep")} • IBGE {Texto(registro, "cliente_cod_ibge")}";
            // Items come from the Itens table of the same DataSet; if it is absent the grid is
            // cleared.
            gridItens.ItemsSource = dados.Tables["Itens"]?.DefaultView;

            // Local check only: a linked client, a document of 11 or 14 digits, an 8-digit CEP, a
            // 7-digit IBGE code and non-blank street, number and neighborhood. For example
            // "123.456.789-09" reduces to 11 digits and passes; the IE is not checked here.
            bool cadastroBasico = idClienteSelecionado > 0
                && (Digitos(documento).Length == 11 || Digitos(documento).Length == 14)
                && Digitos(Texto(registro, "cliente_cep")).Length == 8
                && Digitos(Texto(registro, "cliente_cod_ibge")).Length == 7
                && !string.IsNullOrWhiteSpace(Texto(registro, "cliente_endereco"))
                && !string.IsNullOrWhiteSpace(Texto(registro, "cliente_numero"))
                && !string.IsNullOrWhiteSpace(Texto(registro, "cliente_bairro"));

            txtStatusCadastro.Text = cadastroBasico
                ? "Cadastro básico pronto. A validação fiscal completa será feita antes da transmissão."
                : "Cadastro incompleto para NF-e. Abra o cliente e preencha documento, endereço, CEP, código IBGE e situação da IE.";
            txtStatusCadastro.Foreground = cadastroBasico ? Brushes.DarkGreen : Brushes.DarkOrange;
            // Emission stays disabled when the grid row's nfe_emitida reads "SIM" in any letter
            // case, even if the registration is complete.
            btnEmitir.IsEnabled = cadastroBasico
                && !string.Equals(linha["nfe_emitida"]?.ToString(), "SIM", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // Any failure while reading the sale clears the panel first, so the id fields never
            // keep a half-loaded sale.
            LimparVenda();
            MensagemBox.Show(
                "Não foi possível abrir a venda: " + ex.Message,
                "NF-e",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>Limpa o painel da venda quando nenhuma venda válida está selecionada.</summary>
    private void LimparVenda()
    {
        // Resetting both ids makes the emission and client-link handlers treat the window as
        // having no selection.
        idVendaSelecionada = 0;
        idClienteSelecionado = 0;
        txtVendaSelecionada.Text = "Selecione uma venda na lista.";
        txtDestinatario.Text = string.Empty;
        txtEnderecoDestinatario.Text = string.Empty;
        txtStatusCadastro.Text = string.Empty;
        gridItens.ItemsSource = null;
        btnEmitir.IsEnabled = false;
    }

    /// <summary>Recarrega a lista de vendas aptas para emissão fiscal.</summary>
    private void BtnAtualizarVendas_Click(object sender, RoutedEventArgs e)
    {
        CarregarVendas();
    }

    /// <summary>Recarrega o histórico de documentos de NF-e.</summary>
    private void BtnAtualizarDocumentos_Click(object sender, RoutedEventArgs e)
    {
        CarregarDocumentos();
    }

    /// <summary>Abre a busca de clientes e vincula somente o destinatário à venda selecionada.</summary>
    private void BtnAbrirCliente_Click(object sender, RoutedEventArgs e)
    {
        // Linking a recipient needs a selected sale; without one only an informational message is
        // shown.
        if (idVendaSelecionada <= 0)
        {
            MensagemBox.Show(
                "Selecione primeiro a venda que receberá o destinatário.",
                "NF-e",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Sale and previous client are copied before the modal search so the link and the
        // comparison use the values in effect when the button was pressed.
        long idVendaAlvo = idVendaSelecionada;
        int clienteAnterior = idClienteSelecionado;

        var busca = new FrmCliente
        {
            Owner = this,
            ModoBusca = true,
        };

        bool? resultado = busca.ShowDialog();
        // Cancelling the search, or returning without a positive client id, changes nothing.
        if (resultado != true || busca.IdClienteCadastrado <= 0)
            return;

        int idClienteSelecionadoNaBusca = busca.IdClienteCadastrado;

        // Confirmation is asked only when a different client is already linked; no client or the
        // same client proceeds directly.
        if (clienteAnterior > 0 && clienteAnterior != idClienteSelecionadoNaBusca)
        {
            MessageBoxResult trocar = MensagemBox.Show(
                "Esta venda já possui um cliente. Deseja substituir somente o destinatário vinculado à venda?\n\nEstoque, caixa e valores não serão alterados.",
                "Trocar destinatário da NF-e",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (trocar != MessageBoxResult.Yes)
                return;
        }

        try
        {
            service.VincularClienteVenda(idVendaAlvo, idClienteSelecionadoNaBusca);
            // Reloading replaces the grid's ItemsSource and drops the selection; reselecting the
            // sale refires SelectionChanged, which reloads the panel with the new recipient. If
            // the sale is not in the reloaded list, nothing is selected.
            CarregarVendas();
            SelecionarVendaNaLista(idVendaAlvo);
            MensagemBox.Show(
                "Destinatário vinculado à venda. Confira os dados fiscais antes de transmitir a NF-e.",
                "NF-e",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MensagemErroService.Mostrar(
                "FrmNfeModelo55.VincularCliente",
                ex,
                "vincular o destinatário à venda",
                "NF-e");
        }
    }

    /// <summary>Seleciona uma venda pelo identificador na lista atual.</summary>
    private void SelecionarVendaNaLista(long idVenda)
    {
        // Only works when the grid is bound to a DataView, as CarregarVendas sets it.
        if (gridVendas.ItemsSource is not DataView view)
            return;

        foreach (DataRowView linha in view)
        {
            // Linear scan comparing the id column as long; the first match is selected and the
            // loop stops.
            if (Convert.ToInt64(linha["id"], CultureInfo.InvariantCulture) != idVenda)
                continue;

            gridVendas.SelectedItem = linha;
            gridVendas.ScrollIntoView(linha);
            break;
        }
    }

    /// <summary>
    /// Valida os campos fiscais, confirma com o usuário e delega a emissão ao serviço especializado.
    /// </summary>
    private async void BtnEmitir_Click(object sender, RoutedEventArgs e)
    {
        if (idVendaSelecionada <= 0)
            return;

        // Freight is checked first; it must parse through TryDecimal and be zero or more, and
        // focus returns to its field on error.
        if (!TryDecimal(txtValorFrete.Text, out decimal valorFrete) || valorFrete < 0)
        {
            MensagemBox.Show("Informe um valor de frete válido.", "NF-e",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            txtValorFrete.Focus();
            return;
        }

        // Volume count and both weights must parse and be non-negative; zero is accepted.
        if (!int.TryParse(txtQuantidadeVolumes.Text, out int volumes) || volumes < 0
            || !TryDecimal(txtPesoLiquido.Text, out decimal pesoLiquido) || pesoLiquido < 0
            || !TryDecimal(txtPesoBruto.Text, out decimal pesoBruto) || pesoBruto < 0)
        {
            MensagemBox.Show("Informe quantidade de volumes e pesos válidos.", "NF-e",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Zero installments is accepted, but the interval between installments must be at least
        // one day.
        if (!int.TryParse(txtNumeroParcelas.Text, out int parcelas) || parcelas < 0
            || !int.TryParse(txtIntervaloParcelas.Text, out int intervalo) || intervalo < 1)
        {
            MensagemBox.Show("Informe uma quantidade de parcelas e um intervalo válidos.",
                "NF-e", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Combo boxes fall back to 1, 1 and 9 when nothing is selected or the value is not an
        // integer; text fields go to the service untrimmed and unvalidated.
        var opcoes = new NfeModelo55OpcoesEmissao
        {
            NaturezaOperacao = txtNaturezaOperacao.Text,
            ConsumidorFinal = chkConsumidorFinal.IsChecked == true,
            Finalidade = ValorSelecionado(cmbFinalidade, 1),
            IndicadorPresenca = ValorSelecionado(cmbPresenca, 1),
            ModalidadeFrete = ValorSelecionado(cmbModalidadeFrete, 9),
            ValorFrete = valorFrete,
            TransportadoraDocumento = txtTransportadoraDocumento.Text,
            TransportadoraNome = txtTransportadoraNome.Text,
            TransportadoraIe = txtTransportadoraIe.Text,
            TransportadoraEndereco = txtTransportadoraEndereco.Text,
            TransportadoraMunicipio = txtTransportadoraMunicipio.Text,
            TransportadoraUf = txtTransportadoraUf.Text,
            QuantidadeVolumes = volumes,
            EspecieVolumes = txtEspecieVolumes.Text,
            PesoLiquido = pesoLiquido,
            PesoBruto = pesoBruto,
            NumeroParcelas = parcelas,
            PrimeiroVencimento = dtPrimeiroVencimento.SelectedDate,
            IntervaloParcelasDias = intervalo,
            InformacoesAdicionais = txtInformacoesAdicionais.Text,
        };

        MessageBoxResult confirmacao = MensagemBox.Show(
            $"Transmitir a NF-e da venda {idVendaSelecionada} para a SEFAZ?\n\n" +
            "A numeração será reservada e a nota ficará registrada no histórico. Esta operação não movimenta estoque nem financeiro novamente.",
            "Confirmar NF-e",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirmacao != MessageBoxResult.Yes)
            return;

        // The button is disabled and relabelled for the whole transmission so a second click
        // cannot start another emission.
        btnEmitir.IsEnabled = false;
        btnEmitir.Content = "TRANSMITINDO PARA A SEFAZ...";
        try
        {
            // The id is copied into a local so the worker lambda keeps the sale confirmed above
            // even if the selection changes while awaiting.
            long idVendaEmissao = idVendaSelecionada;
            // Emitir runs on a thread-pool thread; the await resumes on the UI thread, so the
            // dialogs and grid reloads below run there.
            NfeModelo55Resultado resultado = await Task.Run(() =>
                service.Emitir(idVendaEmissao, opcoes));

            // Access key and protocol are appended only on success; a rejection shows the service
            // message with a warning icon.
            MensagemBox.Show(
                resultado.Mensagem + (resultado.Sucesso
                    ? "\n\nChave: " + resultado.ChaveAcesso + "\nProtocolo: " + resultado.Protocolo
                    : string.Empty),
                resultado.Sucesso ? "NF-e autorizada" : "NF-e não autorizada",
                MessageBoxButton.OK,
                resultado.Sucesso ? MessageBoxImage.Information : MessageBoxImage.Warning);
            // Both grids reload whatever the outcome; on success the second tab is brought to
            // front.
            CarregarVendas();
            CarregarDocumentos();
            if (resultado.Sucesso)
                abasNfe.SelectedIndex = 1;
        }
        catch (Exception ex)
        {
            // The exception is recorded by the logging service while the user sees only a generic
            // connection message.
            ErroTecnicoService.Registrar("FrmNfeModelo55.Emitir", ex);
            MensagemBox.Show(
                "Nao foi possivel transmitir a NF-e agora. Confira a conexao e tente novamente.",
                "NF-e",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Label is restored and enablement depends only on whether a sale id is still held,
            // not on the registration or nfe_emitida checks.
            btnEmitir.Content = "VALIDAR E TRANSMITIR NF-e";
            btnEmitir.IsEnabled = idVendaSelecionada > 0;
        }
    }

    /// <summary>Verifica se a configuração fiscal e a venda selecionada estão prontas para emissão.</summary>
    private void BtnVerificarProntidao_Click(object sender, RoutedEventArgs e)
    {
        // Passes null when no sale is selected, so the service receives no sale to check.
        NfeModelo55Diagnostico diagnostico = service.VerificarProntidao(
            idVendaSelecionada > 0 ? idVendaSelecionada : null);
        MensagemBox.Show(
            diagnostico.Mensagem,
            diagnostico.Pronto ? "NF-e pronta" : "Pendências da NF-e",
            MessageBoxButton.OK,
            diagnostico.Pronto ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>Gera um DANFE temporário a partir do XML autorizado armazenado.</summary>
    private void BtnVisualizarDanfe_Click(object sender, RoutedEventArgs e)
    {
        if (!ObterDocumentoSelecionado(out long idDocumento, out string status))
            return;

        // DANFE is allowed for AUTORIZADA and CANCELADA documents, compared case-insensitively.
        if (!string.Equals(status, "AUTORIZADA", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(status, "CANCELADA", StringComparison.OrdinalIgnoreCase))
        {
            MensagemBox.Show("O DANFE somente pode ser gerado para NF-e autorizada.", "NF-e",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string xml = service.ObterXml(idDocumento);
        if (string.IsNullOrWhiteSpace(xml))
        {
            MensagemBox.Show("O XML autorizado não foi encontrado.", "NF-e",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Temp file name holds the document id and a timestamp to the second, so repeated
            // views make separate files.
            string caminho = Path.Combine(
                Path.GetTempPath(),
                $"nfe-{idDocumento}-{DateTime.Now:yyyyMMddHHmmss}.pdf");
            // DanfeSharp builds the view model from the stored XML; Gerar must run before Salvar,
            // and the using disposes the document after saving.
            using var documento = new DanfeDocumento(DanfeViewModel.CreateFromXmlString(xml));
            documento.Gerar();
            documento.Salvar(caminho);
            // UseShellExecute opens the PDF in the system's default viewer; the temp file is not
            // deleted afterwards.
            Process.Start(new ProcessStartInfo(caminho) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MensagemBox.Show(
                "Não foi possível gerar o DANFE: " + ex.Message,
                "NF-e",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>Salva o XML autorizado selecionado em um caminho informado pelo usuário.</summary>
    private void BtnExportarXml_Click(object sender, RoutedEventArgs e)
    {
        // Status is discarded here: any selected document with stored XML can be exported.
        if (!ObterDocumentoSelecionado(out long idDocumento, out _))
            return;

        string xml = service.ObterXml(idDocumento);
        if (string.IsNullOrWhiteSpace(xml))
        {
            MensagemBox.Show("Esta tentativa não possui XML autorizado para exportação.",
                "NF-e", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var destino = new SaveFileDialog
        {
            Title = "Salvar XML autorizado da NF-e",
            Filter = "Arquivo XML (*.xml)|*.xml",
            FileName = $"nfe-{idDocumento}-procNFe.xml",
        };
        if (destino.ShowDialog(this) == true)
        {
            try
            {
                // File.WriteAllText writes the XML as UTF-8 without a byte-order mark and
                // overwrites an existing file.
                File.WriteAllText(destino.FileName, xml);
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Não foi possível salvar o XML: " + ex.Message, "NF-e",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // Returns so the success message appears only after the write completed.
                return;
            }
            MensagemBox.Show("XML exportado com sucesso.", "NF-e",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>Confirma e solicita ao serviço o cancelamento da NF-e autorizada selecionada.</summary>
    private async void BtnCancelarNfe_Click(object sender, RoutedEventArgs e)
    {
        if (!ObterDocumentoSelecionado(out long idDocumento, out string status))
            return;

        // Only documents whose status is AUTORIZADA can be cancelled; CANCELADA and any other
        // status are refused.
        if (!string.Equals(status, "AUTORIZADA", StringComparison.OrdinalIgnoreCase))
        {
            MensagemBox.Show("Selecione uma NF-e autorizada.", "NF-e",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // An empty result means the dialog was closed without a valid justification, so nothing is
        // sent.
        string justificativa = SolicitarJustificativaCancelamento();
        if (string.IsNullOrWhiteSpace(justificativa))
            return;

        if (MensagemBox.Show(
                "Confirmar o cancelamento desta NF-e na SEFAZ?\n\nEssa ação fiscal não pode ser desfeita.",
                "Cancelar NF-e", MessageBoxButton.YesNo, MessageBoxImage.Warning)
            != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // Cancelar runs on a thread-pool thread; the await resumes on the UI thread, and no
            // button is disabled while it runs.
            NfeModelo55Resultado resultado = await Task.Run(() =>
                service.Cancelar(idDocumento, justificativa));
            MensagemBox.Show(resultado.Mensagem,
                resultado.Sucesso ? "NF-e cancelada" : "Falha no cancelamento",
                MessageBoxButton.OK,
                resultado.Sucesso ? MessageBoxImage.Information : MessageBoxImage.Warning);
            // Both grids reload so the document's new status and the sale's state show up.
            CarregarDocumentos();
            CarregarVendas();
        }
        catch (Exception ex)
        {
            ErroTecnicoService.Registrar("FrmNfeModelo55.Cancelar", ex);
            MensagemBox.Show("Nao foi possivel cancelar a NF-e agora. Confira a conexao e tente novamente.", "NF-e",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Obtém o identificador e o status do documento selecionado no histórico fiscal.
    /// </summary>
    private bool ObterDocumentoSelecionado(out long idDocumento, out string status)
    {
        // Out values are set first so the false path always returns 0 and an empty status.
        idDocumento = 0;
        status = string.Empty;

        if (gridDocumentos.SelectedItem is not DataRowView linha
            || !long.TryParse(linha["id"]?.ToString(), out idDocumento))
        {
            MensagemBox.Show("Selecione uma NF-e no histórico.", "NF-e",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        // Status is trimmed and becomes empty when the column value is null, so the callers'
        // comparisons never see null.
        status = linha["status"]?.ToString()?.Trim() ?? string.Empty;
        return true;
    }

    /// <summary>
    /// Abre uma caixa simples solicitando a justificativa fiscal exigida para uma operação de cancelamento.
    /// </summary>
    private string SolicitarJustificativaCancelamento()
    {
        // A modal dialog built in code, centred on this window and not resizable.
        var dialogo = new Window
        {
            Title = "Justificativa do cancelamento",
            Width = 520,
            Height = 250,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
        };
        var painel = new StackPanel { Margin = new Thickness(16) };
        painel.Children.Add(new TextBlock
        {
            Text = "Informe o motivo fiscal do cancelamento (15 a 255 caracteres):",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        });
        var campo = new TextBox
        {
            Height = 100,
            MaxLength = 255,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalContentAlignment = VerticalAlignment.Top,
        };
        painel.Children.Add(campo);
        var confirmar = new Button
        {
            Content = "CONFIRMAR JUSTIFICATIVA",
            Width = 210,
            Background = Brushes.Firebrick,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        confirmar.Click += (_, _) =>
        {
            // Length is measured after trimming; for example "   motivo   " trims to 6 characters,
            // is rejected and the dialog stays open.
            if (campo.Text.Trim().Length < 15)
            {
                MensagemBox.Show("A justificativa deve ter pelo menos 15 caracteres.", "NF-e",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            dialogo.DialogResult = true;
        };
        painel.Children.Add(confirmar);
        dialogo.Content = painel;
        // Keyboard focus goes to the text box once the dialog is shown.
        dialogo.Loaded += (_, _) => campo.Focus();

        // Closing through the title bar leaves DialogResult unset, so an empty string is returned
        // and the caller stops.
        return dialogo.ShowDialog() == true ? campo.Text.Trim() : string.Empty;
    }

    /// <summary>
    /// Accepts the user's culture first (e.g. "12,50" under pt-BR), then invariant so "12.50" is
    /// also read, both without group separators; then the user's culture with them, so "1.234,56"
    /// still reads under pt-BR. If all fail the out value is 0 and the call returns false.
    /// </summary>
    private static bool TryDecimal(string? texto, out decimal valor)
    {
        // The order matters under pt-BR: "1.234" fails the first attempt, then the invariant
        // attempt reads it as 1.234, not 1234. A null text fails all three attempts.
        return decimal.TryParse(
            texto,
            NumberStyles.Number & ~NumberStyles.AllowThousands,
            CultureInfo.CurrentCulture,
            out valor) || decimal.TryParse(
            texto,
            NumberStyles.Number & ~NumberStyles.AllowThousands,
            CultureInfo.InvariantCulture,
            out valor) || decimal.TryParse(
            texto,
            NumberStyles.Number,
            CultureInfo.CurrentCulture,
            out valor);
    }

    /// <summary>
    /// SelectedValue is parsed with invariant culture; for example a value of "4" gives 4, while a
    /// null selection or non-numeric value gives padrao.
    /// </summary>
    private static int ValorSelecionado(ComboBox combo, int padrao)
        => int.TryParse(combo.SelectedValue?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int valor)
            ? valor
            : padrao;

    /// <summary>
    /// Returns padrao only for a missing column or DBNull; a blank value trims to "", so a
    /// cliente_nome of "  " shows empty rather than "SEM CLIENTE".
    /// </summary>
    private static string Texto(DataRow row, string coluna, string padrao = "")
        => row.Table.Columns.Contains(coluna) && row[coluna] is not DBNull
            ? row[coluna]?.ToString()?.Trim() ?? padrao
            : padrao;

    /// <summary>Mantém apenas os dígitos de um texto para exibição e validações locais.</summary>
    private static string Digitos(string? texto)
        => new(string.IsNullOrEmpty(texto) ? Array.Empty<char>()
            : texto.Where(char.IsDigit).ToArray());

    /// <summary>Formata documentos brasileiros de pessoa física ou jurídica.</summary>
    private static string FormatarDocumento(string? documento)
    {
        // Eleven digits become 000.000.000-00 and fourteen become 00.000.000/0000-00; the zero
        // placeholders keep leading zeros, so "01234567890" becomes "012.345.678-90". Other
        // lengths return the bare digits.
        string digitos = Digitos(documento);
        return digitos.Length switch
        {
            11 => Convert.ToUInt64(digitos).ToString(@"000\.000\.000\-00", CultureInfo.InvariantCulture),
            14 => Convert.ToUInt64(digitos).ToString(@"00\.000\.000\/0000\-00", CultureInfo.InvariantCulture),
            _ => digitos
        };
    }

    /// <summary>
    /// "1" and "2" have their own labels; every other value, including "9", empty or null, is shown
    /// as non-contributor.
    /// </summary>
    private static string DescricaoIndicadorIe(string? indicador) => indicador switch
    {
        "1" => "contribuinte",
        "2" => "isento",
        _ => "não contribuinte"
    };
}
