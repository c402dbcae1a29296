using System;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Event args for comparing when a file has completed its upload progress.
    /// </summary>
    internal class UploadCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Was the upload successful.
        /// </summary>
        public bool UploadSuccessful { get; private set; }

        /// <param name="uploadSuccessful">Was the upload successful.</param>
        internal UploadCompletedEventArgs(bool uploadSuccessful)
        {
            // Set only here, so the value is fixed once the event args are created.
            UploadSuccessful = uploadSuccessful;
        }
    }
}
