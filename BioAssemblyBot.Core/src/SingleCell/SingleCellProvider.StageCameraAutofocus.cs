/*
 * Moves the single-cell head to the stage-camera sampling point, optionally autofocuses the cell
 * sensor there, and sends the dispenser its initialization request.
 * TryMoveToStageCameraAndAutofocusAsync reads the read-only calibration and positions the robot
 * with _robotProvider. It then runs up to _autofocusMaxAttempts rounds of XZ and/or Y measurement,
 * depending on two calibration flags, and returns the offset from the sampling point to the
 * measured centre. SetInitializationRequest posts the event thresholds to the dispenser service,
 * or to _mock when simulated, and stores them in the provider's properties only when the request
 * succeeds.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CALBETOR.Core.Geometry;
using System.Drawing.Imaging;
using BioAssemblyBot.Core.Calibration;
using log4net;
using Newtonsoft.Json;
using BioAssemblyBot.ComputerVision;
using Calbetor.Data;
using BioAssemblyBot.Tools;
using Calbetor.Data.SingleCell;
using Calbetor.Data.SingleCell.ToolPath;
using Calbetor.Data.TissueAssembly;
using Calbetor.Hardware.TissueAssembly.Workstation;
using Google.Protobuf;
using Calbetor.Hardware;
using System.Net.Http;
using CALBETOR.SingleCellDispense.Core.Models.Responses;
using GraphQL;
using System.Threading;
using CALBETOR.SingleCellDispense.Core.Models.Requests;
using CALBETOR.SingleCellDispense.Core.Models;

namespace BioAssemblyBot.Core.SingleCell
{
    public sealed partial class SingleCellProvider : ISingleCellProvider
    {
        /// <summary>
        /// Returns (success, message, delta). On a movement, speed or exception failure the delta
        /// is null. When an offset exceeds its limit the delta is a zero point. Otherwise it is the
        /// sampling point minus the measured centre. The sampling point is reached by rising to the
        /// approach height, moving over, and then descending.
        /// </summary>
        public async Task<(bool, string, Point3d)> TryMoveToStageCameraAndAutofocusAsync(
            CancellationToken cancellationToken)
        {
            _log.Info(R.S("JV8wtuwNDJJd3/syecIJu3QqLGORkWOZWW8DGfe/dkY6zg=="));
            // One calibration snapshot is used for the whole call, so the flags and points stay
            // consistent across every attempt.
            var calibration = CalibrationValues.GetReadOnly();
            SetRobotSpeed(SingleCellToolSpeed.P75);


            // samplingPoint and requiredBufferTopZ are separate copies built from the same
            // calibration point, so raising one does not move the other.
            var samplingPoint = new SixAxisPoint(calibration.SingleCellStageProvider.SamplingPoint);
            var requiredBufferTopZ = new  SixAxisPoint(calibration.SingleCellStageProvider.SamplingPoint);
            // The approach point sits CellSensorApproachDistance along Z from the sampling point.
            // With a sampling Z of 50 and a distance of 10, it is at Z 60.
            requiredBufferTopZ.XYZ.Z = requiredBufferTopZ.XYZ.Z + calibration.SingleCell.CellSensorApproachDistance;
            _log.Info(String.Format(R.S("mWUVPNkSjQsrWZFhhxCArqNQI9WmfuRNcEZVytj+NTU="), requiredBufferTopZ));
            _log.Info(String.Format(R.S("mWUVPNkSjQsrWZFhhxCArqNQI9WmfuRNcEZVytj+NTU="), samplingPoint));
            //Check if robot is in approach Z position

            if (!_robotProvider.IsNear(samplingPoint))
            {
                // If the head is already at the approach point, the lift and traverse are skipped
                // and only the final descent to the sampling point is made.
                if (!_robotProvider.IsNear(requiredBufferTopZ))
                {
                    _log.Info(R.S("Sd2w0smxOjTDbNMdcWvQrCqxIWVQDvvGhuqmIkw9ig2INn+vuwDDEc3WJtY3vN92"));
                    // The lift keeps the current position and changes only Z to the approach
                    // height, so the head clears the plate before any horizontal travel.
                    var safeApproachPos =
                        _robotProvider.GetFullPositionAsSixAxisPoint(1);
                    safeApproachPos.XYZ.Z = requiredBufferTopZ.XYZ.Z; //We want to maintain Y position but move Z up.

                    // A failed lift aborts at once, with a null delta, before any horizontal move
                    // is tried.
                    if (!_robotProvider.MoveToPointContinuousPath(safeApproachPos))
                    {
                        var errorMessage = R.S("YZO8qOTMucp/75nBhEsDMsq2QDvAiRL2OSSqsbPa0EWPc/Fb4UPpWhpBhGkj/cF/GC5ebxgJrEeuNiwQSTy0Ug==");
                        _log.Error(errorMessage);
                        return (false, errorMessage, null);
                    }

                    _log.Info(R.S("RldDh6CcL6IDzmxsW8rWhlaaYyyqjr8h13LA2NRhRso6kBk4KoA2hnAoav9SGAd7G5L4UTfNxlV2DmjwareGYfROYviqhSDHYa2f61OUEVQ="));

                    // The second leg travels at the approach height to the point directly over the
                    // sampling point.
                    if (!_robotProvider.MoveToPointContinuousPath(requiredBufferTopZ))
                    {
                        var errorMessage = R.S("Zl7TtMqL7K1DvM/wz5V/9GZ/TJbpCFQ/PS7eJY1n5iiJ/6ysM2cnOBHm7GF5LTPz+MHrVPrbX1Twh/AFa6MwqA==");
                        _log.Error(errorMessage);
                        return (false, errorMessage, null);
                    }
                }
                else
                {
                    _log.Info(R.S("WB32bE9Hk7dAOJKLQBDb3utJbEIpjyXKhvnQXpkWy1ooiIJ5IjD4qNnSiSRdvhKU+IracSCBYR5yipytogpAhQ=="));
                }
                _log.Info(R.S("2QwcG7e7lMypJUZfI+Xl2UHUUkpdI5vSBwCiTjbYIOMs3MkkJzlpeH1aZ3jzixR/yvbE10lbVOmadEGL6IM23HxhxWLFif0kCOcwUYwSwy0="));
                // The last leg uses MoveToPoint rather than the continuous-path move used for the
                // two approach legs.
                if (!_robotProvider.MoveToPoint(samplingPoint))
                {
                    var errorMessage = R.S("DLlImPHb5FyvVYfVPVRRwPmjYVxVtd/ccylWk2yqKUHud0P+9snnQUQfIytmHDtfMeXFPoHJXINRvbceY6qomp6oDBK5fQ1DgomDGyUDWIo=");
                    _log.Error(errorMessage);
                    return (false, errorMessage, null);
                }
                //Wait for robot to stop moving
                _robotProvider.WaitForStop();
                // The camera buffer is awaited only after the robot has stopped, so the frame
                // reflects the final position. A false result fails the call.
                bool updatedSampleImage = await _singleCellStageProvider.WaitForCameraBufferToUpdate(cancellationToken);
                if (!updatedSampleImage)
                {
                    var errorMessage = R.S("DLlImPHb5FyvVYfVPVRRwOBF5gSn3oWLjCb7KsKLlusmildJt9E6W1tQatRxo4Fc");
                    _log.Error(errorMessage);
                    return (false, errorMessage, null);
                }
                _log.Info(R.S("jE8vF5S1LX56+FyyJxcshAW2oJezLhj7av/if+HLusTgalHCLAC8swRHnghzvgxW"));
            }
            else
            {
                _log.Info(R.S("E2of4RO9acjVzssAiUZcWX6vODD2rWau41AQH5Yk+ftZfx0CAxcB6FW7Mjdmexpd"));
            }

            


            #region Delta for centering
            // Starts as zero and keeps that value on any axis whose measurement never succeeds. It
            // is the value returned when autofocus is disabled.
            Point3d deltaForFindingCenterXZ = new Point3d(0, 0, 0);
            #endregion


            // With both flags off, no measurement is made and a zero delta is reported as success.
            if (calibration.SingleCell.CellSensorXZAutoFocusAllowed == false &&
                    calibration.SingleCell.CellSensorYAutoFocusAllowed == false)//No auto focus required
            {
                _log.Info(R.S("YM2b08O8h9n2e578AFwP9DN34ZIDwJlJlyZ2oTmO6XFoVwhCyr9lEWNKVC8kcWvT0/QIQM3wh5Fms2t/zfSfsw=="));
                return (true, string.Empty, deltaForFindingCenterXZ);
            }
            else
            {
                // These flags are declared outside the loop, so a later attempt that skips a
                // measurement still sees the previous attempt's result.
                bool xNeighborValuesIdentical = false;
                bool zNeighborValuesIdentical = false;
                bool YMeasurementSucceeded = false;
                bool measuringSuccessful = false;
                string message = string.Empty; // this message should contain information about how the well was not found in case it's not found
                // Counts attempts made. The exit test runs after each attempt, so at least one
                // attempt is made even if _autofocusMaxAttempts is zero or less.
                int autofocusAttempts = 0;
                while (true)
                {
                    string _loopMessage = $"Autofocus attempt {autofocusAttempts+1} out of {_autofocusMaxAttempts}";
                    _log.Info(_loopMessage);
                    ++autofocusAttempts;

                    SixAxisPoint initialPositionForFindingCenter = null;
                    // The current speed is captured before the slow P06 measuring speed is set, so
                    // that each finally block can put it back.
                    SingleCellToolSpeed? primaryThreadSetRobotSpeed = GetRobotSpeed;
                    if (primaryThreadSetRobotSpeed == null)
                    {
                        var errorMessage = R.S("VtX8oDa+bCjgDkg+7Qb3KLoESr2iWbTM85i2SHqEhm/6ep95iLBxWvY9ypOM882Tu2JfpBrcCxke4fkHK/1PB4sKvqf1WPDVh6E25DTvH4KkgqU/vWwzJQ==");
                        _log.Error(errorMessage);
                        return (false,errorMessage,null);
                    }
                    else
                    {
                        // Every attempt starts again from a fresh copy of the sampling point, so
                        // deltas are always measured relative to the calibrated point and never
                        // accumulate across attempts.
                        initialPositionForFindingCenter = new SixAxisPoint(samplingPoint);
                    }
                    #region XZ approach
                    MeasurementResult3d xzMeasurementResults = null;
                    if (calibration.SingleCell.CellSensorXZAutoFocusAllowed == true) //the points have been translated to be away from the wells a little, so that you actually measure something rather than the space in the wellplate.
                    {
                        try
                        {
                            // slow down the head for gentler approach to the wellplate wells
                            SetRobotSpeed(SingleCellToolSpeed.P06);
                            // The XZ result is accepted only when both the X and the Z neighbour
                            // readings agree. If either disagrees, the start position and the XZ
                            // delta are left unchanged.
                            xzMeasurementResults = await XZMeasurementAndMovement(cancellationToken, initialPositionForFindingCenter);
                            xNeighborValuesIdentical = xzMeasurementResults.xValuesIdentical();
                            zNeighborValuesIdentical = xzMeasurementResults.zValuesIdentical();
                            if (xNeighborValuesIdentical & zNeighborValuesIdentical) //only update if now the position is good to go, otherwise something failed (well was not found because it's missing or the movement is off)
                            {
                                // The Y measurement that follows starts from this XZ-centred
                                // point. Delta example: a sampling X of 10.0 with a measured
                                // centre at 9.2 gives a delta X of 0.8.
                                initialPositionForFindingCenter = xzMeasurementResults.GetMeasurementPoint();
                                // here the sensor has been moved to the center of the well in the horizontal direction, need to measure the Y
                                deltaForFindingCenterXZ.X = samplingPoint.XYZ.X - initialPositionForFindingCenter.XYZ.X;
                                deltaForFindingCenterXZ.Z = samplingPoint.XYZ.Z - initialPositionForFindingCenter.XYZ.Z;
                                _log.Info(String.Format(R.S("dodGMC3y76LMsi9Z8LHCx7jFydmEt9dE00eKzdKON9dcqIlO9jdAwuuzcmY6NcmN6q8P4sO2QC1W3RvlQi6/LQ=="), samplingPoint.XYZ.X, samplingPoint.XYZ.Z));
                                _log.Info(String.Format(R.S("HgfBY33C/nW7IQYkqMCUm2w9Hzj6pMimLc3lviYhYugNOlhg31EYlszJohBsU3H+Nro10TnvqV35nFf0T2r52Q=="), initialPositionForFindingCenter.XYZ.X, initialPositionForFindingCenter.XYZ.Z));
                                _log.Info(String.Format(R.S("LPgWo8In/L/J90V7j2XieL4p61XgsIM0CcEzMYqgVkjI2G00SIFrcsRaJ8PyK1Wn"), deltaForFindingCenterXZ.X, deltaForFindingCenterXZ.Z));
                            }
                            _log.Info(String.Format(R.S("ML6LmmNSUyCZIoslCuXgcZr3tSFp3+Jg1wIBYAGDAske3GjidN9ICH507TYb9bui"),  autofocusAttempts, _autofocusMaxAttempts, xNeighborValuesIdentical));
                            _log.Info(String.Format(R.S("ML6LmmNSUyCZIoslCuXgcZr3tSFp3+Jg1wIBYAGDAske3GjidN9ICH507TYb9bui"), autofocusAttempts, _autofocusMaxAttempts, zNeighborValuesIdentical));
                            _log.Info(String.Format(R.S("qN2JINARqMKz1b5tBaRRF6NP19JudZ8wk9xyWH1gVfNzZW2iVGp4l7wG8b36D9Nz"), xzMeasurementResults.GetMeasurementPoint()));
                        }
                        catch (Exception ex)
                        {
                            // Any exception while measuring ends the whole call, not just this
                            // attempt. The finally block still restores the speed.
                            _log.Error(String.Concat(String.Format(R.S("ML6LmmNSUyCZIoslCuXgcZr3tSFp3+Jg1wIBYAGDAske3GjidN9ICH507TYb9bui"), autofocusAttempts, _autofocusMaxAttempts), String.Format(R.S("D9O6quG7A+PWnRIOVF/3TFk+TJayv3yppOuCYkS+X+DB5JFZIo16EEcMe5XvOG5j/pGZ5k8yfeqB3mrZGPNk1M3dTCxODMl8JLbUN/aF9s0p5BVh5NMQsD2/0WNPpc+kS3YbIll/yfk="), ex.Message, ex.InnerException, ex.StackTrace)));
                            return (false, R.S("VBu2Vp3esEQfattubkpz5KosZj9BDCmOQbT8eVaz5hEVp3XMWWiWpnp/8x/6tjk5") + ex.Message, null);
                        }
                        finally
                        {
                            // Always true at this point, because a null speed returned earlier in
                            // the attempt.
                            if (primaryThreadSetRobotSpeed != null)
                            {
                                // put the robot head back to the accustomed speed
                                SetRobotSpeed((SingleCellToolSpeed)primaryThreadSetRobotSpeed);
                            }
                        }
                    }
                    #endregion

                    #region Y approach
                    if (calibration.SingleCell.CellSensorYAutoFocusAllowed == true)
                    {
                        try
                        {
                            // slow down the head for gentler approach to the wellplate wells
                            SetRobotSpeed(SingleCellToolSpeed.P06);
                            // Y is measured only when XZ is disabled, or when XZ is enabled and
                            // both its readings agreed. Otherwise the attempt skips Y and logs
                            // why.
                            if ((((calibration.SingleCell.CellSensorXZAutoFocusAllowed & xNeighborValuesIdentical) & zNeighborValuesIdentical) |
                                calibration.SingleCell.CellSensorXZAutoFocusAllowed == false))
                            {
                                // Blocks on the task's result instead of awaiting it. The found
                                // flag feeds the success test below.
                                var result = YMeasurementAndMovement(cancellationToken, initialPositionForFindingCenter).Result;
                                YMeasurementSucceeded = result.found;
                                _log.Info(String.Format(R.S("B9WH2Tst1e2Akq7Yg2ABJSBB9RfZJrYNZPMi39e7aNlk+opS1lgSau4EzW+gH7w3Y3bdEjkuZYn2XYCgIIiqBg=="),  autofocusAttempts, _autofocusMaxAttempts, YMeasurementSucceeded));
                                // The Y delta is taken from initialPositionForFindingCenter after
                                // the call, whatever found reported.
                                deltaForFindingCenterXZ.Y = samplingPoint.XYZ.Y - initialPositionForFindingCenter.XYZ.Y;

                                _log.Info(String.Format(R.S("dodGMC3y76LMsi9Z8LHCx7jFydmEt9dE00eKzdKON9dcqIlO9jdAwuuzcmY6NcmN3XdMMvys2I0/VTLim8Y+tw=="), samplingPoint.XYZ.Y));
                                _log.Info(String.Format(R.S("HgfBY33C/nW7IQYkqMCUm2w9Hzj6pMimLc3lviYhYugNOlhg31EYlszJohBsU3H+c8v9rfl1mjXQ9iA5gX9lkQ=="), initialPositionForFindingCenter.XYZ.Y));
                                _log.Info(String.Format(R.S("LPgWo8In/L/J90V7j2XieL4p61XgsIM0CcEzMYqgVkjI2G00SIFrcsRaJ8PyK1Wn"), deltaForFindingCenterXZ.Y));
                                
                            }
                            else
                            {
                                // The skip is only logged. YMeasurementSucceeded keeps its value
                                // from any earlier attempt.
                                _log.Info(String.Concat(String.Format(R.S("nNdXw+RanVLDtb1efxEMDDfyE2Jv9dB6mWDodrVGfLY8r2lWNLaFzSK1t3BdrwVrArxLtyng+jxjRXV5q21cFT5uKL5uXbUhQkUUt4JOD/w="), autofocusAttempts, _autofocusMaxAttempts),  R.S("47c0qYnrio7j/TPXGJwJBZgpB21/LU/J4rz/ZLyAc9cR9oXoert/nndXIUr8z8SwoEZZI640sAdOfG3nYKNeFrF7dsFWbyZ/d1DVdG9N6Wid/bZn88psKLpQ/dm/7Zll1HPHV87lvPZlXmvimYSrDkDgyO2UrbSUz7kzk4I8VL1jkJlD6I+kWgvAfEM+GLeI+g==")));
                            }
                        }
                        catch (Exception ex)
                        {
                            _log.Error(String.Concat(String.Format(R.S("k9c1BtzU/a6raFOw+TcXTtq5DrASYMRi+m+0C7P5ab+rDzCuWUTKTswpB9SG1M4+"), autofocusAttempts, _autofocusMaxAttempts),                                       String.Format(R.S("D9O6quG7A+PWnRIOVF/3TFk+TJayv3yppOuCYkS+X+DB5JFZIo16EEcMe5XvOG5j/pGZ5k8yfeqB3mrZGPNk1M3dTCxODMl8JLbUN/aF9s0p5BVh5NMQsD2/0WNPpc+kS3YbIll/yfk="), ex.Message, ex.InnerException, ex.StackTrace)));
                            return (false,  R.S("gUetehRM/5s3pGFT43KrLDNxlVTDAwfNFIvyRbTytdaiu2+H/ovYl3XvPFhYkOW0utD3DAR8vwOV62yrn7ZQ0NLXWK0+UWfLw6NwH5uugCg=") + ex.Message, null);
                        }
                        finally
                        {
                            if (primaryThreadSetRobotSpeed != null)
                            {
                                // put the robot head back to the accustomed speed
                                SetRobotSpeed((SingleCellToolSpeed)primaryThreadSetRobotSpeed);
                            }
                        }
                    }

                    #endregion


                    // Success depends on which measurements are enabled. With both enabled it
                    // needs X, Y and Z. With only XZ enabled it needs X and Z. With only Y enabled
                    // it needs Y, since the case with both off has already returned.
                    measuringSuccessful = false;
                    if(calibration.SingleCell.CellSensorXZAutoFocusAllowed & calibration.SingleCell.CellSensorYAutoFocusAllowed)
                    {
                        measuringSuccessful = xNeighborValuesIdentical & YMeasurementSucceeded & zNeighborValuesIdentical;
                        _log.Info(String.Format(R.S("owdva5PT6oug/x2nm4NON3YOaLf4IQdrMxCNSQsqU1Ond/zKyUeG6iz2AK6dYQ8chBLc3YD0CYr3bH1L+GfmrQ=="), measuringSuccessful, xNeighborValuesIdentical, YMeasurementSucceeded, zNeighborValuesIdentical));
                    }
                    else if (calibration.SingleCell.CellSensorXZAutoFocusAllowed & calibration.SingleCell.CellSensorYAutoFocusAllowed == false)
                    {
                        // Reached when XZ is enabled and Y is not, because == binds tighter than
                        // &.
                        measuringSuccessful = xNeighborValuesIdentical & zNeighborValuesIdentical;
                        _log.Info(String.Format(R.S("UZAHDCXaJO1MQrm5AjpcXXznnvBKZMFC2Z9unmjVkGFAxolkjfAU7eJpwZ6RScLH3/5r1b/U0hUL7fJ1XPqY5w=="), measuringSuccessful, xNeighborValuesIdentical, zNeighborValuesIdentical));
                    }
                    else
                    {
                        measuringSuccessful = YMeasurementSucceeded;
                        _log.Info(String.Format(R.S("6PYG7LpMRt4s0DZfSgAmuF9plBF+5ZfUAGeWNqscKz8/WWxqX+v27pJ/glX+bLB3rLORTECi0zNZIN1SwL82ZA=="), measuringSuccessful, YMeasurementSucceeded));
                    }

                    // The user-facing message is built only for XZ failures. It names which of X
                    // and Z disagreed and replaces the previous attempt's text.
                    if (calibration.SingleCell.CellSensorXZAutoFocusAllowed)
                    {
                        if (xNeighborValuesIdentical == false | zNeighborValuesIdentical == false)
                        {
                            message = String.Format(R.S("k9c1BtzU/a6raFOw+TcXTtq5DrASYMRi+m+0C7P5ab+rDzCuWUTKTswpB9SG1OLNWVRHwBOobhZu7lJsKz6PaU9scINcGwrquv50khN46gVA4b3cdhMTyaSoToqx/9Y3rPvgpgs/ecU="), autofocusAttempts, Environment.NewLine);
                            // Checks for both failing first, so that the X-only and Z-only
                            // branches each handle exactly one failed axis.
                            if (xNeighborValuesIdentical == false & zNeighborValuesIdentical == false)
                            {
                                message = message + R.S("AIgPpGPBnkcEAOQO4O+cKgkywNi7IMh9YRR98C+mJOD/4KJHskAbWF7YeKOMVAHz") + Environment.NewLine + Environment.NewLine;
                            }
                            else if (xNeighborValuesIdentical == false)
                            {
                                message = message + R.S("4uYl2XB18fgqGVHUqsFquADlgHUG992KLE74jSdPjwFcSXa1lsXD4hlTrKUpswdv") + Environment.NewLine + Environment.NewLine;
                            }
                            else if (zNeighborValuesIdentical == false)
                            {
                                message = message + R.S("4uYl2XB18fgqGVHUqsFquADlgHUG992KLE74jSdPjwFcSXa1lsXD4hlTrKUpswdwhGdOmomtllBjeXTGLS1Wyu/Mv6OojR/ARYu5nqnKI2/k=") + Environment.NewLine + Environment.NewLine;
                            }
                        }
                    }

                    _loopMessage = String.Format(R.S("C0YnBb6Cn8hlMv/ZLDVW5/pyCol86Ah1ZURj4hDQ/00nrht26MywzEbjAEbBnhclnufy4gny00LOKXWkuGV+Nw=="), autofocusAttempts, _autofocusMaxAttempts, measuringSuccessful);
                    _log.Info(_loopMessage);

                    // Cleared so that the next attempt reads the speed again and starts from a new
                    // copy of the sampling point.
                    primaryThreadSetRobotSpeed = null;
                    initialPositionForFindingCenter = null;

                    // Stops on the first successful attempt or once the attempt limit is reached.
                    // After the loop, measuringSuccessful may still be false.
                    if((measuringSuccessful == true) || (autofocusAttempts >= _autofocusMaxAttempts ))
                    {
                        break;
                    }
                }

                // check the offsets and return false if they're bad
                // these values are hard-coded right now.
                if ((Math.Abs(deltaForFindingCenterXZ.X) > 1.3f) || (Math.Abs(deltaForFindingCenterXZ.Z) > 4f))
                {
                    // The X and Z offset limits are checked before Y. An X offset of 1.5, which is
                    // over 1.3, fails here even if Y is within its limit, and the call returns a
                    // zero delta.
                    string strFailure = String.Format(R.S("Sg8tQtknX9PLbNZtciVDeIK9B+JDG9c503Sm1bKwG8v39Eni0GQRFyljZpuRWwmte215yDYx40RQcdFiC+z96EThBlXKBBi6prUbe02bapLgDDazb6jw8NsjGo95Wpi3bYVEelA7C2AQh66c0MiU5g=="), deltaForFindingCenterXZ.X, deltaForFindingCenterXZ.Z);
                    strFailure += String.Format(R.S("lVzCXMOj5GxGG4+Ux6wDn1/dqWNEAkpm6Ao7fC+W1QNYKn/eUdgm2gE78DPSnVuEREpRBLowks45nXxBqRVhryWcvOUJEiiL81vcd7YoDG8="), 1.3f, 4f); 
                    strFailure += R.S("RuOZwMoGrTR6dmHOgFRZh3t1HJlt5fbtCzaqyHcMv9L60OYy9LQkqOEBL2VlRpgXeuMq1Pl1Zta9ZAr8DW0DoW0vK4XEkDaph4GEhd5Uyf4="); 
                    _log.Error(strFailure);
                    return (false, strFailure, new Point3d(0, 0, 0));
                }
                else if (Math.Abs(deltaForFindingCenterXZ.Y) > 0.5f)
                {
                    // Reached only when X and Z are within their limits. A Y offset of 0.6, which
                    // is over 0.5, fails here.
                    string strFailure = String.Format(R.S("Sg8tQtknX9PLbNZtciVDeIK9B+JDG9c503Sm1bKwG8v39Eni0GQRFyljZpuRWwmtXpnDASkszH/YJgDHKZwk79dMnpUvnCX2HUawzBo1cHnJa/PNj9Noj4vLLT7S4fEg"), deltaForFindingCenterXZ.Y);
                    strFailure += String.Format(R.S("lVzCXMOj5GxGG4+Ux6wDn1/dqWNEAkpm6Ao7fC+W1QNYKn/eUdgm2gE78DPSnVuEREpRBLowks45nXxBqRVhryWcvOUJEiiL81vcd7YoDG8="), 0.5f); 
                    strFailure += R.S("RuOZwMoGrTR6dmHOgFRZh3t1HJlt5fbtCzaqyHcMv9L60OYy9LQkqOEBL2VlRpgXeuMq1Pl1Zta9ZAr8DW0DoW0vK4XEkDaph4GEhd5Uyf4="); 
                    _log.Error(strFailure);
                    return (false, strFailure, new Point3d(0, 0, 0));
                }
                else
                {
                    // The offsets are within limits, but the result is whatever the last attempt
                    // reported, so a run that exhausts its attempts can return false together with
                    // a non-zero delta.
                    return (measuringSuccessful, message, deltaForFindingCenterXZ);
                }
            }
        }

        /// <summary>
        /// Throws unless the dispenser, or the mock when simulated, accepts the request. The stored
        /// threshold, event-count and tip-extension properties change only after acceptance.
        /// </summary>
        public async Task SetInitializationRequest(CancellationToken cancellationToken, int numberOfEvents,
            int lowerEventThreshold, int upperEventThreshold, bool hasTipExtension, float holdingPressureOverride)
        {
            bool requestSucceeded;
            if (_IsSimulated)
            {
                // In simulation the mock decides success. A false result still reaches the throw
                // at the end.
                requestSucceeded = await _mock.SetInitializationRequest(cancellationToken, numberOfEvents, lowerEventThreshold, upperEventThreshold, holdingPressureOverride);
            }
            else
            {
                // Taken once, so the request body and the failure log show the same clock value.
                var clock = DateTime.Now;
                try
                {
                    // The JSON body is built before cancellation is checked. Building it can
                    // throw, which the outer catch turns into a generic exception.
                    var content = new StringContent(JsonConvert.SerializeObject(new SCDInitRequest
                    {
                        Clock = clock,
                        LowImpedance = lowerEventThreshold,
                        HighImpedance = upperEventThreshold,
                        NumEvents = numberOfEvents,
                        HasTipExtension = hasTipExtension,
                        HoldingPressureOverride = holdingPressureOverride
                    }), Encoding.UTF8, "application/json");

                    // Cancellation before sending throws. Because the outer catch handles this,
                    // the caller sees the generic exception, not a TaskCanceledException.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        var cancelMessage = "Initialization request was cancelled before it was sent.";
                        _log.Info(cancelMessage);
                        throw new TaskCanceledException(cancelMessage);
                    }

                    try
                    {
                        // Posts to the relative path "initialize", so it relies on the client's
                        // base address. A non-success status code counts as failure without
                        // throwing.
                        var response = await _httpClient.PostAsync("initialize", content, cancellationToken);
                        requestSucceeded = response.IsSuccessStatusCode;
                    }
                    catch (HttpRequestException ex)
                    {
                        _log.Error(String.Format("HTTP error while sending initialization request: {0} {1} {2}", ex.Message, ex.InnerException, ex.StackTrace));
                        requestSucceeded = false;
                    }
                    catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
                    {
                        // The when-filter sends cancellations that wrap a TimeoutException to this
                        // log. Any other cancellation falls through to the next catch, so the
                        // order of the two catches matters.
                        _log.Error(String.Format("Initialization request timed out: {0} {1} {2}", ex.Message, ex.InnerException, ex.StackTrace));
                        requestSucceeded = false;
                    }
                    catch (TaskCanceledException ex)
                    {
                        // A cancellation during the send is logged and treated as a failed
                        // request. It reaches the caller through the failure throw at the end, not
                        // as a cancellation.
                        _log.Error(String.Format("Initialization request was cancelled: {0} {1} {2}", ex.Message, ex.InnerException, ex.StackTrace));
                        requestSucceeded = false;
                    }
                    catch (Exception ex)
                    {
                        // Any other send error is also turned into a failed request rather than
                        // being rethrown.
                        _log.Error(String.Format("Error while sending initialization request: {0} {1} {2}", ex.Message, ex.InnerException, ex.StackTrace));
                        requestSucceeded = false;
                    }
                }
                catch (Exception ex)
                {
                    // Only errors outside the send itself reach here, such as the early
                    // cancellation or a serialization error. The details are logged, and the
                    // caller gets a message-only exception.
                    var errorMessage = String.Concat(
                        String.Format("Initialization request failed (clock {0}, lower threshold {1}, upper threshold {2}, events {3}). ", clock, lowerEventThreshold, upperEventThreshold, numberOfEvents),
                        String.Format("{0} {1} {2}", ex.Message, ex.InnerException, ex.StackTrace));
                    _log.Error(errorMessage);
                    throw new Exception("Initialization request could not be completed.");
                }
            }

            if (requestSucceeded)
            {
                // The properties are updated only after acceptance, so a failed request leaves the
                // earlier settings in place.
                LowerEventThreshold = lowerEventThreshold;
                UpperEventThreshold = upperEventThreshold;
                NumberOfEvents = numberOfEvents;
                HasTipExtension = hasTipExtension;
            }
            else
            {
                // The thrown message carries the requested values so the failed configuration can
                // be seen. No property has been changed at this point.
                throw new Exception(String.Concat("Initialization of the single cell dispenser failed. ",
                    String.Format("Lower threshold: {0}, upper threshold: {1}, events: {2}, tip extension: {3}", lowerEventThreshold, upperEventThreshold, numberOfEvents, hasTipExtension)));
            }
        }
    }
}
