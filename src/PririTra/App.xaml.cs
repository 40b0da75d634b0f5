/*
 * Runs at application startup to choose a folder for capture and log files, build the shared
 * logger there from configuration settings, and then create and show the main window. The chosen
 * folder and the logger are published through the static fields so other classes can use them,
 * such as SettingsUploader's constructor. Both are set before MainWindow is created.
 */
using HWTCLib;
using System;
using System.Configuration;
using System.Windows;

namespace PririTra
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Assigned in Application_Startup. SettingsUploader binds its Log method at construction,
        /// so it has to be set before any uploader is created.
        /// </summary>
        public static LoggerLib.Logger logger = null;
        public static String file_path = String.Empty;
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog fdialog;
            // This local shadows the static App.file_path. The static is only set after the loop
            // has settled on a folder.
            String file_path = String.Empty;

            // Each setting is parsed with no fallback, so a missing or malformed TraceLevel,
            // LogToFile, LogToEventLog or TraceStackLevel entry throws here and startup stops.
            int traceLevel = int.Parse(ConfigurationManager.AppSettings["TraceLevel"]);
            bool logToFile = Boolean.Parse(ConfigurationManager.AppSettings["LogToFile"]);
            bool logToEvent = Boolean.Parse(ConfigurationManager.AppSettings["LogToEventLog"]);
            int traceStackLevel = int.Parse(ConfigurationManager.AppSettings["TraceStackLevel"]);
            String path = ConfigurationManager.AppSettings["LogPath"];
            if (String.IsNullOrEmpty(path))
            {
                path = "c:\\ZendaFen_loggings";
            }


            bool found = true;
            // Repeats until a usable folder exists. OK takes the picked folder and creates it if
            // absent, with no catch around that. Cancel falls back to the configured or default
            // path, and loops again only if that folder can't be created or accessed.
            while (found)
            {
                fdialog = new System.Windows.Forms.FolderBrowserDialog();
                fdialog.Description = "Select a folder to place capture files.";
                fdialog.SelectedPath = path;
                System.Windows.Forms.DialogResult result = fdialog.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    file_path = fdialog.SelectedPath;
                    if (System.IO.Directory.Exists(file_path))
                    {
                        found = false;
                    }
                    else
                    {
                        System.IO.Directory.CreateDirectory(file_path);
                        found = false;
                    }
                }
                else
                {

                    file_path = path;
                    try
                    {
                        if (!System.IO.Directory.Exists(file_path))
                        {
                            System.IO.Directory.CreateDirectory(file_path);
                        }
                        found = false;
                    }
                    catch
                    {
                        System.Windows.Forms.MessageBox.Show(String.Format("Failed to create/access logging folder {0}. Select another.", file_path));
                        found = true;
                    }
                }
            }

            logger = new LoggerLib.Logger(file_path + "//hwtc_log_status.txt", 10u, 104857600u, "PririTra", traceLevel, logToFile, logToEvent, false, traceStackLevel);
            App.file_path = file_path;

            MainWindow wnd = new MainWindow();
            UIService.Current.SetMainWindow(wnd);
            wnd.Show();
            wnd.Activate();
        }
    }
}
