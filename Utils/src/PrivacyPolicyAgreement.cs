namespace Utils
{
    /// <summary>
    /// PrivacyPolicyAgreement constant.
    /// </summary>
    public enum PrivacyPolicyAgreement
    {
        /// <summary>
        /// Agreed on privacy policy.
        /// </summary>
        Agreed,

        /// <summary>
        /// Not agree on privacy policy.
        /// </summary>
        Disagreed,
    }
}
