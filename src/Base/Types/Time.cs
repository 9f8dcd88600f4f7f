/*
 * Measures elapsed time with one shared stopwatch and wraps it in two small value types: Time for
 * a point and TimePassed for a span. The operators keep the two kinds apart, since a point plus a
 * span gives a point and a point minus a point gives a span. A point can also be mapped back to
 * wall-clock time.
 */
using System.Diagnostics;

namespace Shared.Base.Types
{
    /// <summary>
    /// A point in monotonic time, in seconds since the process started.
    /// </summary>
    public readonly struct Time : IComparable<Time>
    {
        private static readonly Stopwatch SinceStart = Stopwatch.StartNew();
        /// <summary>
        /// Static initializers run in textual order, so the stopwatch starts just before this
        /// wall-clock anchor is taken; ToDateTimeOffset adds Seconds to this anchor.
        /// </summary>
        private static readonly DateTimeOffset StartedAt = DateTimeOffset.Now;

        public Time(double seconds)
        {
            Seconds = seconds;
        }

        public double Seconds { get; }

        public static Time GetTimeInSecondsSinceStart()
        {
            return new Time(SinceStart.Elapsed.TotalSeconds);
        }

        public DateTimeOffset ToDateTimeOffset()
        {
            return StartedAt.AddSeconds(Seconds);
        }

        public int CompareTo(Time other) => Seconds.CompareTo(other.Seconds);

        public static Time operator +(Time time, TimePassed passed) => new(time.Seconds + passed.Seconds);

        public static TimePassed operator -(Time later, Time earlier) => new(later.Seconds - earlier.Seconds);

        public static bool operator <(Time left, Time right) => left.Seconds < right.Seconds;

        public static bool operator >(Time left, Time right) => left.Seconds > right.Seconds;

        public static bool operator <=(Time left, Time right) => left.Seconds <= right.Seconds;

        public static bool operator >=(Time left, Time right) => left.Seconds >= right.Seconds;

        public override string ToString() => $"{Seconds:0.000}s";
    }

    /// <summary>
    /// A duration in seconds.
    /// </summary>
    public readonly struct TimePassed
    {
        public TimePassed(double seconds)
        {
            Seconds = seconds;
        }

        public double Seconds { get; }

        /// <summary>
        /// Lets a bare double act as a span: Time(10) + 2.5 gives Time(12.5), and Time(12.5) -
        /// Time(10) gives back a span of 2.5, shown as "2.500s".
        /// </summary>
        public static implicit operator TimePassed(double seconds) => new(seconds);

        public override string ToString() => $"{Seconds:0.000}s";
    }
}
