using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Xml.Serialization;
using ADCS.Models;

namespace ADCS.Helper
{
    internal class ServiceHelper
    {
        /// <summary>
        /// Reads the latest app record from the update service; null when it cannot be read
        /// </summary>
        public ServerApps GetAdcsInfo()
        {
            try
            {
                using (var client = new WebClient())
                using (var reader = new StringReader(client.DownloadString(ConfigurationManager.AppSettings["AdcsServiceUrl"])))
                {
                    return (ServerApps) new XmlSerializer(typeof(ServerApps)).Deserialize(reader);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
