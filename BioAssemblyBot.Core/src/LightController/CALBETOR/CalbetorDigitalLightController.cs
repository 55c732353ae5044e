using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Calibration.LightController;
using BioAssemblyBot.Core.Calibration.LightHead;
using BioAssemblyBot.Core.Calibration.RingLight;
using BioAssemblyBot.Core.Physical;
using log4net;
using BioAssemblyBot.Core.Properties;

namespace BioAssemblyBot.Core.LightController.CALBETOR
{
    /// <summary>
    /// Class for the CALBETOR Digital Light Controller ring light.
    /// Controlled by a PWM wave signal through the IO board.
    /// </summary>
    public sealed partial class CalbetorDigitalLightController : ILightController
    {
        #region Static Fields and Constants

        private static readonly ILog Log = LogManager.GetLogger(typeof(CalbetorDigitalLightController));

        #endregion Static Fields and Constants

        #region Fields

        private readonly Gpio.IGpioManager _io;
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private float? _irradiance;
        private DateTime? _lightTimeStart;
        private double _lightTotalTimeMinutes;
        private bool _lightsOn;
        private CancellationToken _powerCancellationToken;
        private bool _safetyAccepted;
        private bool _safetyConcern;
        private Core.Calibration.CalibrationValues _calibrationValues;
        private RingLightIrradianceValues _ringLightIrradianceValues;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes the <see cref="CalbetorDigitalLightController"/> class.
        /// </summary>
        /// <param name="io">The io board controller.</param>
        public CalbetorDigitalLightController(Gpio.IGpioManager io)
        {
            _io = io;

            _powerCancellationToken = _cancellationTokenSource.Token;

            Log.Debug(Resources.Light_Digital_Initialized);
        }

        #endregion Constructors

        #region Public Events

        /// <inheritdoc />
        public event EventHandler<LightControllerPowerEventArgs> PowerOnComplete;

        /// <inheritdoc />
        public event EventHandler<LightControllerPowerEventArgs> PowerOffComplete;

        #endregion Public Events

        #region Public Methods

        /// <inheritdoc />
        public void ReloadCalibration()
        {
            _calibrationValues = null;
            _ringLightIrradianceValues = null;
        }

        #region Power On / Off

        /// <inheritdoc />
        public bool RequestPowerOn(bool isCageShieldingAdequate, IList<ILightHead> lightHeads, ToolType? toolType, Guid? toolUniqueIdentifier)
        {
            // Without a tool identifier there is no calibration table to look up, so power-on is
            // refused before any hardware call.
            if (!toolUniqueIdentifier.HasValue)
            {
                Log.Error(Resources.Error_Null_Tool_Identifier);
                return false;
            }

            // Loading the table here fills the cached copy, so later lookups in this controller
            // reuse it until ReloadCalibration clears it.
            var hoursSinceLastCal = RingLightIrradianceValuesCopy.GetHoursSinceLastCalibration(toolUniqueIdentifier.Value);
            Log.Debug($"Hours Since Last Cal: [{hoursSinceLastCal}].");

            if (!toolType.HasValue)
            {
                Log.Error(Resources.Error_Null_Tool_Type);
                return false;
            }

            // A missing ring light position skips the expiry check; an expired calibration is only
            // logged and never blocks power-on.
            var ringLightPosition = CalibrationValuesCopy.RingLightMeasurement.RingLightPosition(toolType.Value);
            if (ringLightPosition != null && hoursSinceLastCal > ringLightPosition.MaxHoursBetweenCalibrations)
            {
                Log.Error(Resources.Error_Light_Digital_Calibration_System_Expired);
            }

            // The flag is true when shielding is adequate; power-on proceeds if shielding is
            // adequate or the operator has accepted the concern.
            _safetyConcern = isCageShieldingAdequate;
            if (!_safetyConcern && !_safetyAccepted)
            {
                Log.Error(Resources.Error_Shilding_Not_Adequate);
                _lightsOn = false;
                return false;
            }

            // A fresh token source is needed because RequestPowerOff cancels the previous one, and
            // a cancelled token would stop the new task from starting.
            _cancellationTokenSource = new CancellationTokenSource();
            _powerCancellationToken = _cancellationTokenSource.Token;

            // The light is driven off first so power-on never leaves a previous PWM output
            // running; it is turned on later through LightOn.
            LightOff(toolType.Value, toolUniqueIdentifier.Value);

            // The event fires on a pool thread, so subscribers must not assume they run on the
            // caller's thread.
            Task.Factory.StartNew(SetLightOnAndTriggerPowerOnEvent, _powerCancellationToken);

            Log.Info(Resources.Light_Digital_On_In_Progress);

            return true;
        }

        /// <inheritdoc />
        public bool RequestPowerOff(ToolType? toolType, Guid? toolUniqueIdentifier)
        {
            Log.Info(Resources.LightController_Turning_Off_Light);

            // Cancelling first stops a pending power-on task. The off task is queued with a
            // fresh token so it is not stopped by that cancellation.
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource = new CancellationTokenSource();
            _powerCancellationToken = _cancellationTokenSource.Token;
            Task.Factory.StartNew(SetLightOffAndTriggerOffEvent, _powerCancellationToken);

            Log.Info(Resources.Light_Digital_Off_Power_Off_In_Progress);

            if (toolUniqueIdentifier != null)
            {
                // Lamp time is added before the running total is reset; without a tool identifier
                // the accumulated time is dropped.
                RingLightIrradianceValues.IncrementHoursSinceLastCalibration(toolUniqueIdentifier.Value, _lightTotalTimeMinutes);
            }

            _lightTotalTimeMinutes = 0;

            return true;
        }

        /// <inheritdoc />
        public void AcceptOrRejectSafetyConcerns(bool acceptReject)
        {
            _safetyAccepted = acceptReject;
        }

        #endregion Power On / Off

        #region Light On / Off

        /// <inheritdoc />
        public bool HasPowerOn() => _lightsOn;

        /// <inheritdoc />
        public int MaximumPowerOnTime()
        {
            return 0;
        }

        /// <inheritdoc />
        public int MaximumPowerOffTime()
        {
            return 0;
        }

        /// <inheritdoc />
        public bool LightOn(ToolType toolType, Guid toolUniqueIdentifier, int? time = null)
        {
            try
            {
                if (!_irradiance.HasValue)
                {
                    Log.Error(Resources.Error_Turn_Lights_On_But_No_Irradiance);
                    return false;
                }

                // Picks the calibrated entry closest to the requested irradiance. This throws when
                // the tool has no table, and the catch below turns that into false.
                var irradianceValue = RingLightIrradianceValuesCopy.GetNearestValue(toolUniqueIdentifier, _irradiance.Value);

                Log.Debug($"Turning on light at tool {toolType} with duty cycle: {irradianceValue.DutyCycle}, frequency: {irradianceValue.Frequency}.");

                // The output is enabled before the PWM parameters are applied to it.
                this._io.SetDigitalOutput(OutputDigitalEnum.PwmSignal1, true);
                this._io.SetDigitalOutputPwm(OutputDigitalEnum.PwmSignal1, true, irradianceValue.DutyCycle, irradianceValue.Frequency);
            }
            catch (Exception exception)
            {
                Log.Error(Resources.Error_Light_Digital_Turn_On_On_Failed + LightIoDeviceId(toolType) + Resources.Error_Light_Digital_Turn_On_Failed_Exception + exception.Message + Resources.AddonLogRead);
                return false;
            }

            if (time.HasValue)
            {
                // The timer task is not tied to a cancellation token, so a later power-off does
                // not stop it.
                Task.Factory.StartNew(() => this.TimerWaitAndLightOff(time.Value));
            }

            // The start time is set only after a successful switch-on, so LightOff counts only
            // time the light was actually driven.
            this._lightTimeStart = DateTime.Now;

            return true;
        }

        /// <inheritdoc />
        public bool LightOff(ToolType toolType, Guid toolUniqueIdentifier)
        {
            try
            {
                this._io.SetDigitalOutput(OutputDigitalEnum.PwmSignal1, true);
                // Disabling PWM sends fixed 50 and 250 parameters; these only accompany the
                // disable flag.
                this._io.SetDigitalOutputPwm(OutputDigitalEnum.PwmSignal1, false, 50, 250);
            }
            catch (Exception exception)
            {
                Log.Error(Resources.Error_Light_Digital_Turn_Off_Off_Failed + LightIoDeviceId(toolType) + Resources.Error_Light_Digital_Turn_Off_Failed_Exception + exception.Message + Resources.AddonLogRead);
                return false;
            }

            // Nothing is added to lamp time when the light was not started through LightOn.
            if (this._lightTimeStart == null)
            {
                return true;
            }

            var time = DateTime.Now - this._lightTimeStart.Value;
            // Converts elapsed milliseconds to hours despite the field name: 90 minutes is
            // 5,400,000 ms, divided by 3,600,000, which gives 1.5.
            this._lightTotalTimeMinutes += time.TotalMilliseconds / (1000 * 60.0 * 60.0);
            this._lightTimeStart = null;
            return true;
        }

        /// <inheritdoc />
        public bool LightsOff()
        {
            Log.Debug(Resources.Lights_Off);
            // Unlike LightOff, this does not add lamp time or clear the start time.
            this._io.SetDigitalOutput(OutputDigitalEnum.PwmSignal1, true);
            this._io.SetDigitalOutputPwm(OutputDigitalEnum.PwmSignal1, false, 50, 250);
            return true;
        }

        /// <inheritdoc />
        public IList<bool> GetLightStatus()
        {
            return new List<bool> { true };
        }

        /// <inheritdoc />
        public bool GetWavelengthRange(ToolType toolType, out float minWavelength, out float maxWavelength)
        {
            minWavelength = 0;
            maxWavelength = 0;

            int nominalWavelengthNm;

            switch (toolType)
            {
                case ToolType.AmbientRingLight365:
                case ToolType.HeatingRingLight365:
                    nominalWavelengthNm = 365;
                    break;

                case ToolType.AmbientRingLight405:
                case ToolType.HeatingRingLight405:
                    nominalWavelengthNm = 405;
                    break;

                default:
                    throw new NotSupportedException(string.Format(Resources.Error_Not_Supporteed_Tool_Type, toolType));
            }

            var maximumDeviation = GetLightDeviation(toolType);

            // Deviation is fixed at 5, so 365 gives 360 to 370 and 405 gives 400 to 410; the clamp
            // only matters if the deviation grows.
            minWavelength = nominalWavelengthNm - maximumDeviation;
            if (minWavelength < 0)
            {
                minWavelength = 0;
            }

            maxWavelength = nominalWavelengthNm + maximumDeviation;

            return true;
        }

        /// <inheritdoc />
        public bool GetIrradianceRange(ToolType toolType, Guid toolUniqueIdentifier, LightHeadUsage lightHeadUsage, out float minIrradiance, out float maxIrradiance, out float distance, out string humanReadableResult)
        {
            humanReadableResult = string.Empty;

            minIrradiance = 0;
            maxIrradiance = 0;

            var minVal = RingLightIrradianceValuesCopy.GetMinimumIrradiance(toolUniqueIdentifier)?.Irradiance;
            var maxVal = RingLightIrradianceValuesCopy.GetMaximumIrradiance(toolUniqueIdentifier)?.Irradiance;
            // Distance is always reported as 200, whether or not the lookup succeeds.
            distance = 200;

            if (!minVal.HasValue || !maxVal.HasValue)
            {
                Log.Error(Resources.Error_Light_Digital_Retrieving_Irradiance_Values_Failed);
                humanReadableResult = Resources.Error_Light_Digital_Retrieving_Irradiance_Values_Failed_User_Message;
                return false;
            }

            minIrradiance = (float)minVal.Value;
            maxIrradiance = (float)maxVal.Value;
            return true;
        }

        /// <inheritdoc />
        public bool SetIrradiance(IList<LightHeadUsage> lightHeadUsages, out string humanReadableResult)
        {
            humanReadableResult = string.Empty;

            if (lightHeadUsages == null || !lightHeadUsages.Any())
            {
                var msg = Resources.Error_Invalid_Light_Head_Usage;
                humanReadableResult += msg;
                Log.Error(msg);
                return false;
            }

            // Only the first usage sets the irradiance; any others are reported in the warning and
            // ignored.
            if (lightHeadUsages.Count > 1)
            {
                var msg = Resources.Light_Digital_Warning_Multiple_Light_Head_Usages;

                humanReadableResult += msg;
                Log.Warn(msg);
            }

            _irradiance = lightHeadUsages[0].Irradiance;

            return true;
        }

        /// <inheritdoc />
        public bool AutoCalibrate(ToolType toolType, out string humanReadableResult)
        {
            throw new NotSupportedException(Resources.Error_Light_Digital_Calibration_Not_Supported);
        }

        /// <inheritdoc />
        public bool GetCalibrationHours(ToolType toolType, out int hours)
        {
            hours = 100;
            return true;
        }

        /// <inheritdoc />
        public bool GetCalibrationSystemExpiration(out bool? expired)
        {
            expired = false;
            return true;
        }

        /// <inheritdoc />
        public bool GetDistanceFromEmitterToDefaultTarget(ToolType toolType, out float distanceFromLensToTarget)
        {
            distanceFromLensToTarget = 200;
            return true;
        }

        /// <inheritdoc />
        public Lens GetLens(ToolType toolType, double focusingLensDiameter)
        {
            // Ignored
            return null;
        }

        #endregion Light On / Off

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Read-only calibration values are loaded on first use and cached until ReloadCalibration
        /// sets the field to null.
        /// </summary>
        private Core.Calibration.CalibrationValues CalibrationValuesCopy => _calibrationValues ?? (_calibrationValues = Calibration.CalibrationValues.GetReadOnly());

        private string LightIoDeviceId(ToolType toolType)
        {
            return CalibrationValuesCopy.RingLightMeasurement.RingLightPosition(toolType)?.IoDeviceId;
        }

        /// <summary>
        /// Same lazy cache for the irradiance table. Hour increments are written through a separate
        /// load, so this copy does not see them until reloaded.
        /// </summary>
        private RingLightIrradianceValues RingLightIrradianceValuesCopy => _ringLightIrradianceValues ?? (_ringLightIrradianceValues = RingLightIrradianceValues.Load());

        private float GetLightDeviation(ToolType toolType)
        {
            return 5;
        }

        private void SetLightOnAndTriggerPowerOnEvent()
        {
            _lightsOn = true;

            // Handlers run synchronously on the task thread after the flag is set.
            PowerOnComplete?.Invoke(this, new LightControllerPowerEventArgs(_lightsOn));
        }

        private void SetLightOffAndTriggerOffEvent()
        {
            _lightsOn = false;

            PowerOffComplete?.Invoke(this, new LightControllerPowerEventArgs(true));
        }

        #endregion Private Methods
    }
}
