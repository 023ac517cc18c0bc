/*
 * Starts the application by fixing the language to English, checking that devices.json,
 * Newtonsoft.Json.dll and languages.json exist in the working directory, and only then creating
 * the AppModel. When launched with arguments, it attaches to the parent console, passes the
 * arguments to the model, prints a message for the returned status and exits with that status as
 * the process exit code. On exit the model is finished, but only if it was created.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Windows;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.IO.Pipes;

namespace SolnoTia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public AppModel Model { get; set; }


        public App()
        {
            Util.Language = "en";

            if (!File.Exists("devices.json"))
            {
                Console.WriteLine("File not found: devices.json");
                // Shutdown only queues the exit, so return is needed to skip building the model;
                // Model then stays null. Exit code 2 is the command line's "file not found".
                Application.Current.Shutdown(DaliLibrary.ERROR_FILE_NOT_FOUND);
                return;
            }

            // The file names are relative, so all three checks resolve against the current working
            // directory rather than the executable's folder.
            if (!File.Exists("Newtonsoft.Json.dll"))
            {
                Console.WriteLine("File not found: Newtonsoft.Json.dll");
                Application.Current.Shutdown(DaliLibrary.ERROR_FILE_NOT_FOUND);
                return;
            }

            if (!File.Exists("languages.json"))
            {
                Console.WriteLine("File not found: languages.json");
                Application.Current.Shutdown(DaliLibrary.ERROR_FILE_NOT_FOUND);
                return;
            }

            Model = new AppModel();
        }


        [DllImport("Kernel32.dll")]
        private static extern bool AllocConsole();

        /// <summary>
        /// Win32 AttachConsole connects this GUI process to an existing console so that
        /// Console.WriteLine output becomes visible.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern bool AttachConsole(int processID);

        ~App()
        {
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Any argument at all selects command-line mode; without arguments the method returns
            // having done nothing here.
            if (e.Args.Length > 0)
            {
                // -1 is ATTACH_PARENT_PROCESS, the console of the shell that launched the app; the
                // return value is ignored, so output is simply lost when there is no parent
                // console.
                AttachConsole(-1);
                // A failed startup file check has already shut down with code 2, and WPF then
                // skips OnStartup, so Model is set here.
                int status = Model.CommandLine(e.Args);

                // The switch only chooses the text to print; a status with no case falls to the
                // default message but is still used unchanged as the exit code.
                switch (status)
                {
                    case DaliLibrary.ERROR_SUCCESS:
                        Console.WriteLine("SUCCESS!");
                        break;
                    case DaliLibrary.ERROR_DALI_BUS_EMPTY:
                        Console.WriteLine("Error: Dali bus empty!");
                        break;
                    case DaliLibrary.ERROR_UNKNOWN:
                        Console.WriteLine("Error: Unknown error!");
                        break;
                    case DaliLibrary.ERROR_VERIFY_FAILED:
                        Console.WriteLine("Error: Verify failed!");
                        break;
                    case DaliLibrary.ERROR_PORT_NOT_AVAILABLE:
                        Console.WriteLine("Error: Port not available!");
                        break;
                    case DaliLibrary.ERROR_DEVICE_NOT_COMPATIBLE:
                        Console.WriteLine("Error: Device not compatible!");
                        break;
                    case DaliLibrary.ERROR_NO_RESPONSE:
                        Console.WriteLine("Error: No response!");
                        break;
                    case DaliLibrary.ERROR_MULTIPLE_RESPONSE:
                        Console.WriteLine("Error: Multiple response!");
                        break;
                    case DaliLibrary.ERROR_ILLEGAL_ARGUMENT:
                        Console.WriteLine("Error: Illegal argument!");
                        break;
                    case DaliLibrary.ERROR_ILLEGAL_CONFIGURATION_FILE:
                        Console.WriteLine("Error: Illegal configuration file!");
                        break;
                    case DaliLibrary.ERROR_FILE_NOT_FOUND:
                        Console.WriteLine("Error: File not found!");
                        break;
                    default:
                        Console.WriteLine("Error: UNKNOWN ERROR CODE");
                        break;
                }
                // Passing the raw status lets calling scripts branch on the exit code, with the
                // success code reported as success.
                Application.Current.Shutdown(status);
                return;
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            // Model stays null when a startup file check failed, so the null test keeps Finish
            // from running on a model that was never built.
            if (Model != null) Model.Finish();
        }
    }
}
