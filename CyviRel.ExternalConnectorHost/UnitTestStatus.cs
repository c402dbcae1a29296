using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace  CyviRel.ExternalConnectorHost
{
	/// <summary>
	/// Global switch that sends error reporting to test hooks; once it is set, nothing here turns
	/// it off.
	/// </summary>
	public static class UnitTestStatus
    {
        /// <summary>
        /// True only when unit testing has been turned on.
        /// </summary>
        public static bool Testing { get; private set; } = false;

        /// <summary>
        /// Is NOT unit testing.
        /// </summary>
        public static bool NotTesting { get { return Testing == false; } }

        /// <summary>
        /// Allows unit tests to customize how ReportError is executed.
        /// </summary>
        public static Action<string, string, EventLogEntryType> ReportErrorImplementation { get; set; }

        /// <summary>
        /// Allows unit tests to customize how ReportError is executed.
        /// </summary>
        public static Action<string, Exception, IServerVaultDataAccess> ReportExceptionImplementation { get; set; }

        /// <summary>
        /// Turn on unit testing.
        /// </summary>
        public static void SetUnitTesting()
        {
            Testing = true;
        }

        /// <summary>
        /// Report an error.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="message"></param>
        /// <param name="type"></param>
        public static void ReportError(string source, string message, EventLogEntryType type = EventLogEntryType.Error)
        {
            // Without a hook set, string errors throw so that unmocked reports fail the test.
            if (ReportErrorImplementation != null)
            {
                // ReportErrorImplementation may throw and we don't want that because sometimes ReportError is called in a finaliser, and thus throwing would be dangerous.
                CaptureErrors(source, ReportErrorImplementation, (f) =>
                {
                    f(source, message, type);
                });
            }
            else
            {
                // No implementation is set, so throw an exception to break the unit test.
                // This is the default behavior in unit tests - if error reporting is not specifically mocked, an error is thrown.
                throw new Exception(string.Format("{0}: {1}", source, message));
            }
        }

        /// <summary>
        /// Report exeption errors.
        /// </summary>
        /// <param name="contextName"></param>
        /// <param name="ex"></param>
        /// <param name="serverVaultDataAccess"></param>
        public static void ReportException(string contextName, Exception ex, IServerVaultDataAccess serverVaultDataAccess)
        {
            if (ReportExceptionImplementation != null)
            {
                // ReportExceptionImplementation may throw and we don't want that because sometimes ReportException is called in a finaliser, and thus throwing would be dangerous.
                CaptureErrors(contextName, ReportExceptionImplementation, (f) =>
                {
                    f(contextName, ex, serverVaultDataAccess);
                });
            }
            else
            {
                // Without a hook set, exceptions go to the server access and a failure there is
                // captured instead of thrown.
                try
                {
                    serverVaultDataAccess.ReportException(contextName, ex, false);
                }
                catch ( Exception exception )
                {
                    exceptions.Add( new CapturedException { ContextName = contextName, Exception = exception } );
                }
            }
        }

        public class CapturedException
        {
            public string ContextName { get; set; }
            public Exception Exception { get; set; }
        }

        /// <summary>
        /// Remove and return the captured errors.
        /// </summary>
        /// <returns></returns>
        public static List<CapturedException> TakeExceptions()
        {
            var result = new List<CapturedException>();
            // Empties the shared bag, so each captured exception is returned once; the order is
            // not guaranteed.
            while ( exceptions.TryTake( out var ex ) )
            {
                result.Add( ex );
            }
            return result;
        }

        /// <summary>
        /// Get rid of any earlier error reporting setup.
        /// </summary>
        public static void ResetErrorReporting()
        {
            ReportErrorImplementation = null;
            ReportExceptionImplementation = null;
        }

        /// <summary>
        /// Concurrent bag because reports may arrive from any thread, including finalisers.
        /// </summary>
        private  static System.Collections.Concurrent.ConcurrentBag<CapturedException> exceptions = new System.Collections.Concurrent.ConcurrentBag<CapturedException>();

        private static void CaptureErrors<TAction>( string contextName, TAction impl, Action<TAction> action )
        {
            try
            {
                action( impl );
            }
            catch ( Exception ex )
            {
                exceptions.Add( new CapturedException { ContextName = contextName, Exception = ex } );
            }
        }
    }
}
