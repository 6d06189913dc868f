using System;
using MySqlConnector;

namespace Pdv_2._0.Services
{
    public static class IdentidadeProdutoXmlService
    {
        /// <summary>
        /// Resolve o código local do produto a partir do EAN informado na nota.
        /// </summary>
        /// <param name="ean">O EAN fornecido pela nota.</param>
        /// <param name="documentoFornecedor">O documento do fornecedor.</param>
        /// <param name="codigoFornecedor">O cProd da NFe.</param>
        public static string ObterCodigoLocal(
            string ean,
            string documentoFornecedor,
            string codigoFornecedor)
        {
            // Only the EAN is used; the supplier's code alone never identifies the product.
            if (!string.IsNullOrWhiteSpace(ean))
            {
                return ean.Trim();
            }

            return string.Empty;
        }
    }
}
