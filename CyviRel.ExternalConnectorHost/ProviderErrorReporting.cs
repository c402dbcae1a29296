using CyviRel.Extensibility.ExternalRepositories;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CyviRel.ExternalConnectorHost
{
    /// <summary>
    /// Class for reporting errors and warnings.
    /// </summary>
    public class ProviderErrorReporting
    {
        #region API

        /// <summary>
        /// Win32 event log functions, used so that entries can carry an explicit event id.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        extern static bool ReportEvent(IntPtr hEventLog, ushort type, ushort category,
           [MarshalAs(UnmanagedType.U4)] UInt32 eventID, IntPtr userSid, ushort numStrings, [MarshalAs(UnmanagedType.U4)] uint dataSize,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr, SizeParamIndex = 3)] string[] strings, IntPtr rawData);

        [DllImport("advapi32.dll", SetLastError = true)]
        extern static IntPtr RegisterEventSource(string serverName, string sourceName);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool DeregisterEventSource(IntPtr hEventLog);
        #endregion

        public string VaultName { get; }
        public string VaultGuid { get; }

        private IServerVaultDataAccess ServerVaultDataAccess { get; }

        /// <summary>
        /// Constructor for Error Reporting.
        /// </summary>
        /// <param name="vaultName"></param>
        /// <param name="VaultGuid"></param>
        /// <param name="serverVaultDataAccess"></param>
        public ProviderErrorReporting(String vaultName, String VaultGuid, IServerVaultDataAccess serverVaultDataAccess)
        {
            this.VaultName = vaultName;
            this.VaultGuid = VaultGuid;
            this.ServerVaultDataAccess = serverVaultDataAccess;
        }

        /// <summary>
        /// Helper methods to map event levels to event log types.
        /// </summary>
        /// <param name="level">Event level.</param>
        /// <returns>Event log entry type.</returns>
        public static EventLogEntryType ErrorLevelToEventLogType(ErrorLevel level)
        {
            // Unknown levels are logged as errors.
            return level switch
            {
                ErrorLevel.Information => EventLogEntryType.Information,
                ErrorLevel.Warning => EventLogEntryType.Warning,
                ErrorLevel.Critical => EventLogEntryType.Error,
                _ => EventLogEntryType.Error,
            };
        }

        /// <summary>
        /// Report an event.
        /// </summary>
        /// <param name="source">Event source.</param>
        /// <param name="message">Event message.</param>
        /// <param name="type">Event type.</param>
        public void Report(string source, string message, EventLogEntryType type = EventLogEntryType.Error)
        {
            // The vault name and Guid are put in front of every message, for example "Vault
            // (guid)\nsource: message".
            string inMessage = string.Format("{0} ({1})\n{2}: {3}", this.VaultName, this.VaultGuid, source, message);
            // In tests the unprefixed source and message go to the test hook and the event log is
            // never touched.
            if (UnitTestStatus.Testing)
            {
                UnitTestStatus.ReportError(source, message, type);
                return;
            }

            // Falls back to the managed EventLog whenever registration or the native write fails.
            IntPtr log = RegisterEventSource(null, "CyviRel");
            if (log == IntPtr.Zero)
            {
                EventLog.WriteEntry("CyviRel", string.Format(ErrorStrings.EventLogError, inMessage), type);
                return;
            }

            try
            {
                // Only Error and Warning types are distinguished here; Information is written with
                // the warning type.
                bool result = ReportEvent(log, (ushort)(type == EventLogEntryType.Error ? 1 : 2), 0, 0xC0040003, IntPtr.Zero, 1, 0, new string[1] { inMessage }, IntPtr.Zero);
                if (!result)
                {
                    EventLog.WriteEntry("CyviRel", string.Format(ErrorStrings.EventLogError, inMessage), type);
                }
            }
            finally
            {
                // The handle is released even if ReportEvent throws.
                DeregisterEventSource(log);
            }
        }

        /// <summary>
        /// Report an error with a string message.
        /// </summary>
        /// <param name="contextName"></param>
        /// <param name="message"></param>
        public void ReportError(string contextName, string message)
        {
            Report(contextName, message, EventLogEntryType.Error);
        }

        /// <summary>
        /// Report an warning in the event log.
        /// </summary>
        /// <param name="contextName"></param>
        /// <param name="message"></param>
        public void ReportWarning(string contextName, string message)
        {
            Report(contextName, message, EventLogEntryType.Warning);
        }

        /// <summary>
        /// Report an exception in the event log.
        /// </summary>
        /// <param name="contextName"></param>
        /// <param name="ex"></param>
        public void ReportError(string contextName, Exception ex)
        {
            if (UnitTestStatus.Testing)
            {
                UnitTestStatus.ReportException(contextName, ex, this.ServerVaultDataAccess);
                return;
            }
            // Exceptions go to the server's own reporting, not through Report.
            this.ServerVaultDataAccess.ReportException(contextName, ex, false);
        }

        /// <summary>
        /// Execute a function with try/catch and report all errors to the event log.
        /// </summary>
        /// <param name="contextName"></param>
        /// <param name="function"></param>
        public void ReportError(string contextName, Action function)
        {
            try
            {
                function();
            }
            catch (Exception ex)
            {
                // Any exception is swallowed once it has been reported, so callers continue as if
                // the action had succeeded.
                this.ReportError(contextName, ex);
            }
        }
    }
}
