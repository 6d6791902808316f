/*
 * Lets only one copy of the program run, using a named mutex keyed on the assembly name. The copy
 * that runs then installs a global exception handler and registers its services in a Unity
 * container. It publishes that container through ContainerAccessor so other code can resolve the
 * same services, and starts logging. Next it handles the app and region XML files beside the
 * executable: it writes a default when a file is missing and reads it otherwise. Any failure there
 * logs, shows a message and shuts down. OnExit tells the BLE and TelneVik services to stop, then
 * releases the mutex in a finally block.
 */
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using Unity;

namespace PrintPreferenceApplication
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		protected override void OnStartup(StartupEventArgs e)
		{
            string appName = Assembly.GetExecutingAssembly().GetName().Name;
            // Passing true asks to own the mutex at once; isOnlyInstance is true only when this
            // call created it, so a second process started from the same assembly gets false.
            s_mutex = new Mutex(true, appName, out bool isOnlyInstance);
            if (!isOnlyInstance)
            {
                Logger.RalvaVo.Info("Another instance of this application is already running.", "OnStartup");

                string errorMessage = PrintPreferenceApplication.Resources.ResourceLoader.GetStringResource("MultipleInstanceError");
			    string messageBoxTitleNotice = PrintPreferenceApplication.Resources.ResourceLoader.GetStringResource("MessageBoxTitleNotice");
                MessageBox.Show(errorMessage, messageBoxTitleNotice, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                // Ends the process before the container, logger and configuration files are set
                // up: a Shutdown would still load the StartupUri and run OnExit, and this instance
                // has neither services nor the mutex for them.
                System.Environment.Exit(0);
            }

			base.OnStartup(e);
            // Installed after base startup but before the container and configuration, so failures
            // in those later steps also reach the handler.
            TeltetroExceptions.GlobalExceptionHandler.Initialize();

            // Instantiate unity container.
            _unityContainer = new UnityContainer();

            // Register services.
            _unityContainer.RegisterInstance<Interfaces.IUserNotifier>(new Services.UserMediator());
            // No lifetime is given, so Unity's default transient lifetime applies and each Resolve
            // builds a new BLECommunicationService.
            _unityContainer.RegisterType<Interfaces.IBLECommunicationService, Services.BLECommunicationService>();
            // Singleton, so the ProcessImage call made when MainWindow loads and any other Resolve
            // get one shared PrintService.
            _unityContainer.RegisterType<Interfaces.IPrintService, Services.PrintService>(TypeLifetime.Singleton);
            _unityContainer.RegisterType<Interfaces.ITelneVikService, Services.TelneVikService>(TypeLifetime.Singleton);

            // Done before the configuration checks, so anything that resolves services through
            // ContainerAccessor sees this container rather than the field's initial one.
            Utils.ContainerAccessor.SetContainer(_unityContainer);
            Logger.RalvaVo.Initialize(appName);
            Logger.RalvaVo.DeleteOldLogs();

            // The app config is handled before the region config, and a failure in the first stops
            // startup before the second is touched.
            if (!File.Exists(_appConfigPath))
            {
                if (!_teltetroConfig.WriteDefaultAppConfig())
                {
                    Logger.RalvaVo.Error(_configurationFileWriteError, "OnStartup");
                    MessageBox.Show(_configurationFileWriteError);
                    // Shutdown does not return at once, so the return is what keeps the remaining
                    // configuration steps from running.
                    Application.Current.Shutdown();
                    return;
                }
            }
            else
            {
                if (!_teltetroConfig.GetConfiguration())
                {
                    Logger.RalvaVo.Error(_configurationFileReadError, "OnStartup");
                    MessageBox.Show(_configurationFileReadError);
                    Application.Current.Shutdown();
                    return;
                }
            }

            if (!File.Exists(_regionConfigPath))
            {
                if (!_teltetroConfig.WriteDefaultRegionConfig())
                {
                    Logger.RalvaVo.Error(_configurationFileWriteError, "OnStartup");
                    MessageBox.Show(_configurationFileWriteError);
                    Application.Current.Shutdown();
                    return;
                }
            }
            else
            {
                if (!_teltetroConfig.GetRegionConfiguration())
                {
                    Logger.RalvaVo.Error(_configurationFileReadError, "OnStartup");
                    MessageBox.Show(_configurationFileReadError);
                    Application.Current.Shutdown();
                    return;
                }
            }

            Logger.RalvaVo.Info("teltetro Link WIDE 2 printer driver application started...", "OnStartup");
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                // Kept in the try so the finally still releases the mutex and calls base.OnExit if
                // resolving or signalling a service throws.
                var bleCommunicationService = _unityContainer.Resolve<Interfaces.IBLECommunicationService>();
                bleCommunicationService.SetApplicationBleState(global::Utils.ApplicationState.ShutdownRequested);

                var telneVikService = _unityContainer.Resolve<Interfaces.ITelneVikService>();
                telneVikService.DisconnectAsync();
                // Sets a static field on StateManagingService, so any code reading currentState
                // after this sees the disconnected state.
                Services.StateManagingService.currentState = global::Utils.ProcessState.BleDisconneted;
            }
            finally
            {
                // Releases the ownership taken by the Mutex constructor in OnStartup, then frees
                // the handle.
                s_mutex.ReleaseMutex();
                s_mutex.Dispose();
                Logger.RalvaVo.Info("teltetro Link WIDE 2 printer driver application is going to exit...", "OnExit");
                base.OnExit(e);
            }
        }

        /// <summary>
        /// Replaced by the container built in OnStartup, and the one OnExit resolves from.
        /// </summary>
        IUnityContainer _unityContainer = new UnityContainer();
        /// <summary>
        /// Static, so the single mutex stays referenced for the whole process between OnStartup and
        /// OnExit.
        /// </summary>
        private static Mutex s_mutex = null;

        /// <summary>
        /// Built from the assembly's own folder rather than the working directory, so the file is
        /// found wherever the program is started from.
        /// </summary>
        readonly string _appConfigPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\TeltetroAppConfig.xml";
        readonly string _regionConfigPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\TeltetroRegionConfig.xml";
        /// <summary>
        /// One ConfigManager handles both files; each Write and Get call returns false on failure,
        /// which OnStartup turns into a shutdown.
        /// </summary>
        global::Utils.ConfigManager _teltetroConfig = new global::Utils.ConfigManager();

        static string _configurationFileReadError = "Error occurred while reading the configuration file";
        static string _configurationFileWriteError = "Error occurred while writing the configuration file";
    }
}
