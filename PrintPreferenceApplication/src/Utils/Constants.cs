/*
 * Display names of the supported languages, each written in that language itself. Being const,
 * these values are copied into any assembly that uses them, so a changed name needs those
 * assemblies rebuilt.
 */
namespace PrintPreferenceApplication.Utils
{
    /// <summary>
    /// The names of the supported languages, each in its own language.
    /// </summary>
    public static class Constants
    {
        public const string s_Japanese = "日本語";
        public const string s_English = "English";
        public const string s_German = "Deutsch";
        public const string s_French = "Français";
        public const string s_Spanish = "Español";
        public const string s_ChineseTraditional = "繁體中文";
        public const string s_Korean = "한국어";
        public const string s_EnglishChinese = "English (简体中文)";
        public const string s_Portuguese = "Português";
        public const string s_Italian = "Italiano";
    }
}
