/*
 * Logs three kinds of otherwise unhandled exceptions. Initialize attaches one handler each to the
 * app domain, the WPF dispatcher and the task scheduler, and each handler writes one error line
 * through Logger.RalvaVo. No handler marks its exception handled or observed, so the default
 * handling follows the log.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace PrintPreferenceApplication.TeltetroExceptions
{
    /// <summary>
    /// Logs the exceptions that nothing else caught.
    /// </summary>
    public static class GlobalExceptionHandler
    {
        public static void Initialize()
        {
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            // Application.Current must already exist, so Initialize runs after the WPF application
            // is created; a second call attaches every handler again.
            Application.Current.DispatcherUnhandledException += OnDispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.RalvaVo.Error($"Unhandled exception: {e.ExceptionObject}");
        }

        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Logger.RalvaVo.Error($"Unhandled exception on the UI thread: {e.Exception}");
        }

        private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Logger.RalvaVo.Error($"Unobserved task exception: {e.Exception}");
        }
    }
}
