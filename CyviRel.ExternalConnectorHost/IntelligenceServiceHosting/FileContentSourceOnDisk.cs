using System;
using System.IO;
using CyviRel.Extensibility.Applications;

namespace CyviRel.ExternalConnectorHost.IntelligenceServiceHosting
{
    /// <summary>
    /// Wraps a file that existed when the source was built; later reads throw if it has since been
    /// removed.
    /// </summary>
    public class FileContentSourceOnDisk : MarshalByRefObject, CyviRel.Extensibility.IntelligenceServices.IFileContentSource
    {

        // These must only be accessed while holding the lock
        // ReSharper disable once InconsistentNaming
        private string filePath;
        // ReSharper disable once InconsistentNaming
        private string extractedText;
        // ReSharper disable once InconsistentNaming
        private int extractedTextMaxLength;
        // ReSharper disable once InconsistentNaming
        private readonly IServerAccess hostAccess;

        // This should always be accessed while holding the lock
        private object extractedTextLock = new object();

        /// <inheritdoc />
        public string Extension
        {
            get
            {
                var fileInfo = new FileInfo(this.filePath);
                var name = fileInfo.Extension;
                if (string.IsNullOrEmpty(name))
                    return "";
                // Drops the leading dot, so "a.pdf" gives "pdf"; no extension gives "".
                return name.Substring(1);
            }
        }

        /// <inheritdoc />
        public long Size
        {
            get
            {
                var fileInfo = new FileInfo(filePath);
                return fileInfo.Length;
            }
        }

        /// <inheritdoc />
        public Stream GetFileStream()
        {
            return new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <inheritdoc />
        public string GetAsText(int maxLength = Int32.MaxValue)
        {
            lock (extractedTextLock)
            {
                // The extracted text is cached with the maxLength it was extracted with; a later call
                // asking for more extracts it again, one asking for less gets the cached text cut.
                if (extractedText == null || maxLength > extractedTextMaxLength)
                {
                    extractedText = hostAccess.IntelligenceServices.GetTextContent(filePath, maxLength);
                    extractedTextMaxLength = maxLength;
                }
                return extractedText.Length > maxLength ? extractedText.Substring(0, maxLength) : extractedText;
            }
        }

        public FileContentSourceOnDisk(IServerAccess hostAccess, string filePath)
        {
            // The existence check is made once, at construction.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException();
            }
            this.filePath = filePath;
            this.hostAccess = hostAccess;
            // Marshaled once here: the providers receive this source from several threads at once,
            // and Mono's first marshaling of an object under concurrent calls can give a broken
            // reference (SerializationException on IObjectReference) in the provider's domain.
            System.Runtime.Remoting.RemotingServices.Marshal(this);
        }
    }
}
