using System.Resources;

namespace PrintPreferenceApplication.Resources
{
    /// <summary>
    /// Reads the program's strings from Strings.resx.
    /// </summary>
    public static class ResourceLoader
    {
        private static readonly ResourceManager s_resourceManager =
            new ResourceManager("PrintPreferenceApplication.Resources.Strings", typeof(ResourceLoader).Assembly);

        /// <summary>
        /// The string of a key; the key itself when there is none, so a missing string shows up.
        /// </summary>
        public static string GetStringResource(string key)
        {
            string value = s_resourceManager.GetString(key);
            if (value == null)
            {
                Logger.RalvaVo.Warn($"No string resource for {key}");
                return key;
            }
            return value;
        }
    }
}
