/*
 * Extension methods that turn sequences of IResponse into plain results or exceptions. All four
 * are deferred, so nothing runs until the caller enumerates, and a failed response throws only
 * when enumeration reaches it, after the earlier results have already been yielded. Unwrap and
 * UnwrapWithMissing pass each response to ErrorHelper.ThrowIfFailed with Read access, while Switch
 * never throws for a failure and hands its ErrorInfo to the error callback instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Common.Types.Acl;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    internal static class EnumerableResponse
    {
        public static IEnumerable<TResponse> WhereSuccessful<TResponse>(
            this IEnumerable<TResponse> data)
            where TResponse : IResponse
        {
            return data.Where(d => d.Successful);
        }

        public static IEnumerable<TResult> Unwrap<TResponse, TResult>(
            this IEnumerable<TResponse> data,
            Func<TResponse, TResult> resultSelector)
            where TResponse : IResponse
        {
            foreach (TResponse d in data)
            {
                // With Read access, a missing or denied item throws as ObjectNotFound rather than
                // AccessDenied.
                ErrorHelper.ThrowIfFailed(d, ObjectAccess.Read, false);
                yield return resultSelector(d);
            }
        }
        public static IEnumerable<TResult> UnwrapWithMissing<TResult, TResponse>(
            this IEnumerable<TResponse> data)
            where TResponse : IResponse
        {
            foreach (TResponse d in data)
            {
                // Passing true makes not-found and denied responses return early from
                // ThrowIfFailed, so they are yielded with whatever their Result holds; every other
                // error still throws.
                ErrorHelper.ThrowIfFailed(d, ObjectAccess.Read, true);
                yield return (TResult)d.Result;
            }
        }

        public static IEnumerable<TOutput> Switch<TResult, TResponse, TOutput>(
            this IEnumerable<TResponse> data,
            Func<TResult, TOutput> result,
            Func<ErrorInfo, TOutput> error)
            where TResponse : IResponse
        {
            foreach (TResponse d in data)
            {
                // The Successful flag alone picks the branch, and each response produces exactly
                // one output.
                if (d.Successful)
                    yield return result((TResult)d.Result);
                else
                    yield return error(d.Error);
            }
        }
    }
}
