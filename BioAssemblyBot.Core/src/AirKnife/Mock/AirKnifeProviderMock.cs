/*
 * Simulated air knife provider. Start and stop each briefly set the running flag and report
 * success. The hardware always reports as simulated.
 */
using System;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.AirKnife.Mock {
    public sealed class AirKnifeProviderMock : IAirKnifeProvider {

        //used for lock statements
        private bool _running = false;
        private object _lock = new object();

        public AirKnifeProviderMock() { }

        /// <summary>
        /// The flag is written only while _lock is held, so the set and clear calls from start and
        /// stop don't overlap.
        /// </summary>
        private void SetRunning(bool run) {
            lock (_lock) {
                this._running = run;
            }
        }

        public bool StartAirKnife() {
            SetRunning(true);
            Task.Delay(new TimeSpan(0, 0, 0, 0, milliseconds: 10));
            SetRunning(false);
            return true;
        }

        public bool StopAirKnife() {
            SetRunning(true);
            Task.Delay(new TimeSpan(0, 0, 0, 0, milliseconds: 10));
            SetRunning(false);
            return true;
        }

        public bool GetHardwareSimulated() {
            return true;
        }

        /// <summary>
        /// Ignores its argument, so GetHardwareSimulated keeps returning true.
        /// </summary>
        public void SetHardwareSimulated(bool isSimulated) {
        }
    }
}
