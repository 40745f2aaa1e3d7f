/*
 * Starts the server executable from the Server folder and hides its window, waits, then starts the
 * client from the Client folder and minimizes the server window, found by title. Fixed sleeps set
 * the timing rather than any readiness check.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;

namespace ConfiguratorStarter
{
    class Program
    {
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, uint nCmdShow);

        [DllImport("user32.dll")]
        public static extern IntPtr FindWindow(string className, string windowTitle);

        static void Main(string[] args)
        {
            //start server
            var serverStartParams = new ProcessStartInfo();

            // The paths here are relative, so the starter has to run from the folder that holds
            // Server and Client.
            serverStartParams.UseShellExecute = false;

            serverStartParams.FileName = "Server\\RaldevexConfiguratorServer.exe";
            serverStartParams.WorkingDirectory = "Server\\";

            var serverProcess = Process.Start(serverStartParams);

            // Waiting for input idle lets the main window exist before its handle is read.
            serverProcess.WaitForInputIdle();
            Thread.Sleep(200);

            // A show command of 0 is SW_HIDE.
            ShowWindow(serverProcess.MainWindowHandle, 0);
            ShowWindow(serverProcess.MainWindowHandle, 0);

            Thread.Sleep(1700);

            // start client
            var clientStartParams = new ProcessStartInfo();

            clientStartParams.UseShellExecute = false;

            clientStartParams.FileName = "Client\\RaldevexConfiguratorClient.exe";
            clientStartParams.WorkingDirectory = "Client\\";

            var clientProcess = Process.Start(clientStartParams);
            Thread.Sleep(1000);
            // The show command 6 is SW_MINIMIZE. The server window is found by its title.
            ShowWindow(FindWindow(null, "RaldevexConfiguratorServer"), 6);
        }

        
    }
}
