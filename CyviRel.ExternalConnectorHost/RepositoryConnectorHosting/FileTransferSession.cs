/*
 * An abstract base class wraps a subclass-supplied stream for reading or writing one file and ties
 * the transfer to a cancellation token and a connector context. Read, Write, Seek and Flush each
 * check the token before touching the stream, so a stopped session throws instead of transferring.
 * Close raises Closed, and Dispose disposes the context once and raises Disposed.
 */
using CyviRel.Common.Types;
using System;
using System.IO;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    public abstract class FileTransferSession : IDisposable
    {
        protected abstract Stream Stream { get; }

        public event EventHandler Disposed;
        public event EventHandler Closed;

        public abstract long Size { get; }

        public bool CanSeek => Stream.CanSeek;

        public abstract bool CanRead { get; }

        public abstract bool CanWrite { get; }

        /// <summary>
        /// Running count of bytes moved by Read and Write; Seek does not change it.
        /// </summary>
        private int bytesTransferred;

        private System.Threading.CancellationToken stopToken;

        internal RepositoryConnectorContext Context { get; private set; }

        internal FileTransferSession(RepositoryConnectorContext context, System.Threading.CancellationToken stopToken)
        {
            this.Context = context;
            this.stopToken = stopToken;
        }

        /// <summary>
        /// Returns a buffer of exactly bytesToRead bytes; only the first bytesReadOut are data, and
        /// the rest stay zero.
        /// </summary>
        public byte[] Read(int bytesToRead, out int bytesReadOut)
        {
            byte[] buffer = new byte[bytesToRead];

            int bytesRead = 0;
            int bytesReadTotal = 0;

            // Stream.Read may return fewer bytes than asked, so the loop repeats until the buffer
            // is full or a read returns 0 at end of stream. Example: asking for 10 when the stream
            // gives 4 and then 0 ends with bytesReadOut 4.
            do
            {
                stopToken.ThrowIfCancellationRequested();
                bytesRead = Stream.Read(buffer, bytesReadTotal, bytesToRead - bytesReadTotal);

                bytesTransferred += bytesRead;

                bytesReadTotal += bytesRead;
            }
            while (bytesReadTotal < bytesToRead && bytesRead != 0);

            bytesReadOut = bytesReadTotal;

            return buffer;
        }

        public int Write(byte[] bytesToWrite)
        {
            stopToken.ThrowIfCancellationRequested();

            Stream.Write(bytesToWrite, 0, bytesToWrite.Length);
            bytesTransferred += bytesToWrite.Length;
            return bytesToWrite.Length;
        }

        public long Seek(long offset, SeekOrigin origin)
        {
            stopToken.ThrowIfCancellationRequested();

            return Stream.Seek(offset, origin);
        }

        public void Flush()
        {
            stopToken.ThrowIfCancellationRequested();

            Stream.Flush();
        }

        public void Close()
        {
            Stream.Close();

            if (Stream != null)
                this.Closed?.Invoke(this, new EventArgs());
        }

        public abstract ObjectVersionEx GetObject();

        public abstract ObjVer GetUpdatedObjVer();

        bool disposedValue = false;

        /// <summary>
        /// The disposedValue flag makes repeated calls do nothing, so the context is disposed and
        /// Disposed is raised at most once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                    this.Context.Dispose();

                disposedValue = true;

                if (Disposed != null)
                    Disposed(this, new EventArgs());
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
