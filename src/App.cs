/*
 * Loads localized text, then reports unhandled exceptions in message boxes. Exceptions on the UI
 * thread are shown and marked handled, while exceptions reaching the app domain are only shown.
 */
using System.Windows;
using System.Windows.Threading;
using PhotoDriveViewer.Localization;

namespace PhotoDriveViewer
{
    public partial class App : Application
    {
        public App()
        {
            // Initializing Loc first ensures both handlers can read localized strings.
            Loc.Initialize();
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        }

        private static void OnDispatcherUnhandledException(object sender,
            DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(
                Loc.Format("error.app", e.Exception.GetType().Name, e.Exception.Message, e.Exception.StackTrace),
                Loc.Text("app.name"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps WPF from ending the process after the dialog
            // closes.
            e.Handled = true;
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is not always an Exception, and those cases get no dialog.
            if (e.ExceptionObject is not Exception ex) return;
            MessageBox.Show(
                Loc.Format("error.fatal", ex.GetType().Name, ex.Message, ex.StackTrace),
                Loc.Text("app.name"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
