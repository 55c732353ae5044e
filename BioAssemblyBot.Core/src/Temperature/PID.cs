using System;
using System.IO;
using System.Threading;

namespace BioAssemblyBot.Core.Temperature
{
	/// <summary>
	/// PID controller that runs Compute on its own background thread at _hzCompute. PV and SP are
	/// scaled to -1..1, and the output is clamped to -1..1 before being mapped to OutMin..OutMax.
	/// </summary>
	public class PID : PidBase
    {
        #region variables

        private bool diagnosticsEnabled = false;
        private string diagnosticMeasurementHardwareName = string.Empty;

        //logs
        private StreamWriter diagnosticsStreams;

        /// <summary>
        /// Guards the gains, limits and the whole Compute pass, so a gain change never lands
        /// partway through a computation.
        /// </summary>
        private readonly object _thisLock = new object();

        //last computation state
        private DateTime? _lastTime = null;
        /// <summary>
        /// Integral and error from the previous Compute. Both are cleared by Reset so a re-enabled
        /// loop starts without windup.
        /// </summary>
        private double _lastI = 0, _lastErr = 0;

        //computation frequency
        private double _hzCompute = 0;

        private bool _threadPaused = false;

        #region PID Gains/Limits

        private double _pGain = 0, _iGain = 0, _dGain = 0;

        protected double PGain
        {
            get
            {
                return _pGain;
            }
            set
            {
                lock (_thisLock)
                {
                    _pGain = value;
                }
            }
        }

        protected double IGain
        {
            get
            {
                return _iGain;
            }
            set
            {
                lock (_thisLock)
                {
                    _iGain = value;
                }
            }
        }

        protected double DGain
        {
            get
            {
                return _dGain;
            }
            set
            {
                lock (_thisLock)
                {
                    _dGain = value;
                }
            }
        }

        private double _MinPV = 0, _MaxPV = 0, _MinOut = 0, _MaxOut = 0;

        protected double PVMin
        {
            get
            {
                return _MinPV;
            }
            set
            {
                lock (_thisLock)
                {
                    _MinPV = value;
                }
            }
        }

        protected double PVMax
        {
            get
            {
                return _MaxPV;
            }
            set
            {
                lock (_thisLock)
                {
                    _MaxPV = value;
                }
            }
        }

        protected double OutMin
        {
            get
            {
                return _MinOut;
            }
            set
            {
                lock (_thisLock)
                {
                    _MinOut = value;
                }
            }
        }

        protected double OutMax
        {
            get
            {
                return _MaxOut;
            }
            set
            {
                lock (_thisLock)
                {
                    _MaxOut = value;
                }
            }
        }

        #endregion

        /// <summary>
        /// process variable read function to use in PID
        /// </summary>
        public GetNullableDouble ReadPV = null;

        /// <summary>
        /// setpoint variable read function to use in PID
        /// </summary>
        public GetNullableDouble ReadSP = null;

        /// <summary>
        /// output variable write function to use in PID
        /// </summary>
        public SetDouble WriteOV = null;

        #endregion

        #region constructor

        public PID()
        {
        }

        /// <summary>
        /// Sets gains and ranges without taking the lock. Call it before Enable, while no compute
        /// thread is running. computehz must be above zero, because the loop period is
        /// 1000/computehz ms.
        /// </summary>
        public void Initialize(double pG, double iG, double dG, double pMax, double pMin, double oMax, double oMin,
            double computehz, bool diagnosticsEnabled, string diagnosticsMeasurementHardwareName)
        {
            _pGain = pG;
            _iGain = iG;
            _dGain = dG;
            _MinPV = pMin;
            _MaxPV = pMax;
            _MaxOut = oMax;
            _MinOut = oMin;
            _hzCompute = computehz;
            this.diagnosticsEnabled = diagnosticsEnabled;
            this.diagnosticMeasurementHardwareName = diagnosticsMeasurementHardwareName;
        }

        ~PID()
        {
            // Finalizer stops the loop flag and closes the diagnostics log.
            Disable();

            //set callback references to null
            ReadPV = null;
            ReadSP = null;
            WriteOV = null;
        }

        #endregion

        #region control

        /// <summary>
        /// controls PID execution in thread
        /// </summary>
        private bool threadEnabled = false;

        private DateTime tempPIDStartTime;
        /// <summary>
        /// thread for executing PID functionality
        /// </summary>
        private Thread thread = null;

        /// <summary>
        /// enable PID and start thread
        /// </summary>
        public void Enable()
        {
            // Enable is a no-op while a thread already exists. Disable clears it.
            if (thread != null)
            {
                return;
            }
            //reset controller on enable
            Reset();

            if (diagnosticsEnabled)
            {
                var directoryInfo = new DirectoryInfo(Path.Combine(Paths.Diagnostics, "Temperature_PID"));

                if (!directoryInfo.Exists)
                {
                    directoryInfo.Create();
                }

                // The file name combines the start time and the hardware name, so each enable run
                // writes its own CSV.
                diagnosticsStreams = new StreamWriter(Path.Combine(directoryInfo.FullName, $"{DateTime.Now:MM_dd_yyyy_h_mm_ss}_{diagnosticMeasurementHardwareName}.csv"), append: false);
            }

            //create thread context
            threadEnabled = true;
            thread = new Thread(ThreadFunc);
            // A background thread does not keep the process alive on exit.
            thread.IsBackground = true;
            thread.Name = "PID Compute Thread";
            thread.Start();
            tempPIDStartTime = DateTime.Now;
        }

        /// <summary>
        /// disable PID and destroy thread
        /// </summary>
        public void Disable()
        {
            if (diagnosticsEnabled)
            {
                diagnosticsStreams?.Close();
            }

            if (thread == null)
            {
                return;
            }

            // Clearing the flag only asks the loop to stop. The thread may finish one more Compute
            // after Disable returns.
            threadEnabled = false;
            //delete thread context
            thread = null;
        }

        /// <summary>
        /// Pauses computation thread
        /// </summary>
        public void Pause()
        {
            // While paused, the loop keeps its timing but skips Compute, so no output is written.
            _threadPaused = true;
        }

        /// <summary>
        /// Unpauses computation thread
        /// </summary>
        public void Unpause()
        {
            _threadPaused = false;
        }

        /// <summary>
        /// resets all variables to initial values
        /// </summary>
        public void Reset()
        {
            _lastI = 0;
            _lastTime = null;
            _lastErr = 0;
        }

        #endregion

        #region helper functions

        /// <summary>
        /// convert a double on (imin, imax) to ratio on (omin, omax)
        /// e.g. 51 on (0 : 100) => .51 on (0 : 1)
        /// </summary>
        /// <param name="val">value to convert</param>
        /// <param name="imin">measurement scale min</param>
        /// <param name="imax">measurement scale max</param>
        /// <returns>input on output scale</returns>
        private double ConvertValueToRatio(double val, double imin, double imax, double omin, double omax)
        {
            // Linear mapping. Example: 51 on (0, 100) to (-1, 1) gives 51/100*2 - 1 = 0.02. If
            // imax equals imin the result is infinite or NaN.
            double ratio = (val - imin) / (imax - imin) * (omax - omin);
            return omin + ratio;
        }

        private double Constrain(double val, double min, double max)
        {
            if (val > max)
            {
                return max;
            }
            if (val < min)
            {
                return min;
            }
            return val;
        }

        /// <summary>
        /// compute pid calculations
        /// </summary>
        private void Compute()
        {
            lock (_thisLock)
            {
                //verify function pointers are valid
                if (ReadPV == null || ReadSP == null || WriteOV == null)
                {
                    // Without all three callbacks the pass does nothing, leaving the last written
                    // output in effect.
                    return;
                }

                //get PV,SP
                var nPV = ReadPV();
                var nSP = ReadSP();

                //if either value is null halt function
                if (nPV == null || nSP == null)
                {
                    // A missing reading skips the pass entirely, and _lastTime is not updated.
                    return;
                }

                //cast values
                double PV = (double)nPV;
                var realpv = PV;
                double SP = (double)nSP;

                //scale PV,SP to floats between -1:1
                PV = ConvertValueToRatio(PV, PVMin, PVMax, -1.0, 1.0);
                SP = ConvertValueToRatio(SP, PVMin, PVMax, -1.0, 1.0);

                //error: SP-PV
                double error = SP - PV;

                //P, PID output
                double P = error * PGain;

                //I, PID output
                double I = 0;

                //D, PID output
                double D = 0;

                //accumulated integral error
                double integral = 0;

                //last timestamp
                var now = DateTime.UtcNow;

                if (_lastTime != null)
                {
                    //time since last update
                    var dT = (now - (DateTime)_lastTime).TotalSeconds;

                    //don't calculate error when out of process variable measurement range
                    if (realpv >= PVMin && realpv <= PVMax)
                    {
                        //integral error
                        integral = _lastI + dT * error;
                        // dT is wall-clock time, so a pause stretches the next integral step and
                        // shrinks the derivative.
                        I = IGain * integral;
                    }

                    //don't divide by zero
                    if (Math.Abs(dT) > 0.0)
                    {
                        //derivative error
                        D = DGain * (error - _lastErr) / dT;
                    }
                }

                //update last variables
                _lastTime = now;
                _lastI = integral;
                _lastErr = error;

                // Example: P=0.8, I=0.5, D=0 gives 1.3, which is clamped to 1.0 and so outputs
                // OutMax.
                var pidOutput = P + I + D;

                //constrain PID output
                pidOutput = Constrain(pidOutput, -1.0, 1.0);

                //output scaling
                pidOutput = ConvertValueToRatio(pidOutput, -1.0, 1.0, OutMin, OutMax);
                OutputDiagnostics(nPV, nSP, pidOutput, P, I, D, PGain, IGain, DGain);

                WriteOV(pidOutput);
            }
        }

        /// <summary>
        /// function called by thread
        /// </summary>
        private void ThreadFunc()
        {
            while (threadEnabled && thread == Thread.CurrentThread)
            {
                DateTime start = DateTime.UtcNow;

                if (!_threadPaused)
                {
                    Compute();
                }

                // Sleeps for the remainder of the period after Compute time, minus 2 ms of margin.
                // Example: at 10 Hz with a 30 ms compute, it sleeps 68 ms.
                int elapsedms = (int)(1000.0 / _hzCompute) - (int)(DateTime.UtcNow - start).TotalMilliseconds;
                elapsedms -= 2;

                //sleep for the remainder of the time
                if (elapsedms > 0)
                {
                    Thread.Sleep(elapsedms);
                }
            }
        }

        private void OutputDiagnostics(double? pV, double? sP, double pidOutput, double p, double i, double d, double pGain, double iGain, double dGain)
        {
            if (!diagnosticsEnabled || diagnosticsStreams == null)
            {
                return;
            }

            // Elapsed time is measured from Enable and written as the second CSV column.
            var elapsedTime = DateTime.Now - tempPIDStartTime;
            try
            {
                diagnosticsStreams.WriteLine($"{DateTime.Now}, {elapsedTime.TotalMilliseconds}, {pV}, {sP}, {pidOutput}, " +
                    $"{p}, {i}, {d}, {pGain}, {iGain}, {dGain}");
                diagnosticsStreams.Flush();
            }
            catch (ObjectDisposedException) { } // Happens when a process is killed while writing to a file, safe to ignore
        }

        #endregion
    }
}
