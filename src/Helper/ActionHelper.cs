/*
 * Drives the install, update, rollback and uninstall of a web application on the local machine. It
 * downloads and unpacks a zip package, creates a SQL Server database, login and tables, rewrites
 * the app's Web.Config, and creates or removes the IIS app pool and site. The public dispatchers
 * take a step number (or, for rollback, a list of step results) and run one worker per call, so
 * the caller advances through the steps itself. Every worker writes its outcome into one shared
 * ErrorDto, which the dispatchers return. Database steps store names, credentials and the
 * connection string in OperationEntries, and the later connection-string step reads them back.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Xml;
using ADCS.Models;
using Microsoft.Web.Administration;

namespace ADCS.Helper
{
    internal class ActionHelper
    {
        /// <summary>
        /// Shared with the caller. Workers read the install path and database inputs from it, and
        /// write generated names, passwords and the connection string back into it.
        /// </summary>
        private readonly OperationEntries _operationEntries;
        /// <summary>
        /// The single status object every dispatcher returns, overwritten field by field by each
        /// worker. ExceptionMessage is only ever assigned, so a message from an earlier failure
        /// stays until a later failure replaces it.
        /// </summary>
        private readonly ErrorDto _errorDto;
        private readonly GeneralHelper _generalHelper;

        /// <summary>
        /// The DTO starts as failed, so a dispatcher called with a step number that runs no worker
        /// returns a failure unless an earlier step set success.
        /// </summary>
        public ActionHelper(OperationEntries operationEntries)
        {
            _generalHelper = new GeneralHelper();
            _operationEntries = operationEntries;
            _errorDto = new ErrorDto() {IsSuccess = false};
        }

        /// <summary>
        /// Install Steps 
        /// </summary>
        /// <param name="stepNo"></param>
        /// <returns></returns>
        public ErrorDto InstallSteps(int stepNo)
        {
            // StepName is set before each worker runs. When a worker throws instead of recording
            // its own failure, the catch below returns a DTO that still names the step that
            // failed.
            try
            {
                // Steps run in the order 0 to 5, one per call. Any other number does nothing and
                // returns the DTO as the previous step left it.
                switch (stepNo)
                {
                    //Download File
                    case 0:
                    {
                        _errorDto.StepName = ADCSConstants.DownloadFile;
                        DownloadFile(_operationEntries.InstallPath);
                        break;
                    }
                    //Extract File
                    case 1:
                    {
                        _errorDto.StepName = ADCSConstants.ExtractFile;
                        ExtractFile(_operationEntries.InstallPath);
                        break;
                    }
                    //Database
                    case 2:
                    {
                        _errorDto.StepName = ADCSConstants.Database;
                        CreateDatabase(_operationEntries);
                        break;
                    }
                    //Connection String Update
                    case 3:
                    {
                        // Must follow step 2, because it writes the login and password that
                        // CreateDatabase stored on OperationEntries into Web.Config. Both calls
                        // load and save Web.Config separately. The date update runs last, so its
                        // outcome is what IsSuccess and ErrorDesc show.
                        _errorDto.StepName = ADCSConstants.ConnctionString;
                        UpdateDbConnectionString(_operationEntries);
                        UpdateUpdatedDate(_operationEntries);
                        break;
                    }
                    //App Pool Creation
                    case 4:
                    {
                        // Runs before step 5, which assigns the new site to this pool by name.
                        _errorDto.StepName = ADCSConstants.AppPoolCreation;
                        CreateAppPool();
                        break;
                    }
                    //Website Creation
                    case 5:
                    {
                        _errorDto.StepName = ADCSConstants.WebsiteCreation;
                        CreateWebsite(ADCSConstants.WebsiteName, _operationEntries.InstallPath);
                        break;
                    }
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Only the message is recorded here. IsSuccess and ErrorDesc keep whatever the
                // worker or an earlier step last wrote.
                _errorDto.ExceptionMessage = ex.Message;
                return _errorDto;
            }
            return _errorDto;
        }

        /// <summary>
        /// Update Steps
        /// </summary>
        /// <param name="stepNo"></param>
        /// <returns></returns>
        public ErrorDto UpdateSteps(int stepNo)
        {
            try
            {
                // Mirrors InstallSteps for steps 0 to 3 with update variants: the download keeps
                // the existing folder, the extraction spares backup folders, and the database step
                // runs only the script for the current version. There are no app pool or site
                // steps here, and other numbers do nothing.
                switch (stepNo)
                {
                    //Download File
                    case 0:
                    {
                        _errorDto.StepName = ADCSConstants.DownloadFile;
                        DownloadFileForUpdate(_operationEntries.InstallPath);
                        break;
                    }
                    //Extract File
                    case 1:
                    {
                        _errorDto.StepName = ADCSConstants.ExtractFile;
                        ExtractFileForUpdate(_operationEntries.InstallPath);
                        break;
                    }
                    //Database
                    case 2:
                    {
                        _errorDto.StepName = ADCSConstants.DatabaseUpdate;
                        UpdateDatabase(_operationEntries);
                        break;
                    }
                    //Connection String Update
                    case 3:
                    {
                        _errorDto.StepName = ADCSConstants.ConnctionString;
                        // In this flow the credentials come from UpdateDatabase, which copies them
                        // out of the existing connection string, so step 2 must run first.
                        UpdateDbConnectionString(_operationEntries);
                        UpdateUpdatedDate(_operationEntries);
                        break;
                    }
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                _errorDto.ExceptionMessage = ex.Message;
                return _errorDto;
            }
            return _errorDto;
        }

        /// <summary>
        /// Rollback Steps
        /// </summary>
        /// <param name="unInstallSteps"></param>
        /// <returns></returns>
        public ErrorDto RollbackSteps(List<ErrorDto> unInstallSteps)
        {
            try
            {
                // Entries are undone in the order the list gives them. An entry for the extraction
                // or connection-string step matches no case and is skipped. The folder removal for
                // the download entry deletes the whole InstallPath, including the extracted files
                // and Web.Config.
                foreach (var unInstallStep in unInstallSteps)
                {
                    // Matching is on StepName, so only DTOs whose StepName holds one of these
                    // constants trigger an undo.
                    switch (unInstallStep.StepName)
                    {
                        //Download File
                        case ADCSConstants.DownloadFile:
                        {
                            RemoveWebFolder(_operationEntries);
                            break;
                        }
                        //Website Creation
                        case ADCSConstants.WebsiteCreation:
                        {
                            RemoveWebsite(ADCSConstants.WebsiteName, _operationEntries.InstallPath);
                            break;
                        }
                        //App Pool Creation
                        case ADCSConstants.AppPoolCreation:
                        {
                            RemoveAppPool();
                            break;
                        }
                        //Database
                        case ADCSConstants.Database:
                        {
                            // The database to drop comes from OperationEntries.ConnectionString,
                            // which CreateDatabase sets only after CREATE DATABASE succeeds.
                            // RemoveDatabase catches only SqlException, so a malformed connection
                            // string throws to the catch below and the remaining entries are not
                            // processed.
                            RemoveDatabase(_operationEntries);
                            // The returned DTO is labelled as the database step. Other rollback
                            // cases leave StepName as the last step set it.
                            _errorDto.StepName = ADCSConstants.Database;
                            break;
                        }
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                _errorDto.ExceptionMessage = ex.Message;
                return _errorDto;
            }
            return _errorDto;
        }

        /// <summary>
        /// Uninstall Steps
        /// </summary>
        /// <param name="stepNo"></param>
        /// <returns></returns>
        public ErrorDto UninstallApplication(int stepNo)
        {
            try
            {
                // Numbering starts at 1; 0 and anything above 2 do nothing. StepName is set after
                // the worker runs here. Both workers catch their own exceptions, so the label is
                // still reached when they fail.
                switch (stepNo)
                {
                    case 1:
                    {
                        RemoveWebsite(ADCSConstants.WebsiteName, _operationEntries.InstallPath);
                        _errorDto.StepName = "Removing website.";
                        break;
                    }
                    case 2:
                    {
                        RemoveWebFolder(_operationEntries);
                        _errorDto.StepName = "Removing installation folder.";
                        break;
                    }
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                _errorDto.ExceptionMessage = ex.Message;
                return _errorDto;
            }
            return _errorDto;
        }

        /// <summary>
        /// Creates a new website.
        /// </summary>
        /// <returns></returns>
        public bool CreateWebsite(string siteName, string physicalPath)
        {
            try
            {
                //Connect to IIS manager
                using (var manager = new ServerManager())
                {
                    var websiteName = ADCSConstants.WebsiteName;
                    var appPool = ADCSConstants.AppPoolName;
                    const string ipAddress = "";
                    const string hostName = "";
                    // IIS bindings take the form IP:port:host. With an empty IP and host name, a
                    // port of 8080 gives ":8080:", which answers on every unassigned address for
                    // any host header.
                    var binding = ipAddress + ":" + ADCSConstants.AppPort + ":" + hostName;

                    //Check if site exists
                    if (!_generalHelper.IsSiteExists(websiteName))
                    {
                        //Create site
                        var site = manager.Sites.Add(websiteName, "http", binding, physicalPath);
                        // The site's root application runs in the pool that CreateAppPool creates
                        // under the same constant name.
                        site.ApplicationDefaults.ApplicationPoolName = appPool;
                        site.TraceFailedRequestsLogging.Enabled = true;
                        // Failed-request trace logs go into the site's own physical path. They are
                        // therefore inside the install folder and are deleted with it by
                        // RemoveWebFolder.
                        site.TraceFailedRequestsLogging.Directory = physicalPath;

                        //Save site
                        manager.CommitChanges();
                        _errorDto.IsSuccess = true;
                        _errorDto.ErrorDesc = ADCSConstants.WebsiteSuccess;
                        return true;
                    }
                }
                // Reached only when the site already exists. The existing site is left untouched
                // and the call is reported as a failure.
                _errorDto.ExceptionMessage = "Website already exist.";
            }
            catch (Exception ex)
            {
                _errorDto.ExceptionMessage = ex.Message;
            }
            // Shared failure exit for both the existing-site path and the exception path. Only a
            // newly added site returns true.
            _errorDto.IsSuccess = false;
            _errorDto.ErrorDesc = ADCSConstants.WebsiteError;
            return false;
        }

        /// <summary>
        /// Create application pool
        /// </summary>
        /// <returns></returns>
        public void CreateAppPool()
        {
            try
            {
                // An existing pool is left with its current settings, and the step still reports
                // success below.
                if (!_generalHelper.IsAppPoolExists(ADCSConstants.AppPoolName))
                {
                    using (ServerManager serverManager = new ServerManager())
                    {
                        ApplicationPool aPool = serverManager.ApplicationPools.Add(ADCSConstants.AppPoolName);
                        aPool.AutoStart = true;
                        // The new pool runs as LocalSystem on the .NET 4 CLR and starts
                        // automatically.
                        aPool.ProcessModel.IdentityType = ProcessModelIdentityType.LocalSystem;
                        aPool.ManagedRuntimeVersion = "v4.0";
                        serverManager.CommitChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                _errorDto.ExceptionMessage = ex.Message;
                _errorDto.IsSuccess = false;
                _errorDto.ErrorDesc = ADCSConstants.AppPoolError;
                return;
            }
            _errorDto.IsSuccess = true;
            _errorDto.ErrorDesc = ADCSConstants.AppPoolSuccess;

        }

        /// <summary>
        /// Creates database
        /// </summary>
        /// <param name="operationEntries"></param>
        /// <returns></returns>
        public bool CreateDatabase(OperationEntries operationEntries)
        {
            try
            {
                // Connects to master with the administrator credentials entered by the user,
                // because the target database does not exist yet.
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder
                    {DataSource = operationEntries.DbInstance, UserID = operationEntries.DbUsername, Password = operationEntries.DbPassword, InitialCatalog = "master"};

                using (SqlConnection connection = new SqlConnection(builder.ConnectionString))
                {
                    connection.Open();

                    var isDbExists = _generalHelper.CheckDatabaseExists(builder, operationEntries.DbName);

                    var dbQuery = "";
                    // A fresh password is generated on every call and is used for the login
                    // created by the SQL below.
                    var password = _generalHelper.CreatePassword(8, 2);

                    // Written through the singleton accessor. OperationEntries has a private
                    // constructor, so this is the same object as operationEntries, and
                    // UpdateDbConnectionString later reads the password from it.
                    OperationEntries.OperationEntry.AdcsDbPassword = password;

                    // When the chosen name is taken, a random number from 0 to 999 is appended to
                    // both the database name and the login name; a draw of 42 turns AppDb into
                    // AppDb42. The suffixed name is not checked again, so a clash makes CREATE
                    // DATABASE raise a SqlException, which is reported as the database error.
                    if (isDbExists)
                    {
                        var next = new Random().Next(1000);
                        var otherUname = ADCSConstants.DbUsername + next;

                        operationEntries.AdcsDbUsername = otherUname;
                        operationEntries.DbName = operationEntries.DbName + next;
                        // Built now but run only after CREATE DATABASE, because it starts by
                        // switching into the new database. It creates the login with the generated
                        // password, maps a user to it and adds that user to db_owner. Only the
                        // database name and password pass through QuoteIdentifier and
                        // EscapeLiteral, so the login name must be a plain identifier.
                        dbQuery = "use " + QuoteIdentifier(operationEntries.DbName) +
                                  "; IF EXISTS (SELECT * FROM sys.database_principals WHERE name = N'" +
                                  otherUname + "') Begin Drop Login " + otherUname + "; DROP USER " + otherUname +
                                  "; End; if not exists(select * from sys.database_principals where name ='" +
                                  otherUname + "') Begin CREATE LOGIN " + otherUname + " WITH PASSWORD = '" + EscapeLiteral(password) +
                                  "'; End IF NOT EXISTS (SELECT * FROM sys.database_principals WHERE name = '" +
                                  otherUname + "') BEGIN CREATE USER " + otherUname + " FOR LOGIN " + otherUname +
                                  "; EXEC sp_addrolemember N'db_owner', N'" + otherUname + "'; END;";
                    }
                    else
                    {
                        // Without a clash, the constant login name is used and DbName stays as the
                        // user entered it.
                        operationEntries.AdcsDbUsername = ADCSConstants.DbUsername;
                        dbQuery = "use " + QuoteIdentifier(operationEntries.DbName) +
                                  "; IF EXISTS (SELECT * FROM sys.database_principals WHERE name = N'" +
                                  ADCSConstants.DbUsername + "') Begin Drop Login " + ADCSConstants.DbUsername +
                                  "; DROP USER " + ADCSConstants.DbUsername +
                                  "; End; if not exists(select * from sys.database_principals where name ='" +
                                  ADCSConstants.DbUsername + "') Begin CREATE LOGIN " + ADCSConstants.DbUsername +
                                  " WITH PASSWORD = '" + EscapeLiteral(password) +
                                  "'; End IF NOT EXISTS (SELECT * FROM sys.database_principals WHERE name = '" +
                                  ADCSConstants.DbUsername + "') BEGIN CREATE USER " + ADCSConstants.DbUsername +
                                  " FOR LOGIN " +
                                  ADCSConstants.DbUsername + "; EXEC sp_addrolemember N'db_owner', N'" +
                                  ADCSConstants.DbUsername + "'; END;";
                    }

                    // Must run before dbQuery, whose USE fails against a database that does not
                    // yet exist.
                    using (SqlCommand command = new SqlCommand("CREATE DATABASE " + QuoteIdentifier(operationEntries.DbName) + ";", connection))
                    {
                        command.ExecuteNonQuery();
                    }
                    // Stored as an Entity Framework connection string with the administrator
                    // credentials and the new catalog. RemoveDatabase parses it on rollback to
                    // find what to drop, so a failed create leaves nothing here for rollback to
                    // drop.
                    operationEntries.ConnectionString = new System.Data.EntityClient.EntityConnectionStringBuilder
                        {Provider = "System.Data.SqlClient", ProviderConnectionString = new SqlConnectionStringBuilder(builder.ConnectionString) {InitialCatalog = operationEntries.DbName}.ConnectionString}.ToString();
                    using (SqlCommand command = new SqlCommand(dbQuery, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                    connection.Close();
                }

                // A second connection opens directly in the new database, still as the
                // administrator, so the setup scripts act on it without needing USE.
                SqlConnectionStringBuilder newBuilder = new SqlConnectionStringBuilder();
                newBuilder.DataSource = operationEntries.DbInstance;
                newBuilder.UserID = operationEntries.DbUsername;
                newBuilder.Password = operationEntries.DbPassword;
                newBuilder.InitialCatalog = operationEntries.DbName;

                using (SqlConnection sqlConnection = new SqlConnection(newBuilder.ConnectionString))
                {
                    sqlConnection.Open();

                    //Variables
                    var setting = _generalHelper.ConvertSettingXml(operationEntries.InstallPath + "\\Settings\\settings.xml");
                    
                    // When ConvertSettingXml returns null, no scripts run and the step still
                    // reports success.
                    if (setting != null)
                    {
                        // Every listed script runs in list order, whatever its ProductVersion.
                        // UpdateDatabase, by contrast, runs only the script for the current
                        // version.
                        foreach (var dbScripts in setting.DbScripts)
                        {
                            // Batches are split on every occurrence of the exact text GO, not only
                            // on lines of their own. Scripts must therefore not contain uppercase
                            // GO anywhere else, such as inside an object name.
                            var scripts = File.ReadAllText(operationEntries.InstallPath + "\\Settings\\Scripts\\" + dbScripts.Text + ".sql").Split(new[] { "GO" }, StringSplitOptions.RemoveEmptyEntries);

                            foreach (string script in scripts)
                            {
                                using (SqlCommand command =
                                    new SqlCommand(
                                        script.Replace("\r\n\t", " ").Replace("\r\n", " ")
                                            .Replace("\n", " ").Replace(ADCSConstants.DatabaseName, operationEntries.DbName),
                                        sqlConnection))
                                {
                                    command.ExecuteNonQuery();
                                }
                            }
                        }
                    }

                    _errorDto.IsSuccess = true;
                    _errorDto.ErrorDesc = ADCSConstants.DatabaseSuccess;
                    return true;
                }
            }
            catch (SqlException ex)
            {
                // Only SqlException is handled here. File and XML errors, such as a missing
                // script, propagate to the catch in InstallSteps, which does not reset IsSuccess
                // or ErrorDesc.
                _errorDto.ExceptionMessage = ex.Message;
            }
            _errorDto.IsSuccess = false;
            _errorDto.ErrorDesc = ADCSConstants.DatabaseError;
            return false;
        }

        /// <summary>
        /// Download file
        /// </summary>
        /// <param name="targetPath"></param>
        /// <returns></returns>
        public ErrorDto DownloadFile(string targetPath)
        {
            ServiceHelper serviceHelper = new ServiceHelper();
            // GetAdcsInfo runs before the try, so an exception from it reaches the caller's catch.
            // A missing record or link leaves downloadLink null, and WebRequest.Create then throws
            // inside the try, which is reported as a download error.
            var downloadLink = serviceHelper.GetAdcsInfo()?.App?.DownloadLink;
            Stream remoteStream = null, localStream = null;
            WebResponse response = null;
            try
            {
                // Sets TLS 1.2 for the whole process through the global ServicePointManager, not
                // just for this request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // The request is made before the folder is touched, so a server or network failure
                // leaves an existing install folder intact.
                var webRequest = WebRequest.Create(downloadLink);
                response = webRequest.GetResponse();
                remoteStream = response.GetResponseStream();

                // The folder is emptied, not deleted. ExtractFile relies on it being empty,
                // because ZipFile.ExtractToDirectory throws when an entry's destination file
                // already exists.
                if (Directory.Exists(targetPath))
                {
                    var di = new DirectoryInfo(targetPath);

                    foreach (var file in di.GetFiles())
                    {
                        file.Delete();
                    }

                    foreach (var subDirectory in di.GetDirectories())
                    {
                        subDirectory.Delete(true);
                    }
                }
                else
                {
                    Directory.CreateDirectory(targetPath);
                }

                // Paths are joined by plain concatenation, so DownloadFileName must carry its own
                // leading separator for the archive to land inside targetPath.
                if (File.Exists(targetPath + ADCSConstants.DownloadFileName))
                {
                    File.Delete(targetPath + ADCSConstants.DownloadFileName);
                }

                localStream = File.Create(targetPath + ADCSConstants.DownloadFileName);

                // Copies in 1 KB chunks until Read returns 0. If the response gave no stream,
                // bytesRead stays 0, the loop ends after one pass, and an empty file is left.
                var buffer = new byte[1024];
                int bytesRead = 0;

                do
                {
                    if (remoteStream != null)
                    {
                        bytesRead = remoteStream.Read(buffer, 0, buffer.Length);
                        localStream.Write(buffer, 0, bytesRead);
                    }
                } while (bytesRead > 0);
            }
            catch (Exception ex)
            {
                _errorDto.ExceptionMessage = ex.Message;
                _errorDto.IsSuccess = false;
                _errorDto.ErrorDesc = ADCSConstants.DownloadFileError;
                return _errorDto;
            }
            finally
            {
                // Each stream is closed whether the copy succeeded or not. The null checks cover
                // failures that happen before a stream was opened.
                response?.Close();
                remoteStream?.Close();
                localStream?.Close();
            }
            _errorDto.IsSuccess = true;
            _errorDto.ErrorDesc = ADCSConstants.DownloadFileSuccess;
            return _errorDto;
        }

        /// <summary>
        /// Updates UpdatedOn in Web.config
        /// </summary>
        /// <param name="operationEntries"></param>
        public void UpdateUpdatedDate(OperationEntries operationEntries)
        {
            try
            {
                XmlNode settingsNode = null;

                var filePath = operationEntries.InstallPath + @"\Web.Config";

                var xDoc = new System.Xml.XmlDocument();
                xDoc.Load(filePath);

                if (xDoc.DocumentElement != null)
                {
                    // The XPath is relative to the root element, so it finds
                    // configuration/appSettings/add entries whose key is updateOn.
                    var nodes = xDoc.DocumentElement.SelectNodes(string.Format("appSettings/add[@key='{0}']", "updateOn"));

                    if (nodes != null)
                        settingsNode = nodes.Count > 0 ? nodes[0] : null;

                    // If the key is absent, nothing changes, but the file is still saved and
                    // success is reported.
                    if (settingsNode != null)
                    {
                        var serviceHelper = new ServiceHelper();
                        // The server's UpdatedOn text is parsed as a US date, month first. A
                        // missing record throws a NullReferenceException, which the catch below
                        // reports.
                        var updateOn = Convert.ToDateTime(serviceHelper.GetAdcsInfo().App.UpdatedOn, CultureInfo.GetCultureInfo("en-US").DateTimeFormat);
                        // In a custom format, '/' stands for the current culture's date separator,
                        // so a culture that uses '-' produces dashes. The Replace turns them back
                        // into slashes, keeping the stored value month/day/year with slashes.
                        var fromDate = updateOn.Date.ToString("MM/dd/yyyy");
                        fromDate = fromDate.Replace("-", "/");
                        settingsNode.Attributes["value"].Value = fromDate;
                    }
                }
                xDoc.Save(filePath);
                _errorDto.IsSuccess = true;
                // Reports with the connection-string texts, since this runs as part of step 3.
                _errorDto.ErrorDesc = ADCSConstants.ConnctionStringSuccess;
            }
            catch (Exception ex)
            {
                _errorDto.ExceptionMessage = ex.Message;
                _errorDto.IsSuccess = false;
                _errorDto.ErrorDesc = ADCSConstants.ConnctionStringError;
            }
        }

        /// <summary>
        /// Updates database connection strings in app Web.Config
        /// </summary>
        /// <param name="operationEntries"></param>
        public void UpdateDbConnectionString(OperationEntries operationEntries)
        {
            try
            {
                XmlNode settingsNode = null;

                var filePath = operationEntries.InstallPath + @"\Web.Config";

                var xDoc = new System.Xml.XmlDocument();
                xDoc.Load(filePath);

                if (xDoc.DocumentElement != null)
                {
                    // If no connection string named ADCSDb exists, the file is saved unchanged and
                    // success is reported.
                    var nodes = xDoc.DocumentElement.SelectNodes(string.Format("connectionStrings/add[@name='{0}']", "ADCSDb"));

                    if (nodes != null)
                        settingsNode = nodes.Count > 0 ? nodes[0] : null;

                    if (settingsNode != null)
                    {
                        // The existing value is an Entity Framework connection string. Its
                        // Metadata and Provider are carried over, and only the inner SQL
                        // connection string changes.
                        var entityStringBuilder
                            = new System.Data.EntityClient.EntityConnectionStringBuilder(settingsNode.Attributes["connectionString"].Value);

                        // Server and catalog come from the user's inputs, but the credentials are
                        // the application login's, with SQL authentication replacing integrated
                        // security. Any other keys in the old inner string are kept.
                        var newProviderStringBuilder
                            = new SqlConnectionStringBuilder(entityStringBuilder.ProviderConnectionString)
                            {
                                InitialCatalog = operationEntries.DbName,
                                DataSource = operationEntries.DbInstance,
                                IntegratedSecurity = false,
                                UserID = operationEntries.AdcsDbUsername,
                                Password = operationEntries.AdcsDbPassword
                            };

                        var newEntityStringBuilder = new System.Data.EntityClient.EntityConnectionStringBuilder
                        {
                            Metadata = entityStringBuilder.Metadata,
                            Provider = entityStringBuilder.Provider,
                            ProviderConnectionString = newProviderStringBuilder.ConnectionString
                        };

                        var connectionStr = newEntityStringBuilder.ToString();
                        entityStringBuilder.ProviderConnectionString = newProviderStringBuilder.ConnectionString;
                        settingsNode.Attributes["connectionString"].Value = connectionStr;
                    }
                }
                xDoc.Save(filePath);
                _errorDto.IsSuccess = true;
                _errorDto.ErrorDesc = ADCSConstants.ConnctionStringSuccess;
            }
            catch (Exception ex)
            {
                _errorDto.ExceptionMessage = ex.Message;
                _errorDto.IsSuccess = false;
                _errorDto.ErrorDesc = ADCSConstants.ConnctionStringError;
            }
        }

        /// <summary>
        /// Create a text file with Installed info
        /// </summary>
        public void WriteToAppFolder()
        {
            // Targets adcs.txt under the roaming AppData folder's ADCS\Install subfolder, creating
            // the folders as needed and overwriting earlier content. Process.Start then opens the
            // file with the shell's associated program.
            string path = Path.Combine(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"ADCS\Install"), @"adcs.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "Installed");
            Process.Start(path);
        }

        /// <summary>
        /// Extract a downloaded zip file
        /// </summary>
        /// <param name="targetPath"></param>
        /// <returns></returns>
        public bool ExtractFile(string targetPath)
        {
            try
            {
                var zipToOpen = targetPath + ADCSConstants.DownloadFileName;
                // Expects targetPath to hold only the archive, as DownloadFile leaves it. Any
                // existing file at an entry's destination makes this throw.
                ZipFile.ExtractToDirectory(zipToOpen, targetPath);
                _errorDto.IsSuccess = true;
                _errorDto.ErrorDesc = ADCSConstants.ExtractFileSuccess;
                // The archive is deleted only after a full extraction. If the delete fails, the
                // catch overwrites the success already set with a failure.
                File.Delete(zipToOpen);
                return true;
            }
            catch (Exception ex)
            {
                _errorDto.ExceptionMessage = ex.Message;
                _errorDto.IsSuccess = false;
                _errorDto.ErrorDesc = ADCSConstants.ExtractFileError;
            }
            return false;
        }

        public bool RemoveWebsite(string siteName, string physicalPath)
        {
            try
            {
                //Connect to IIS manager
                using (var manager = new ServerManager())
                {
                    var websiteName = siteName.Replace("www.", string.Empty).Replace(".com", string.Empty);

                    //Check if site exists
                    if (_generalHelper.IsSiteExists(websiteName))
                    {
                        var site = manager.Sites[websiteName];
                        manager.Sites.Remove(site);
                        manager.CommitChanges();
                        _errorDto.IsSuccess = true;
                        _errorDto.ErrorDesc = "Success: Website removed successfully.";
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _errorDto.ExceptionMessage = ex.Message;
                _errorDto.IsSuccess = false;
                _errorDto.ErrorDesc = "Error occurred while removing website.";
            }
            // Reached on failure and also when no site matched. In the latter case the DTO is left
            // as the previous step left it.
            return false;
        }

        public void RemoveAppPool()
        {
            try
            {
                // When the pool does not exist, nothing is written to the DTO.
                if (_generalHelper.IsAppPoolExists(ADCSConstants.AppPoolName))
                {
                    using (ServerManager serverManager = new ServerManager())
                    {
                        serverManager.ApplicationPools[ADCSConstants.AppPoolName].Delete();
                        serverManager.CommitChanges();
                        _errorDto.IsSuccess = true;
                        _errorDto.ErrorDesc = "Success: App pool removed successfully.";
                    }
                }
            }
            catch (Exception ex)
            {
                _errorDto.ExceptionMessage = ex.Message;
                _errorDto.IsSuccess = false;
                _errorDto.ErrorDesc = "Error occurred while removing app pool.";
            }
        }

        public bool RemoveDatabase(OperationEntries operationEntries)
        {
            try
            {
                // The database to drop comes from the stored connection string rather than DbName,
                // so it is the database CreateDatabase actually made, including any random suffix.
                // DbName is overwritten to match.
                var entityStringBuilder = new System.Data.EntityClient.EntityConnectionStringBuilder(operationEntries.ConnectionString);

                var adconnectProviderStringBuilder = new SqlConnectionStringBuilder(entityStringBuilder.ProviderConnectionString);

                operationEntries.DbName = adconnectProviderStringBuilder.InitialCatalog;
                // Reconnects to master, because a database cannot be dropped by a connection that
                // is using it.
                adconnectProviderStringBuilder.InitialCatalog = "master";
                using (SqlConnection connection = new SqlConnection(adconnectProviderStringBuilder.ConnectionString))
                {
                    connection.Open();
                    // The existence check uses a parameter, but DROP DATABASE takes the name
                    // through QuoteIdentifier, since identifiers cannot be parameters. A missing
                    // database is skipped and still reported as success.
                    using (SqlCommand command = new SqlCommand(
                            "USE master "
                              + "IF EXISTS(select * from sys.databases where name = @dbName)"
                            + "DROP DATABASE " + QuoteIdentifier(operationEntries.DbName) + "; ", connection))
                    {
                        // A null name is sent as empty text, which matches no database.
                        command.Parameters.AddWithValue("@dbName", operationEntries.DbName ?? string.Empty);
                        command.ExecuteNonQuery();
                    }
                    _errorDto.IsSuccess = true;
                    _errorDto.ErrorDesc = "Success! Database removed successfully.";
                    return true;
                }
            }
            catch (SqlException ex)
            {
                _errorDto.ExceptionMessage = ex.Message;
                _errorDto.IsSuccess = false;
                _errorDto.ErrorDesc = "Error occured while removing database.";
            }
            return false;
        }

        public bool RemoveWebFolder(OperationEntries operationEntries)
        {
            try
            {
                // Deletes InstallPath recursively, including the extracted site and Web.Config. A
                // missing folder returns false and leaves the DTO unchanged.
                if (Directory.Exists(operationEntries.InstallPath))
                {
                    Directory.Delete(operationEntries.InstallPath, true);
                    _errorDto.IsSuccess = true;
                    _errorDto.ErrorDesc = "Success: Installation folder removed successfully.";
                    return true;
                }
            }
            catch (Exception ex)
            {
                _errorDto.ExceptionMessage = ex.Message;
                _errorDto.IsSuccess = false;
                _errorDto.ErrorDesc = "Error occurred while removing Installation folder.";
            }
            return false;
        }

        public ErrorDto DownloadFileForUpdate(string targetPath)
        {
            ServiceHelper serviceHelper = new ServiceHelper();
            var downloadLink = serviceHelper.GetAdcsInfo()?.App?.DownloadLink;
            Stream remoteStream = null, localStream = null;
            WebResponse response = null;
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var webRequest = WebRequest.Create(downloadLink);
                response = webRequest.GetResponse();
                remoteStream = response.GetResponseStream();

                // Unlike DownloadFile, this does not empty the install folder. Only the archive is
                // replaced, and ExtractFileForUpdate clears the old files afterwards.
                if (File.Exists(targetPath + ADCSConstants.DownloadFileName))
                {
                    File.Delete(targetPath + ADCSConstants.DownloadFileName);
                }

                localStream = File.Create(targetPath + ADCSConstants.DownloadFileName);

                var buffer = new byte[1024];
                int bytesRead = 0;

                do
                {
                    if (remoteStream != null)
                    {
                        bytesRead = remoteStream.Read(buffer, 0, buffer.Length);
                        localStream.Write(buffer, 0, bytesRead);
                    }
                } while (bytesRead > 0);
            }
            catch (Exception ex)
            {
                _errorDto.ExceptionMessage = ex.Message;
                _errorDto.IsSuccess = false;
                _errorDto.ErrorDesc = ADCSConstants.DownloadFileError;
                return _errorDto;
            }
            finally
            {
                response?.Close();
                remoteStream?.Close();
                localStream?.Close();
            }
            _errorDto.IsSuccess = true;
            _errorDto.ErrorDesc = ADCSConstants.DownloadFileSuccess;
            return _errorDto;
        }

        public bool ExtractFileForUpdate(string targetPath)
        {
            try
            {
                if (Directory.Exists(targetPath))
                {
                    var di = new DirectoryInfo(targetPath);

                    // Deletes every top-level file except those whose name contains ADCS.zip, and
                    // every subfolder except those whose name contains ADCS Backup. The archive
                    // must pass this filter, so DownloadFileName must name a file containing
                    // ADCS.zip, or the extraction below has nothing to open.
                    foreach (var file in di.GetFiles())
                    {
                        if (!file.Name.Contains("ADCS.zip"))
                        {
                            file.Delete();
                        }
                    }

                    foreach (var subDirectory in di.GetDirectories())
                    {
                        if (!subDirectory.Name.Contains("ADCS Backup"))
                        {
                            subDirectory.Delete(true);
                        }
                    }
                }

                var zipToOpen = targetPath + ADCSConstants.DownloadFileName;
                ZipFile.ExtractToDirectory(zipToOpen, targetPath);
                _errorDto.IsSuccess = true;
                _errorDto.ErrorDesc = ADCSConstants.ExtractFileSuccess;
                File.Delete(zipToOpen);
                return true;
            }
            catch (Exception ex)
            {
                _errorDto.ExceptionMessage = ex.Message;
                _errorDto.IsSuccess = false;
                _errorDto.ErrorDesc = ADCSConstants.ExtractFileError;
            }
            return false;
        }

        public bool UpdateDatabase(OperationEntries operationEntries)
        {
            try
            {
                // Reads the field rather than the parameter. Both are the singleton
                // OperationEntries, the only instance the private constructor allows.
                var entityStringBuilder = new System.Data.EntityClient.EntityConnectionStringBuilder(_operationEntries.ConnectionString);

                var adconnectProviderStringBuilder = new SqlConnectionStringBuilder(entityStringBuilder.ProviderConnectionString);

                
                // Server, catalog and login come from the existing connection string. The same
                // login is copied into both the administrator and application fields, so step 3
                // writes Web.Config back with the login already in use.
                _operationEntries.DbInstance = adconnectProviderStringBuilder.DataSource;
                _operationEntries.DbName = adconnectProviderStringBuilder.InitialCatalog;
                _operationEntries.DbUsername = adconnectProviderStringBuilder.UserID;
                _operationEntries.DbPassword = adconnectProviderStringBuilder.Password;
                _operationEntries.AdcsDbPassword = adconnectProviderStringBuilder.Password;
                _operationEntries.AdcsDbUsername = adconnectProviderStringBuilder.UserID;
                // Connects straight to the existing database with that login, so the update script
                // runs with that login's rights.
                using (SqlConnection sqlConnection = new SqlConnection(adconnectProviderStringBuilder.ConnectionString))
                {
                    sqlConnection.Open();

                    //Variables
                    var setting = _generalHelper.ConvertSettingXml(operationEntries.InstallPath + "\\Settings\\settings.xml");

                    if (setting != null)
                    {
                        // Picks the entry whose ProductVersion equals CurrentVersion. More than
                        // one match throws InvalidOperationException. No match leaves dbScript
                        // null, so the path ends in \.sql and reading it fails. Both errors land
                        // in the catch below.
                        var dbScript = setting.DbScripts.SingleOrDefault(d => d.ProductVersion == setting.CurrentVersion);

                        // Splitting and preprocessing follow CreateDatabase: batches break on the
                        // exact text GO, line breaks become spaces, and the database-name
                        // placeholder is replaced.
                        var scripts = File.ReadAllText(operationEntries.InstallPath + "\\Settings\\Scripts\\" + dbScript?.Text + ".sql").Split(new[] { "GO" }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (var script in scripts)
                        {
                            using (SqlCommand command =
                                new SqlCommand(
                                    script.Replace("\r\n\t", " ").Replace("\r\n", " ")
                                        .Replace("\n", " ").Replace(ADCSConstants.DatabaseName, operationEntries.DbName),
                                    sqlConnection))
                            {
                                command.ExecuteNonQuery();
                            }
                        }

                        _errorDto.IsSuccess = true;
                        _errorDto.ErrorDesc = ADCSConstants.DatabaseUpdateSuccess;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _errorDto.ExceptionMessage = ex.Message;
                _errorDto.IsSuccess = false;
                _errorDto.ErrorDesc = ADCSConstants.DatabaseUpdateError;
                return false;
            }
            // Reached only when ConvertSettingXml returned null, so no script ran.
            _errorDto.IsSuccess = false;
            _errorDto.ErrorDesc = ADCSConstants.DatabaseUpdateError;
            return false;
        }

        public void CreateBackupConfigFile()
        {
            // Copies Web.Config only when no backup folder exists yet, so the first backup is kept
            // and later calls never overwrite it. Exceptions are not caught here.
            if (File.Exists(_operationEntries.InstallPath + @"\Web.Config") && !Directory.Exists(_operationEntries.InstallPath + ADCSConstants.AppBackupFolder))
            {
                Directory.CreateDirectory(_operationEntries.InstallPath + ADCSConstants.AppBackupFolder);
                File.Copy(_operationEntries.InstallPath + @"\Web.Config", _operationEntries.InstallPath + ADCSConstants.AppBackupFolder + @"\Web.Config", true);
            }
        }

        public void DeleteBackupFile()
        {
            // Removes the backup folder together with its Web.Config copy. Nothing happens if the
            // folder is absent.
            if (Directory.Exists(_operationEntries.InstallPath + ADCSConstants.AppBackupFolder))
            {
                Directory.Delete(_operationEntries.InstallPath + ADCSConstants.AppBackupFolder, true);
            }
        }

        public void ReplaceWebConfig()
        {
            if (Directory.Exists(_operationEntries.InstallPath + ADCSConstants.AppBackupFolder))
            {
                // Overwrites the current Web.Config with the backup. If the folder exists but
                // lacks the file, File.Copy throws to the caller.
                File.Copy(_operationEntries.InstallPath + ADCSConstants.AppBackupFolder + @"\Web.Config", _operationEntries.InstallPath + @"\Web.Config", true);
            }
        }

        /// <summary>
        /// Quotes a SQL Server identifier
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            // Doubles each closing bracket and wraps the name in brackets, so a]b becomes [a]]b].
            // Null becomes [].
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Escapes a value for use inside a SQL string literal
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            // Doubles single quotes for use inside a quoted literal, so it's becomes it''s. Null
            // becomes empty text.
            return (value ?? string.Empty).Replace("'", "''");
        }

    }
}
