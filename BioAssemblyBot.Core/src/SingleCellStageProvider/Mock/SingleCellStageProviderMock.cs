/*
 * Simulates the single-cell stage provider without hardware: every operation waits a fixed
 * Task.Delay and then returns canned or stored values, and cancelling the token makes the delay
 * throw rather than return false. Focus readings come from two fixed lists that are read in order
 * and wrap around. The single and filtered capture methods share _focusYIndex and _focusXZIndex,
 * so each filtered call uses up numSamples entries and moves later readings on. Light tower state
 * lives in the _lightTowerOn flag and the _colorRanges list, which the set, toggle and turn
 * methods write and the get methods read back.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using CALBETOR.SingleCellDispense.Core.Models;
using System.Collections.Generic;
using BioAssemblyBot.Core.Extensions;
using System.Linq;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.SingleCell;
using CALBETOR.SingleCellDispense.Core.Models.Requests.Color;

namespace BioAssemblyBot.Core.SingleCellStageProvider.Mock
{
    public sealed class SingleCellStageProviderMock : ISingleCellStageProvider
    {

        #region Attributes

        static readonly ILog Logger = LogManager.GetLogger(typeof(SingleCellStageProviderMock));
        private object LockObject = new Object();

        private bool _toggle = false;
        /// <summary>
        /// Light tower on/off state, read by GetLightTowerStatusAsync and changed by the toggle, on
        /// and off methods; it starts off.
        /// </summary>
        private bool _lightTowerOn = false;


        /// <summary>
        /// Starting light tower colors, returned by GetLightTowerColorAndIntensityAsync until one
        /// of the set methods replaces the list.
        /// </summary>
        private List<ColorRange> _colorRanges = new List<ColorRange>()
        {
            new ColorRange(255,255,200,3,12),
            new ColorRange(255,255,200,35,44)
        };

        /// <summary>
        /// Thirty-five Y focus values read in order by CaptureFocusYScoreAsync; the 500 is only the
        /// initial capacity, so the list holds just these entries and the index wraps at 35.
        /// </summary>
        private List<FocusYScore> _focusYScores = new List<FocusYScore>(500)
        {
            new FocusYScore(10.13),
            new FocusYScore(10.39),
            new FocusYScore(10.22),
            new FocusYScore(10.38),
            new FocusYScore(10.30),
            new FocusYScore(9.13),
            new FocusYScore(9.39),
            new FocusYScore(9.22),
            new FocusYScore(9.38),
            new FocusYScore(9.30),
            new FocusYScore(8.13),
            new FocusYScore(8.39),
            new FocusYScore(8.22),
            new FocusYScore(8.38),
            new FocusYScore(8.30),
            new FocusYScore(11.13),
            new FocusYScore(11.39),
            new FocusYScore(11.22),
            new FocusYScore(11.38),
            new FocusYScore(11.30),
            new FocusYScore(12.13),
            new FocusYScore(12.39),
            new FocusYScore(12.22),
            new FocusYScore(12.38),
            new FocusYScore(12.30),
            new FocusYScore(13.13),
            new FocusYScore(13.39),
            new FocusYScore(13.22),
            new FocusYScore(13.38),
            new FocusYScore(13.30),
            new FocusYScore(13.63),
            new FocusYScore(13.89),
            new FocusYScore(13.82),
            new FocusYScore(13.88),
            new FocusYScore(13.80)
        };

        /// <summary>
        /// Fifteen XZ readings served in order by CaptureFocusXZScoreAsync, all of HIGH confidence,
        /// so the filtered method always reaches its HIGH branch when given at least two samples.
        /// </summary>
        private List<FocusXZScore> _focusXZScores = new List<FocusXZScore>(500)
        {
            new FocusXZScore(-28,157,TipAlignmentConfidence.HIGH),
            new FocusXZScore(-11,131,TipAlignmentConfidence.HIGH),
            new FocusXZScore(-13,131,TipAlignmentConfidence.HIGH),
            new FocusXZScore(-90,100,TipAlignmentConfidence.HIGH),
            new FocusXZScore(-13,131,TipAlignmentConfidence.HIGH),
            new FocusXZScore(-18,50,TipAlignmentConfidence.HIGH),
            new FocusXZScore(-1,0,TipAlignmentConfidence.HIGH),
            new FocusXZScore(-3,100,TipAlignmentConfidence.HIGH),
            new FocusXZScore(-80,50,TipAlignmentConfidence.HIGH),
            new FocusXZScore(-3,51,TipAlignmentConfidence.HIGH),
            new FocusXZScore(15,-3,TipAlignmentConfidence.HIGH),
            new FocusXZScore(3,0,TipAlignmentConfidence.HIGH),
            new FocusXZScore(-10,0,TipAlignmentConfidence.HIGH),
            new FocusXZScore(2,30,TipAlignmentConfidence.HIGH),
            new FocusXZScore(5,15,TipAlignmentConfidence.HIGH)
        };

        /// <summary>
        /// Delays in milliseconds: the plain cycle for light tower calls, the long cycle for a
        /// snapshot, and the extra waits the XZ and Y focus captures add after their snapshot.
        /// </summary>
        private int _timedCycleMS = 100;
        private int _timedCycleLongMS = 200;
        private int _focusSearchMS = 100;
        private int _stagePositionSearchMS = 100;

        /// <summary>
        /// Next positions to read in the two focus lists; they start at the first entry and are
        /// never reset.
        /// </summary>
        private int _focusYIndex = 0;
        private int _focusXZIndex = 0;
        #endregion

        void ToggleLightTower(bool a)
        {
            lock (LockObject)
            {
                _toggle = a;
            }
        }

        #region Private methods


        /// <summary>
        /// Advances to the next Y entry and wraps to 0 after the last, e.g. index 34 becomes 35,
        /// which equals Count, so the 36th reading repeats 10.13.
        /// </summary>
        void UpdateFocusYScoreIndex()
        {
            _focusYIndex++;
            if (_focusYIndex >= _focusYScores.Count)
            {
                _focusYIndex = 0;
            }
        }

        /// <summary>
        /// Same wrap for the XZ list: after index 14 the next reading is the first one again, (-28,
        /// 157).
        /// </summary>
        void UpdateFocusXZScoreIndex()
        {
            _focusXZIndex++;
            if (_focusXZIndex >= _focusXZScores.Count)
            {
                _focusXZIndex = 0;
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Waits the long cycle and returns a snapshot sized by the calibrated camera width and
        /// height but with a null MemoryStream, so callers get dimensions and no image data.
        /// </summary>
        public async Task<CameraSnapshot> CaptureSnapshotAsync(CancellationToken cancellationToken)
        {
            await Task.Delay(_timedCycleLongMS, cancellationToken);

            var calibrationValues = CalibrationValues.GetReadOnly();

            var snapshot = new CameraSnapshot
            {
                Width = calibrationValues.SingleCellStageProvider.Camera.CameraImageWidth,
                Height = calibrationValues.SingleCellStageProvider.Camera.CameraImageHeight,
                MemoryStream = null
            };

            return snapshot;
        }

        /// <summary>
        /// Takes numSamples readings and groups them by confidence: NONE wins if its count is at
        /// least each of the others, then LOW if its count is at least the HIGH count, so ties
        /// favor the lower confidence. A single sample is returned as read. With zero samples every
        /// count is 0, so the NONE branch runs on an empty list and Value throws. Example with
        /// three samples from the start of the list: x of -28, -11 and -13 averages to -17.33 and
        /// becomes -17, and z of 157, 131 and 131 becomes 139, with HIGH confidence.
        /// </summary>
        public async Task<FocusXZScore> CaptureFocusXZScoreFilteredAsync(CancellationToken cancellationToken, int numSamples)
        {
            if (numSamples == 1)
            {
                return await CaptureFocusXZScoreAsync(cancellationToken);
            }

            var scores = new List<FocusXZScore>(numSamples);

            for (int i = 0; i < numSamples; i++)
            {
                var reading = await CaptureFocusXZScoreAsync(cancellationToken);
                scores.Add(reading);
            }

            var confident = scores.Where(x => x.Confidence == TipAlignmentConfidence.HIGH).ToList();
            var reasonable = scores.Where(x => x.Confidence == TipAlignmentConfidence.LOW).ToList();
            var unsure = scores.Where(x => x.Confidence == TipAlignmentConfidence.NONE).ToList();
            var countConfident = confident.Count();
            var countReasonable = reasonable.Count();
            var countUnsure = unsure.Count();
            if (countUnsure >= countReasonable && countUnsure >= countConfident)
            {
                scores = unsure;
                // Averages the nullable XPixel values and truncates toward zero, e.g. -1 and -3
                // average to -2, and -1 and 0 average to -0.5, which becomes 0. Value throws if
                // every XPixel in the group is null.
                var x = (int)scores.Select(y => y.XPixel).Average().Value;
                var z = (int)scores.Select(y => y.ZPixel).Average().Value;
                return new FocusXZScore(x, z, TipAlignmentConfidence.NONE);

            }
            // Reached only when NONE is strictly outnumbered; e.g. two LOW and two HIGH readings
            // give a LOW result.
            if (countReasonable >= countConfident)
            {
                scores = reasonable;
                var x = (int)scores.Select(y => y.XPixel).Average().Value;
                var z = (int)scores.Select(y => y.ZPixel).Average().Value;
                return new FocusXZScore(x, z, TipAlignmentConfidence.LOW);
            }
            // Confident readings are the majority: their average, with High confidence.
            var confidentX = (int)confident.Select(y => y.XPixel).Average().Value;
            var confidentZ = (int)confident.Select(y => y.ZPixel).Average().Value;
            return new FocusXZScore(confidentX, confidentZ, TipAlignmentConfidence.HIGH);
            
        }

        /// <summary>
        /// Runs a snapshot only for its delay, then returns the current XZ entry before advancing
        /// the index, so consecutive calls walk the list and each reading takes about 300 ms.
        /// </summary>
        public async Task<FocusXZScore> CaptureFocusXZScoreAsync(CancellationToken cancellationToken)
        {
            await CaptureSnapshotAsync(cancellationToken);
            await Task.Delay(_focusSearchMS, cancellationToken);
            var focusScore = _focusXZScores[_focusXZIndex];
            UpdateFocusXZScoreIndex();
            return focusScore;
        }

        /// <summary>
        /// Averages YFocus over numSamples consecutive readings without truncating; e.g. five
        /// samples from the start give (10.13 + 10.39 + 10.22 + 10.38 + 10.30) / 5 = 10.284.
        /// </summary>
        public async Task<FocusYScore> CaptureFocusYScoreFilteredAsync(CancellationToken cancellationToken, int numSamples)
        {
            var scores = new List<FocusYScore>(numSamples);
            for (int i = 0; i < numSamples; i++)
            {
                var reading = await CaptureFocusYScoreAsync(cancellationToken);
                scores.Add(reading);
            }
            var averageReading = scores.Select(x => x.YFocus).Average();
            var filteredReading = new FocusYScore(averageReading);
            return filteredReading;
        }

        /// <summary>
        /// Same pattern as the XZ capture, but it waits _stagePositionSearchMS after the snapshot
        /// and reads the Y list.
        /// </summary>
        public async Task<FocusYScore> CaptureFocusYScoreAsync(CancellationToken cancellationToken)
        {
            await CaptureSnapshotAsync(cancellationToken);
            await Task.Delay(_stagePositionSearchMS, cancellationToken);
            var focusScore = _focusYScores[_focusYIndex];
            UpdateFocusYScoreIndex();
            return focusScore;
        }

        /// <summary>
        /// Returns the stored flag, which is a plain bool here, so the nullable result is never
        /// null.
        /// </summary>
        public async Task<bool?> GetLightTowerStatusAsync(CancellationToken cancellationToken)
        {
            await Task.Delay(_timedCycleMS, cancellationToken);
            return _lightTowerOn;
        }

        /// <summary>
        /// Flips the flag and reports success; two calls restore the original state.
        /// </summary>
        public async Task<bool> ToggleLightTowerAsync(CancellationToken cancellationToken)
        {
            await Task.Delay(_timedCycleMS, cancellationToken);
            _lightTowerOn = !_lightTowerOn;
            return true;
        }

        public async Task<bool> TurnLightTowerOnAsync(CancellationToken cancellationToken)
        {
            // Turning on waits two plain cycles, 200 ms, while every other light tower call waits
            // one.
            await Task.Delay(_timedCycleMS*2, cancellationToken);
            _lightTowerOn = true;
            return true;
        }

        public async Task<bool> TurnLightTowerOffAsync(CancellationToken cancellationToken)
        {
            await Task.Delay(_timedCycleMS, cancellationToken);
            _lightTowerOn = false;
            return true;
        }

        public async Task<bool> SetDefaultLightTowerColorAndIntensityAsync(CancellationToken cancellationToken)
        {
            // Replaces the stored colors with a single range through the ColorRange overload.
            return await SetLightTowerColorAndIntensityAsync(cancellationToken, new ColorRange(128, 128, 128, 0, 4000));
        }

        public async Task<bool> SetLightTowerColorAndIntensityAsync(CancellationToken cancellationToken, LightTowerColor color)
        {
            await Task.Delay(_timedCycleMS, cancellationToken);
            // Stores the color's own list reference, so later changes to that list show up in
            // GetLightTowerColorAndIntensityAsync.
            _colorRanges = color._colorRanges;
            return true;
        }

        public async Task<bool> SetLightTowerColorAndIntensityAsync(CancellationToken cancellationToken, ColorRange colorRange)
        {
            await Task.Delay(_timedCycleMS, cancellationToken);
            _colorRanges = new List<ColorRange>() { colorRange };
            return true;
        }

        public async Task<bool> SetLightTowerColorAndIntensityAsync(CancellationToken cancellationToken, List<ColorRange> colorRangeList)
        {
            await Task.Delay(_timedCycleMS, cancellationToken);
            // Keeps the caller's list rather than a copy, so it is shared in the same way as in
            // the LightTowerColor overload.
            _colorRanges = colorRangeList;
            return true;
        }

        public async Task<LightTowerColor> GetLightTowerColorAndIntensityAsync(CancellationToken cancellationToken)
        {
            await Task.Delay(_timedCycleMS, cancellationToken);
            // Wraps the current list in a new LightTowerColor on every call.
            var color = new LightTowerColor(_colorRanges);
            return color;
        }
        #endregion

        #region Composites
        public async Task<bool> RunColorPositionCombinationsAsync(CancellationToken cancellationToken)
        {
            // Waits 1,200,000 ms, which is 20 minutes, unless cancelled, and then reports success.
            await Task.Delay(1200000, cancellationToken);
            return true;
        }

        /// <summary>
        /// Always reports simulated hardware; SetHardwareSimulated ignores its argument, so this
        /// cannot be switched off.
        /// </summary>
        public bool GetHardwareSimulated()
        {
            return true;
        }

        public void SetHardwareSimulated(bool isSimulated)
        {
        }

        /// <summary>
        /// Waits a fixed 3 seconds and reports success; WaitForCameraBufferToUpdate does the same
        /// with 1 second.
        /// </summary>
        public async Task<bool> WaitForCameraLightingAutobalanceToUpdate(CancellationToken cancellationToken)
        {
            await Task.Delay(3000, cancellationToken);
            return true;
        }

        public async Task<bool> WaitForCameraBufferToUpdate(CancellationToken cancellationToken)
        {
            await Task.Delay(1000, cancellationToken);
            return true;
        }
        #endregion
    }
}
