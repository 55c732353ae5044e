using log4net;
using System;
using System.Text.RegularExpressions;
using BioAssemblyBot.Core.LightController.OmniCure_LS100;

namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
    public abstract class LX500Command_Calibration : LX500Command
    {
        #region Protected Constructors

        protected LX500Command_Calibration()
        {
        }

        #endregion Protected Constructors

        #region Protected Properties

        /// <summary>
        /// All calibration commands share this prefix, and GetCalibration builds both its query and
        /// its response pattern on it.
        /// </summary>
        protected override string Command => "4";

        #endregion Protected Properties
    }

    public sealed class LX500Command_ClearAlarm : LX500Command
    {
        #region Public Constructors

        public LX500Command_ClearAlarm()
        {
            CommandString = Command + "MOFF";
        }

        #endregion Public Constructors

        #region Protected Properties

        protected override string Command => "905";

        #endregion Protected Properties

        #region Methods

        public override bool HandleResponse(object sender, LX500ReturnValueEventArgs eventArgs)
        {
            // Only an exact reply matches; trailing whitespace or line endings make the check
            // fail.
            return eventArgs.Response == "905OK";
        }

        #endregion Methods
    }

    public sealed class LX500Command_Connect : LX500Command
    {
        #region Public Constructors

        public LX500Command_Connect()
        {
            CommandString = Command ?? string.Empty;
        }

        #endregion Public Constructors

        #region Protected Properties

        protected override string Command => "LINK";

        #endregion Protected Properties

        #region Methods

        public override bool HandleResponse(object sender, LX500ReturnValueEventArgs eventArgs)
        {
            return eventArgs.Response == "LINKOK";
        }

        #endregion Methods
    }

    public sealed class LX500Command_Disconnect : LX500Command
    {
        #region Public Constructors

        public LX500Command_Disconnect()
        {
            CommandString = Command ?? string.Empty;
        }

        #endregion Public Constructors

        #region Protected Properties

        protected override string Command => "BYE";

        #endregion Protected Properties

        #region Methods

        public override bool HandleResponse(object sender, LX500ReturnValueEventArgs eventArgs)
        {
            // Both reply forms are accepted for a disconnect.
            return eventArgs.Response == "BYEOK" || eventArgs.Response == "OK";
        }

        #endregion Methods
    }

    public abstract class LX500Command_ExposureTime : LX500Command
    {
        #region Public Constructors

        protected LX500Command_ExposureTime()
        {
            // Each head group is optional, so a reply with no head data still matches. The
            // exposure fields stay unset until a handler fills them.
            ResponseRegex = new Regex(Command + "(H1=(TN=(?<Head1>\\d+)|OFF))?(,H2=(TN=(?<Head2>\\d+)|OFF))?(,H3=(TN=(?<Head3>\\d+)|OFF))?(,H4=(TN=(?<Head4>\\d+)|OFF))?", RegexOptions.Compiled);
        }

        #endregion Public Constructors

        #region Public Fields

        public int? Head1ExposureTime;
        public int? Head2ExposureTime;
        public int? Head3ExposureTime;
        public int? Head4ExposureTime;

        #endregion Public Fields

        #region Protected Properties

        protected override string Command => "13";

        #endregion Protected Properties
    }

    public sealed class LX500Command_GetCalibration : LX500Command_Calibration
    {
        #region Static Fields and Constants

        private static readonly ILog Log = LogManager.GetLogger(typeof(LX500Command_GetCalibration));

        #endregion Static Fields and Constants

        #region Public Constructors

        public LX500Command_GetCalibration()
        {
            CommandString = Command + "?";
            // Only head 1 reports error codes and retest hours; heads 2 to 4 report calibrated and
            // calibrating flags only.
            ResponseRegex = new Regex(Command + "H1=\\((CA=(?<headOneCalibrated>(0|1)))?(,CS=(?<headOneCalibrating>(0|1)))?(,CE=(?<errorCodeLightController>\\d+))?(,LE=(?<lightSensorErrorCode>\\d+))?(,RT=(?<reRunThisCalInHours>\\d+))?\\),H2=\\((CA=(?<headTwoCalibrated>(0|1)))?(,CS=(?<headTwoCalibrating>(0|1)))?\\),H3=\\((CA=(?<headThreeCalibrated>(0|1)))?(,CS=(?<headThreeCalibrating>(0|1)))?\\),H4=\\((CA=(?<headFourCalibrated>(0|1)))?(,CS=(?<headFourCalibrating>(0|1)))?", RegexOptions.Compiled);
        }

        #endregion Public Constructors

        #region Public Fields

        public bool Head1IsCalibrating;
        public bool Head2IsCalibrating;
        public bool Head3IsCalibrating;
        public bool Head4IsCalibrating;

        public LX500CalibrationErrorEnum ErrorStatusLightController;
        public LS100CalibrationErrorEnum ErrorStatusLightSensor;

        #endregion Public Fields

        #region Methods

        public override bool HandleResponse(object sender, LX500ReturnValueEventArgs eventArgs)
        {
            var match = ResponseRegex.Match(eventArgs.Response);
            if (!match.Success)
            {
                return false;
            }

            int errorCodeLightController;
            int lightSensorErrorCode;

            // The calibrating (CS) flags are written into the IsCalibrating fields. The calibrated
            // (CA) groups and the retest hours are never read. Every listed group must be present,
            // or the whole reply is rejected.
            if (!ParseMatch(match, "headOneCalibrating", out Head1IsCalibrating) ||
                !ParseMatch(match, "headTwoCalibrating", out Head2IsCalibrating) ||
                !ParseMatch(match, "headThreeCalibrating", out Head3IsCalibrating) ||
                !ParseMatch(match, "headFourCalibrating", out Head4IsCalibrating) ||
                !ParseMatch(match, "errorCodeLightController", out errorCodeLightController) ||
                !ParseMatch(match, "lightSensorErrorCode", out lightSensorErrorCode))
            {
                Log.Error("Error parsing calibration response: " + eventArgs.Response);
                return false;
            }

            // Enum.TryParse also accepts numbers with no named member, so an unknown code passes
            // this check.
            if (!Enum.TryParse(errorCodeLightController.ToString(), out ErrorStatusLightController))
            {
                Log.Error($"Parsed light controller error code unable to TryParse to enum: [{errorCodeLightController}]");
                return false;
            }

            if (!Enum.TryParse(lightSensorErrorCode.ToString(), out ErrorStatusLightSensor))
            {
                Log.Error($"Parsed light sensor error code unable to TryParse to enum: [{lightSensorErrorCode}]");
                return false;
            }

            // An expired sensor calibration date only produces an info log, and other errors only
            // produce an error log; neither makes the reply fail.
            if (ErrorStatusLightController == LX500CalibrationErrorEnum.Success &&
                (ErrorStatusLightSensor == LS100CalibrationErrorEnum.Success || ErrorStatusLightSensor == LS100CalibrationErrorEnum.CalibrationDueDateExpired))
            {
                if (ErrorStatusLightSensor == LS100CalibrationErrorEnum.CalibrationDueDateExpired)
                {
                    Log.Info("The light controller calibration has expired.");
                }
            }
            else
            {
                Log.Error($"Unhandled LX500 Calibration Error: [{ErrorStatusLightController}, {ErrorStatusLightSensor}].");
            }

            // Returns true whenever the reply parsed, even when error codes were reported; callers
            // must inspect the error fields.
            return true;
        }

        #endregion Methods
    }
}
