/*
 * Polls enabled environmental sensor devices over one shared TCP connection on a background
 * thread, keeping the latest value per sensor and appending every reading to the measurement
 * logger. Start runs the validating private constructor and launches the loop only when at least
 * one enabled device is configured; otherwise the instance stays idle with empty Measurements.
 * Each pass selects every device by address, queries seven readings through Send, parses them with
 * ToNumber and records them through Log under _measurementsLock, then sleeps for the interval.
 * Reboot only raises a flag, which the loop turns into one reboot command per device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BioAssemblyBot.Core.Calibration.EnvironmentalMeasurement;
using log4net;

namespace BioAssemblyBot.Core.EnvironmentalMeasurement.Devices
{
    public sealed class ExplorIrNetwork : IExplorIrNetwork
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(ExplorIrNetwork));

        private readonly ExplorIrNetworkCalibration _calibration;
        private readonly EnvironmentalMeasurementLogger _measurementLogger;
        /// <summary>
        /// True only when every check in the constructor passes; Start launches the work loop only
        /// then.
        /// </summary>
        private readonly bool _isEnabled;

        /// <summary>
        /// Holds only the enabled device entries, so three listed with one enabled leaves one. It
        /// is null when the whole network is disabled or the list is missing, and the loop never
        /// reads it then because it never starts.
        /// </summary>
        private readonly IReadOnlyList<ExplorIrCalibration> _calibrations;
        private readonly TimeSpan _measurementInterval;

        /// <summary>
        /// Guards _measurements, which the loop thread writes in Log while other threads copy it in
        /// the Measurements getter.
        /// </summary>
        private readonly object _measurementsLock = new();
        /// <summary>
        /// Reused by Send for every reply, so a reply must contain its newline within 64 bytes;
        /// only the loop thread touches it.
        /// </summary>
        private readonly byte[] _readBuffer = new byte[64];
        /// <summary>
        /// Holds one result per sensor id, updated in place with each new reading.
        /// </summary>
        private readonly EnvironmentalMeasurements _measurements = new();

        /// <summary>
        /// Set by Reboot from any thread and cleared by the loop after one reboot pass.
        /// </summary>
        private bool _shouldReboot;

        /// <summary>
        /// Private so that construction goes through Start, which checks _isEnabled to decide
        /// whether to launch the loop.
        /// </summary>
        private ExplorIrNetwork(ExplorIrNetworkCalibration calibration, EnvironmentalMeasurementLogger measurementLogger)
        {
            _calibration = calibration ?? throw new ArgumentNullException(nameof(calibration));
            _measurementLogger = measurementLogger ?? throw new ArgumentNullException(nameof(measurementLogger));

            // Each of the three early returns leaves _isEnabled false and skips the remaining
            // checks, so a disabled or empty configuration never throws for a bad interval,
            // timeout, host or port.
            if (!_calibration.IsEnabled)
            {
                _log.Info("ExplorIrNetwork is not enabled, so we will just pretend to work.");
                _isEnabled = false;
                return;
            }
            else if ((_calibration.ExplorIrList?.Count ?? 0) <= 0)
            {
                _log.Info("ExplorIrNetwork - there are no ExplorIR calibrations supplied.");
                _isEnabled = false;
                return;
            }
            else
            {
                // Device entries with IsEnabled false are dropped here and never polled.
                _calibrations = _calibration.ExplorIrList.Where(ii => ii.IsEnabled).ToList();
                if (_calibrations.Count == 0)
                {
                    _log.Info("ExplorIrNetwork - there are no ExplorIR calibrations supplied, that are enabled.");
                    _isEnabled = false;
                    return;
                }
            }

            if (_calibration.MeasurementIntervalSeconds <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(_calibration.MeasurementIntervalSeconds),
                    $"{nameof(_calibration.MeasurementIntervalSeconds)} is set to {_calibration.MeasurementIntervalSeconds}, but it should be strictly positive.");
            }
            // For example, 30 gives a 30-second pause after each full pass over the devices.
            _measurementInterval = TimeSpan.FromSeconds(_calibration.MeasurementIntervalSeconds);

            // The timeout becomes NetworkStream.ReadTimeout in milliseconds, so Send's reads throw
            // IOException when a device stays silent that long.
            if (_calibration.ReadTimeoutMilliseconds <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(_calibration.ReadTimeoutMilliseconds),
                    $"{nameof(_calibration.ReadTimeoutMilliseconds)} is set to {_calibration.ReadTimeoutMilliseconds}, but it should be strictly positive.");
            }

            if (string.IsNullOrWhiteSpace(_calibration.Host))
            {
                throw new ArgumentNullException(
                    nameof(_calibration.Host),
                    $"{nameof(_calibration.Host)} cannot be null, empty, or white space.");
            }

            // The port must fit the 0 to 65535 range of a TCP port; 0 passes this check.
            if (_calibration.Port < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(_calibration.Port),
                    $"{nameof(_calibration.Port)} is set to {_calibration.Port}, but it should be greater than or equal to 0.");
            }
            else if (_calibration.Port > UInt16.MaxValue)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(_calibration.Port),
                    $"{nameof(_calibration.Port)} is set to {_calibration.Port}, but it should be less than or equal to {UInt16.MaxValue}.");
            }

            _isEnabled = true;
        }
        /// <summary>
        /// Returns a new container of cloned results, copied under the lock, so callers can hold or
        /// change it without seeing later updates. It is empty until the first reading, and stays
        /// empty for an idle instance.
        /// </summary>
        public EnvironmentalMeasurements Measurements
        {
            get
            {
                EnvironmentalMeasurements measurements = new();
                lock (_measurementsLock)
                {
                    measurements.Results.AddRange(_measurements.Results.Select(ii => ii.Clone()));
                }
                return measurements;
            }
        }

        /// <summary>
        /// Starts the ExplorIR Network.
        /// </summary>
        /// <returns>
        /// The ExplorIR Network.
        /// </returns>
        public static IExplorIrNetwork Start(ExplorIrNetworkCalibration calibration, EnvironmentalMeasurementLogger measurementLogger)
        {
            // Invalid settings on an enabled configuration throw from the constructor before any
            // thread exists.
            ExplorIrNetwork network = new ExplorIrNetwork(calibration, measurementLogger);
            if (network._isEnabled)
            {
                network.Start();
            }
            return network;
        }
        /// <summary>
        /// A background thread does not keep the process alive, and the loop returns only from its
        /// OperationCanceledException handlers.
        /// </summary>
        private void Start()
        {
            // The big work-loop operation will be back-grounded...
            Thread workLoopThread = new(WorkLoop)
            {
                Name = nameof(ExplorIrNetwork),
                IsBackground = true
            };
            workLoopThread.Start();
        }
        private void WorkLoop()
        {
            // One client and stream serve all devices and all passes; they are opened lazily when
            // null and kept open until an error disposes them.
            TcpClient client = null;
            NetworkStream stream = null;

            // Unending reading loop...
            while (true)
            {
                // Checked once per pass, so a Reboot request waits for the current pass and its
                // sleep to finish.
                if (_shouldReboot)
                {
                    // Get rid of the client and stream if they exist, the device might be busted...
                    foreach (ExplorIrCalibration calibration in _calibrations)
                    {
                        try
                        {
                            // Reconnects when no connection exists yet or a previous error
                            // discarded it.
                            if (client == null)
                            {
                                client = new();
                                client.Connect(_calibration.Host, _calibration.Port);
                                stream = client.GetStream();
                                stream.ReadTimeout = _calibration.ReadTimeoutMilliseconds;
                            }

                            // The address command selects the device that receives the reboot;
                            // Send reads its reply before the reboot bytes go out.
                            Send($"@{calibration.Address}", stream);

                            byte[] reboot = Encoding.ASCII.GetBytes("I REBOOT");
                            // Written without a newline and without reading a reply, unlike
                            // commands sent through Send.
                            stream.Write(reboot, 0, reboot.Length);
                            stream.Flush();
                        }
                        catch (OperationCanceledException)
                        {
                            _log.Info("ExplorIRNetwork - Stopping our measurement loop since our application is most likely closing...");
                            return;
                        }
                        catch (Exception ex)
                        {
                            _log.Error($"ExplorIRNetwork - Address '{calibration.Address}' - Guess we will just keep rebooting the devices until they start working... {ex.Message}", ex);
                            // Discarding the connection makes the next device in this pass open a
                            // fresh one.
                            stream?.Dispose();
                            stream = null;
                            client?.Dispose();
                            client = null;
                        }
                    }

                    // Stop rebooting once we've issued the command...
                    _shouldReboot = false;
                }
                else
                {
                    // The main measurement/polling loop...
                    foreach (ExplorIrCalibration calibration in _calibrations)
                    {
                        try
                        {
                            if (client == null)
                            {
                                client = new();
                                client.Connect(_calibration.Host, _calibration.Port);
                                stream = client.GetStream();
                                stream.ReadTimeout = _calibration.ReadTimeoutMilliseconds;
                            }

                            // Temporarily send the (AA) address scheme between each devices' measurements...
                            Send($"@{calibration.Address}", stream);

                            // Grab the carbon dioxide -> [CO2] 123456
                            double ppCarbonDioxide = ToNumber(Send("K 2", stream));
                            // The K 2 reply is the multiplier for the Z 2 reading, with 0 replaced
                            // by 0.1. Replies of 10 and 45 give 450 ppm, while 0 and 45 give 4.5
                            // ppm.
                            double ppCarbonDioxideMultiplier = (ppCarbonDioxide == 0.0) ? 0.1 : ppCarbonDioxide;
                            ppCarbonDioxide = ToNumber(Send("Z 2", stream));
                            double partsPerMillionCarbonDioxide = ppCarbonDioxide * ppCarbonDioxideMultiplier;
                            // Each Log call stores and writes its reading at once, so a failure
                            // later in this device's sequence leaves the earlier readings of this
                            // pass recorded.
                            Log(
                                partsPerMillionCarbonDioxide,
                                calibration.CarbonDioxideSensorId,
                                calibration.CarbonDioxideSensorLabel,
                                EnvironmentalMeasurementType.CarbonDioxideConcentration,
                                EnvironmentalMeasurementUnit.PartsPerMillion);

                            // Grab the temperature -> [Temp] xxx.x
                            double degreesCelsiusTemperature = ToNumber(Send("Z 3", stream));
                            // Removes an offset of 1000 and scales by tenths: a raw 1215 becomes
                            // 21.5 °C, and a raw value below 1000 gives a negative temperature.
                            degreesCelsiusTemperature = (degreesCelsiusTemperature - 1000.0) / 10.0;
                            Log(
                                degreesCelsiusTemperature,
                                calibration.TemperatureSensorId,
                                calibration.TemperatureSensorLabel,
                                EnvironmentalMeasurementType.Temperature,
                                EnvironmentalMeasurementUnit.DegreesCelsius);

                            // Grab the humidity -> [RH] --.-
                            double percentageHumidity = ToNumber(Send("Z 5", stream));
                            // Raw values are in tenths of a percent, so 455 becomes 45.5 %.
                            percentageHumidity /= 10.0;
                            Log(
                                percentageHumidity,
                                calibration.RelativeHumiditySensorId,
                                calibration.RelativeHumiditySensorLabel,
                                EnvironmentalMeasurementType.RelativeHumidity,
                                EnvironmentalMeasurementUnit.Percentage);

                            // Grab the barometric pressure -> B : 1011.19hPa
                            double millibarsPressure = ToNumber(Send("Z 7", stream));
                            // Raw values are in tenths of a millibar, so 10112 becomes 1011.2
                            // mbar.
                            millibarsPressure /= 10.0;
                            Log(
                                millibarsPressure,
                                calibration.BarometricPressureSensorId,
                                calibration.BarometricPressureSensorLabel,
                                EnvironmentalMeasurementType.BarometricPressure,
                                EnvironmentalMeasurementUnit.Millibars);

                            // Grab the temperature -> [Temp] xxx.x
                            degreesCelsiusTemperature = ToNumber(Send("Z 13", stream));
                            // The auxiliary channels Z 13, Z 15 and Z 17 use the same scaling as Z
                            // 3, Z 5 and Z 7, so 1215 here also becomes 21.5 °C.
                            degreesCelsiusTemperature = (degreesCelsiusTemperature - 1000.0) / 10.0;
                            Log(
                                degreesCelsiusTemperature,
                                calibration.AuxiliaryTemperatureSensorId,
                                calibration.AuxiliaryTemperatureSensorLabel,
                                EnvironmentalMeasurementType.Temperature,
                                EnvironmentalMeasurementUnit.DegreesCelsius);

                            // Grab the humidity -> [RH] --.-
                            percentageHumidity = ToNumber(Send("Z 15", stream));
                            percentageHumidity /= 10.0;
                            Log(
                                percentageHumidity,
                                calibration.AuxiliaryRelativeHumiditySensorId,
                                calibration.AuxiliaryRelativeHumiditySensorLabel,
                                EnvironmentalMeasurementType.RelativeHumidity,
                                EnvironmentalMeasurementUnit.Percentage);

                            // Grab the barometric pressure -> B : 1011.19hPa
                            millibarsPressure = ToNumber(Send("Z 17", stream));
                            millibarsPressure /= 10.0;
                            Log(
                                millibarsPressure,
                                calibration.AuxiliaryBarometricPressureSensorId,
                                calibration.AuxiliaryBarometricPressureSensorLabel,
                                EnvironmentalMeasurementType.BarometricPressure,
                                EnvironmentalMeasurementUnit.Millibars);

                            // Deliberately don't release the TCP / Stream connection... it
                            // seems that there can be a large amount of lag introduced by releasing/cleanup.
                        }
                        catch (OperationCanceledException)
                        {
                            _log.Info("ExplorIRNetwork - Stopping our measurement loop since our application is most likely closing...");
                            return;
                        }
                        catch (Exception ex)
                        {
                            _log.Error($"ExplorIRNetwork - Address '{calibration.Address}' - Stopping our measurement loop... We will restart it once the application is restarted... {ex.Message}", ex);
                            // Closing during an exception deliberately, since we can restart the application to reboot this measurement loop.
                            stream?.Dispose();
                            // Nulling both makes the next device's attempt reconnect through the
                            // client == null branch.
                            stream = null;
                            client?.Dispose();
                            client = null;
                        }
                    }

                    // Runs after every polling pass, so one cycle lasts the interval plus the time
                    // spent polling. The reboot branch has no sleep and goes straight to polling.
                    Thread.Sleep(_measurementInterval);
                }
            }
        }
        /// <summary>
        /// Finds the stored result for the sensor id, or creates it with the label, type and unit
        /// from this first call; later calls only update the time and value.
        /// </summary>
        private void Log(double value, Guid sensorId, string label, EnvironmentalMeasurementType type, EnvironmentalMeasurementUnit units)
        {
            lock (_measurementsLock)
            {
                EnvironmentalMeasurementResult r = _measurements.Results.FirstOrDefault(ii => ii.SensorId == sensorId);
                if (r == null)
                {
                    r = new EnvironmentalMeasurementResult()
                    {
                        SensorId = sensorId,
                        Label = label,
                        Type = type,
                        Unit = units
                    };
                    _measurements.Results.Add(r);
                }
                r.WhenMeasured = DateTime.UtcNow;
                r.Value = value;

                // Runs inside the lock, so a slow file write delays Measurements readers. An
                // exception rethrown by the logger reaches WorkLoop's catch, which drops the
                // connection.
                _measurementLogger.LogMeasurementResult(r);
            }
        }
        /// <summary>
        /// Writes the command as ASCII with a trailing newline, then reads until a newline arrives
        /// and returns everything received so far as one ASCII string.
        /// </summary>
        private string Send(string command, System.IO.Stream stream)
        {
            // Send the command...
            byte[] cmd = Encoding.ASCII.GetBytes($"{command}\n");
            stream.Write(cmd, 0, cmd.Length);
            stream.Flush();

            // Clear read buffer...
            for (int i = 0; i < _readBuffer.Length; i++)
            {
                _readBuffer[i] = (byte)'\0';
            }

            // Write the buffer...
            int index = 0;
            int bytesRead;
            // Each Read appends after the bytes already held. The chunk that contains the newline
            // ends the method, which returns the buffer up to the end of that chunk, including any
            // bytes after the newline.
            while ((bytesRead = stream.Read(_readBuffer, index, _readBuffer.Length - index)) > 0)
            {
                for (int i = index; i < index + bytesRead; i++)
                {
                    if (_readBuffer[i] == '\n')
                    {
                        return Encoding.ASCII.GetString(_readBuffer, 0, index + bytesRead);
                    }
                }
                index += bytesRead;
            }
            // Reached when Read returns 0, either because the connection closed or because the
            // 64-byte buffer filled and the remaining count became zero.
            throw new System.IO.IOException("Did not find a newline character when -- exhausting all incoming packets.");
        }
        /// <summary>
        /// Parses a reply of exactly two space-separated parts and ignores the first; Z 455
        /// followed by a newline gives 455, since Trim removes the line ending.
        /// </summary>
        private static double ToNumber(string response)
        {
            if (string.IsNullOrWhiteSpace(response))
            {
                throw new System.IO.InvalidDataException("Unexpected response from device - null, empty, or white space?");
            }

            // Expecting something like 'x yyyyyy' where x is an indicator and y's are an integer number...
            string[] parts = response.Split(' ');
            // A reply with extra spaces, such as a double space, yields more than two parts and is
            // rejected.
            if (parts.Length != 2)
            {
                throw new System.IO.InvalidDataException($"Unexpected response from device... Cannot parse two parts from response string '{response}'.");
            }

            double result;
            // double.TryParse uses the current culture's number format.
            if (!double.TryParse(parts[1].Trim(), out result))
            {
                throw new System.IO.InvalidDataException($"Unexpected response from device... Cannot parse the last part of the response string '{response}' into a double.");
            }
            return result;
        }

        /// <summary>
        /// Only raises the flag; on an idle instance no loop exists to act on it.
        /// </summary>
        public void Reboot()
        {
            _shouldReboot = true;
        }
    }
}
