namespace Utils
{
    /// <summary>
    /// App supported languages.
    /// </summary>
    public enum Languages
    {
        /// <summary>
        /// Japanese.
        /// </summary>
        ja,

        /// <summary>
        /// English.
        /// </summary>
        en,

        /// <summary>
        /// German.
        /// </summary>
        de,

        /// <summary>
        /// French.
        /// </summary>
        fr,

        /// <summary>
        /// Spanish.
        /// </summary>
        es,

        /// <summary>
        /// Traditional chinese.
        /// </summary>
        zht,

        /// <summary>
        /// Korean.
        /// </summary>
        ko,

        /// <summary>
        /// Simplified chinese.
        /// </summary>
        ezh,

        /// <summary>
        /// Portuguese.
        /// </summary>
        pt,

        /// <summary>
        /// Italian.
        /// </summary>
        it,
    }
}
