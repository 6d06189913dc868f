/*
 * Holds one installment row, with its due date, amount, description and status fields. Only Lancar
 * raises PropertyChanged, and only when its value actually changes, so a bound checkbox stays in
 * step; every other property is a plain auto-property that raises no notification.
 */
using System;
using System.ComponentModel;

namespace Pdv_2._0
{
    public class ParcelaXml : INotifyPropertyChanged
    {
        private bool lancar;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool Lancar
        {
            get => lancar;
            set
            {
                if (lancar == value) return;
                lancar = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Lancar)));
            }
        }

        public bool CompraEstoque { get; set; }
        public string Parcela { get; set; }
        public DateTime DataVencimento { get; set; }
        public decimal Valor { get; set; }
        public string Descricao { get; set; }
        public string StatusParcela { get; set; }
        public string StatusOriginal { get; set; }
        public bool TemAlerta { get; set; }
    }
}
