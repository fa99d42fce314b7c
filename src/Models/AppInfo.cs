/*
 * Maps the server's app-information XML for XmlSerializer. The get-adcs root holds a record count
 * and a single record row, and every field of that row is kept as text.
 */
using System.Xml.Serialization;

namespace ADCS.Models
{
    [XmlRoot(ElementName = "get-adcs")]
    public class ServerApps
    {
        [XmlElement(ElementName = "recordcount")]
        public string Recordcount { get; set; }
        [XmlElement(ElementName = "get-adcs-recordrow")]
        public ServerApp App { get; set; }
    }

    [XmlRoot(ElementName = "get-adcs-recordrow")]
    public class ServerApp
    {
        [XmlElement(ElementName = "get-adcs-Id")]
        public string Id { get; set; }
        [XmlElement(ElementName = "get-adcs-Name")]
        public string Name { get; set; }
        [XmlElement(ElementName = "get-adcs-Version")]
        public string Version { get; set; }
        [XmlElement(ElementName = "get-adcs-Category")]
        public string Category { get; set; }
        /// <summary>
        /// Kept as text; UpdateUpdatedDate parses it as a US-format date, month first.
        /// </summary>
        [XmlElement(ElementName = "get-adcs-UpdatedOn")]
        public string UpdatedOn { get; set; }
        /// <summary>
        /// Source URL for both the install download and the update download.
        /// </summary>
        [XmlElement(ElementName = "get-adcs-DownloadLink")]
        public string DownloadLink { get; set; }
        [XmlElement(ElementName = "get-adcs-Size")]
        public string SizeOfApp { get; set; }
        [XmlElement(ElementName = "get-adcs-MinModuleVersion")]
        public string MinModuleVersion { get; set; }

    }
}
