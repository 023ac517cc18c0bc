/*
 * Starts the application, sets up logging and last-resort exception logging, and builds one set of
 * shared services (port watching, parameter maps, file store, updater, parsing, histogram
 * rendering). OnStartup then takes one of two paths. If any argument other than --enable-file-nfc
 * is present, it attaches or allocates a console, runs a single command-line job, and shuts down
 * with that job's return code. Otherwise it passes the same objects to MainWindowViewModel and
 * shows MainWindow. OnExit flushes NLog when the application ends either way.
 */
using common_wpf;
using driver_config_common;
using driver_config_common.src;
using driver_config_common.src.CommandLine;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.IO;
using driver_config_common.src.Driver.ParameterMaps;
using driver_config_common.src.DriverInterfaces.NFC;
using driver_config_common.src.DriverInterfaces.NFC.Bootstrappers;
using driver_config_common.src.MVVM;
using driver_config_common.src.Ports.USB;
using driver_config_common.src.Updating;
using PELTATIA;
using Elvotra;
using FenviNor;
using FenviNor.ModConfig;
using FenviNor.Visualization.Histograms;
using NLog;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace PELTATIA
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Static so the exception handlers below share one logger with startup code.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gives this GUI process a new console when no parent console can be attached.
        /// </summary>
        [DllImport("Kernel32.dll")]
        private static extern bool AllocConsole();

        /// <summary>
        /// Called with -1 (ATTACH_PARENT_PROCESS) so console output reaches the shell that launched
        /// the program.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern bool AttachConsole(int processID);

        /// <summary>
        /// Releases a console that OpenConsole allocated.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool FreeConsole();

        /// <summary>
        /// Names reused for the file layout, updater, about window and fatal-error message.
        /// </summary>
        private IAppNames appNames_ = new PELTATIANames();
        
        protected override void OnStartup(StartupEventArgs e)
        {
            // FileVersion is parsed into a Version below, so it must be a valid version string or
            // construction of FileNames throws before any handler is registered.
            string fileVersion = FileVersionInfo.GetVersionInfo(ResourceAssembly.Location).FileVersion;
            string appVersion = FileVersionInfo.GetVersionInfo(ResourceAssembly.Location).ProductVersion;
            IFileNames fileNames = new FileNames("PELTATIA", new Version(fileVersion), appNames_);
            LogLevelConfigurator logLevelConfigurator = new LogLevelConfigurator(fileNames);
            // Logging is configured before the first log call so the startup message uses the
            // configured level.
            logLevelConfigurator.InitializeLoggingSettings();

            logger.Info(appVersion + " started as GUI application");
            base.OnStartup(e);

            // These handlers are attached after base.OnStartup, so an exception thrown earlier in
            // this method does not reach them.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;
            DispatcherUnhandledException += AppDispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException += TaskSchedulerUnobservedTaskException;
            System.Windows.Forms.Application.ThreadException += WinFormApplicationThreadException;

            logger.Trace("Added last resort exception handlers");

            ParameterMapLoader parameterMapLoader = new ParameterMapLoader(fileNames.InstallationConfigFilesPath);
            BootstrapParameterLoaderFactory bootstrapParameterLoaderFactory = new BootstrapParameterLoaderFactory(parameterMapLoader);

            IPortWatcher portWatcher;
            // The --enable-file-nfc switch replaces the USB port watcher with a file-based NFC
            // one, and it applies in both GUI and command-line modes.
            if (e.Args.Contains("--enable-file-nfc"))
            {
                portWatcher = new PortWatcherNFCFileDouble(bootstrapParameterLoaderFactory);
            }
            else
            {
                portWatcher = new PortWatcher(
                    new USBWatcher(),
                    new ElvotraTagFactory(new STBootstrapperFactory(bootstrapParameterLoaderFactory))
                );
            }

            IDispatcher dispatcher = new ApplicationDispatcher(Application.Current);
            FileObjectStore fileObjectStore = new FileObjectStore(fileNames);
            Updater updater = new Updater(fileNames, dispatcher, appNames_, new UpdateInquirer(fileNames, appNames_));

            WindowFactory windowFactory = new WindowFactory();
            
            FileObjectDependentFactory fileObjectDependentFactory = new FileObjectDependentFactory(parameterMapLoader);

            Parser ioParser = new Parser();

            DaliCurrentDriverOutputStatusProvider daliCurrentDriverOutputStatusProvider = new DaliCurrentDriverOutputStatusProvider();
            ConfigToHistogramMapper configToHistogramMapper = new ConfigToHistogramMapper(
                new HistogramRenderer(
                    new DriverHistogramPlotGenerator(),
                    new BitmapConverter()
                )
            );

            BufferWriteOptimizer bufferWriteOptimizer = new BufferWriteOptimizer(4);
            DriverModeFinder driverModeFinder = new DriverModeFinder();
            AvailableModeCalculator availableModeCalculator = new AvailableModeCalculator();
            PELTATIAFileObjectDependentFactory peltatiaFileObjectDependentFactory = new PELTATIAFileObjectDependentFactory();

            // Any argument other than --enable-file-nfc runs the command line with these objects;
            // no window opens and the program ends with the job's return code.
            string[] commandLineArgs = e.Args.Where(arg => arg != "--enable-file-nfc").ToArray();
            // With no remaining arguments, control falls through to the GUI path.
            if (commandLineArgs.Length > 0)
            {
                // The returned value records whether the console was allocated here, so only that
                // console is freed later.
                bool selfAllocatedConsole = OpenConsole();
                ColoredConsole console = new ColoredConsole();
                ParseProgramArgs.ParseArgResult parsedArgs = new ParseProgramArgs(console).ParseArg(commandLineArgs);
                ProgramReturnCodes result = parsedArgs.errorCode;
                // Branches are checked in order: an update check wins over patching, and patching
                // wins over upload. A parse error skips all three, and its error code becomes the
                // exit code.
                if (result == ProgramReturnCodes.SUCCESS && parsedArgs.checkForUpdates)
                {
                    result = (ProgramReturnCodes)updater.CheckForUpdates();
                }
                else if (result == ProgramReturnCodes.SUCCESS && parsedArgs.modifyConfigWithFileName != null)
                {
                    // A composite of setters, one for each control kind, that ConfigPatcher uses
                    // to apply patch values.
                    var controlChanger = new AllControlChanger(new DropdownChanger(), new TableIntegerChanger(), new FloatSetter(), new IntegerSetter(), new CheckboxClicker());
                    // The output file name is derived from the explicit output name, the input
                    // file and the patch file.
                    result = new CommandLineConfigPatcherRunner(console,
                        new ConfigPatcher(console, controlChanger, new PatchingTargetGenerator()),
                        driverModeFinder,
                        new FileLoader(parsedArgs.fileName, parsedArgs.modifyConfigWithFileName, fileObjectStore, fileObjectDependentFactory, peltatiaFileObjectDependentFactory, ioParser, console),
                        new ConfigurationFileWriter(OutputConfigFileNamer.GetName(parsedArgs.modifyConfigOutputFileName, parsedArgs.fileName, parsedArgs.modifyConfigWithFileName), console)
                    ).ProcessConfig();
                }
                else if (result == ProgramReturnCodes.SUCCESS)
                {
                    // Upload is the default job when parsing succeeded and neither update nor
                    // patching was requested.
                    result = new CommandLineUpload(portWatcher, ioParser, fileObjectStore, fileObjectDependentFactory, parameterMapLoader, console).CommandLineApp(parsedArgs);
                }
                ShutdownConsole(selfAllocatedConsole, result);
                // Returning here means no view model or window is created in command-line mode.
                return;
            }

            // The creator is built on the calling thread, while creating and showing the window is
            // marshalled through the dispatcher to the UI thread. ShowDialog makes the about
            // window modal.
            Action aboutAction = new Action(() => {
                AboutWindowCreator windowCreator = new AboutWindowCreator(appNames_.AppName, Assembly.GetExecutingAssembly());
                dispatcher.Dispatch(new Action(() =>
                {
                    Window aboutWindow = windowCreator.Create();
                    aboutWindow.ShowDialog();
                }));
            });

            logger.Trace("All objects for MainWindowVM constructed succesfully");

            MainWindowViewModel mainWindowViewModel = new MainWindowViewModel(
                dispatcher,
                fileObjectStore,
                portWatcher,
                ioParser,
                updater,
                windowFactory,
                fileObjectDependentFactory,
                peltatiaFileObjectDependentFactory,
                logLevelConfigurator,
                appNames_,
                parameterMapLoader,
                bufferWriteOptimizer,
                daliCurrentDriverOutputStatusProvider,
                configToHistogramMapper,
                aboutAction,
                driverModeFinder,
                availableModeCalculator,
                appVersion
            );

            MainWindow mainWindow = new MainWindow()
            {
                DataContext = mainWindowViewModel
            };

            // The parent is set before Show so that windows created later through the factory have
            // an owner.
            windowFactory.ParentWindow = mainWindow;

            mainWindow.Show();
        }

        /// <summary>
        /// Calling Shutdown after base.OnExit flushes buffered log entries before the process ends.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            NLog.LogManager.Shutdown();
        }

        private static bool OpenConsole()
        {
            // Attaching fails when there is no parent console, for example when launched from
            // Explorer, and only then is a new console allocated.
            bool attachedConsole = AttachConsole(-1);
            bool self_allocated_console = false;

            if (!attachedConsole && AllocConsole())
            {
                self_allocated_console = true;
            }
            // Returns false when attaching succeeded or allocation failed, so FreeConsole is
            // skipped in both cases.
            return self_allocated_console;
        }

        private static void ShutdownConsole(bool self_allocated_console, ProgramReturnCodes result)
        {
            if (self_allocated_console)
            {
                FreeConsole();
            }
            // The return code becomes the process exit code.
            Application.Current.Shutdown((int)result);
        }

        private void AppDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            logger.Error(e.Exception);
            // Marking the exception as handled keeps the application running after a UI-thread
            // exception; it is only logged.
            e.Handled = true;
        }

        private void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, in which case this is null and the log
            // entry carries no exception.
            Exception exceptionObject = e.ExceptionObject as Exception;
            logger.Error(exceptionObject);
            // The runtime ends the process after this handler, so logs are flushed before the
            // blocking message box is shown.
            if (e.IsTerminating)
            {
                NLog.LogManager.Shutdown();
                MessageBox.Show("A fatal error was encountered, and " + appNames_.AppName + " must now shut down.");
            }
        }

        private void TaskSchedulerUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            logger.Error(e.Exception);
            // Marking the exception observed stops the runtime from escalating it once it has been
            // logged.
            e.SetObserved();
        }

        private void WinFormApplicationThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            // Exceptions from Windows Forms threads are logged only, with no further handling.
            logger.Error(e.Exception);
        }

    }
}
