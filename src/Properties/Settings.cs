using System.Configuration;

namespace Pdv_2._0.Properties
{
    /// <summary>Per-user settings of this computer (printer, receipt width, payment key, NFC-e mode, PDV theme, licence panel and support desk addresses).</summary>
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

        /// <summary>Address of the licence panel (LicencaManager). It points at the licence-server stand-in on this machine (stubs/LicencaServidor).</summary>
        [UserScopedSetting, DefaultSettingValue("http://127.0.0.1:47811/consulta/api/manager/")]
        public string ServidorLicenca
        {
            get => (string)this[nameof(ServidorLicenca)];
            set => this[nameof(ServidorLicenca)] = value;
        }

        /// <summary>Address of the support desk (password recovery, support unlock of the fiscal settings). It points at the support-server stand-in on this machine (stubs/SuporteServidor).</summary>
        [UserScopedSetting, DefaultSettingValue("http://127.0.0.1:47814/")]
        public string ServidorSuporte
        {
            get => (string)this[nameof(ServidorSuporte)];
            set => this[nameof(ServidorSuporte)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string TemaPdvLocal
        {
            get => (string)this[nameof(TemaPdvLocal)];
            set => this[nameof(TemaPdvLocal)] = value;
        }
    }
}
