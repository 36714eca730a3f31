using System.Diagnostics;

namespace Garrato.CsUtils.Common
{
    /// <summary>
    /// Measures the milliseconds since it was created or last restarted.
    /// </summary>
    public class TimeMeasure
    {
        private readonly Stopwatch stopwatch_ = Stopwatch.StartNew();

        public long Get()
        {
            return stopwatch_.ElapsedMilliseconds;
        }

        public void ReStart()
        {
            stopwatch_.Restart();
        }
    }
}
