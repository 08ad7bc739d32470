/*
 * Routes any exception that escapes the UI dispatcher to the error log instead of letting it end
 * the process.
 */
using PenBatterySettings.Common;
using System.Windows;
using System.Windows.Threading;

namespace PenBatterySettings
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Setting Handled stops WPF from shutting the application down after the exception.
            e.Handled = true;
            ErrorLog.WriteError("Exception in WritePenValuesAsync : " + e.Exception.Message + " " + e.Exception.StackTrace);
        }
    }
}
