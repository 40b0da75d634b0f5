/*
 * Keeps one shared reference to the main window and shows error, warning and information message
 * boxes owned by it, running each on the application dispatcher. App sets the window at startup;
 * until then the Show methods do nothing.
 */
using System;
using System.Windows;

namespace PririTra
{
    public class UIService
    {
        private static UIService _current = null;
        private MainWindow _mainWindow;

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public static UIService Current 
        {
            get 
            {
                if (_current == null)
                    _current = new UIService();
                return _current;
            }
        }

        public MainWindow MainWindow
        {
            get { return _mainWindow; }
        }

        public void SetMainWindow(MainWindow wnd)
        {
            _mainWindow = wnd;
        }

        public void ShowError(string message)
        {
            if (_mainWindow != null)
            {
                InvokeOnUI(() => { MessageBox.Show(_mainWindow, message, AppInfo.Current.Title, MessageBoxButton.OK, MessageBoxImage.Error); });
            }
        }

        public void ShowWarning(string message)
        {
            if (_mainWindow != null)
            {
                InvokeOnUI(() => { MessageBox.Show(_mainWindow, message, AppInfo.Current.Title, MessageBoxButton.OK, MessageBoxImage.Warning); });
            }
        }

        public void ShowInfo(string message)
        {
            if (_mainWindow != null)
            {
                InvokeOnUI(() => { MessageBox.Show(_mainWindow, message, AppInfo.Current.Title, MessageBoxButton.OK, MessageBoxImage.Information); });
            }
        }

        /// <summary>
        /// Dispatcher.Invoke runs the action on the UI thread and blocks the caller until it
        /// completes, so a Show call returns only after the box is closed. A null action is
        /// ignored.
        /// </summary>
        public void InvokeOnUI(Action a)
        {
            if (a != null)
                Application.Current.Dispatcher.Invoke(a);
        }
    }
}
