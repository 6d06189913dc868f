/*
 * Runs the point-of-sale window's startup and keeps a serial scale connected and polled while the
 * window is open. The constructor sets up the context menus, key handling, layout and timers.
 * Window_Loaded refreshes session permissions, checks the cash register, loads caches and the
 * scale configuration, and then starts the scale. A 150 ms UI timer polls the scale: it reopens a
 * missing port no more than once every three seconds, writes the protocol's request byte, gathers
 * the received text in a buffer, parses it and pushes changed weights into the quantity field. On
 * any scale failure the port is dropped, and it is closed on a chain of background tasks that the
 * next open attempt waits for.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MySqlConnector;
using Pdv_2._0.Repositories;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmPdv : Window
    {
        /// <summary>
        /// Current scale port. It is null while disconnected or after being discarded, and a new
        /// instance is created on every open attempt.
        /// </summary>
        private SerialPort portaSerial;
        /// <summary>
        /// Guards liberacaoPortaBalanca, which the UI thread reads and DescartarPortaBalanca
        /// replaces when it chains a new release.
        /// </summary>
        private readonly object sincronizacaoLiberacaoBalanca = new();
        /// <summary>
        /// Last task in the chain of background port releases. It starts completed so the first
        /// open attempt is not blocked.
        /// </summary>
        private Task liberacaoPortaBalanca = Task.CompletedTask;
        /// <summary>
        /// Time the last request byte was written, used to space requests at least 250 ms apart.
        /// MinValue forces an immediate request.
        /// </summary>
        private DateTime ultimaSolicitacaoBalanca = DateTime.MinValue;
        /// <summary>
        /// When the port was last opened. It is the starting point of the no-response timeout until
        /// the first data arrives.
        /// </summary>
        private DateTime balancaConectadaEm = DateTime.MinValue;
        private DateTime ultimaRecepcaoBalanca = DateTime.MinValue;
        /// <summary>
        /// Earliest UTC time for the next open attempt. It is pushed three seconds ahead on every
        /// attempt and on every failure.
        /// </summary>
        private DateTime proximaTentativaBalanca = DateTime.MinValue;
        private static readonly TimeSpan intervaloReconexaoBalanca = TimeSpan.FromSeconds(3);
        /// <summary>
        /// With the 150 ms tick this allows about 80 polls (12 / 0.15) before the scale is treated
        /// as silent.
        /// </summary>
        private static readonly TimeSpan limiteSemRespostaBalanca = TimeSpan.FromSeconds(12);
        private readonly DataTable dtProdutosGeral = new DataTable();
        private readonly DataTable dtClientesGeral = new DataTable();
        private ConfiguracaoBalanca configuracaoBalanca = ConfiguracaoBalanca.CriarPadraoCompativel();
        private decimal valorLiquidoRecebido;
        private decimal acrescimoTaxaCartaoAplicado;
        private decimal acrescimoTaxaEntregaAplicado;
        private bool pixCobrancaAutomatica;
        private bool preservandoPagamentosDuranteRecalculo;
        private bool invalidandoPagamentosPorAlteracaoTotal;

        private readonly VendaRepository _vendaRepo = new VendaRepository();

        private string tipoCartaoUsado = "";
        private List<PagamentoCartaoInfo> cartoesUsados = new List<PagamentoCartaoInfo>();
        private string tipoPixUsado = "";
        private int idClienteSelecionado;
        private bool confirmandoClienteAutocomplete;
        private string unidadeSelecionadaAtual = "UN";
        private string cestSelecionadoAtual = "";
        private string icmsOrigemSelecionadoAtual = "0";
        private string icmsCsosnSelecionadoAtual = "102";
        private bool produtoSelecionadoPermiteDesconto = true;
        private bool balancaNoControle;
        private CreditoTroca? creditoTrocaAtual;
        private decimal creditoTrocaAplicado;
        private bool aplicandoCreditoTroca;
        private decimal subtotalCalculadoPorValor;
        private decimal quantidadeCalculadaPorValor;
        public bool ModoCaixaRestrito { get; set; }
        private bool encerrandoModoCaixaRestrito;
        private bool finalizandoVenda;
        private bool voltarParaLoginAoFechar;
        private bool ignorarAvisoCarrinhoAoFechar;
        private bool substituirDinheiroNaProximaDigitacao;
        private string nomeLoja = "";
        private string cnpjLoja = "";
        private string ieLoja = "";
        private string enderecoLoja = "";
        private string cidadeUfLoja = "";

        private Conexao con = new Conexao();

        private DispatcherTimer timerRelogio = new DispatcherTimer();
        private DispatcherTimer timerBalanca = new DispatcherTimer();
        private DispatcherTimer timerSessaoCaixa = new DispatcherTimer();
        /// <summary>
        /// Product and client search timers tick 120 ms after they start; their Tick handlers are
        /// attached in the constructor.
        /// </summary>
        private readonly DispatcherTimer timerBuscaProdutos = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        private readonly DispatcherTimer timerBuscaClientes = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        private readonly DispatcherTimer timerEntregaPendente = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        private string termoProdutoPendente = string.Empty;
        private string termoClientePendente = string.Empty;

        private readonly string minhaMaquina = Environment.MachineName.Trim();

        private DataTable carrinho = new DataTable();
        /// <summary>
        /// Received scale text that the protocol parser has not yet consumed. It is cut to its last
        /// 64 characters once it grows past 256.
        /// </summary>
        private string bufferBalanca = "";
        /// <summary>
        /// Starts at -1 so the first parsed weight, including zero, always counts as a change.
        /// </summary>
        private decimal ultimoPesoLido = -1;
        private readonly ProtecaoLeitorNumerico protecaoLeitor = new();
        private bool temaPdvNeon;

        private long? entregaPendenteId;
        private bool entregaCobrarNoCliente;
        private EntregaWhatsAppPendente? entregaWhatsAppPendente;
        private object? conteudoOriginalBtnEntrega;
        private ShutdownMode modoEncerramentoAntesTroca;
        private bool substituirAntesDaRajada;

        public FrmPdv()
        {
            InitializeComponent();
            // Each payment or adjustment field gets its own menu. A C# foreach variable is fresh
            // on each pass, so each lambda clears its own field.
            foreach (var campo in new[] { txtDinheiro, txtValorCartao, txtPix, txtDesconto, txtAcrescimo })
            {
                var menu = new ContextMenu();
                var item = new MenuItem { Header = "Limpar valor" };
                item.Click += (_, _) => LimparCampoPagamento(campo);
                menu.Items.Add(item);
                campo.ContextMenu = menu;
            }
            AtualizarRelogio();
            // Keeps the delivery button's initial content before any other code can change it.
            conteudoOriginalBtnEntrega = BtnEntrega.Content;
            // Passing true makes the handler receive key presses even after a child control has
            // marked them handled.
            AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(FrmPdv_PreviewKeyDown), true);
            AplicarTemaConfigurado();
            AplicarLayoutResponsivoCarrinho();
            Closing += Window_Closing;
            Closed += Window_Closed;
            timerBuscaProdutos.Tick += TimerBuscaProdutos_Tick;
            timerBuscaClientes.Tick += TimerBuscaClientes_Tick;
            timerEntregaPendente.Tick += (_, _) => AtualizarIndicadorEntregaPendente();
            // The session timer only starts in Window_Loaded, after the cash register check
            // passes.
            timerSessaoCaixa.Interval = TimeSpan.FromSeconds(15);
            timerSessaoCaixa.Tick += TimerSessaoCaixa_Tick;
        }

        private void AplicarLayoutResponsivoCarrinho()
        {
            gridCarrinho.FontFamily = new FontFamily("./LatoFont/#Lato");
            gridCarrinho.FontSize = 13.2;
            gridCarrinho.FontWeight = FontWeights.Medium;

            // Column sizing needs at least six columns. With fewer, only the font settings above
            // apply.
            if (gridCarrinho.Columns.Count < 6) return;

            // Star weights add up to 7.6 (0.35+3.2+0.75+0.8+1.2+1.3), so the description column
            // gets 3.2/7.6, about 42% of the shared width, but never less than 140 px.
            gridCarrinho.Columns[0].Width = new DataGridLength(0.35, DataGridLengthUnitType.Star);
            gridCarrinho.Columns[0].MinWidth = 34;
            gridCarrinho.Columns[0].MaxWidth = 42;
            gridCarrinho.Columns[1].Width = new DataGridLength(3.2, DataGridLengthUnitType.Star);
            gridCarrinho.Columns[1].MinWidth = 140;
            gridCarrinho.Columns[2].Width = new DataGridLength(0.75, DataGridLengthUnitType.Star);
            gridCarrinho.Columns[2].MinWidth = 66;
            gridCarrinho.Columns[3].Width = new DataGridLength(0.8, DataGridLengthUnitType.Star);
            gridCarrinho.Columns[3].MinWidth = 70;
            gridCarrinho.Columns[4].Width = new DataGridLength(1.2, DataGridLengthUnitType.Star);
            gridCarrinho.Columns[4].MinWidth = 96;
            gridCarrinho.Columns[5].Width = new DataGridLength(1.3, DataGridLengthUnitType.Star);
            gridCarrinho.Columns[5].MinWidth = 106;
        }

        private void IniciarBalanca()
        {
            // With the serial scale disabled, no timer starts and LerPesoContinuo never runs.
            if (!configuracaoBalanca.SerialAtiva)
            {
                return;
            }

            timerBalanca.Interval = TimeSpan.FromMilliseconds(150);
            // Removing the handler before adding it keeps repeated calls from attaching it twice,
            // which would poll twice per tick.
            timerBalanca.Tick -= TimerBalanca_Tick;
            timerBalanca.Tick += TimerBalanca_Tick;
            timerBalanca.Start();
            // Tries to open right away instead of waiting for the first tick.
            TentarAbrirBalanca();
        }

        private void TimerBalanca_Tick(object sender, EventArgs e)
        {
            LerPesoContinuo();
        }

        private void TentarAbrirBalanca()
        {
            // Skips the attempt when the scale is disabled, already open, an earlier release is
            // still closing a port, or the retry deadline has not passed.
            if (!configuracaoBalanca.SerialAtiva || portaSerial?.IsOpen == true
                || LiberacaoPortaBalancaEmAndamento() || DateTime.UtcNow < proximaTentativaBalanca)
            {
                return;
            }

            // The deadline is set before trying, so a failed open also waits three seconds before
            // the next try.
            proximaTentativaBalanca = DateTime.UtcNow + intervaloReconexaoBalanca;
            try
            {
                DescartarPortaBalanca(true);
                // If the configured name is not among the system's port names, it returns without
                // opening and retries after the deadline.
                if (!PortaBalancaDisponivel()) return;

                // Parity and stop-bit names are matched ignoring case; unrecognised text falls
                // back to None and One.
                if (!Enum.TryParse(configuracaoBalanca.Paridade, true, out Parity paridade))
                {
                    paridade = Parity.None;
                }

                if (!Enum.TryParse(configuracaoBalanca.StopBits, true, out StopBits stopBits))
                {
                    stopBits = StopBits.One;
                }

                portaSerial = new SerialPort(
                    configuracaoBalanca.PortaSerial,
                    configuracaoBalanca.BaudRate,
                    paridade,
                    configuracaoBalanca.DataBits,
                    stopBits)
                {
                    DtrEnable = true,
                    RtsEnable = true,
                    ReadTimeout = 500,
                    WriteTimeout = 500
                };
                portaSerial.Open();
                // Clears old fragments and makes the first request immediate. The connection time
                // starts the 12-second silence window.
                bufferBalanca = string.Empty;
                ultimaSolicitacaoBalanca = DateTime.MinValue;
                balancaConectadaEm = DateTime.UtcNow;
                ultimaRecepcaoBalanca = DateTime.MinValue;
            }
            catch (Exception)
            {
                // A failed open discards the half-built port; the next attempt waits for the
                // deadline set above.
                DescartarPortaBalanca(true);
            }
        }

        private void LerPesoContinuo()
        {
            if (!configuracaoBalanca.SerialAtiva)
            {
                return;
            }

            // If the port disappears from the system list while an instance exists, that counts as
            // a failure. With no instance, it simply waits.
            if (!PortaBalancaDisponivel())
            {
                if (portaSerial is not null)
                {
                    TratarFalhaBalanca("A porta serial foi desconectada.");
                }

                return;
            }

            // The port is absent or closed, so it tries to reopen. That attempt is itself
            // throttled by proximaTentativaBalanca.
            if (portaSerial is null || !portaSerial.IsOpen)
            {
                TentarAbrirBalanca();
                return;
            }

            try
            {
                // A null command means no request byte is written and the scale is only read.
                byte? comando = BalancaSerialProtocoloService
                    .ComandoSolicitacao(configuracaoBalanca.ProtocoloSerial);
                // A weighing counts as under way while the product display text starts with
                // "(PESANDO)".
                bool pesagemEmAndamento = lblVisorProduto.Text?.StartsWith("(PESANDO)") == true;
                // Silence is measured from the later of connection and last reception. For
                // example, connected at 0 s and last data at 5 s gives a failure at 17 s. It only
                // counts when requests are being sent or a weighing is under way.
                DateTime referenciaSemResposta = ultimaRecepcaoBalanca > balancaConectadaEm
                    ? ultimaRecepcaoBalanca
                    : balancaConectadaEm;
                if ((comando is not null || pesagemEmAndamento) &&
                    DateTime.UtcNow - referenciaSemResposta >= limiteSemRespostaBalanca)
                {
                    TratarFalhaBalanca(
                        $"Sem resposta há {limiteSemRespostaBalanca.TotalSeconds:0} segundos.");
                    return;
                }

                // A request is sent only when nothing is waiting to be read and 250 ms have
                // passed. With the 150 ms tick, a quiet scale is asked about every 300 ms.
                if (comando is not null && portaSerial.BytesToRead == 0
                    && DateTime.UtcNow - ultimaSolicitacaoBalanca >= TimeSpan.FromMilliseconds(250))
                {
                    portaSerial.Write(new[] { comando.Value }, 0, 1);
                    ultimaSolicitacaoBalanca = DateTime.UtcNow;
                }

                if (portaSerial.BytesToRead > 0)
                {
                    // Appends all available text. The parser reports how many leading characters
                    // it used, and only those are removed from the front.
                    bufferBalanca += portaSerial.ReadExisting();
                    ultimaRecepcaoBalanca = DateTime.UtcNow;
                    ResultadoPesoSerial resultado = BalancaSerialProtocoloService
                        .Interpretar(configuracaoBalanca.ProtocoloSerial, bufferBalanca);
                    if (resultado.CaracteresConsumidos > 0)
                    {
                        bufferBalanca = bufferBalanca.Substring(resultado.CaracteresConsumidos);
                    }

                    if (resultado.Encontrado)
                    {
                        decimal pesoQuilo = resultado.PesoQuilos;
                        // A repeated weight is ignored. The weight is recorded before the
                        // plausibility check, so a rejected weight is not handled again until it
                        // changes.
                        if (pesoQuilo != ultimoPesoLido)
                        {
                            ultimoPesoLido = pesoQuilo;

                            Dispatcher.Invoke(() =>
                            {
                                // PlausibilizarPesoBalanca may change pesoQuilo through ref. The
                                // quantity field is filled with the result whether or not it is
                                // valid.
                                bool pesoValido = PlausibilizarPesoBalanca(ref pesoQuilo);
                                // No modo unitário, sempre capturar o peso estabilizado
                                PreencherCampoDecimal(txtQuantidade, pesoQuilo, 0m, 1_000_000m);

                                // Without a current unit price, nothing beyond the quantity field
                                // is updated.
                                if (!TryObterPrecoUnitarioAtual(out decimal preco))
                                {
                                    return;
                                }

                                // Se a quantidade atual vier da rajada de código de barras,
                                // o valor em reais continua pertencendo à leitura pendente.
                                if (!SelecaoPorValorAtiva())
                                {
                                    // When not selling by value, the weight drives the quantity
                                    // and the price is recalculated. In value mode, the typed
                                    // amount stays and the quantity is recalculated only for a
                                    // valid weight.
                                    AtualizarQuantidadeExibidaPorPesoBalanca(pesoQuilo);
                                    RecalcularValorPorPesoAtual();
                                }
                                else if (pesoValido)
                                {
                                    CalcularQuantidadeExata();
                                }
                                else
                                {
                                    lblVisorProduto.Text = $"{preco:C2} POR {unidadeSelecionadaAtual} (PESO INVÁLIDO)";
                                    lblVisorTotalItem.Text = "R$ 0,00";
                                }
                            });
                        }
                    }

                    // Keeps the buffer bounded when the text cannot be parsed. For example, a
                    // 300-character buffer keeps characters 236 to 299.
                    if (bufferBalanca.Length > 256)
                    {
                        bufferBalanca = bufferBalanca[^64..];
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a write timeout, a read error or a parser error, is
                // handled like a lost connection.
                TratarFalhaBalanca(ex.Message);
            }
        }

        private bool PortaBalancaDisponivel()
        {
            try
            {
                // Names are compared ignoring case, so "com3" matches "COM3". An error while
                // listing ports counts as unavailable.
                return SerialPort.GetPortNames()
                    .Any(nome => string.Equals(nome, configuracaoBalanca.PortaSerial, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void TratarFalhaBalanca(string motivo)
        {
            // Resets every connection timestamp and the buffer so the next open starts clean. The
            // three-second deadline stops a reconnect on every 150 ms tick.
            DescartarPortaBalanca(true);
            bufferBalanca = string.Empty;
            ultimaSolicitacaoBalanca = DateTime.MinValue;
            balancaConectadaEm = DateTime.MinValue;
            ultimaRecepcaoBalanca = DateTime.MinValue;
            proximaTentativaBalanca = DateTime.UtcNow + intervaloReconexaoBalanca;
        }

        private void DescartarPortaBalanca(bool liberarEmSegundoPlano = false)
        {
            // The field is cleared first so polling stops using this instance at once, while the
            // instance itself is closed below.
            SerialPort? porta = portaSerial;
            portaSerial = null;
            if (porta is null)
            {
                return;
            }

            if (liberarEmSegundoPlano)
            {
                lock (sincronizacaoLiberacaoBalanca)
                {
                    Task liberacaoAnterior = liberacaoPortaBalanca;
                    // Each release awaits the one before it, so ports are closed one at a time and
                    // in order. The finally block closes this port even if the earlier task
                    // faulted.
                    liberacaoPortaBalanca = Task.Run(async () =>
                    {
                        try
                        {
                            await liberacaoAnterior.ConfigureAwait(false);
                        }
                        finally
                        {
                            LiberarPortaBalanca(porta);
                        }
                    });
                }

                return;
            }

            // Without the flag, the port is closed on the calling thread. Every call shown here
            // passes true.
            LiberarPortaBalanca(porta);
        }

        private bool LiberacaoPortaBalancaEmAndamento()
        {
            lock (sincronizacaoLiberacaoBalanca)
            {
                return !liberacaoPortaBalanca.IsCompleted;
            }
        }

        private static void LiberarPortaBalanca(SerialPort porta)
        {
            // Close and Dispose have separate try blocks, so a failing Close still reaches
            // Dispose. Exceptions are not rethrown, so the release chain keeps going.
            try
            {
                if (porta.IsOpen)
                {
                    porta.Close();
                }
            }
            catch (Exception)
            {
            }

            try
            {
                porta.Dispose();
            }
            catch (Exception)
            {
            }
        }

        private void FecharBalanca()
        {
            if (timerBalanca.IsEnabled)
            {
                timerBalanca.Stop();
            }

            // The Tick handler is detached, and IniciarBalanca attaches it again if the scale is
            // restarted.
            timerBalanca.Tick -= TimerBalanca_Tick;
            DescartarPortaBalanca(true);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Permissions are refreshed before anything else, so the buttons set below reflect the
            // current grants.
            AtualizarPermissoesDaSessao();
            AtualizarOperadorTela();
            // These display-only fields cannot take focus, so Tab skips them.
            txtPrecoUnitario.Focusable = false;
            txtEstoque.Focusable = false;
            txtNcm.Focusable = false;
            txtCest.Focusable = false;
            // If the cash register check fails, the rest of the setup is skipped: no cart, caches,
            // scale or session timer.
            if (!VerificarCaixa()) return;
            ConfigurarCarrinho();
            CarregarDadosEmpresa();
            IniciarRelogio();
            CarregarCacheProdutos();
            CarregarCacheClientes();
            VerificarCreditoTrocaPendente();
            // The configuration is loaded just before IniciarBalanca, which reads its SerialAtiva
            // flag.
            CarregarConfiguracaoBalanca();
            IniciarBalanca();
            BtnReceberFiado.Visibility = Sessao.TemPermissao("receber_fiado_pdv")
                ? Visibility.Visible
                : Visibility.Collapsed;
            // The operator-switch button appears only in restricted cash-register mode.
            BtnTrocarOperador.Visibility = ModoCaixaRestrito
                ? Visibility.Visible
                : Visibility.Collapsed;
            timerSessaoCaixa.Start();
            txtCodigoBarra.Focus();

            if (!temaPdvNeon)
            {
                AplicarCoresOperacionaisTemaPadrao();
            }
        }

        /// <summary>
        /// Mantém a numeração por segmento e o botão Receber Fiados no padrão visual neutro.
        /// Aplicado somente quando o tema ativo não é PDVNeon.
        /// </summary>
        private void AplicarCoresOperacionaisTemaPadrao()
        {
            // The guard repeats the caller's check, so calling this method under the neon theme
            // changes nothing.
            if (temaPdvNeon)
            {
                return;
            }

            Resources["CorSegmentoSelecionadoPdv"] = Brush("#2563EB");
            Resources["CorSegmentoTextoPdv"] = Brush("#334155");

            BarraRodape.Background = Gradient("#EFF6FF", "#DBEAFE");
            BarraRodape.BorderBrush = Brush("#93C5FD");
            BarraRodape.BorderThickness = new Thickness(1);
            BarraRodape.Effect = Glow("#000000", 0.06, 10);

            // Styles are compared by reference, so only borders that use exactly this style object
            // are recoloured.
            if (Resources["PdvTeclaAtalho"] is Style atalho)
            {
                foreach (var box in EnumerarDescendentes<Border>(BarraRodape))
                {
                    if (box.Style == atalho)
                    {
                        box.Background = Brush("#FFFFFF");
                        box.BorderBrush = Brush("#BFDBFE");
                        box.Opacity = 1;
                    }
                }
            }

            if (Resources["PdvTextoTeclaAtalho"] is Style teclaTextoStyle
                && Resources["PdvDescricaoAtalho"] is Style descricaoStyle)
            {
                foreach (var texto in EnumerarDescendentes<TextBlock>(BarraRodape))
                {
                    if (texto.Style == teclaTextoStyle)
                    {
                        texto.Foreground = Brush("#334155");
                    }
                    else if (texto.Style == descricaoStyle)
                    {
                        texto.Foreground = Brush("#475569");
                    }

                    // Opacity is reset on every footer TextBlock, including those that match
                    // neither style.
                    texto.Opacity = 1;
                }
            }

            BtnReceberFiado.Background = Brush("#10B981");
            BtnReceberFiado.BorderBrush = Brush("#059669");
            BtnReceberFiado.Foreground = Brush("#FFFFFF");
            // The shared lit-button state is applied after the colours above are set.
            AppTemaService.AplicarEstadoAcesoBotao(BtnReceberFiado);
        }

        private void AtualizarPermissoesDaSessao(MySqlConnection? conexaoAberta = null)
        {
            // With no logged-in user, the permissions and the button's visibility are left
            // unchanged.
            if (Sessao.IdUsuario <= 0)
            {
                return;
            }

            try
            {
                // Reuses the caller's open connection. Otherwise it opens a secondary connection
                // that the using declaration disposes when the block ends.
                if (conexaoAberta is not null)
                {
                    PermissaoService.AtualizarPermissoesSessao(conexaoAberta);
                }
                else
                {
                    using var conexao = con.CriarConexaoSecundaria();
                    conexao.Open();
                    PermissaoService.AtualizarPermissoesSessao(conexao);
                }

                // Visibility changes only after a successful refresh. If the refresh throws, the
                // earlier state stays as it was.
                BtnReceberFiado.Visibility = Sessao.TemPermissao("receber_fiado_pdv")
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            catch
            {
            }
        }
    }
}
