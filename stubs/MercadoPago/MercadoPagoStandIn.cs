// Stand-in for the MercadoPago .NET SDK (billing service, not served here). It holds the Pix
// payments the program creates in this process's memory, never contacts Mercado Pago, and never
// marks a payment paid by itself: a payment stays "pending" until it is cancelled, or until a
// test calls PaymentClient.AprovarPagamentoDeTeste. Only the members that Pdv_2._0 calls exist.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using MercadoPago.Resource;

namespace MercadoPago.Config
{
    public static class MercadoPagoConfig
    {
        public static string AccessToken { get; set; }
    }
}

namespace MercadoPago.Client
{
    public class SearchRequest
    {
        public IDictionary<string, object> Filters { get; set; }
    }
}

namespace MercadoPago.Resource
{
    public class ResultsResourcesPage<T>
    {
        public IList<T> Results { get; set; } = new List<T>();
    }
}

namespace MercadoPago.Resource.Payment
{
    public class Payment
    {
        public long? Id { get; set; }
        public string Status { get; set; }
        public string ExternalReference { get; set; }
        public PaymentPointOfInteraction PointOfInteraction { get; set; }
    }

    public class PaymentPointOfInteraction
    {
        public PaymentTransactionData TransactionData { get; set; }
    }

    public class PaymentTransactionData
    {
        public string QrCode { get; set; }
    }
}

namespace MercadoPago.Client.Payment
{
    using MercadoPago.Config;
    using MercadoPago.Resource.Payment;

    public class PaymentPayerRequest
    {
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    public class PaymentCreateRequest
    {
        public decimal? TransactionAmount { get; set; }
        public string Description { get; set; }
        public string PaymentMethodId { get; set; }
        public string ExternalReference { get; set; }
        public PaymentPayerRequest Payer { get; set; }
    }

    public class PaymentClient
    {
        /// <summary>
        /// Payments live only in this process's static memory, shared by every PaymentClient, and
        /// ids count up from 1 in each process. A restart therefore forgets all charges and starts
        /// the ids again, so an id saved before it can name another payment or none. Mercado Pago
        /// instead keeps its payments and assigns its own ids.
        /// </summary>
        private static readonly ConcurrentDictionary<long, Payment> pagamentos = new();
        private static long ultimoId;

        public Task<Payment> CreateAsync(PaymentCreateRequest request)
        {
            ExigirToken();
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (request.TransactionAmount is not > 0m)
                throw new InvalidOperationException("transaction_amount must be positive");
            // Any method but pix is refused here, while the real client sends it on to Mercado
            // Pago. This stub reports its failures as ArgumentNullException,
            // InvalidOperationException or NotSupportedException, not as the SDK's
            // MercadoPagoApiException.
            if (!string.Equals(request.PaymentMethodId, "pix", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Only pix payments are held by this stand-in.");

            long id = Interlocked.Increment(ref ultimoId);
            var pagamento = new Payment
            {
                Id = id,
                Status = "pending",
                ExternalReference = request.ExternalReference,
                PointOfInteraction = new PaymentPointOfInteraction
                {
                    TransactionData = new PaymentTransactionData
                    {
                        QrCode = MontarPayloadPix(request.TransactionAmount.Value, id)
                    }
                }
            };
            pagamentos[id] = pagamento;
            return Task.FromResult(Copiar(pagamento));
        }

        public Task<Payment> CancelAsync(long id)
        {
            ExigirToken();
            if (!pagamentos.TryGetValue(id, out var pagamento))
                throw new InvalidOperationException($"Payment {id} not found.");
            lock (pagamento)
            {
                if (pagamento.Status != "pending")
                    throw new InvalidOperationException($"Payment {id} is {pagamento.Status} and can't be cancelled.");
                pagamento.Status = "cancelled";
            }
            return Task.FromResult(Copiar(pagamento));
        }

        public Task<ResultsResourcesPage<Payment>> SearchAsync(SearchRequest request)
        {
            ExigirToken();
            IEnumerable<Payment> encontrados = pagamentos.Values;
            // Only the external_reference filter is applied, and any other key in Filters is
            // ignored, unlike Mercado Pago's search. All matches come back in a single page,
            // highest id first.
            if (request?.Filters != null && request.Filters.TryGetValue("external_reference", out var referencia))
                encontrados = encontrados.Where(p => p.ExternalReference == Convert.ToString(referencia, CultureInfo.InvariantCulture));
            var pagina = new ResultsResourcesPage<Payment>
            {
                Results = encontrados.OrderByDescending(p => p.Id).Select(Copiar).ToList()
            };
            return Task.FromResult(pagina);
        }

        /// <summary>
        /// Test hook of the stand-in: marks a pending payment as paid, as the payer's bank would.
        /// Nothing in the program calls it, so outside a test every charge stays unpaid.
        /// </summary>
        public static void AprovarPagamentoDeTeste(long id)
        {
            if (!pagamentos.TryGetValue(id, out var pagamento))
                throw new InvalidOperationException($"Payment {id} not found.");
            lock (pagamento)
            {
                if (pagamento.Status != "pending")
                    throw new InvalidOperationException($"Payment {id} is {pagamento.Status}.");
                pagamento.Status = "approved";
            }
        }

        private static void ExigirToken()
        {
            if (string.IsNullOrWhiteSpace(MercadoPagoConfig.AccessToken))
                throw new InvalidOperationException("MercadoPagoConfig.AccessToken is not set.");
        }

        private static Payment Copiar(Payment p)
        {
            lock (p)
            {
                return new Payment
                {
                    Id = p.Id,
                    Status = p.Status,
                    ExternalReference = p.ExternalReference,
                    PointOfInteraction = new PaymentPointOfInteraction
                    {
                        TransactionData = new PaymentTransactionData { QrCode = p.PointOfInteraction?.TransactionData?.QrCode }
                    }
                };
            }
        }

        // A static-format Pix "copia e cola" (EMV fields id+length+value, CRC16-CCITT at the end)
        // whose key names this stand-in, so no real account is charged when it is scanned.
        private static string MontarPayloadPix(decimal valor, long id)
        {
            static string Campo(string idCampo, string conteudo) => idCampo + conteudo.Length.ToString("00") + conteudo;

            string txid = "STANDIN" + id.ToString(CultureInfo.InvariantCulture);
            var sb = new StringBuilder();
            sb.Append(Campo("00", "01"));
            sb.Append(Campo("26", Campo("00", "br.gov.bcb.pix") + Campo("01", "standin@pdv.invalid")));
            sb.Append(Campo("52", "0000"));
            sb.Append(Campo("53", "986"));
            sb.Append(Campo("54", valor.ToString("0.00", CultureInfo.InvariantCulture)));
            sb.Append(Campo("58", "BR"));
            sb.Append(Campo("59", "PDV STAND-IN"));
            sb.Append(Campo("60", "LOCAL"));
            sb.Append(Campo("62", Campo("05", txid)));
            sb.Append("6304");
            return sb + Crc16(sb.ToString()).ToString("X4");
        }

        private static ushort Crc16(string dados)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(dados))
            {
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }
    }
}
