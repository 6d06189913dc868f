/*
 * Creates a Pix charge for an amount, shows its QR code and polls the payment status every two
 * seconds. When the status is "approved" it closes the dialog with true. Escape, the cancel
 * button, or closing the window before approval marks the charge as cancelled and stops polling
 * through the token. It then sends one remote cancellation, which is deferred until the payment id
 * is known if the charge is still being created.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Pdv_2._0.Services;
using QRCoder;

namespace Pdv_2._0
{
    public partial class FrmAguardandoPix : Window
    {
        private readonly PixService _pixService = new PixService();
        /// <summary>
        /// Cancelling this token interrupts the Task.Delay in the polling loop.
        /// </summary>
        private readonly CancellationTokenSource _cancelamentoConsulta = new CancellationTokenSource();
        /// <summary>
        /// Stays 0 until the charge is created, and a remote cancel is skipped while it is 0.
        /// </summary>
        private long _pagamentoId;
        private bool _cancelamentoSolicitado;
        private bool _pagamentoAprovado;
        /// <summary>
        /// An int so Interlocked.Exchange can use it: 0 means no remote cancel has been sent yet, 1
        /// means one has.
        /// </summary>
        private int _cancelamentoEnviado;

        public FrmAguardandoPix(decimal valor)
        {
            InitializeComponent();
            lblValor.Text = valor.ToString("C2");
            // Starting on Loaded lets the IsLoaded checks below tell whether the window is still
            // open.
            this.Loaded += (s, e) =>
            {
                IniciarCobranca(valor);
            };

            PreviewKeyDown += FrmAguardandoPix_PreviewKeyDown;
            Closing += FrmAguardandoPix_Closing;
        }

        private async void IniciarCobranca(decimal valor)
        {
            try
            {
                var r = await _pixService.GerarPagamentoPix(valor);
                _pagamentoId = r.PagamentoId;

                // If the user cancelled while the charge was being created, the earlier cancel
                // found no id and returned. This call sends it with the real id.
                if (_cancelamentoSolicitado || !IsLoaded)
                {
                    await CancelarCobrancaRemotaAsync();
                    return;
                }

                // Gera a imagem do QR Code diretamente na tela!
                imgQrCode.Source = GerarImagemQrCode(r.Payload);

                // INICIA O RADAR (Consultando a API a cada 2 segundos)
                do
                {
                    // A cancelled token makes Delay throw OperationCanceledException, which the
                    // filtered catch swallows silently.
                    await Task.Delay(2000, _cancelamentoConsulta.Token);
                    string status = await _pixService.ConsultarStatus(r.OrderId);

                    if (status == "approved")
                    {
                        // SUCESSO! Cliente pagou!
                        _pagamentoAprovado = true;
                        WindowDialogService.Encerrar(this, true); // Fecha a tela e avisa que foi paga
                        break;
                    }
                } while (IsLoaded);
            }
            catch (OperationCanceledException) when (_cancelamentoSolicitado)
            {
            }
            catch (Exception ex) 
            {
                // Se estiver fechando pelo "Voltar / ESC", não mostra erro
                if (_cancelamentoSolicitado) return;

                MensagemBox.Show("Erro na API PIX: " + ex.Message);
                WindowDialogService.Encerrar(this, false);
            }
        }

        private BitmapSource GerarImagemQrCode(string payload)
        {
            QRCodeGenerator qrGenerator = new QRCodeGenerator();
            // ECC level Q lets the code still be read with about a quarter of it damaged.
            QRCodeData qrCodeData = qrGenerator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
            PngByteQRCode qrCode = new PngByteQRCode(qrCodeData);
            byte[] qrCodeBytes = qrCode.GetGraphic(20); // 20 é o tamanho do pixel

            using (var ms = new MemoryStream(qrCodeBytes))
            {
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                // OnLoad reads the whole stream during EndInit, so disposing the MemoryStream
                // afterwards leaves the image usable.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = ms;
                bitmapImage.EndInit();
                return bitmapImage;
            }
        }

        // --- Ações de Cancelamento ---
        private void FrmAguardandoPix_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key != Key.Escape)
                return;

            e.Handled = true; // Evita que o SucessoControl/Principal receba o ESC
            CancelarPagamento();
        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            CancelarPagamento();
        }

        private void FrmAguardandoPix_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Proteção caso a janela seja fechada por outro motivo (ex: alt + F4)
            if (!_pagamentoAprovado)
            {
                // This also runs after CancelarPagamento closes the window. The guard in
                // SolicitarCancelamento makes that second call do nothing.
                SolicitarCancelamento();
            }
        }

        private void CancelarPagamento()
        {
            SolicitarCancelamento();
            WindowDialogService.Encerrar(this, false);
        }

        private void SolicitarCancelamento()
        {
            if (_cancelamentoSolicitado || _pagamentoAprovado)
                return;

            _cancelamentoSolicitado = true;
            _cancelamentoConsulta.Cancel();
            // Fire-and-forget: the task catches and logs its own errors.
            _ = CancelarCobrancaRemotaAsync();
        }

        private async Task CancelarCobrancaRemotaAsync()
        {
            long pagamentoId = _pagamentoId;
            // Exchange returns the previous value, so only the first caller to get here with a
            // known id sends the cancel.
            if (pagamentoId <= 0 || Interlocked.Exchange(ref _cancelamentoEnviado, 1) != 0)
                return;

            try
            {
                await _pixService.CancelarPagamentoPix(pagamentoId);
            }
            catch (Exception ex)
            {
                // A failed remote cancel is only logged and never shown to the operator.
                ErroTecnicoService.Registrar("Pix.CancelarCobrancaPendente", ex);
            }
        }
    }
}
