/*
 * Works out how a payment on a credit debt with a surcharge is split, with the payment covering
 * the surcharge before it reduces the debt. Calcular returns totals, the remaining debt, the
 * amount still owed and the change. Separar splits a single amount against a running principal
 * balance that the caller passes by reference.
 */
using System;
using System.Linq;

namespace Pdv_2._0.Services
{
    public static class AcrescimoRecebimentoFiadoService
    {
        public static Resumo Calcular(decimal divida, decimal acrescimo, decimal dinheiro, decimal outros, bool validar = true)
        {
            if (divida < 0 || acrescimo < 0 || dinheiro < 0 || outros < 0) throw new InvalidOperationException("Os valores não podem ser negativos.");
            decimal total = divida + acrescimo;

            if (validar)
            {
                if (outros > total) throw new InvalidOperationException("Cartão e Pix não podem ultrapassar a dívida mais o acréscimo.");
            }

            decimal recebido = Math.Min(total, dinheiro + outros);

            // When validating, the payment must exceed the surcharge, so that part of the debt is
            // always reduced.
            if (validar && recebido <= acrescimo) throw new InvalidOperationException("O pagamento deve cobrir o acréscimo e abater algum valor da dívida.");
            decimal abatimento = Math.Max(0m, recebido - acrescimo);
            // With debt 100, surcharge 10, cash 50 and other 70: total 110, received 110,
            // reduction 100, remaining 0, missing 0 and change 10; change is zero whenever the
            // non-cash part alone exceeds the total.
            return new Resumo(total, recebido, abatimento, acrescimo, Math.Max(0, divida - abatimento), Math.Max(0, total - recebido), outros > total ? 0 : Math.Max(0, dinheiro + outros - total));
        }

        public sealed record Resumo(decimal TotalCobrar, decimal Recebido, decimal Abatimento, decimal Acrescimo, decimal RestanteDivida, decimal FaltaReceber, decimal Troco);
        public static (decimal principal, decimal acrescimo) Separar(decimal valor, ref decimal principalRestante)
        {
            // Takes principal first and treats the rest as surcharge: with valor 30 and
            // principalRestante 20 it returns (20, 10) and leaves principalRestante at 0.
            if (valor < 0 || principalRestante < 0) throw new InvalidOperationException("Rateio inválido.");
            decimal principal = Math.Min(valor, principalRestante);
            principalRestante -= principal;
            return (principal, valor - principal);
        }


    }
}
