using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Pdv_2._0
{
    // Scale helpers called by the weight update in FrmPdv.xaml.cs (LerPesoContinuo), following the
    // older LeituraBalanca.AplicarPeso (FrmPdv.Dialogos) and CalcularQuantidadePeloValorDesejado (FrmPdv.CartaoPixCliente).
    public partial class FrmPdv : Window
    {
        /// <summary>
        /// Keeps three decimals, as the quantity field shows. A zero or negative reading is taken
        /// as an empty pan (0) and reported as not valid.
        /// </summary>
        private bool PlausibilizarPesoBalanca(ref decimal pesoQuilo)
        {
            pesoQuilo = Math.Round(pesoQuilo, 3, MidpointRounding.AwayFromZero);
            if (pesoQuilo <= 0m)
            {
                pesoQuilo = 0m;
                return false;
            }
            return true;
        }

        private static void PreencherCampoDecimal(TextBox campo, decimal valor, decimal minimo, decimal maximo)
        {
            if (campo == null) return;
            valor = Math.Min(maximo, Math.Max(minimo, valor));
            campo.Text = valor.ToString("0.000");
        }

        private bool TryObterPrecoUnitarioAtual(out decimal preco)
        {
            preco = 0m;
            if (string.IsNullOrEmpty(txtPrecoUnitario.Text)) return false;
            preco = ParseMoeda(txtPrecoUnitario.Text);
            return preco > 0m;
        }

        /// <summary>
        /// True while the current product was entered by value (F9), whose R$ amount the scale must
        /// not overwrite.
        /// </summary>
        private bool SelecaoPorValorAtiva()
        {
            return subtotalCalculadoPorValor > 0m && quantidadeCalculadaPorValor > 0m;
        }

        /// <summary>
        /// A positive weight takes control of the quantity. A zero reading gives the quantity back
        /// (1) only if the scale had set it, and resets ultimoPesoLido so the next reading counts
        /// as new.
        /// </summary>
        private void AtualizarQuantidadeExibidaPorPesoBalanca(decimal pesoQuilo)
        {
            if (pesoQuilo > 0m)
            {
                txtQuantidade.Text = pesoQuilo.ToString("0.000");
                balancaNoControle = true;
            }
            else if (balancaNoControle)
            {
                txtQuantidade.Text = "1";
                balancaNoControle = false;
                ultimoPesoLido = -1m;
            }
        }

        private void RecalcularValorPorPesoAtual()
        {
            if (lblVisorTotalItem == null) return;
            if (!TryObterPrecoUnitarioAtual(out decimal preco))
            {
                if (string.IsNullOrEmpty(txtIdProd.Text)) lblVisorTotalItem.Text = "R$ 0,00";
                return;
            }
            decimal quantidade = ParseMoeda(txtQuantidade.Text);
            lblVisorTotalItem.Text = (quantidade * preco).ToString("C2");
        }

        /// <summary>
        /// With a product entered by value, the quantity is the amount divided by the unit price,
        /// so a new weight on the pan doesn't change what the customer asked for.
        /// </summary>
        private void CalcularQuantidadeExata()
        {
            if (!TryObterPrecoUnitarioAtual(out decimal preco) || !SelecaoPorValorAtiva()) return;
            decimal quantidade = Math.Round(subtotalCalculadoPorValor / preco, 3, MidpointRounding.AwayFromZero);
            txtQuantidade.Text = quantidade.ToString("0.000");
            quantidadeCalculadaPorValor = quantidade;
            if (lblVisorTotalItem != null)
                lblVisorTotalItem.Text = subtotalCalculadoPorValor.ToString("C2");
        }

        // The fields that the handlers of the older credit quantity dialog (FrmPdv.Dialogos) read.
        private sealed partial class DialogoCreditoQuantidade
        {
            public Window janela;
            public TextBox txtQuantidadeCredito;
            public Button btnConfirmar;
            public bool usaDecimal;
            public decimal quantidadeVendida;
            public string unidade;
            public decimal quantidadeInformada;
            public bool confirmado;
        }
    }
}
