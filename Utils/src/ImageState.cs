namespace Utils
{
    /// <summary>
    /// ImageState constant.
    /// </summary>
    public enum ImageState
    {
        /// <summary>
        /// Image is loadeing.
        /// </summary>
        ImageLoading,

        /// <summary>
        /// Image is ready.
        /// </summary>
        ImageReady,

        /// <summary>
        /// Image is invalid.
        /// </summary>
        InvalidImage,
    }
}
