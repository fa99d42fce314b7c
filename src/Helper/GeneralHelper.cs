using System.Data.SqlClient;
using System.IO;
using System.Web.Security;
using System.Xml.Serialization;
using ADCS.Models;
using Microsoft.Web.Administration;

namespace ADCS.Helper
{
    internal class GeneralHelper
    {
        /// <summary>
        /// Checks if an IIS website exists
        /// </summary>
        public bool IsSiteExists(string siteName)
        {
            using (var manager = new ServerManager())
            {
                return manager.Sites[siteName] != null;
            }
        }

        /// <summary>
        /// Checks if an IIS app pool exists
        /// </summary>
        public bool IsAppPoolExists(string appPoolName)
        {
            using (var manager = new ServerManager())
            {
                return manager.ApplicationPools[appPoolName] != null;
            }
        }

        /// <summary>
        /// Checks if a database exists on the server
        /// </summary>
        public bool CheckDatabaseExists(SqlConnectionStringBuilder builder, string dbName)
        {
            using (var connection = new SqlConnection(builder.ConnectionString))
            using (var command = new SqlCommand("SELECT database_id FROM sys.databases WHERE name = @dbName", connection))
            {
                command.Parameters.AddWithValue("@dbName", dbName ?? string.Empty);
                connection.Open();
                return command.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Generates a random password
        /// </summary>
        public string CreatePassword(int length, int numberOfNonAlphanumericCharacters)
        {
            return Membership.GeneratePassword(length, numberOfNonAlphanumericCharacters);
        }

        /// <summary>
        /// Reads the app's settings file
        /// </summary>
        public Settings.Setting ConvertSettingXml(string path)
        {
            using (var reader = new StreamReader(path))
            {
                return (Settings.Setting) new XmlSerializer(typeof(Settings.Setting)).Deserialize(reader);
            }
        }
    }
}
