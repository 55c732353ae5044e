/*
 * Aligns a pipette tip to a camera-measured target, and queries pump pressure, impedance and
 * reachability over HTTP. FindFluidBoxWall works in a fixed order: move the arm, wait for it to
 * stop and for a fresh camera frame, then capture an X/Z pixel error with a confidence level.
 * After the first capture it makes one probe step of fixed size, works out millimetres per pixel
 * from how the error changed, makes one corrective move and checks the result. It uses the robot
 * provider, the stage provider and the shared focusScoreFilter. The metric getters and
 * TryPingAsync share _httpClient's base address and turn failures into null or false.
 */
using CALBETOR;
using CALBETOR.Core.Geometry;
using CALBETOR.SingleCellDispense.Core.Models;
using CALBETOR.SingleCellDispense.Core.Models.Requests;
using CALBETOR.SingleCellDispense.Core.Models.Responses;
using BioAssemblyBot.Core.SingleCellStageProvider;
using log4net;
using MathNet.Numerics;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.SingleCell
{
    public sealed partial class SingleCellProvider : ISingleCellProvider
    {
        /// <summary>
        /// Align tip to well. Tries to find and recover relevant vision metrics from XZ error
        /// </summary>
        /// <returns>Tupple (Final location, success/failure)</returns>
        public async Task<(SixAxisPoint endPoint, bool success, bool visionSuccess)> FindFluidBoxWall(SixAxisPoint myPoint, CancellationToken cancellationToken)
        {
            // Returns the point reached and two flags. On full success both flags are true. On the
            // final checks the flags are set per axis: the first for X, the second for Z. A failed
            // move returns false. Camera, capture or move-limit failures throw.
            _log.Info($"Attempting to find fluid boundary wall. Moving to {myPoint}");
            // Every capture in this method comes after the same three steps: a move, WaitForStop
            // and a camera buffer update. This makes sure the frame shows the arm at rest in its
            // new position.
            if (_robotProvider.MoveToPoint(myPoint, 1))
            {
                _robotProvider.WaitForStop();
                if (!await _singleCellStageProvider.WaitForCameraBufferToUpdate(cancellationToken))
                {
                    string errorMessage = "Camera buffer failed to update after moving the pipette arm";
                    _log.Error(errorMessage);
                    throw new Exception(errorMessage);
                }
            }
            else
            {
                _log.Error($"Failed to move to finding fluid box wall. {myPoint}");
                return (myPoint, false, false);
            }


            FocusXZScore startResult;

            try
            {
                // Any capture exception is rethrown as a plain Exception. The original is kept
                // only as text in the message.
                startResult = await _singleCellStageProvider.CaptureFocusXZScoreFilteredAsync(cancellationToken, focusScoreFilter);
            }
            catch (Exception ex)
            {
                string errorMessage = $"Failed to capture initial FindFluidBoxWall score data -- throwing exception at {ex}";
                _log.Error(errorMessage);
                throw new Exception(errorMessage);
            }
            // lastPoint is the reference position that the probe step is measured from in the
            // distance calculation below.
            SixAxisPoint lastPoint = new SixAxisPoint(myPoint);
            var startMetricResult = startResult;

            // Early exit -> already great vision start
            if (startMetricResult.Confidence == TipAlignmentConfidence.HIGH && Math.Abs(startMetricResult.XPixel.Value) < XMAXPIXELERROR && Math.Abs(startMetricResult.ZPixel.Value) < XMAXPIXELERROR)
            {
                _log.Info($"Found great metric score prior to any focus procedure {startMetricResult.XPixel}, {startMetricResult.ZPixel} -- Early exit on < {XMAXPIXELERROR} pixel error in both X and Z");
                return (lastPoint, true, true);
            }

          

            // A LOW result hands over to FindTipCenter. It replaces both the metric and lastPoint,
            // so later steps start from wherever it ended. A NONE result ends the method without
            // moving further.
            if (startMetricResult.Confidence == TipAlignmentConfidence.LOW)
            {
                // For now, we don't have a good vision metric to move with. So, we try to autofocus to find the tip
                (startMetricResult, lastPoint) = await FindTipCenter(startMetricResult, 0.13f, 0.8f, cancellationToken);
            }
            else if (startMetricResult.Confidence == TipAlignmentConfidence.NONE)
            {
                string errorMessage = $"No initial tip-to-stage result found -- failed to find FindFluidBoxWall at point requested {lastPoint} from original location {myPoint}";
                _log.Error(errorMessage);
                return (lastPoint, false, false);
            }
            

            // Early Exit, the metric is already within the pixel error
            if (Math.Abs(startMetricResult.XPixel.Value) < XMAXPIXELERROR && Math.Abs(startMetricResult.ZPixel.Value) < XMAXPIXELERROR)
            {
                _log.Info($"Autofocus in XZ found great metric score -- {startMetricResult.XPixel}, {startMetricResult.ZPixel}" +
                    $" -- Early exit on < {XMAXPIXELERROR} pixel error in both X and Z");
                return (lastPoint, true, true);
            }

            // The .Value reads in the tolerance check above would already have thrown if either
            // pixel value were null. From here on, both start values are present. The second early
            // exit does not require HIGH confidence, so any confidence within tolerance succeeds
            // there.
            myPoint = new SixAxisPoint(lastPoint);
            startResult = startMetricResult;
            _log.Info($"Starting Metric error at {lastPoint}: X ({startResult.XPixel})" +
                $" and Z ({startResult.ZPixel}) with confidence {startResult.Confidence}");


            // The probe step moves against the sign of the error: a positive X error lowers X by
            // 0.065 mm. A zero error leaves that axis still, which later gives zero distance and
            // so no correction on that axis.
            if (startResult.XPixel > 0)
            {
                 myPoint.XYZ.X -= 0.065f;
                _log.Info(string.Format("Starting move to Metric X error, moving X {0}", 0.065f));
            }
            else if (startResult.XPixel == 0)
            {
                _log.Info(string.Format("Starting move to Metric X error, Zero can't move X"));
            }
            else
            {
                myPoint.XYZ.X += 0.065f;
                _log.Info(string.Format("Starting move to Metric X error, moving X {0}", 0.065f));
            }

            // If Z is positive, decrease Z
            if (startResult.ZPixel > 0)
            {
                // Z uses the same sign rule with a larger 0.2 mm step. For example, a Z error of
                // -5 raises Z by 0.2 mm.
                myPoint.XYZ.Z -= 0.2f;
                _log.Info(string.Format("Starting move to Metric Z error, moving Z {0}", 0.2f));
            }
            else if (startResult.ZPixel == 0)
            {
                _log.Info(string.Format("Starting move to Metric Z error, Zero can't move Z"));
            }
            else
            {
                myPoint.XYZ.Z += 0.2f;
                _log.Info(string.Format("Starting move to Metric Z error, moving Z {0}", 0.2f));
            }

            _log.Info($"Starting pumpAndMeasurePoint: {myPoint}");
            // A failed probe move returns lastPoint, the last position that was measured, rather
            // than the probe target.
            if (_robotProvider.MoveToPoint(myPoint, 1))
            {
                _robotProvider.WaitForStop();
                if (!await _singleCellStageProvider.WaitForCameraBufferToUpdate(cancellationToken))
                {
                    string errorMessage = "Camera buffer failed to update after moving the pipette arm";
                    _log.Error(errorMessage);
                    throw new Exception(errorMessage);
                }
            }
            else
            {
                _log.Error(string.Format($"Failed to check pump and measure for point: {myPoint}"));
                return (lastPoint, false, false);
            }

            // After the probe capture, HIGH confidence within tolerance returns the probe point at
            // once. LOW runs FindTipCenter with the same step sizes as the probe and replaces both
            // nextXResult and myPoint. NONE fails.
            FocusXZScore nextXResult;
            


            try
            {
                nextXResult = await _singleCellStageProvider.CaptureFocusXZScoreFilteredAsync(cancellationToken, focusScoreFilter);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                throw new Exception($"Failed to capture post pump and measure FindFluidBoxWall score data -- throwing exception");
            }

            // Early exit -> Just did the fine tuned dance and we got a great metric
            if (nextXResult.Confidence == TipAlignmentConfidence.HIGH && Math.Abs(nextXResult.XPixel.Value) < XMAXPIXELERROR && Math.Abs(nextXResult.ZPixel.Value) < XMAXPIXELERROR)
            {
                _log.Info("Found great metric score following pumpAndMeasurePoint" + $" {nextXResult.XPixel}, {nextXResult.ZPixel}"
                    + $" -- Early exit on < {XMAXPIXELERROR}, {XMAXPIXELERROR} pixel error" + " in both X and Z");
                return (myPoint, true, true);
            }
            else if (nextXResult.Confidence == TipAlignmentConfidence.LOW)
            {
                (nextXResult, myPoint) = await FindTipCenter(nextXResult, 0.065f, 0.2f, cancellationToken);
            }
            else if (nextXResult.Confidence == TipAlignmentConfidence.NONE)
            {
                string errorMessage = $"No post-pump tip-to-stage result found -- failed to find FindFluidBoxWall at point requested {myPoint} from original location {lastPoint}";
                _log.Error(errorMessage);
                return (myPoint, false, false);
            }

            // Deltas are the probe error minus the start error. For example, a start X error of 20
            // pixels leads to a 0.065 mm step down in X. If the probe then reads 12 pixels,
            // XDeltaInPixels is -8.
            int XDeltaInPixels = nextXResult.XPixel.Value - startResult.XPixel.Value;
            int ZDeltaInPixels = nextXResult.ZPixel.Value - startResult.ZPixel.Value;

            // EXIT -> both pixel deltas are 0
            if (XDeltaInPixels == 0 && ZDeltaInPixels == 0)
            {
                // With no pixel change on either axis, no scale can be derived, so the method
                // stops at the probe point.
                _log.Error("Failed to detect change in XZ pixel movement" + $" -- XPixel Diff {startResult.XPixel}, {nextXResult.XPixel}, ZPixel Diff {startResult.ZPixel}, {nextXResult.ZPixel}");
                return (myPoint, false, false);
            }

            _log.Info($"Calculated X and Z pixel diffs {XDeltaInPixels }, {ZDeltaInPixels}");

            // Distances are unsigned, and the direction is put back later with Math.Sign. If
            // FindTipCenter moved myPoint, these distances include its move as well as the probe
            // step.
            var XDistance = Math.Abs(lastPoint.XYZ.X - myPoint.XYZ.X);
            var ZDistance = Math.Abs(lastPoint.XYZ.Z - myPoint.XYZ.Z);
            float unitDeltaInX = 0, unitDeltaInZ = 0;
            if (XDeltaInPixels != 0)
            {
                // Continuing the example, 0.065 / -8 gives -0.008125 mm per pixel. An axis whose
                // pixel delta is zero keeps a scale of 0, so it gets no correction even if the
                // other axis moved.
                unitDeltaInX = XDistance / XDeltaInPixels;
            }
            if (ZDeltaInPixels != 0)
            {
                unitDeltaInZ = ZDistance / ZDeltaInPixels;
            }

            // We found a straight line  distance per pixel in mm -- now let's calculate how many mm to move before next try
            _log.Info($"Found X and Z distance change for metric pixel changes X {XDistance }, {ZDistance}");
            _log.Info($"Found starting {startResult.XPixel}, {startResult.ZPixel} confidence {startResult.Confidence}");
            _log.Info($"Found next {nextXResult.XPixel}, {nextXResult.ZPixel} confidence {nextXResult.Confidence}");
            _log.Info($"Found unit length per Pixel {unitDeltaInX}, {unitDeltaInZ}");

            // The correction scales the signed remaining pixel error at the probe point by the
            // signed mm-per-pixel of the probe step. Continuing the example, 12 pixels times
            // -0.0081 gives about -0.0975 mm, which is added to the probe X.
            float XDeltaInMM = -unitDeltaInX * Math.Sign(myPoint.XYZ.X - lastPoint.XYZ.X) * (float)nextXResult.XPixel;
            float ZDeltaInMM = -unitDeltaInZ * Math.Sign(myPoint.XYZ.Z - lastPoint.XYZ.Z) * (float)nextXResult.ZPixel;

            // The checks below throw, rather than return false, when the correction is larger than
            // 1.3 mm in X or 4 mm in Z.
            _log.Info($"Converted units into {XDeltaInMM} mm, {ZDeltaInMM}");

            // Check limits we will accept for acceptable live-cell compatible movement to recover errors before the point at which in hardware we need to move into new slot
            if (Math.Abs(XDeltaInMM) > 1.3f)
            {
                string errorMessage = $"X move limit of {1.3f}mm exceeded by move of {XDeltaInMM}mm" + " and will result in new well slot movement -- try a small original view";
                _log.Error(errorMessage);
                throw new Exception(errorMessage);
            }
            if (Math.Abs(ZDeltaInMM) > 4f)
            {
                string errorMessage = $"Z move limit of {4f}mm exceeded by move of {ZDeltaInMM}mm" + " and will result in new well slot movement -- try a small original view";
                _log.Error(errorMessage);
                throw new Exception(errorMessage);
            }

            //Setup Final Calculated -- at hope point
            SixAxisPoint finalPumpAdjustedPoint = new SixAxisPoint(myPoint);
            // The correction is applied once, starting from the probe point. There is no further
            // loop; the result is only checked.
            finalPumpAdjustedPoint.XYZ.X = finalPumpAdjustedPoint.XYZ.X + XDeltaInMM;
            finalPumpAdjustedPoint.XYZ.Z = finalPumpAdjustedPoint.XYZ.Z + ZDeltaInMM;

            _log.Info($"Calculated point to move to for second try at metric score is {finalPumpAdjustedPoint}");

            // Moving to third location
            if (_robotProvider.MoveToPoint(finalPumpAdjustedPoint, 1))
            {
                // A failed corrective move returns the probe point with both flags false.
                _robotProvider.WaitForStop();
                if (!await _singleCellStageProvider.WaitForCameraBufferToUpdate(cancellationToken))
                {
                    string errorMessage = "Camera buffer failed to update after moving the pipette arm";
                    _log.Error(errorMessage);
                    throw new Exception(errorMessage);
                }
            }
            else
            {
                _log.Error(string.Format($"Failed to check identify third try for meaningful metric {finalPumpAdjustedPoint}"));
                return (myPoint, false, false);
            }
            FocusXZScore postCalculatedMetric;
            try
            {
                // This third capture decides the final outcome. Its exceptions are logged and
                // rethrown without the original message.
                postCalculatedMetric = await _singleCellStageProvider.CaptureFocusXZScoreFilteredAsync(cancellationToken, focusScoreFilter);

            }
            catch (Exception ex)
            {
                _log.Error(ex);
                throw new Exception($"Failed to capture post calculated XZ score FindFluidBoxWall  score data -- throwing exception");
            }

            // XPixel and ZPixel can be null here; the checks below handle that.
            var XPixel = postCalculatedMetric.XPixel;
            var ZPixel = postCalculatedMetric.ZPixel;
            var visibleConfidence = postCalculatedMetric.Confidence;

            _log.Info(string.Format("Ending confidence {0} for X ({1}) and Z ({2})", visibleConfidence, XPixel, ZPixel));

            // Let's make sure we made it home, for now
            if (XPixel is null || ZPixel is null)
            {
                // With a missing value, the first flag reports whether X was read and the second
                // whether Z was read. Both flags are false only when both values are missing.
                _log.Error($"Found precalculated metric for XZ at ({XPixel}, {ZPixel}) with a missing value." + " Pump experiments won't work for live cells");
                // Still return false, but let's return whatever you have. 
                return (finalPumpAdjustedPoint, XPixel!=null, ZPixel!=null);
            }

            // An error of exactly XMAXPIXELERROR passes this check, while the early exits above
            // need a strictly smaller error. Each flag returned here says whether that axis alone
            // was within tolerance.
            if (Math.Abs((int)XPixel) > XMAXPIXELERROR || Math.Abs((int)ZPixel) > XMAXPIXELERROR)
            {
                _log.Error($"XZ Error of {XPixel},{ZPixel} is above the threshold of {XMAXPIXELERROR}." + " Pump experiments won't work for live cells");
                // Still return it here too, although we aren't successful -- it's useful to see outcomes when we are terribly off.
                return (finalPumpAdjustedPoint, Math.Abs((float)XPixel) <= XMAXPIXELERROR, Math.Abs((float)ZPixel) <= XMAXPIXELERROR);
            }

            // Both errors within tolerance are still not enough. Anything below HIGH confidence
            // returns the corrected point with both flags false.
            if (visibleConfidence != TipAlignmentConfidence.HIGH)
            {
                _log.Error($"Tip XZ metric score of {XPixel},{ZPixel} does not meet Great score from CaptureConfidence of {visibleConfidence}" + " -- tip position is not trusted");
                return (finalPumpAdjustedPoint, false, false);
            }

            // Congratulations the tip is now found
            return (finalPumpAdjustedPoint, true, true);
        }

        public async Task<PumpPressureMetricResponse?> GetPumpPressureMetric()
        {
            try
            {
                // Sends a GET to the relative path on _httpClient's base address and deserializes
                // the JSON body. Returns null on a non-success status or on any exception,
                // including network and JSON errors.
                HttpResponseMessage response = await _httpClient.GetAsync($"api/v1/pump_pressure");
                _log.Info(string.Format("Response from {0}. Success: {1} StatusCode: {2}", $"api/v1/pump_pressure", response.IsSuccessStatusCode, response.StatusCode));

                PumpPressureMetricResponse Results;
                // The body is read only on success. On failure the log records the Content object,
                // not the body text.
                if (response.IsSuccessStatusCode)
                {
                    var stringResults = await response.Content.ReadAsStringAsync();
                    Results = JsonConvert.DeserializeObject<PumpPressureMetricResponse>(stringResults);
                }
                else
                {
                    _log.Error(string.Format("Web request to update FRR for Z failed with content: {0}", response.Content));
                    return null;
                }
                return Results;
            }

            catch (Exception ex)
            {
                // Exceptions are logged with message, inner exception and stack trace, and become
                // a null result. Callers must check for null instead of catching.
                _log.Error(string.Format("Exception web request to update FRR failed with content: {0}, {1}, {2}", ex.Message, ex.InnerException, ex.StackTrace));
                return null;
            }

        }

        public async Task<ImpedanceMetricResponse?> GetImpedanceMetric()
        {
            try
            {
                // Works the same way as GetPumpPressureMetric, against the sensor_charge path and
                // with ImpedanceMetricResponse as the result.
                HttpResponseMessage response = await _httpClient.GetAsync($"api/v1/sensor_charge");
                _log.Info(string.Format("Response from {0}. Success: {1} StatusCode: {2}", $"api/v1/sensor_charge", response.IsSuccessStatusCode, response.StatusCode));

                ImpedanceMetricResponse Results;
                if (response.IsSuccessStatusCode)
                {
                    var stringResults = await response.Content.ReadAsStringAsync();
                    Results = JsonConvert.DeserializeObject<ImpedanceMetricResponse>(stringResults);
                }
                else
                {
                    _log.Error(string.Format("Web request to update FRR for Z failed with content: {0}", response.Content));
                    return null;
                }
                return Results;
            }

            catch (Exception ex)
            {
                _log.Error(string.Format("Exception web request to update FRR failed with content: {0}, {1}, {2}", ex.Message, ex.InnerException, ex.StackTrace));
                return null;
            }

        }

        public async Task<bool> TryPingAsync(CancellationToken cancellationToken)
        {
            // In simulation the result comes from _mock and no HTTP request is made.
            if (_IsSimulated)
            {
                return await _mock.TryPing();
            }
            else
            {
                try
                {
                    // A separate client keeps the 500 ms limit to this ping and leaves the shared
                    // client's timeout unchanged. It reuses _httpClient's base address, so the
                    // relative "ping" path resolves against the same host.
                    var longerPingClient = new HttpClient()
                    {
                        BaseAddress = _httpClient.BaseAddress,
                        Timeout = TimeSpan.FromMilliseconds(500)
                    };
                    // A timeout, a cancellation through cancellationToken or a connection failure
                    // throws. The catch below turns each of these into false, so the method
                    // reports an unreachable service instead of throwing.
                    HttpResponseMessage response = await longerPingClient.GetAsync($"ping", cancellationToken);
                    return response.IsSuccessStatusCode;
                }
                catch (Exception ex)
                {
                    _log.Error(string.Format("Exception web request to update FRR failed with content: {0}, {1}, {2}", ex.Message, ex.InnerException, ex.StackTrace));
                    return false;
                }

            }

        }
    }
}
