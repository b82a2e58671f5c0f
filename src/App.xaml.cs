/*
 * Starts the WPF application. A first argument of REGISTER or DEREGISTER, in any letter case, runs
 * the matching NoahDatabaseExtension call and shuts down. Otherwise the thread culture is set from
 * the executable's appSettings, and the Bootstrapper then starts with the same arguments.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;

namespace MainWPF
{
    using Main.Extensions;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Returning here skips both culture setup and the Bootstrapper.
            if (HandleCommandLine(e.Args))
            {
                return;
            }

            ApplyCulture();

            new Bootstrapper().Start(e.Args);
        }

        private bool HandleCommandLine(String[] args)
        {
            String firstArgument = args.FirstOrDefault();
            // With no arguments the command is an empty string, which matches neither command, so
            // the method returns false.
            String command = firstArgument != null ? firstArgument.ToUpper() : string.Empty;

            if (command.Equals("REGISTER"))
            {
                NoahDatabaseExtension.Register();

                Shutdown();

                return true;
            }

            if (command.Equals("DEREGISTER"))
            {
                NoahDatabaseExtension.Deregister();
                Shutdown();
                return true;
            }

            return false;
        }

        private void ApplyCulture()
        {
            CultureInfo culture;
            // A key missing from the executable's appSettings gives a null setting, which is
            // handled below.
            KeyValueConfigurationElement setting = ConfigurationManager
                .OpenExeConfiguration(ConfigurationUserLevel.None)
                .AppSettings
                .Settings[CryptoProvider.StringTable.GetString(658)];
            String cultureName = setting != null ? setting.Value : null;

            // A missing or empty value falls back to the fixed culture name; an unknown name makes
            // the CultureInfo constructor throw.
            if (!String.IsNullOrEmpty(cultureName))
            {
                culture = new CultureInfo(cultureName);
            }
            else
            {
                culture = new CultureInfo(CryptoProvider.StringTable.GetString(754));
            }

            // Both cultures are set before the Bootstrapper starts, so its work on this thread
            // uses them.
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }
    }
}
