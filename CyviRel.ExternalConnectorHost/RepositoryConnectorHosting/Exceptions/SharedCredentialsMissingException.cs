using CyviRel.Extensibility.ExternalRepositories.Exceptions;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.Exceptions
{
	/// <summary>
	/// Shared credentials were not provided during a call that would try them
	/// </summary>
	internal class SharedCredentialsMissingException : AuthenticationFailedException
	{
		/// <summary>
		/// Derives from the authentication failure type, so callers that handle failed credentials
		/// also handle missing shared credentials.
		/// </summary>
		public SharedCredentialsMissingException(string message) : base(message)
		{
		}
	}
}
