using System;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	/// <summary>
	/// A simple class that is able to trap an unhandled exception.
	/// </summary>
	internal class ErrorTrap
	{
		/// <summary>
		/// Whether there is an error in here.
		/// </summary>
		public bool HasError { get { return null != Error; } }
		/// <summary>
		/// The error itself.
		/// </summary>
		public Exception Error { get; private set; }

		/// <summary>
		/// Traps an error.
		/// </summary>
		/// <param name="ex">The error to trap (will not do anything after the first error).</param>
		public void TrapError(Exception ex)
		{
			// Only the first error is kept; later errors are ignored and not combined with it.
			if (false == HasError)
				Error = ex;
		}
	}
}
