/*
 * Detects a gap in the wall clock, such as a machine suspend, with a background thread that sleeps
 * in fixed steps and checks how much UTC time actually passed. Start launches the thread,
 * SleepDetected reads the flag it sets, and Stop or Dispose end it; the flags are volatile because
 * the caller and the thread share them. Once a gap is seen the thread exits, and the flag stays
 * true until the next Start.
 */
using System;
using System.Threading;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class TimingMonitor : IDisposable
    {
        private Thread _monitoringThread;
        private volatile bool _stopRequested;
        private volatile bool _sleepDetected;
        private bool _disposed;

        private readonly int _sleepTimeMillis;
        private readonly int _maxRunTime;

        private readonly ITimeProvider _timeProvider;

        public TimingMonitor(int sleepTimeMillis = 1000, int bufferTimeMillis = 500, ITimeProvider timeProvider = null)
        {
            _sleepTimeMillis = sleepTimeMillis;
            // With the defaults, a step counts as a sleep when more than 1500 ms pass across a
            // 1000 ms sleep.
            _maxRunTime = _sleepTimeMillis + bufferTimeMillis;
            _timeProvider = timeProvider ?? new SystemTimeProvider();
        }
        
        /// <summary>
        /// Returns true if sleep was detected, it is false by default. Detection mechanism is to check 
        /// if thread execution time has increased. 
        /// Throws an exception if called without starting the monitor 
        /// </summary>
        public bool SleepDetected()
        {
            // This also throws after Stop, which clears the thread, so the result has to be read
            // before stopping.
            if (_monitoringThread == null)
            {
                throw new ThreadStateException("Monitoring thread not started.");
            }
            return _sleepDetected;
        }

        public void Start()
        {
            // A thread that ended by itself still counts as started, so Stop must run before Start
            // can be called again.
            if (_monitoringThread != null)
            {
                throw new InvalidOperationException("Monitor is already started.");
            }

            _stopRequested = false;
            _sleepDetected = false;

            _monitoringThread = new Thread(() =>
            {
                try
                {
                    var lastTime = _timeProvider.UtcNow;
                
                    while (!_stopRequested)
                    {
                        Thread.Sleep(_sleepTimeMillis);

                        if (_stopRequested)
                        {
                            break;
                        }
                        var now = _timeProvider.UtcNow;
                        // Example with the defaults: a step measured at 1800 ms exceeds 1500 and
                        // flags sleep, while 1200 ms only moves lastTime forward; a forward change
                        // of the system clock counts the same way.
                        if ((now - lastTime).TotalMilliseconds > _maxRunTime)
                        {
                            _sleepDetected = true;
                            break;
                        }

                        lastTime = now;
                    }
                }
                catch (ThreadInterruptedException)
                {
                    Log.Debug("Monitoring thread interrupted.");
                }
                catch (Exception e)
                {
                    Log.Error("Unexpected error while monitoring: " + e.Message);
                }
            })
            {
                IsBackground = true,
                Name = "TimingMonitorThread"
            };

            _monitoringThread.Start();
        }

        public void Stop()
        {
            // A thread that has already ended is only cleared, so Start can monitor again.
            if (_monitoringThread == null || !_monitoringThread.IsAlive)
            {
                _monitoringThread = null;
                return;
            }
            _stopRequested = true;
  
            // Waits up to two sleep steps for the loop to notice the flag, then interrupts the
            // Sleep, which the thread catches as ThreadInterruptedException, before an unbounded
            // Join.
            if (!_monitoringThread.Join(_sleepTimeMillis * 2))
            {
                Log.Warn("Thread join timeout reached. Interrupting thread...");
                _monitoringThread.Interrupt();
            }
            _monitoringThread.Join();
            _monitoringThread = null;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            Stop();
            _disposed = true;
        }
    }
}
