namespace Shared.Base.Types
{
    /// <summary>
    /// Tells when a retry is due: <see cref="Behavior.Inactive"/> is due at once,
    /// <see cref="Behavior.ForceNeverTimeout"/> never, and <see cref="Behavior.Normal"/> once the
    /// delay has passed since the last restart.
    /// </summary>
    public class RetryTimer
    {
        public enum Behavior
        {
            Normal,
            Inactive,
            ForceNeverTimeout
        }

        private Time _deadline;

        public RetryTimer(double timeoutSeconds, Behavior initialBehavior)
        {
            Delay = timeoutSeconds;
            TimeoutBehavior = initialBehavior;
            _deadline = Time.GetTimeInSecondsSinceStart() + Delay;
        }

        public Behavior TimeoutBehavior { get; set; }

        /// <summary>
        /// The delay that the next restart waits.
        /// </summary>
        public double Delay { get; protected set; }

        public bool HasTimedOut(Time now)
        {
            return TimeoutBehavior switch
            {
                Behavior.Inactive => true,
                Behavior.ForceNeverTimeout => false,
                _ => now >= _deadline
            };
        }

        public void RestartTimer(Time now, Behavior behavior = Behavior.Normal)
        {
            _deadline = now + Delay;
            TimeoutBehavior = behavior;
            OnRestarted();
        }

        /// <summary>
        /// Back to the first delay, due at once.
        /// </summary>
        public virtual void Reset()
        {
            TimeoutBehavior = Behavior.Inactive;
        }

        /// <summary>
        /// Pushes the deadline out; a timer that is due at once becomes due after the buffer.
        /// </summary>
        public void AddTimeoutBuffer(TimePassed seconds)
        {
            if (TimeoutBehavior == Behavior.Inactive)
            {
                _deadline = Time.GetTimeInSecondsSinceStart();
                TimeoutBehavior = Behavior.Normal;
            }
            _deadline += seconds;
        }

        protected virtual void OnRestarted()
        {
        }
    }

    /// <summary>
    /// Doubles its delay on each restart, from the minimum up to the maximum.
    /// </summary>
    public class RetryTimerIncreasing : RetryTimer
    {
        private readonly double _minRetryDelay;
        private readonly double _maxRetryDelay;

        public RetryTimerIncreasing(double minRetryDelay, double maxRetryDelay, Behavior initialBehavior)
            : base(minRetryDelay, initialBehavior)
        {
            _minRetryDelay = minRetryDelay;
            _maxRetryDelay = maxRetryDelay;
        }

        public override void Reset()
        {
            base.Reset();
            Delay = _minRetryDelay;
        }

        protected override void OnRestarted()
        {
            Delay = Math.Min(Delay * 2, _maxRetryDelay);
        }
    }
}
