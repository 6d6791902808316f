namespace PrintPreferenceApplication.Model
{
    /// <summary>
    /// An open-source library the program uses.
    /// </summary>
    public class OssInformationModel
    {
        public string LibraryName { get; set; }

        public string License { get; set; }

        public string Url { get; set; }
    }
}
