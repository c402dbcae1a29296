/*
 * Extension guards that throw ArgumentException with the text "data" whenever a folder or object
 * version fails its own IsValid check. Valid data passes silently.
 */
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using System;
using System.Collections.Concurrent;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    public static class Validation
	{
        public static void AssertValidity(this FolderData data)
		{
			if (!data.IsValid())
				throw new ArgumentException("data");
		}

		public static void AssertValidity(this ObjectVersionData data)
		{
			if (!data.IsValid())
				throw new ArgumentException("data");
		}
	}
}
