/*
 * Pins how the connector host classifies failures and maps error types to exception classes. The
 * IsLikelyExternallyTransientError tests fix which network statuses, Win32 codes and HRESULTs
 * count as transient. They also show that the check looks through inner and aggregated exceptions.
 * ParseErrorType is checked for how an aggregate settles on one ErrorType, ThrowIfFailed for how
 * an access denial surfaces, and CreateException for eight ErrorType values.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using CyviRel.Common.Types.Acl;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.Exceptions;
using Xunit;

// Under Mono 6.8 the test host crashed now and then (about one run in thirty) while these classes
// ran in parallel, and never in a hundred runs one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ConnectorErrorTests
{
    [Theory]
    [InlineData(WebExceptionStatus.ConnectFailure, true)]
    [InlineData(WebExceptionStatus.NameResolutionFailure, true)]
    [InlineData(WebExceptionStatus.Timeout, true)]
    [InlineData(WebExceptionStatus.ProtocolError, false)]
    [InlineData(WebExceptionStatus.TrustFailure, false)]
    [InlineData(WebExceptionStatus.Success, false)]
    public void WebErrorsAreTransientForNetworkStatusesOnly(WebExceptionStatus status, bool transient)
    {
        // Only connection, name-resolution and timeout statuses count as transient; protocol and
        // trust failures, and even Success, do not.
        Assert.Equal(transient, new WebException("x", status).IsLikelyExternallyTransientError());
    }

    [Theory]
    [InlineData(53, true)]     // ERROR_BAD_NETPATH
    [InlineData(1231, true)]   // ERROR_NETWORK_UNREACHABLE
    [InlineData(10054, true)]  // WSAECONNRESET
    [InlineData(5, false)]     // ERROR_ACCESS_DENIED
    [InlineData(2, false)]     // ERROR_FILE_NOT_FOUND
    public void Win32CodesAreReadFromNativeCodeAndFromWin32HResults(int code, bool transient)
    {
        Assert.Equal(transient, new Win32Exception(code).IsLikelyExternallyTransientError());
        // The same verdict is expected when the code comes wrapped as an HRESULT: 0x80070000 sets
        // the failure bit and facility 7 (Win32), so for 53 the HResult is 0x80070035 and its low
        // word carries the Win32 code.
        Assert.Equal(transient, new IOException("x", unchecked((int)0x80070000) | code).IsLikelyExternallyTransientError());
        // The same low word under another facility (here the runtime's 0x13) is no Win32 code.
        Assert.False(new IOException("x", unchecked((int)0x80130000) | code).IsLikelyExternallyTransientError());
    }

    [Fact]
    public void TransientCauseIsFoundInInnerAndAggregatedExceptions()
    {
        // A ConnectorException of type ConnectorFailed counts as transient by itself. A
        // NotFoundException does not, unless a transient cause sits in its inner chain, here a
        // TimeoutException two levels down.
        Assert.True(new ConnectorException(ErrorType.ConnectorFailed, "x").IsLikelyExternallyTransientError());
        Assert.False(new NotFoundException("x").IsLikelyExternallyTransientError());
        Assert.True(new NotFoundException("x", new Exception("y", new TimeoutException())).IsLikelyExternallyTransientError());
        // For an aggregate, one transient member is enough, here a Win32 1231 wrapped in a plain
        // exception; an access denial among non-transient members leaves it non-transient.
        Assert.True(new AggregateException(new InvalidOperationException(), new Exception("y", new Win32Exception(1231))).IsLikelyExternallyTransientError());
        Assert.False(new AggregateException(new InvalidOperationException(), new AccessDeniedException("x")).IsLikelyExternallyTransientError());
    }

    [Fact]
    public void AggregateTakesTheSharedConnectorErrorTypeElseInternalError()
    {
        // All members agree on NotFound, one as the subclass and one as a ConnectorException
        // carrying the type, so that type wins. Mixed types, a non-connector member or no members
        // at all fall back to InternalError.
        Assert.Equal(ErrorType.NotFound, AggregateConnectorException.ParseErrorType(
            new AggregateException(new NotFoundException("a"), new ConnectorException(ErrorType.NotFound, "b"))));
        Assert.Equal(ErrorType.InternalError, AggregateConnectorException.ParseErrorType(
            new AggregateException(new NotFoundException("a"), new AccessDeniedException("b"))));
        Assert.Equal(ErrorType.InternalError, AggregateConnectorException.ParseErrorType(
            new AggregateException(new NotFoundException("a"), new IOException("b"))));
        Assert.Equal(ErrorType.InternalError, AggregateConnectorException.ParseErrorType(new AggregateException()));
    }

    [Fact]
    public void DeniedItemsAreHiddenAsMissing()
    {
        var denied = new ObjectVersionDataResponse(new ObjectVersionIdentity("/secret.txt", "1", 1), new ErrorInfo(ErrorType.AccessDenied, "denied"));
        // With true as the last argument the denied response passes without an exception. With
        // false, the AccessDenied error is thrown as NotFoundException rather than
        // AccessDeniedException, so the denied item looks absent.
        denied.ThrowIfFailed(ObjectAccess.Read, true);
        Assert.IsType<NotFoundException>(Record.Exception(() => denied.ThrowIfFailed(ObjectAccess.Read, false)));
    }

    [Theory]
    [InlineData(ErrorType.InternalError, typeof(ConnectorException))]
    [InlineData(ErrorType.NotFound, typeof(NotFoundException))]
    [InlineData(ErrorType.AccessDenied, typeof(AccessDeniedException))]
    [InlineData(ErrorType.InvalidParameter, typeof(ConnectorException))]
    [InlineData(ErrorType.AuthenticationFailed, typeof(AuthenticationFailedException))]
    [InlineData(ErrorType.Cancelled, typeof(CancelledException))]
    [InlineData(ErrorType.InvisibleObject, typeof(InvisibleException))]
    [InlineData(ErrorType.ConnectorFailed, typeof(ArgumentException))]
    public void CreateExceptionMapsErrorTypeToExceptionClass(ErrorType errorType, Type expected)
    {
        // For ConnectorFailed, CreateException throws ArgumentException instead of building an
        // exception, so the shared checks below are skipped for it.
        if (expected == typeof(ArgumentException))
        {
            Assert.Throws<ArgumentException>(() => errorType.CreateException("msg"));
            return;
        }
        var inner = new IOException("inner");
        // Both overloads, with and without an inner exception, must give the expected class, keep
        // the ErrorType and pass the message through unchanged.
        foreach (var ex in new[] { errorType.CreateException("msg"), errorType.CreateException("msg", inner) })
        {
            Assert.IsType(expected, ex);
            Assert.Equal(errorType, ex.ErrorType);
            Assert.Equal("msg", ex.Message);
        }
        Assert.Same(inner, errorType.CreateException("msg", inner).InnerException);
    }
}
