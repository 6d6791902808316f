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
        /// Shows the privacy policy in the pop-up in the given language, the default one when none
        /// is given; each language's text is the PrivacyPolicyText_ entry of its key.
        /// </summary>
        public static void SetPrivacyPolicy(PrivacyPolicyPopUp popUp, string language = null)
        {
            if (popUp == null)
            {
                return;
            }

            language ??= DefaultLanguage.ToString();
            popUp.Language = XmlLanguage.GetLanguage(language);
            popUp.PrivacyPolicyText.Text = ResourceLoader.GetStringResource("PrivacyPolicyText_" + language);
        }
    }
}
