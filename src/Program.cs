/*
 * Checks the command line and copies the install path into the shared OperationEntries record,
 * filling in the database fields as well for install. It then drives ActionHelper through the
 * numbered steps of one job, printing each step's result line. Install runs steps 0 to 5 and, on
 * the first failure, passes every step begun so far to RollbackSteps. Update first backs up
 * Web.Config and reads its connection string, then runs steps 0 to 3, restores Web.Config on
 * failure and deletes the backup either way. The exit code is 0 on success and 1 on bad usage or
 * any failed step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using ADCS.Helper;
using ADCS.Models;

namespace ADCS
{
/// <summary>
/// Console start: install, update or uninstall the app
/// </summary>
    internal static class Program
    {
        private const string Usage = "Usage:\n" +
                                     "  ADCS.exe install <installPath> <dbInstance> <dbName> <dbUsername> <dbPassword>\n" +
                                     "  ADCS.exe update <installPath>\n" +
                                     "  ADCS.exe uninstall <installPath>";

        private static int Main(string[] args)
        {
            var command = args.Length > 0 ? args[0] : string.Empty;
            // Install needs exactly six arguments, and update or uninstall exactly two. For
            // example, "update C:\app extra" has three, so it prints the usage text and returns 1.
            if (!(command == "install" && args.Length == 6 || (command == "update" || command == "uninstall") && args.Length == 2))
            {
                Console.WriteLine(Usage);
                return 1;
            }

            var operationEntries = OperationEntries.OperationEntry;
            operationEntries.InstallPath = args[1];
            var actionHelper = new ActionHelper(operationEntries);

            switch (command)
            {
                case "install":
                {
                    operationEntries.DbInstance = args[2];
                    operationEntries.DbName = args[3];
                    operationEntries.DbUsername = args[4];
                    operationEntries.DbPassword = args[5];
                    return Install(actionHelper);
                }
                case "update":
                    return Update(actionHelper, operationEntries);
                default:
                {
                    // Both uninstall steps are called and printed before their results are
                    // combined, so the folder step still runs when removing the website fails.
                    var websiteRemoved = Print(actionHelper.UninstallApplication(1));
                    var folderRemoved = Print(actionHelper.UninstallApplication(2));
                    return websiteRemoved && folderRemoved ? 0 : 1;
                }
            }
        }

        /// <summary>
        /// Runs the install steps; rolls back every step started when one fails
        /// </summary>
        private static int Install(ActionHelper actionHelper)
        {
            // A step is added before its result is checked, so the failing step itself is rolled
            // back along with the ones that succeeded. In JobTests, a failed website step undoes
            // the folder, pool and database.
            var startedSteps = new List<ErrorDto>();
            for (var stepNo = 0; stepNo <= 5; stepNo++)
            {
                var step = actionHelper.InstallSteps(stepNo);
                startedSteps.Add(new ErrorDto {StepNo = stepNo, StepName = step.StepName});
                if (!Print(step))
                {
                    Print(actionHelper.RollbackSteps(startedSteps));
                    return 1;
                }
            }

            // A failure here is only printed. The exit code stays 0 because every install step has
            // already succeeded.
            try
            {
                actionHelper.WriteToAppFolder();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// Runs the update steps; restores the old Web.Config when one fails
        /// </summary>
        private static int Update(ActionHelper actionHelper, OperationEntries operationEntries)
        {
            // The backup is taken before any step runs, so that ReplaceWebConfig has a copy to
            // restore.
            actionHelper.CreateBackupConfigFile();
            var webConfig = operationEntries.InstallPath + @"\Web.Config";
            if (File.Exists(webConfig))
            {
                var config = new XmlDocument();
                config.Load(webConfig);
                // Reads the connectionString attribute of the ADCSDb entry, or null if there is no
                // such entry. With no Web.Config, as in JobTests' empty-folder case, nothing is
                // set here and the database update step fails.
                operationEntries.ConnectionString = config.SelectSingleNode("configuration/connectionStrings/add[@name='ADCSDb']/@connectionString")?.Value;
            }

            var exitCode = 0;
            // The loop stops at the first failed step, so later steps never run. For example,
            // after a failed database update, the connection string step is not printed.
            for (var stepNo = 0; stepNo <= 3; stepNo++)
            {
                if (!Print(actionHelper.UpdateSteps(stepNo)))
                {
                    actionHelper.ReplaceWebConfig();
                    exitCode = 1;
                    break;
                }
            }
            // This runs after success and after a restore alike, so no backup is left behind.
            actionHelper.DeleteBackupFile();
            return exitCode;
        }

        /// <summary>
        /// Prints name, description and exception text separated by spaces. A successful step
        /// prints, for example, "Updating database. Success: Database updated successfully.", so
        /// the description carries the success text too.
        /// </summary>
        private static bool Print(ErrorDto step)
        {
            Console.WriteLine("{0} {1} {2}", step.StepName, step.ErrorDesc, step.ExceptionMessage);
            return step.IsSuccess;
        }
    }
}
