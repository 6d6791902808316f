using Utils;

namespace PrintPreferenceApplication.Resources
{
    /// <summary>
    /// A language the privacy policy can be shown in.
    /// </summary>
    public class SupportingLanguages
    {
        public SupportingLanguages(Languages key, string name)
        {
            Key = key;
            Name = name;
        }

        public Languages Key { get; }

        public string Name { get; }

        public override string ToString()
        {
            return Name;
        }
    }
}
