/*
 * Holds the single process-wide IConfiguration, either assigned directly through SetConfiguration
 * or built by InstantiateConfiguration from a configuration type.
 */
namespace AppWriter.Core
{
    public static class ConfigurationManager
    {
        public enum ConfigurationType
        {
            Standard,
            /// <summary>
            /// User has the same underlying value as Standard, so it also selects
            /// SettingsConfiguration.
            /// </summary>
            User = Standard,
            Portable
        }
        public static IConfiguration Configuration { get; private set; }

        public static void SetConfiguration(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        /// <summary>
        /// Instantiates a configuration.
        /// </summary>
        /// <param name="configurationType">The <see cref="ConfigurationType"/> for the configuration.</param>
        public static void InstantiateConfiguration(ConfigurationType configurationType)
        {
            // Every other value, here Portable, gets a PortableConfiguration that keeps
            // settings.json in the application base directory.
            if (configurationType == ConfigurationType.Standard)
            {
                Configuration = new SettingsConfiguration();
            }
            else
            {
                Configuration = new PortableConfiguration();
            }
        }
    }

}
