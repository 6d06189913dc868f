/*
 * Creates, cancels and queries Pix payments through the Mercado Pago SDK. Every public call first
 * loads the access token from application settings into the SDK's global configuration, so a key
 * changed in settings applies on the next call. A charge is created with a generated external
 * reference. Callers then poll ConsultarStatus with that reference and keep the returned payment
 * id for cancellation.
 */
using MercadoPago.Client;
using MercadoPago.Client.Payment;
using MercadoPago.Config;
using MercadoPago.Resource.Payment;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Pdv_2._0.Properties; // Necessário para ler o Settings

namespace Pdv_2._0.Services
{
    public class PixService
    {
        public PixService()
        {
        }

        /// <summary>
        /// Throws before any network call when no key is set. The token is trimmed because stray
        /// spaces from the settings field would break authentication.
        /// </summary>
        private static void ConfigurarAcesso()
        {
            string token = Settings.Default.ChaveMercadoPago;
            if (string.IsNullOrWhiteSpace(token))
                throw new InvalidOperationException("A chave do Mercado Pago ainda não foi configurada no Painel do PDV.");
            MercadoPagoConfig.AccessToken = token.Trim();
        }

        /// <summary>
        /// Returns the Pix copy-and-paste code, not an image; the external reference is what
        /// ConsultarStatus searches on later.
        /// </summary>
        public async Task<(string Payload, string OrderId, long PagamentoId)> GerarPagamentoPix(decimal valor)
        {
            ConfigurarAcesso();

            // Built from the current tick count so each charge gets its own reference for the
            // later status search.
            string externalRef = "PDV_" + DateTime.Now.Ticks.ToString();

            var request = new PaymentCreateRequest
            {
                TransactionAmount = valor,
                Description = $"Venda PDV - Loja Modelo",
                PaymentMethodId = "pix",
                ExternalReference = externalRef,
                Payer = new PaymentPayerRequest
                {
                    Email = "cliente.balcao@pdv.example",
                    FirstName = "Cliente",
                    LastName = "Balcao"
                }
            };

            var client = new PaymentClient();
            var payment = await client.CreateAsync(request);

            // A created payment without a QR code is treated as a failure, so callers never
            // receive an empty Pix code.
            if (payment.PointOfInteraction?.TransactionData?.QrCode == null)
                throw new Exception("O pagamento foi gerado, mas o Mercado Pago não devolveu o código PIX. Verifique as credenciais.");

            string copiaEColou = payment.PointOfInteraction.TransactionData.QrCode;
            if (!payment.Id.HasValue || payment.Id.Value <= 0)
                throw new Exception("O Mercado Pago não devolveu a identificação da cobrança Pix.");
            return (copiaEColou, externalRef, payment.Id.Value);
        }

        public async Task CancelarPagamentoPix(long paymentId)
        {
            // A non-positive id returns before the token check, so cancelling "nothing" never
            // throws even when no key is configured.
            if (paymentId <= 0)
                return;

            ConfigurarAcesso();
            var client = new PaymentClient();
            await client.CancelAsync(paymentId);
        }

        public async Task<string> ConsultarStatus(string externalReference)
        {
            ConfigurarAcesso();
            var client = new PaymentClient();

            var searchRequest = new SearchRequest()
            {
                Filters = new Dictionary<string, object>
            {
                { "external_reference", externalReference }
            }
            };

            var pesquisa = await client.SearchAsync(searchRequest);
            // Only the first search match is read; its status is the Mercado Pago status string.
            if (pesquisa.Results != null && pesquisa.Results.Count > 0)
            {
                return pesquisa.Results[0].Status;
            }
            // No match yet, for example right after creation, is reported as "pending", so pollers
            // keep waiting instead of failing.
            return "pending";
        }
    }
}
