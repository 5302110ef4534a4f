using System.Configuration;

namespace AppWriter
{
    public partial class AppWriterService
    {
        /// <summary>The scheme of the services server, from the appSetting AppWriterScheme.</summary>
        public static readonly string APPWRITER_SCHEME = ConfigurationManager.AppSettings["AppWriterScheme"];

        /// <summary>The host of the services server (also the cookie domain), from the appSetting AppWriterHost.</summary>
        public static readonly string APPWRITER_HOST = ConfigurationManager.AppSettings["AppWriterHost"];

        /// <summary>True only when the appSetting IsDevelopment says "true".</summary>
        public static readonly bool IS_DEVELOPMENT = (ConfigurationManager.AppSettings["IsDevelopment"] ?? "").ToLower() == "true";
    }
}
