namespace Logger
{
    /// <summary>
    /// enum to hold the regions
    /// </summary>
    public enum Regions
    {
        /// <summary>
        /// The comments give the implicit numeric values, which change if members are reordered.
        /// </summary>
        europe, //europe = 0
        us,  //us = 1
        china, //china = 2
        others // others = 3
    }
}
