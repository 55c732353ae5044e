/*
 * Switches an air knife on and off by sending HTTP GET requests for "start" and "stop" to a
 * service whose address and timeout come from read-only calibration values. When simulation is
 * enabled, the same calls go to an in-memory mock instead. The constructor checks the calibration
 * before building the client. Each start or stop reads the simulation flag afresh, so a change
 * takes effect on the next call.
 */
using BioAssemblyBot.Core.AirKnife.Mock;
using BioAssemblyBot.Core.Calibration;
using log4net;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace BioAssemblyBot.Core.AirKnife
{
    public class AirKnifeProvider : IAirKnifeProvider {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Created even when simulation is never used, so switching to simulation needs no further
        /// setup.
        /// </summary>
        private readonly AirKnifeProviderMock _mock = new AirKnifeProviderMock();
        /// <summary>
        /// False at first, so calls use the real service until SetHardwareSimulated(true) is
        /// called.
        /// </summary>
        private bool _simulationEnabled = false;

        private static readonly ILog _log = LogManager.GetLogger(typeof(AirKnifeProvider));

        /// <summary>
        /// Throws InvalidProgramException when the air knife calibration is missing, so
        /// construction fails before any HTTP client is built.
        /// </summary>
        public AirKnifeProvider() {
            CalibrationValues values = CalibrationValues.GetReadOnly();
            SanityCheckAirKnifeCalibrationData(values);
            // SendTimeout is read as milliseconds, so 5000 allows five seconds per request.
            _httpClient = new HttpClient()
            {
                BaseAddress = new Uri("http://"
                    + values.AirKnife.ServiceAddress),
                Timeout = TimeSpan.FromMilliseconds(values.AirKnife.SendTimeout),
            };
        }

        /// <summary>
        /// The checks use else-if, so at most one error is recorded; when it throws, the message
        /// reads "Found 1 errors". A null AirKnife section skips the address check.
        /// </summary>
        public void SanityCheckAirKnifeCalibrationData(CalibrationValues values) {
            List<string> errorsFound = new List<string>();

            if (values.AirKnife == null) {
                _log.Error("Did not have any AirKnife values");
                errorsFound.Add("Did not have any AirKnife values");
            }
            else if (string.IsNullOrEmpty(values.AirKnife.ServiceAddress)) {
                _log.Error("Did not have a connection address for the air knife");
                errorsFound.Add("Did not have a connection address for the air knife");
            }

            // Errors are gathered so all missing values are logged before the single throw.
            if (errorsFound.Count <= 0) { return; }

            string errmsg = $"Found {errorsFound.Count} errors while trying to check the calibration values for the air knife provider";
            _log.Error(errmsg);
            throw new InvalidProgramException(errmsg);
        }

        public bool StartAirKnife() {
            if (_simulationEnabled) {
                return _mock.StartAirKnife();
            }

            // Blocks on the request; a timeout or an unreachable service returns false.
            try {
                var result = _httpClient.GetAsync("start");
                return result.Result.IsSuccessStatusCode;
            }
            catch (AggregateException ex) {
                _log.Error("Failed to start the air knife", ex);
                return false;
            }
        }
        public bool StopAirKnife() {
            if (_simulationEnabled) {
                return _mock.StopAirKnife();
            }

            try {
                // A reply with a non-success status returns false without logging; only the
                // AggregateException from Result is logged.
                var result = _httpClient.GetAsync("stop");
                return result.Result.IsSuccessStatusCode;
            }
            catch (AggregateException ex) {
                _log.Error("Failed to stop the air knife", ex);
                return false;
            }
        }

        public bool GetHardwareSimulated() {
            return _simulationEnabled;
        }

        public void SetHardwareSimulated(bool isSimulated) {
            _simulationEnabled = isSimulated;
        }
    }
}
