/*
 * Holds the installer's shared state. ErrorDto is the status record that each step overwrites.
 * OperationEntries is a lazily created singleton that carries user inputs, generated credentials
 * and the connection string from step to step.
 */
using System;

namespace ADCS.Models
{
/// <summary>
/// Represents error information
/// </summary>
    public class ErrorDto
    {
        public int StepNo { get; set; }
        public string StepName { get; set; }
        public string ErrorDesc { get; set; }
        public string ExceptionMessage { get; set; }
        public bool IsSuccess { get; set; }
    }

/// <summary>
/// Represents operation entries of ADCS
/// </summary>
    public sealed class OperationEntries
    {
        static OperationEntries _OperationEntries;

        /// <summary>
        /// Private, so OperationEntry is the only source of an instance and every holder shares the
        /// same object.
        /// </summary>
        OperationEntries() { }

        public static OperationEntries OperationEntry
        {
            get
            {
                if (_OperationEntries == null)
                    _OperationEntries = new OperationEntries();
                return _OperationEntries;
            }
        }

        public string DbName { get; set; }
        /// <summary>
        /// DbUsername and DbPassword hold the administrator login used to create the database. The
        /// AdcsDb pair holds the application login written into Web.Config.
        /// </summary>
        public string DbPassword { get; set; }
        public string DbUsername { get; set; }
        public string AdcsDbPassword { get; set; }
        public string AdcsDbUsername { get; set; }
        public string DbInstance { get; set; }
        public string InstallPath { get; set; }
        public string ConnectionString { get; set; }
        public string Version { get; set; }
        public string SiteUrl { get; set; }
        public DateTime UpdateOn { get; set; }
    }
}
