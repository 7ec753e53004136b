namespace PhotoDriveViewer
{
    public partial class App : global::System.Windows.Application
    {
        public App()
        {
            PhotoDriveViewer.Localization.Loc.Initialize();
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            global::System.AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        }

        private static void OnDispatcherUnhandledException(object sender,
            System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            System.Windows.MessageBox.Show(
                PhotoDriveViewer.Localization.Loc.Format("error.app", e.Exception.GetType().Name, e.Exception.Message, e.Exception.StackTrace),
                PhotoDriveViewer.Localization.Loc.Text("app.name"),
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            e.Handled = true;
        }

        private static void OnUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is not System.Exception ex) return;
            System.Windows.MessageBox.Show(
                PhotoDriveViewer.Localization.Loc.Format("error.fatal", ex.GetType().Name, ex.Message, ex.StackTrace),
                PhotoDriveViewer.Localization.Loc.Text("app.name"),
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }
}
