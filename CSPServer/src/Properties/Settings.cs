/*
 * Exposes application-scoped settings through one default instance. AvailableDomains is read from
 * the application's configuration file as an XML-serialized string list, and is an empty list when
 * the file gives none.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace CSPServer.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so its setting lookups can be used from several threads.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Домены, которым разрешено обращаться к серверу (задаются в CSPServer.exe.config)
        /// </summary>
        [ApplicationScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Xml)]
        [DefaultSettingValue("<?xml version=\"1.0\" encoding=\"utf-16\"?><ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />")]
        public StringCollection AvailableDomains
        {
            get { return (StringCollection)this["AvailableDomains"]; }
        }
    }
}
