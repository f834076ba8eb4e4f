/*
 * Starts the WPF app: a first argument of "-log" turns on developer logging, then a process-name
 * check decides whether to show an error dialog and return or to run normally. A normal run builds
 * the App, opens the splash window on its own STA thread and then enters the main loop through
 * Run.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Threading;

using System.Diagnostics;
using System.Windows.Interop;


namespace VSPManager
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {

        [STAThread]
        private static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                if (args[0] == "-log")
                    KUtilities.Logger.EnableTelvilorLog = true;
            }

            // The count includes this process, so more than one means another instance with the
            // same name exists.
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                KMessageBox message = new KMessageBox(KMessageBox.DialogType.OK, "ERROR",
                                            "Virtual Serial Port Manager application is already running.", KMessageBox.IconType.ERROR, null);
                writeToTelvilorLog("Main(...) : Found a running instance of the program.");
                message.ShowDialog();
            }
            else
            {
                
                writeToTelvilorLog("Main(...) : no other instances were found.");

                var app = new App();
                app.InitializeComponent();
                writeToTelvilorLog("Main(...) : initialized components.");

                // WPF windows need an STA thread, and ShowDialog blocks this one, leaving the main
                // thread free for app.Run.
                Thread thread = new Thread(() => new mySplash().ShowDialog());
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();

                writeToTelvilorLog("Main(...) : starting main process, which runs the main window.");
                app.Run();
            }

        }

        /// <summary>
        /// Writes only while the developer flag is on, which Main sets for "-log".
        /// </summary>
        private static void writeToTelvilorLog(string message)
        {
            if (KUtilities.Logger.EnableTelvilorLog)
                KUtilities.Logger.Log(message);
        }

    }


}
