using System;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Management;

/// <summary>
/// This Class object holds the calibration variables that need to be Saved, prior to Shutdown.
/// </summary>
internal sealed class OperationParameters
{
	/// <summary>
	/// Name of the operation that was in progress when the values were saved.
	/// </summary>
	public string Operation { get; set; }

	/// <summary>
	/// Flag to be Saved for handling CalibrationFile
	/// The application uses this value.
	/// </summary>
	public bool IsCalibrationRequired { get; set; }

	/// <summary>
	/// Distance variable to be Saved for handling CalibrationFile
	/// The application uses this value.
	/// </summary>
	public Double RadiusTravelDistance { get; set; }

	/// <summary>
	/// Expected Distance variable to be Saved for handling CalibrationFile
	/// The application uses this value.
	/// </summary>
	public Double ExpectedRadiusTravelDistance { get; set; }
}
