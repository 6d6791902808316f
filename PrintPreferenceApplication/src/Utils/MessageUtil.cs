/*
 * Shows a one-button notice box titled with the notice text from resources, tied to a window when
 * one is given.
 */
using System.Windows;

namespace PrintPreferenceApplication.Utils
{
    /// <summary>
    /// Shows a message box over a window.
    /// </summary>
    public static class MessageUtil
    {
        public static void ShowMessage(string message, Window owner)
        {
            string title = Resources.ResourceLoader.GetStringResource("MessageBoxTitleNotice");
            // A null owner takes the overload without a window instead of passing null to the
            // owner overload.
            if (owner == null)
            {
                MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
    }
}
