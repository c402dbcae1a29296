/*
 * Converts connector failures between the forms the host hands on. A faulted task whose error
 * parses as AuthenticationFailed becomes an AccessDeniedException, a failed IResponse becomes a
 * thrown exception, and failed responses in a sequence are rebuilt with a new error type. The
 * class also decides whether an exception is likely transient by walking the exception itself, its
 * aggregate children and its inner-exception chain, judging connector error types, timeouts, Win32
 * codes and web statuses. ThrowIfFailed is the shared check that EnumerableResponse's Unwrap
 * methods run on each response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyviRel.Common.Types.Acl;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.Exceptions;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    public static class ErrorHelper
    {
        /// <summary>
        /// Returns a proxy task that finishes with the original result or cancellation once
        /// previousTask completes. If AggregateConnectorException.ParseErrorType reports
        /// AuthenticationFailed, the fault is replaced by an AccessDeniedException carrying
        /// conversionError; any other fault is passed on unchanged.
        /// </summary>
        internal static Task<T> ConvertAuthenticationFailureToAccessDenied<T>(
            this Task<T> previousTask,
            string conversionError)
        {
            TaskCompletionSource<T> tcs = new TaskCompletionSource<T> ();
            // No TaskContinuationOptions are given, so this continuation runs for every outcome,
            // including faults and cancellation, and is the only place that completes tcs.
            previousTask.ContinueWith(
                t =>
            {

                // write exceptions to the task completion source
                if (t.IsFaulted)
                {
                    var exType = AggregateConnectorException.ParseErrorType(t.Exception);
                    if (exType == ErrorType.AuthenticationFailed)
                    {
                        // With one inner exception the new exception wraps that exception
                        // directly, keeping the real cause one level down; with several it wraps
                        // the whole AggregateException so that none is lost.
                        if (t.Exception.InnerExceptions.Count == 1)
                            tcs.SetException
                                (new CyviRel.Extensibility.ExternalRepositories.Exceptions.AccessDeniedException
                                    (conversionError, t.Exception.InnerException));
                        else
                            tcs.SetException
                                (new CyviRel.Extensibility.ExternalRepositories.Exceptions.AccessDeniedException
                                    (conversionError, t.Exception));
                    }
                    else
                        tcs.SetException(previousTask.Exception);
                }

                // write cancellation to the task completion
                else if (t.IsCanceled)
                    tcs.SetCanceled();
                                        
                // write result value if complete
                else if (t.IsCompleted)
                    tcs.SetResult(previousTask.Result);

                // invalid comes now
                else
                    tcs.SetException(new InvalidOperationException());
            });

            return tcs.Task;
        }

        /// <summary>
        /// Checks the responses in order and throws on the first one that is rejected; an empty
        /// sequence passes.
        /// </summary>
        internal static void ThrowIfFailed(this IEnumerable<IResponse> results, ObjectAccess requiredAccess, bool canAcceptMissingItems)
        {
            foreach (IResponse r in results)
                ThrowIfFailed(r, requiredAccess, canAcceptMissingItems);
        }
        /// <summary>
        /// A response whose Error is null passes silently; the Successful flag is not consulted.
        /// </summary>
        internal static void ThrowIfFailed(this IResponse result, ObjectAccess requiredAccess, bool canAcceptMissingItems)
        {
            ErrorInfo e = result.Error;
            if (e != null)
            {
                // Denied access counts as missing, so a denied item does not reveal that it exists.
                bool missingOrDenied = e.Type == ErrorType.ObjectNotFound || e.Type == ErrorType.FolderNotFound || e.Type == ErrorType.AccessDenied;

                // If we can accept missing items, don't even throw
                if (canAcceptMissingItems && missingOrDenied)
                    return;

                // Compare with missing or denied error types
                if (missingOrDenied)
                {
                    // Need to change the error if possible
                    string error;
                    // Folder and object-version responses get a message naming the requested
                    // identity; any other response keeps the connector's own message.
                    if (result is FolderDataResponse)
                        error = string.Format(ErrorStrings.NoAccessToFolder, result.RequestedIdentity);
                    else if (result is ObjectVersionDataResponse)
                        error = string.Format(ErrorStrings.NoAccessToObject, result.RequestedIdentity);
                    else
                        error = e.Message;

                    // The thrown error type follows the required access rather than the original
                    // error: Read always becomes ObjectNotFound and any other access
                    // AccessDenied.
                    if (requiredAccess == ObjectAccess.Read)
                        throw ExtensionMethods.CreateException(ErrorType.ObjectNotFound, error);
                    else
                        throw ExtensionMethods.CreateException(ErrorType.AccessDenied, error);
                }

                // Other error types should simply use the general exception logic,
                // If for whatever reason the error has an exception, we prefer to keep it
                // to have a stack trace
                if (e.Exception != null)
                    throw ExtensionMethods.CreateException(e.Type, e.Message, e.Exception);
                else if (!string.IsNullOrEmpty(e.Message))
                    throw ExtensionMethods.CreateException(e.Type, e.Message);
                else
                    throw ExtensionMethods.CreateException(e.Type, e.Type.ToString());
            }
        }

        /// <summary>
        /// Deferred: successful responses pass through untouched, and each failed one is rebuilt
        /// through responseFactory with newErrorType in place of its original type.
        /// </summary>
        internal static IEnumerable<TResponse> ConvertErrorsTo<TRequestedIdentity, TResponse>(
            this IEnumerable<TResponse> responses, 
            ErrorType newErrorType,
            IResponseFactory<TRequestedIdentity, TResponse> responseFactory)
            where TRequestedIdentity : Identity
            where TResponse : IResponse
        {
            foreach (var response in responses)
            {
                if (response.Successful == true)
                {
                    yield return response;
                    continue;
                }

                // The checks run from most to least information: message with exception, exception
                // only, message only, then an empty message. The new ErrorInfo therefore keeps
                // whatever the old one had, and only its type changes.
                ErrorInfo error = response.Error;
                ErrorInfo newError;
                // Check if the message is given
                if (!string.IsNullOrEmpty(error.Message) && error.Exception != null)
                    newError = new ErrorInfo(newErrorType, error.Message, error.Exception);
                else if (error.Exception != null)
                    newError = new ErrorInfo(newErrorType, error.Exception);
                else if (!string.IsNullOrEmpty(error.Message))
                    newError = new ErrorInfo(newErrorType, error.Message);
                else
                    newError = new ErrorInfo(newErrorType, "");
                // RequestedIdentity is cast to TRequestedIdentity, which throws
                // InvalidCastException if the response carries an identity of another type.
                yield return responseFactory.CreateErrorResponse((TRequestedIdentity)response.RequestedIdentity, newError);
            }
        }


        /// <summary>
        /// Returns true if this exception, any child of an AggregateException, or any exception
        /// further down the InnerException chain is judged likely transient. Connector exceptions
        /// defer to their ErrorType, a TimeoutException always counts, a Win32Exception is judged
        /// by its NativeErrorCode, a WebException by its Status, and any other exception by a Win32
        /// code packed into its HResult. An AggregateException is judged through its
        /// InnerExceptions, each of which is then followed down its own chain.
        /// </summary>
        public static bool IsLikelyExternallyTransientError(this Exception ex)
        {
            bool isError;

            var connectorEx = ex as CyviRel.Extensibility.ExternalRepositories.Exceptions.ConnectorException;
            if (null != connectorEx)
                isError = connectorEx.ErrorType.IsLikelyExternallyTransient();
            else if (ex is TimeoutException)
                isError = true;
            else if (ex is System.ComponentModel.Win32Exception)
                isError = IsLikelyExternallyTransientWin32Error
                    (((System.ComponentModel.Win32Exception)ex).NativeErrorCode);
            else if (ex is System.Net.WebException)
                isError = IsLikelyExternallyTransientWebError
                    (((System.Net.WebException)ex).Status);
            else
            {
                int win32ErrorCode;
                // Only exceptions of other types reach this branch, so a Win32Exception is never
                // judged by its HResult.
                if (TryGetWin32Error(ex, out win32ErrorCode))
                    isError = IsLikelyExternallyTransientWin32Error(win32ErrorCode);
                else
                    isError = false;
            }

            // Return if the error found
            if (isError)
                return true;

            // Check if we have an aggregate exception and recurse
            if (ex is AggregateException)
                return ((AggregateException)ex).InnerExceptions.Any(
                    e => ErrorHelper.IsLikelyExternallyTransientError(e));

            // Check if the error is nested a bit deeper.
            return (ex.InnerException != null) && ErrorHelper.IsLikelyExternallyTransientError(ex.InnerException);
        }

        /// <summary>
        /// Treats the HResult as carrying a Win32 code when every bit of 0x80070000 is set in it,
        /// and takes the low 16 bits as that code. For example, an HResult of 0x80070035 yields
        /// 0x35, which is 53.
        /// </summary>
        private static bool TryGetWin32Error(this Exception ex, out int errorCode)
        {
            // unchecked lets the constant 0x80070000, which exceeds int.MaxValue, be cast to a
            // negative int without a compile-time error.
            unchecked
            {
                if ((ex.HResult & (int)0x80070000) == (int)0x80070000)
                {
                    // See http://blogs.msdn.com/b/oldnewthing/archive/2006/11/03/942851.aspx
                    // and http://blogs.msdn.com/b/oldnewthing/archive/2006/11/13/1082014.aspx
                    errorCode = ex.HResult & 0x0000FFFF;
                    return true;
                }
            }

            // Callers use the code only when true is returned, so 0 here means nothing.
            errorCode = 0;
            return false;
        }

        /// <summary>
        /// For further information on the win32 error codes, see http://support.microsoft.com/kb/229879 "Debug Messages for System Error Return Codes"
        /// </summary>
        private static bool IsLikelyExternallyTransientWin32Error(int win32ErrorCode)
        {
            // The decision for each code is left entirely to
            // Win32Api.SystemErrorCodes.IsLikelyTransientNetworkError.
            return Win32Api.SystemErrorCodes.IsLikelyTransientNetworkError(win32ErrorCode);
        }

        private static bool IsLikelyExternallyTransientWebError(System.Net.WebExceptionStatus status)
        {
            // Connect, name and proxy-name resolution, send, receive, pipeline, keep-alive,
            // closed-connection, pending, timeout and cancelled-request statuses count as
            // transient. Success, protocol, trust, secure-channel, message-length, cache and
            // policy statuses do not.
            switch (status)
            {
                case System.Net.WebExceptionStatus.NameResolutionFailure:
                case System.Net.WebExceptionStatus.ConnectFailure:
                case System.Net.WebExceptionStatus.ReceiveFailure:
                case System.Net.WebExceptionStatus.SendFailure:
                case System.Net.WebExceptionStatus.PipelineFailure:
                case System.Net.WebExceptionStatus.RequestCanceled:
                case System.Net.WebExceptionStatus.ConnectionClosed:
                case System.Net.WebExceptionStatus.KeepAliveFailure:
                case System.Net.WebExceptionStatus.Pending:
                case System.Net.WebExceptionStatus.Timeout:
                case System.Net.WebExceptionStatus.ProxyNameResolutionFailure:
                    return true;
                case System.Net.WebExceptionStatus.Success:
                case System.Net.WebExceptionStatus.ProtocolError:
                case System.Net.WebExceptionStatus.TrustFailure:
                case System.Net.WebExceptionStatus.SecureChannelFailure:
                case System.Net.WebExceptionStatus.ServerProtocolViolation:
                case System.Net.WebExceptionStatus.UnknownError:
                case System.Net.WebExceptionStatus.MessageLengthLimitExceeded:
                case System.Net.WebExceptionStatus.CacheEntryNotFound:
                case System.Net.WebExceptionStatus.RequestProhibitedByCachePolicy:
                case System.Net.WebExceptionStatus.RequestProhibitedByProxy:
                    return false;
            }

            // Any status not listed above falls through to false, so it is treated as not
            // transient.
            return false;
        }        
    }
}
