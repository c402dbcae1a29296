using CyviRel.ExternalConnectorHost.ApplicationHosting;
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Hands out UTC timestamps that strictly increase across all indexers of one application
    /// host, so that the positions they mark can be told apart.
    /// </summary>
    public class HighResolutionTimestampSource
    {
        /// <summary>
        /// The last timestamp handed out, per application host.
        /// </summary>
        private static readonly ConditionalWeakTable<ApplicationHost, LastTimestamp> lastTimestamps =
            new ConditionalWeakTable<ApplicationHost, LastTimestamp>();

        private readonly LastTimestamp last;

        public HighResolutionTimestampSource(ApplicationHost applicationHost)
        {
            this.last = lastTimestamps.GetValue(applicationHost, host => new LastTimestamp());
        }

        /// <summary>
        /// Gets the current UTC time, or one tick after the previous timestamp if the clock has
        /// not advanced since.
        /// </summary>
        public DateTime GetTimestamp()
        {
            lock (this.last)
            {
                DateTime now = DateTime.UtcNow;
                this.last.Value = now > this.last.Value ? now : this.last.Value.AddTicks(1);
                return this.last.Value;
            }
        }

        /// <summary>
        /// Waits until the clock has advanced past the previous timestamp, so that a timestamp
        /// taken afterwards marks a later moment of time, not only a later tick.
        /// </summary>
        public void SleepResolutionTick()
        {
            DateTime previous;
            lock (this.last)
            {
                previous = this.last.Value;
            }
            while (DateTime.UtcNow <= previous)
            {
                Thread.Sleep(1);
            }
        }

        private sealed class LastTimestamp
        {
            public DateTime Value { get; set; } = DateTime.MinValue;
        }
    }
}
