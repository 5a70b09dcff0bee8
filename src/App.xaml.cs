using System.Windows;
using System.Windows.Threading;

namespace SPICE3PowerCalibrator
{
    public partial class App : Application
    {
        // The window throws on a bad file or a repeated target; show the error and go on
        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            string message = e.Exception.Message;
            if (e.Exception.InnerException != null)
            {
                message += e.Exception.InnerException.Message;
            }
            MessageBox.Show(message, "Error");
            e.Handled = true;
        }
    }
}
