using System.Configuration;

namespace Pdv_2._0.Properties
{
    /// <summary>Per-user settings of this computer (printer, receipt width, payment key, NFC-e mode, PDV theme).</summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("")]
        public string ChaveMercadoPago
        {
            get => (string)this[nameof(ChaveMercadoPago)];
            set => this[nameof(ChaveMercadoPago)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ImpressoraPadrao
        {
            get => (string)this[nameof(ImpressoraPadrao)];
            set => this[nameof(ImpressoraPadrao)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("80")]
        public int LarguraBobinaMm
        {
            get => (int)this[nameof(LarguraBobinaMm)];
            set => this[nameof(LarguraBobinaMm)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ModoImpressaoCupomNaoFiscal
        {
            get => (string)this[nameof(ModoImpressaoCupomNaoFiscal)];
            set => this[nameof(ModoImpressaoCupomNaoFiscal)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ModoImpressaoCupomFiscal
        {
            get => (string)this[nameof(ModoImpressaoCupomFiscal)];
            set => this[nameof(ModoImpressaoCupomFiscal)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ModoEmissaoNfce
        {
            get => (string)this[nameof(ModoEmissaoNfce)];
            set => this[nameof(ModoEmissaoNfce)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string TemaPdvLocal
        {
            get => (string)this[nameof(TemaPdvLocal)];
            set => this[nameof(TemaPdvLocal)] = value;
        }
    }
}
