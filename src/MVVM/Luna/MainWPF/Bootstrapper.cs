/*
 * Starts the WPF application by filling a service collection with pipelines, managers and view
 * models, handing it to a DomainController, and pulling the pipeline and manager singletons back
 * out into fields. Start needs its steps in a fixed order: register, bind pipelines, resolve
 * managers, then Setup. Setup allows only one running process through a named mutex, reads the
 * first command-line argument, hooks crash logging and exit handling, and publishes version data
 * through the data pipeline. The main window is resolved and shown only when Setup succeeds.
 * Unhandled dispatcher exceptions, and each of their inner exceptions, are appended to a JSON
 * crash file.
 */
using AppSettings;
using Data;
using ExternalIntegrations;
using FileHandler;
using LunaLicense;
using Database;
using NovaxDatabase;
using Hardware;
using iCrypt;
using GDT;
using Loura.Core.Controllers;
using Loura.Core.WPF;
using Loura.Core.WPF.Controllers;
using Loura.Core.WPF.ViewModels;
using Loura.Core.WPF.Views;
using Measurement;
using PDF;
using Pipeline;
using Recorder;
using Text;
using Webservice;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using SharedGUI;
using Idefix.DependencyInjection.Abstractions;
using Idefix.DependencyInjection.LamarWrappers;
using Microsoft.Extensions.DependencyInjection;

namespace MainWPF
{
    public class Bootstrapper
    {
        /// <summary>
        /// The named mutex is visible across processes and is created already owned. The process
        /// that creates it holds it, and a zero-timeout WaitOne on the owning thread succeeds
        /// again. A later process opens the existing mutex without owning it, so its WaitOne in
        /// Setup fails at once.
        /// </summary>
        private static Mutex mutex = new Mutex(true, "PD_Luna");
        private IDomainController _domainController;
        private Window MainWindow;

        private string FwVersion;
        private string BuildVersion;

        private CommandPipeline CC;
        private DataPipeline CD;
        private ResourcePipeline CR;
        private HardwareManager CH;
        private TextManager CText;
        private FileManager CFile;
        private RecordManager CRecorder;
        private CryptManager CCrypt;
        private SessionManager CS;
        private WebserviceManager CWebservice;
        private SymbolManager CSym;
        private DatabaseManager CDB;
        private MeasurementManager CMeasurement;
        private PDFManager CPDF;
        private NovaxDatabaseManager CNovaxdb;
        private IntegrationManager _integrationManager;
        /// <summary>
        /// Holds the resolved LicenseManager as a plain object, and InitializeExternalReferences
        /// stores it again.
        /// </summary>
        private object lm;
        private AppSettingsManager _appSettingsManager;
        private readonly SharedGuiManager _sharedGuiManager;
        private GdtManager _gdtManager;
        private bool MbLockedBuild;

        private ScreenManager _screenManager;

        /// <summary>
        /// Setup resets both flags, and IsGdtTest and IsManTest return them.
        /// </summary>
        private bool CS_isGdtTest;
        private bool CS_isMANTest;

        /// <summary>
        /// Win32 call; Setup passes false so keyboard and mouse input is not left blocked when the
        /// program starts.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool BlockInput(bool Block);

        private void RegisterDependencyInjections()
        {
            var services = new ServiceCollection();
            RegisterCommandPipeline(services);
            RegisterManagers(services);
            // Registered as a singleton, so the instance that Start resolves and shows is the only
            // main window from the container.
            services.AddSingleton<MainWindow>();

            services.AddSingleton<DialogService>();
            services.AddTransient<PatientInfoDummy>();

            RegisterViewModels(services);

            // Every later lookup goes through CurrentDomain.ServiceProvider, so all registrations
            // must be added before this line.
            _domainController = new DomainController(services, null);
        }

        private void RegisterCommandPipeline(IServiceCollection services)
        {
            // Singletons, so each consumer shares the same pipeline instances that CC, CD and CR
            // point to.
            services.AddSingleton<CommandPipeline>();
            services.AddSingleton<DataPipeline>();
            services.AddSingleton<ResourcePipeline>();
        }

        private void RegisterManagers(IServiceCollection services)
        {
            services.AddSingleton<ScreenManager>();

            services.AddSingleton<HardwareManager>();
            services.AddSingleton<TextManager>();
            services.AddSingleton<FileManager>();
            services.AddSingleton<RecordManager>();
            services.AddSingleton<CryptManager>();
            services.AddSingleton<SessionManager>();
            // Consumers ask for the interface, and the container supplies ShortcutManager.
            services.AddSingleton<IShortcutManager<Key, CommandIds>, ShortcutManager>();
            services.AddSingleton<LunaKeyboardHandler>();
            services.AddSingleton<WebserviceManager>();
            services.AddSingleton<SymbolManager>();
            services.AddSingleton<DatabaseManager>();
            services.AddSingleton<MeasurementManager>();
            services.AddSingleton<PDFManager>();
            services.AddSingleton<NovaxDatabaseManager>();
            services.AddSingleton<IntegrationManager>();
            services.AddSingleton<LicenseManager>();
            services.AddSingleton<AppSettingsManager>();
            services.AddSingleton<SharedGuiManager>();
            services.AddSingleton<GdtManager>();

            // Transient, so each resolution builds a new controller with no shared state.
            services.AddTransient<AudGraphController>();
            services.AddTransient<HearingLossIndexController>();
        }

        /// <summary>
        /// View models registered as singletons keep their state for the container's lifetime,
        /// while transient ones are rebuilt each time they are resolved.
        /// </summary>
        private void RegisterViewModels(IServiceCollection services)
        {
            services.AddTransient<OperatorSelectionViewModel>();
            services.AddSingleton<PatientInformationViewModel>();
            services.AddTransient<ManualTestViewModel>();
            services.AddSingleton<ManualTestControlsViewModel>();

            services.AddTransient<ApplicationSettingsViewModel>();
            services.AddSingleton<GlobalSettingsViewModel>();

            services.AddSingleton<SoftwareInfoViewModel>();
            services.AddSingleton<HardwareInfoViewModel>();
            services.AddSingleton<ImportExportSettingViewModel>();

            services.AddSingleton<CategoryEditorViewModel>();
            services.AddSingleton<SelectPrintTemplateViewModel>();
            services.AddTransient<YesNoQuestionViewModel>();
            services.AddTransient<PatientFormViewModel>();
            services.AddTransient<SessionOverviewViewModel>();
            services.AddSingleton<PatientsTableViewModel>();
            services.AddTransient<ShortcutsTableViewModel>();
            services.AddSingleton<LicenseViewModel>();
            services.AddSingleton<NotesEditViewModel>();
            services.AddSingleton<ExternalApplicationIntegrationViewModel>();
            services.AddSingleton<UserSettingsViewModel>();
            services.AddSingleton<WeirdBoxViewModel>();
            services.AddSingleton<HearingLossViewModel>();
        }

        private void BindCommandPipeline()
        {
            // GetService returns null for a type that is not registered, so a missing registration
            // shows up later as a null field.
            CC = _domainController.CurrentDomain.ServiceProvider.GetService<CommandPipeline>();
            CD = _domainController.CurrentDomain.ServiceProvider.GetService<DataPipeline>();
            CR = _domainController.CurrentDomain.ServiceProvider.GetService<ResourcePipeline>();
        }

        private void ResolveManagers()
        {
            lm = _domainController.CurrentDomain.ServiceProvider.GetService<LicenseManager>();
            CFile = _domainController.CurrentDomain.ServiceProvider.GetService<FileManager>();
            CDB = _domainController.CurrentDomain.ServiceProvider.GetService<DatabaseManager>();
            CH = _domainController.CurrentDomain.ServiceProvider.GetService<HardwareManager>();
            CText = _domainController.CurrentDomain.ServiceProvider.GetService<TextManager>();
            CCrypt = _domainController.CurrentDomain.ServiceProvider.GetService<CryptManager>();
            CRecorder = _domainController.CurrentDomain.ServiceProvider.GetService<RecordManager>();
            CNovaxdb = _domainController.CurrentDomain.ServiceProvider.GetService<NovaxDatabaseManager>();
            _integrationManager = _domainController.CurrentDomain.ServiceProvider.GetService<IntegrationManager>();
            _gdtManager = _domainController.CurrentDomain.ServiceProvider.GetService<GdtManager>();
            CS = _domainController.CurrentDomain.ServiceProvider.GetService<SessionManager>();
            CWebservice = _domainController.CurrentDomain.ServiceProvider.GetService<WebserviceManager>();
            CSym = _domainController.CurrentDomain.ServiceProvider.GetService<SymbolManager>();
            CMeasurement = _domainController.CurrentDomain.ServiceProvider.GetService<MeasurementManager>();
            CPDF = _domainController.CurrentDomain.ServiceProvider.GetService<PDFManager>();
            _appSettingsManager = _domainController.CurrentDomain.ServiceProvider.GetService<AppSettingsManager>();

            // Runs only after all managers have been resolved.
            FontsAndColorsHelper.Initialize();
        }

        public void Start(string[] args)
        {
            // InitializeExternalReferences, called from Setup, uses CC and CD, so
            // BindCommandPipeline must run before Setup or those calls hit null fields.
            RegisterDependencyInjections();
            BindCommandPipeline();
            ResolveManagers();
            if (!Setup(args))
            {
                // Setup has already asked the application to shut down, so no window is created.
                return;
            }

            MainWindow = _domainController.CurrentDomain.ServiceProvider.GetService<MainWindow>();
            MainWindow.DataContext = _domainController.CurrentDomain.ServiceProvider.GetService<MainWindowViewModel>();
            MainWindow.Show();
        }

        public bool Setup(string[] args)
        {
            BlockInput(false);

            // Zero timeout means no waiting: if another process holds the mutex, this one reports
            // it and quits.
            if (!mutex.WaitOne(TimeSpan.Zero, true))
            {
                MessageBox.Show("The program is already running.");
                Application.Current.Shutdown();
                return false;
            }

            CS_isGdtTest = false;
            CS_isMANTest = false;
            MbLockedBuild = false;

            // Check how the program was started (with or without arguments)
            if (args != null)
            {
                // Only the first argument is read, in upper case, and an empty array leaves "" so
                // no flag is set. For example, "/gdt:c:\x" becomes "/GDT:C:\X", is cut down to
                // "/GDT", and sets CS_isGdtTest. "/MAN" also sets CS_isGdtTest.
                var arg = "";
                if (args.Length != 0)
                    arg = args[0].ToUpper();

                if (arg.Contains("/GDT"))
                    arg = "/GDT";

                if (arg == "/GDT" || arg == "/MAN")
                    CS_isGdtTest = true;
            }

            // The handler only logs and leaves Handled unset, so WPF's default handling of the
            // exception carries on after the crash record is written.
            Application.Current.DispatcherUnhandledException += HandleException;
            Application.Current.Exit += Off;

            // Passes the license manager resolved earlier. This also attaches the version data and
            // sends the HybrisOn command.
            InitializeExternalReferences(lm);
            return true;
        }

        private void HandleException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogException(e.Exception);
        }

        /// <summary>
        /// Writes one crash record per exception level and then recurses into the inner exception.
        /// An exception with one inner exception therefore adds two entries, and each entry
        /// re-reads and rewrites the file. SoftwareVersion stays null until
        /// InitializeExternalReferences has set FwVersion.
        /// </summary>
        private void LogException(Exception ex)
        {
            var identity = WindowsIdentity.GetCurrent();

            var crash = new Crash
            {
                Message = ex.Message,
                CallStack = ex.StackTrace,
                Software = "PD-Luna",
                SoftwareVersion = FwVersion,
                DomainSid = identity.User.AccountDomainSid.Value,
                UserName = identity.Name,
                Dato = DateTime.Now
            };

            UpdateCrashFile(crash);

            if (ex.InnerException != null)
            {
                LogException(ex.InnerException);
            }
        }

        private void UpdateCrashFile(Crash crash)
        {
            // Uses a fixed subfolder under the machine-wide application data folder and creates it
            // on first use.
            var folder = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Demant\PD-Luna");
            if (!folder.Exists)
            {
                folder.Create();
            }

            var file = new FileInfo($@"{folder.FullName}\CrashParameters.json");

            List<Crash> crashParameter;

            // Reads the whole existing file and parses it as a list of crash records.
            if (file.Exists)
            {
                var fileString = new StreamReader(file.FullName, Encoding.UTF8);

                crashParameter = JsonHandler.ListFromJson<Crash>(fileString.ReadToEnd());

                fileString.Close();
                fileString.Dispose();
            }
            else
            {
                crashParameter = new List<Crash>();
            }

            // A parse that yields null is replaced with an empty list, so the new record can still
            // be added.
            if (crashParameter == null)
                crashParameter = new List<Crash>();

            crashParameter.Add(crash);

            // Overwrites the file with the full list, so it grows by one entry per logged
            // exception and is never trimmed here.
            var fileStream = new System.IO.StreamWriter(file.FullName, false, Encoding.UTF8);
            fileStream.WriteLine(JsonHandler.JsonFromList(crashParameter));
            fileStream.Close();
            fileStream.Dispose();
        }

        public void InitializeExternalReferences(object lm)
        {
            this.lm = lm;
            Version version = typeof(Bootstrapper).Assembly.GetName().Version;
            FwVersion = version.ToString(3);
            BuildVersion = version.ToString();
            CC.ExecuteCommand(CommandIds.HybrisOn);
            // The lambdas read the fields each time they are called, so the data pipeline always
            // returns the current values.
            CD.AttachDataSynchronously(DataIds.SoftwareVersion, o => FwVersion);
            CD.AttachDataSynchronously(DataIds.BuildVersion, o => BuildVersion);
        }

        /// <summary>
        /// Returns the flag as a boxed object.
        /// </summary>
        private object IsGdtTest()
        {
            return CS_isGdtTest;
        }

        private object IsManTest()
        {
            return CS_isMANTest;
        }

        private object IsLockedBuild()
        {
            return MbLockedBuild;
        }

        private void AttachListeners()
        {
        }

        /// <summary>
        /// Wired to Application.Exit by Setup. It sends HybrisOff to match the HybrisOn from
        /// InitializeExternalReferences, then asks for the Novax log files to be cleared.
        /// </summary>
        public void Off(object sender, ExitEventArgs e)
        {
            CC.ExecuteCommand(CommandIds.HybrisOff);
            CC.ExecuteCommand(CommandIds.Novax_ClearLogFiles);
        }
    }
}
