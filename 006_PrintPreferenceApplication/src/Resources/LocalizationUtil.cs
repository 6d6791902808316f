using System.Windows;
using System.Windows.Markup;
using PrintPreferenceApplication.View;
using Utils;

namespace PrintPreferenceApplication.Resources
{
    /// <summary>
    /// Applies the language of the program's strings to its windows and texts.
    /// </summary>
    public static class LocalizationUtil
    {
        /// <summary>
        /// The language of Strings.resx.
        /// </summary>
        private const Languages DefaultLanguage = Languages.en;

        public static void SetDefaultLanguage(FrameworkElement element)
        {
            element.Language = XmlLanguage.GetLanguage(DefaultLanguage.ToString());
        }

        /// <summary>
        /// Shows the privacy policy in the pop-up. The policy is written in the default language.
        /// </summary>
        public static void SetPrivacyPolicy(PrivacyPolicyPopUp popUp, string language = null)
        {
            if (popUp == null)
            {
                return;
            }

            popUp.Language = XmlLanguage.GetLanguage(language ?? DefaultLanguage.ToString());
            popUp.PrivacyPolicyText.Text = ResourceLoader.GetStringResource("PrivacyPolicyText");
        }
    }
}
