/*
 * Runs the configurator server as a tray application and refuses to start a second copy. The
 * application context builds the tray icon and its two-item menu, then creates SettingsForm, whose
 * constructor sets up the server manager; if that constructor throws, the process exits with code
 * 1. The window is shown at start unless a "hide" argument is given. Later the window is reopened
 * from the tray, and exit goes through the form's confirmation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ServerApp
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // No main form is passed, so closing or hiding the settings window does not end the
            // message loop; the process ends only through Environment.Exit.
            Application.Run(new MyCustomApplicationContext());
        }
    }

    public class MyCustomApplicationContext : ApplicationContext
    {
        private NotifyIcon trayIcon;
        private SettingsForm form;

        public MyCustomApplicationContext()
        {
            //Check if procces is already running
            //this program is designed for a single instance
            var currentProcess = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location));
            // The list includes this process, so a second launch sees a count of 2 and quits.
            if (currentProcess.Count() > 1)
            {
                MessageBox.Show("Сервер конфигуратора уже запущен!");
                Environment.Exit(0);
                return;
            }

            // Initialize Tray Icon
            trayIcon = new NotifyIcon()
            {
                Icon = Properties.Resources.Icon,
                ContextMenu = new ContextMenu(new MenuItem[] {
                    new MenuItem("Развернуть", Show),
                    new MenuItem("Выход", Exit)
                }),
                Visible = true
            };

            trayIcon.MouseDoubleClick += new MouseEventHandler(TrayIcon_MouseDoubleClick);

            try
            {
                // The form's constructor throws, for example, when the host has no IPv4 address.
                form = new SettingsForm(trayIcon);
            }
            catch (Exception ex)
            {
                // Без окна настроек сервер не работает: причина показывается, и программа завершается
                trayIcon.Visible = false;
                MessageBox.Show("Не удалось запустить сервер конфигуратора: " + ex.Message);
                Environment.Exit(1);
            }

            bool needShow = true;
            var argsCount = Environment.GetCommandLineArgs();
            // Index 0 is the program path, so the scan starts at the first real argument; after
            // Trim and ToLower, " HIDE" also matches.
            for (int i = 1; i < argsCount.Length; i++)
            {
                if (argsCount[i].Trim().ToLower() == "hide")
                {
                    needShow = false;
                    break;
                }
            }
            if (needShow)
            { 
                form.Show(); 
            }
            
        }

        private void TrayIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            ShowApp();
        }

        void Exit(object sender, EventArgs e)
        {
          // The icon is hidden while the confirmation is open. A Yes ends the process inside
          // ShowExitConfirm, so the icon comes back only on No.
          trayIcon.Visible = false;
            if (!form.ShowExitConfirm())
            {
                trayIcon.Visible = true;
            }

        }

        private void Show(object sender, EventArgs e)
        {
            ShowApp();
        }

        private void ShowApp()
        {
            form.Show();

            // Closing the window minimizes and then hides it, so Show alone would bring it back
            // minimized.
            if (form.WindowState == FormWindowState.Minimized)
            {
                form.WindowState = FormWindowState.Normal;
            }
        }
    }
}
