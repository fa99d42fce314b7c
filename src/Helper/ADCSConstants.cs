/*
 * Holds the fixed texts and names the installer works with. Step names head each printed result
 * line and are followed by one of the success or error messages. The rest are the IIS site and
 * pool, port, login, database and file names.
 */
namespace ADCS.Helper
{
/// <summary>
/// Step names, messages and names used by the installer
/// </summary>
    internal static class ADCSConstants
    {
        //Step names (RollbackSteps switches on them)
        public const string DownloadFile = "Downloading file.";
        public const string ExtractFile = "Extracting file.";
        /// <summary>
        /// The tests match printed lines such as "Creating database. Error occurred while creating
        /// database." exactly, so rewording a step name or message here breaks those assertions.
        /// </summary>
        public const string Database = "Creating database.";
        public const string DatabaseUpdate = "Updating database.";
        /// <summary>
        /// JobTests checks that this text is absent after a failed database update, which shows
        /// that the update loop stopped before this step.
        /// </summary>
        public const string ConnctionString = "Updating connection string.";
        public const string AppPoolCreation = "Creating app pool.";
        /// <summary>
        /// Unlike the others, this step name has no closing period. The printed failure therefore
        /// reads "Creating website Error occurred while creating website.", which is the exact text
        /// JobTests expects.
        /// </summary>
        public const string WebsiteCreation = "Creating website";

        //Messages
        public const string DownloadFileSuccess = "Success: File downloaded successfully.";
        public const string DownloadFileError = "Error occurred while downloading file.";
        public const string ExtractFileSuccess = "Success: File extracted successfully.";
        public const string ExtractFileError = "Error occurred while extracting file.";
        public const string DatabaseSuccess = "Success: Database created successfully.";
        public const string DatabaseError = "Error occurred while creating database.";
        public const string DatabaseUpdateSuccess = "Success: Database updated successfully.";
        public const string DatabaseUpdateError = "Error occurred while updating database.";
        public const string ConnctionStringSuccess = "Success: Connection string updated successfully.";
        public const string ConnctionStringError = "Error occurred while updating connection string.";
        public const string AppPoolSuccess = "Success: App pool created successfully.";
        public const string AppPoolError = "Error occurred while creating app pool.";
        public const string WebsiteSuccess = "Success: Website created successfully.";
        public const string WebsiteError = "Error occurred while creating website.";

        //Names
        public const string WebsiteName = "ADConnect";
        public const string AppPoolName = "ADConnectPool";
        /// <summary>
        /// Matches the ":8080:" binding that JobTests gives the site it creates first, so that the
        /// website step fails.
        /// </summary>
        public const int AppPort = 8080;
        /// <summary>
        /// When the chosen database name is taken, JobTests expects this login with the database's
        /// number appended, for example ADCSUser2 for Taken2.
        /// </summary>
        public const string DbUsername = "ADCSUser";
        public const string DatabaseName = "DatabaseName";
        public const string DownloadFileName = @"\ADCS.zip";
        /// <summary>
        /// JobTests expects this folder under the install path to be gone once an update has
        /// finished.
        /// </summary>
        public const string AppBackupFolder = @"\ADCS Backup";
    }
}
