/*
 * Times one endpoint call: the stopwatch starts on construction and disposal reports the profile
 * back to the stats service, so it fits a using block around the call.
 */
using System;
using System.Diagnostics;

namespace PowerShellUniversal
{
    public class EndpointProfile : IDisposable
    {
        private readonly IStatsService _statsService;
        private readonly Stopwatch _stopWatch;

        public EndpointProfile(Endpoint endpoint, IStatsService statsService)
        {
            _statsService = statsService;
            Endpoint = endpoint;
            _stopWatch = new Stopwatch();
            _stopWatch.Start();
        }

        public Endpoint Endpoint { get; }

        /// <summary>
        /// Raw stopwatch ticks, not milliseconds; divide by Stopwatch.Frequency to get seconds.
        /// </summary>
        public long Elapsed => _stopWatch.ElapsedTicks;

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes a second Dispose a no-op, so the stats service is told only once.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // The service is notified before the stopwatch stops, so reading Elapsed
                    // inside EndTrackEndpoint still sees the running timer.
                    _statsService.EndTrackEndpoint(this);
                    _stopWatch.Stop();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
