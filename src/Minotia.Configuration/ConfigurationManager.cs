using System.Collections.Specialized;

namespace Minotia.Configuration
{
    /// <summary>
    /// The settings of the service: the appSettings of the hosting program's configuration.
    /// </summary>
    public static class ConfigurationManager
    {
        public static NameValueCollection ServiceAppSettings
        {
            get { return System.Configuration.ConfigurationManager.AppSettings; }
        }
    }
}
