/*
 * Holds the region code, user id and log-collection flag that ConfigManager reads and writes as
 * its own XML file, separate from the app settings.
 */
namespace Utils
{
    [System.Xml.Serialization.XmlRoot("teltetroRegionConfig")]
    public class RegionConfigData
    {
        [System.Xml.Serialization.XmlElement("region")]
        public string Region { set; get; }
        [System.Xml.Serialization.XmlElement("userid")]
        public string UserId { set; get; }

        [System.Xml.Serialization.XmlElement("logcollection")]
        public bool IsLogCollection { set; get; }
    }
}
