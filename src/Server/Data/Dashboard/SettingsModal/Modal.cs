using System.Configuration;

namespace SelraNia.Server.Data.Dashboard.SettingsModal
{
    public static class Modal
    {
        /// <summary>
        /// The server setting of that key (the site's appSettings, which a deployment sets in
        /// ServerSettings.config); defaultValue when absent.
        /// </summary>
        public static string GetServerSettings(string key, string defaultValue)
        {
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }
    }
}
