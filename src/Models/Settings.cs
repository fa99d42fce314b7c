/*
 * Maps settings.xml for XmlSerializer: a Settings root with CurrentVersion and repeated DbScripts
 * elements. Each element gives a script name as its text and a version as an attribute.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ADCS.Models
{
    public class Settings
    {
        [XmlRoot(ElementName = "DbScripts")]
        public class DbScripts
        {
            [XmlAttribute(AttributeName = "ProductVersion")]
            public string ProductVersion { get; set; }
            /// <summary>
            /// Script file name without .sql, looked up under Settings\Scripts.
            /// </summary>
            [XmlText]
            public string Text { get; set; }
        }

        [XmlRoot(ElementName = "Settings")]
        public class Setting
        {
            [XmlElement(ElementName = "CurrentVersion")]
            public string CurrentVersion { get; set; }
            [XmlElement(ElementName = "DbScripts")]
            public List<DbScripts> DbScripts { get; set; }
        }
    }

}
