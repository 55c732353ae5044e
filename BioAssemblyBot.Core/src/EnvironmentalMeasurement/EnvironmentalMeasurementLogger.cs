/*
 * Appends each measurement as a line of timestamp and value to a text file named by UTC date and
 * sensor label, creating the directory on demand.
 */
using System;
using System.IO;
using System.Linq;
using log4net;

namespace BioAssemblyBot.Core.EnvironmentalMeasurement
{
    public sealed class EnvironmentalMeasurementLogger
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(EnvironmentalMeasurementLogger));

        private readonly string _measurementsPath;

        public EnvironmentalMeasurementLogger(string measurementsPath)
        {
            if (string.IsNullOrWhiteSpace(measurementsPath))
            {
                throw new ArgumentNullException(nameof(measurementsPath), $"{nameof(measurementsPath)} can't be null, empty, or whitespace.");
            }
            _measurementsPath = measurementsPath;
        }
        public void LogMeasurementResult(EnvironmentalMeasurementResult result)
        {
            try
            {
                if(!Directory.Exists(_measurementsPath))
                {
                    Directory.CreateDirectory(_measurementsPath);
                }

                string dataLabel = result.Label;
                // Replaces every character not allowed in file names with '_', so a label such as
                // Temp/Aux becomes Temp_Aux; a null label throws here.
                dataLabel = Path.GetInvalidFileNameChars().Aggregate(dataLabel, (cultivation, invalid) => cultivation.Replace(invalid, '_'));
                // The file date comes from the current UTC time rather than from WhenMeasured, and
                // the invariant culture keeps the value's decimal separator a period.
                File.AppendAllLines(
                    Path.Combine(_measurementsPath, $"{DateTime.UtcNow:yyyy-MM-dd} - BAB EnvironmentalMeasurementLogger for {dataLabel}.txt"),
                    new string[]{FormattableString.Invariant($"{result.WhenMeasured:yyyy-MM-dd HH:mm:ss.ffff},{result.Value}")});
            }
            catch (Exception ex)
            {
                // Logs and rethrows, so callers such as a polling loop or a timer handler still
                // see the failure.
                _log.Error("BioRobot EnvironmentalMeasurementLogger fatal exception -- " + ex.Message, ex);
                throw;
            }
        }
    }
}
