/*
 * Keeps a running bytes-per-second estimate, where -1 means no measure has been taken yet.
 */
namespace Garrato.CsUtils.Common
{
    public class NetSpeed
    {
        private long currentSpeed_ = -1;

        public NetSpeed() {}

        public NetSpeed(long initialSpeed)
        {
            currentSpeed_ = initialSpeed;
        }

        public long GetCurrentSpeed()
        {
            return currentSpeed_;
        }

        /// <summary>
        /// Non-positive inputs are ignored, and the first valid measure is taken as is. After that,
        /// the estimate is multiplied by the measured-to-current ratio clamped to 0.2 to 8. For
        /// example, current 1000 and measured 100 give a factor of 0.1, clamped to 0.2, so the new
        /// estimate is 200.
        /// </summary>
        public void NewMeasure(long numBytesTransmitted, long measuredTimeMilliSec)
        {
            if (measuredTimeMilliSec <= 0 || numBytesTransmitted <= 0)
                return;

            var measuredBytesPerSec = (numBytesTransmitted * 1000) / measuredTimeMilliSec;

            if (currentSpeed_ <= 0) {
              currentSpeed_ = measuredBytesPerSec;
            }
            else {
              var speedFactor = (double) measuredBytesPerSec / currentSpeed_;
              if (speedFactor < 0.2) {
                speedFactor = 0.2;
              }

              if (speedFactor > 8.0) {
                speedFactor = 8.0;
              }

              currentSpeed_ = (long) (currentSpeed_ * speedFactor);
            }
        }

        public void NewMeasure(long numBytesTransmitted, TimeMeasure timeMeasure)
        {
            // A null timeMeasure is ignored and leaves the estimate unchanged.
            if (timeMeasure == null)
                return;

            NewMeasure(numBytesTransmitted, timeMeasure.Get());
        }
    }
}
