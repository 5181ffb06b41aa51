namespace Resto.Front.Api.QrServicePlugin.Properties
{
    using System;
    using System.Configuration;

    /// <summary>
    /// The plugin's settings, with their defaults in the attributes. The host program's .config
    /// sets them in the section of this class under applicationSettings, and default_cash_link
    /// under userSettings, where Save writes it.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool fz_54 => (bool)this["fz_54"];

        [ApplicationScopedSetting, DefaultSettingValue("00:00:05")]
        public TimeSpan interval => (TimeSpan)this["interval"];

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool use_cash_links => (bool)this["use_cash_links"];

        /// <summary>
        /// Below zero means no default link.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("-1")]
        public int default_cash_link
        {
            get => (int)this["default_cash_link"];
            set => this["default_cash_link"] = value;
        }

        /// <summary>
        /// 0 no display, 1 Display, 2 CustomerQr, 3 Mertech, 4 Qr3.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("0")]
        public int qr_display_type => (int)this["qr_display_type"];

        [ApplicationScopedSetting, DefaultSettingValue("COM1")]
        public string qr_display_com => (string)this["qr_display_com"];

        [ApplicationScopedSetting, DefaultSettingValue("http://127.0.0.1:8090")]
        public string customer_qr_url => (string)this["customer_qr_url"];

        [ApplicationScopedSetting, DefaultSettingValue("sbp")]
        public string customer_qr_type => (string)this["customer_qr_type"];

        [ApplicationScopedSetting, DefaultSettingValue("Оплата по QR-коду СБП")]
        public string before_qr_text => (string)this["before_qr_text"];

        [ApplicationScopedSetting, DefaultSettingValue("Отсканируйте QR-код камерой телефона")]
        public string after_qr_text => (string)this["after_qr_text"];

        /// <summary>
        /// The name of the print element wrapped around before_qr_text.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("f1")]
        public string before_qr_size => (string)this["before_qr_size"];

        /// <summary>
        /// The name of the print element wrapped around after_qr_text.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("f0")]
        public string after_qr_size => (string)this["after_qr_size"];

        [ApplicationScopedSetting, DefaultSettingValue("normal")]
        public string qrsize => (string)this["qrsize"];

        [ApplicationScopedSetting, DefaultSettingValue("True")]
        public bool print_on_precheque => (bool)this["print_on_precheque"];

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool print_on_receipt_printer => (bool)this["print_on_receipt_printer"];

        /// <summary>
        /// The WebSocket address of the SBP QR service.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("ws://127.0.0.1:8090/sbp")]
        public string qr_service_url => (string)this["qr_service_url"];
    }
}
