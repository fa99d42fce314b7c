/*
 * Runs ADCS.exe under mono as a separate process for each job. Each test checks the exit code, the
 * printed lines and what the job left behind: Web.Config's connection string and updateOn value,
 * databases on the SQL Server that StandIns starts, and sites and pools in applicationHost.config.
 * Each test instance has its own temp root, whose app subfolder is the install path, and deletes
 * it afterwards. The StandIns fixture is shared by the whole class, so databases outlive the test
 * that made them, and each test uses its own database name. The combined output is passed as the
 * assertion message, so a wrong exit code shows what ADCS printed.
 */
using System;
using System.Data.EntityClient;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Web.Administration;
using Xunit;

namespace ADCS.Tests
{
    /// <summary>
    /// Each job run through ADCS.exe as a user runs it, against the stand-ins
    /// </summary>
    public sealed class JobTests : IClassFixture<StandIns>, IDisposable
    {
        private readonly StandIns _standIns;
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh, unique root.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "adcs-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _installPath;

        public JobTests(StandIns standIns)
        {
            _standIns = standIns;
            _installPath = Path.Combine(_root, "app");
            // ADCS.exe runs from Bin, and its ServerManager keeps applicationHost.config beside
            // itself. Deleting that file here clears any sites and pools left by earlier tests for
            // both processes.
            File.Delete(Path.Combine(StandIns.Bin, "applicationHost.config"));
        }

        public void Dispose()
        {
            if (Directory.Exists(_root))
                Directory.Delete(_root, true);
        }

        [Fact]
        public void InstallCreatesDatabaseConnectionPoolAndSite()
        {
            var (exitCode, output) = Install("Shop", StandIns.AdminPassword);

            Assert.True(exitCode == 0, output);
            var connection = InstalledConnection();
            Assert.Equal("Shop", connection.InitialCatalog);
            Assert.Equal("ADCSUser", connection.UserID);
            Assert.NotEmpty(connection.Password);
            Assert.Equal(ServiceDate(), InstalledUpdateOn());
            Assert.True(DatabaseExists("Shop"));
            using (var manager = new ServerManager())
            {
                Assert.Equal("ADConnectPool", manager.Sites["ADConnect"].ApplicationDefaults.ApplicationPoolName);
                Assert.NotNull(manager.ApplicationPools["ADConnectPool"]);
            }
            // Adcs points XDG_CONFIG_HOME at the root, and mono uses that for the user's
            // application data folder. That is why the app folder is found under the root.
            Assert.Equal("Installed", File.ReadAllText(Path.Combine(_root, "ADCS", "Install", "adcs.txt")));
        }

        [Fact]
        public void FailedWebsiteStepRollsBackFolderPoolAndDatabase()
        {
            using (var manager = new ServerManager())
            {
                // Taking the ADConnect name beforehand makes the website step fail only after the
                // folder, database and pool steps have succeeded.
                manager.Sites.Add("ADConnect", "http", ":8080:", _root);
                manager.CommitChanges();
            }

            var (exitCode, output) = Install("Rollback", StandIns.AdminPassword);

            Assert.True(exitCode == 1, output);
            Assert.Contains("Creating website Error occurred while creating website. Website already exist.", output);
            Assert.False(Directory.Exists(_installPath));
            Assert.False(DatabaseExists("Rollback"));
            using (var manager = new ServerManager())
                Assert.Null(manager.ApplicationPools["ADConnectPool"]);
        }

        [Fact]
        public void UpdateExtractsPackageAnewAndKeepsConnection()
        {
            Assert.Equal(0, Install("Update", StandIns.AdminPassword).Item1);
            var installed = InstalledConnection().ConnectionString;
            // The package does not contain this file, so its absence after the update shows the
            // folder was emptied and extracted anew, not overlaid.
            File.WriteAllText(Path.Combine(_installPath, "stale.txt"), "left from the old version");

            var (exitCode, output) = Adcs("update", _installPath);

            Assert.True(exitCode == 0, output);
            Assert.Contains("Updating database. Success: Database updated successfully.", output);
            Assert.False(File.Exists(Path.Combine(_installPath, "stale.txt")));
            Assert.True(File.Exists(Path.Combine(_installPath, "Settings", "settings.xml")));
            Assert.False(Directory.Exists(Path.Combine(_installPath, "ADCS Backup")));
            Assert.Equal(installed, InstalledConnection().ConnectionString);
            Assert.Equal(ServiceDate(), InstalledUpdateOn());
        }

        [Fact]
        public void FailedDatabaseUpdateStopsUpdateAndRestoresWebConfig()
        {
            // An empty install folder has no Web.Config, so the update has no connection string
            // and must fail at the database step.
            Directory.CreateDirectory(_installPath);
            var (exitCode, output) = Adcs("update", _installPath);
            Assert.True(exitCode == 1, output);
            Assert.Contains("Updating database. Error occurred while updating database.", output);

            Assert.Equal(0, Install("Dropped", StandIns.AdminPassword).Item1);
            var installed = InstalledConnection().ConnectionString;
            // Dropping the database behind the kept connection string makes the database update
            // fail with the server's own message.
            RunAsAdmin("DROP DATABASE [Dropped];");

            (exitCode, output) = Adcs("update", _installPath);

            Assert.True(exitCode == 1, output);
            Assert.Contains("Updating database. Error occurred while updating database. Database 'Dropped' does not exist.", output);
            Assert.DoesNotContain("Updating connection string.", output);
            // Web.Config must be restored unchanged after the failed update.
            Assert.Equal(installed, InstalledConnection().ConnectionString);
        }

        [Fact]
        public void UninstallRemovesSiteAndFolder()
        {
            Assert.Equal(0, Install("Uninstall", StandIns.AdminPassword).Item1);

            var (exitCode, output) = Adcs("uninstall", _installPath);

            Assert.True(exitCode == 0, output);
            Assert.False(Directory.Exists(_installPath));
            using (var manager = new ServerManager())
                Assert.Null(manager.Sites["ADConnect"]);
        }

        [Fact]
        public void UpdateServiceDownFailsDownloadAndRemovesFolder()
        {
            // The folder is created first, so the assertion shows a failed install removes an
            // existing folder, not just that none was made.
            Directory.CreateDirectory(_installPath);
            _standIns.StopUpdateService();
            try
            {
                var (exitCode, output) = Install("Offline", StandIns.AdminPassword);

                Assert.True(exitCode == 1, output);
                Assert.Contains("Downloading file. Error occurred while downloading file.", output);
                Assert.False(Directory.Exists(_installPath));
            }
            finally
            {
                // The fixture is shared with the other tests, so the service is restarted even if
                // an assertion fails.
                _standIns.StartUpdateService();
            }
        }

        [Fact]
        public void WrongAdminPasswordFailsDatabaseStep()
        {
            var (exitCode, output) = Install("Refused", "not-the-password");

            Assert.True(exitCode == 1, output);
            Assert.Contains("Creating database. Error occurred while creating database. Login failed for user 'sa'.", output);
            Assert.False(Directory.Exists(_installPath));
        }

        [Fact]
        public void TakenDatabaseNameGetsNumberedNameAndLogin()
        {
            RunAsAdmin("CREATE DATABASE [Taken];");

            var (exitCode, output) = Install("Taken", StandIns.AdminPassword);

            Assert.True(exitCode == 0, output);
            var installed = InstalledConnection();
            // Captures the digits after "Taken". For example, an InitialCatalog of "Taken2" gives
            // "2", and the login must then be "ADCSUser2".
            var number = Regex.Match(installed.InitialCatalog, @"^Taken(\d+)$").Groups[1].Value;
            Assert.NotEmpty(number);
            Assert.Equal("ADCSUser" + number, installed.UserID);
            Assert.True(DatabaseExists(installed.InitialCatalog));
        }

        private (int, string) Install(string dbName, string adminPassword)
        {
            // "localhost,port" is SQL Server's host-and-port form. sa and its password are the
            // login ADCS uses on the server, while the installed connection uses the ADCSUser
            // login it creates.
            return Adcs("install", _installPath, "localhost," + _standIns.SqlPort, dbName, "sa", adminPassword);
        }

        private (int, string) Adcs(params string[] args)
        {
            // Each argument is wrapped in double quotes, so a path containing spaces stays one
            // argument.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(StandIns.Bin, "ADCS.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
                {UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true};
            // MONO_IOMAP=all lets mono resolve ADCS's backslash-separated, case-mixed paths such
            // as "\Web.Config" on a case-sensitive file system.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = _root;
            using (var process = Process.Start(start))
            {
                // Stderr is read asynchronously while stdout is read to the end, so neither pipe
                // can fill up and stall the child process.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        private SqlConnectionStringBuilder InstalledConnection()
        {
            var entry = XDocument.Load(Path.Combine(_installPath, "Web.Config")).Descendants("add").Single(a => (string) a.Attribute("name") == "ADCSDb");
            // Web.Config holds an Entity Framework connection string. Its provider part is the
            // plain SQL Server string, which is parsed to reach the asserted fields.
            return new SqlConnectionStringBuilder(new EntityConnectionStringBuilder((string) entry.Attribute("connectionString")).ProviderConnectionString);
        }

        private string InstalledUpdateOn()
        {
            return (string) XDocument.Load(Path.Combine(_installPath, "Web.Config")).Descendants("add").Single(a => (string) a.Attribute("key") == "updateOn").Attribute("value");
        }

        private string ServiceDate()
        {
            using (var client = new WebClient())
                return (string) XDocument.Parse(client.DownloadString(_standIns.ServiceUrl)).Descendants("get-adcs-UpdatedOn").Single();
        }

        private string AdminConnection()
        {
            // Connects as sa to the server without naming a database, for setup and checks that
            // sit outside ADCS.
            return "Data Source=localhost," + _standIns.SqlPort + ";User ID=sa;Password=" + StandIns.AdminPassword;
        }

        private void RunAsAdmin(string sql)
        {
            using (var connection = new SqlConnection(AdminConnection()))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        private bool DatabaseExists(string name)
        {
            using (var connection = new SqlConnection(AdminConnection()))
            using (var command = new SqlCommand("SELECT database_id FROM sys.databases WHERE name = @name", connection))
            {
                command.Parameters.AddWithValue("@name", name);
                connection.Open();
                return command.ExecuteScalar() != null;
            }
        }
    }
}
