using System.Diagnostics;
using System.Threading.Tasks;

namespace PrintPreferenceApplication.Utils
{
    /// <summary>
    /// Opens links in the default browser.
    /// </summary>
    public static class HyperLinkControl
    {
        /// <summary>
        /// Throws when the link cannot be opened.
        /// </summary>
        public static Task OpenLink(string url)
        {
            return Task.Run(() =>
            {
                Logger.RalvaVo.Info($"Opening {url}");
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            });
        }
    }
}
