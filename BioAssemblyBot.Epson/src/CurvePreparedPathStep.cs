/*
 * Stores the settings of one curve move at construction. When Move is called, it passes them
 * unchanged, together with the caller's bounds-check flag, to the robot's CvMove.
 */
using System;
using System.Collections.Generic;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Epson
{
    public sealed class CurvePreparedPathStep : IPreparedPathStep
    {
        private readonly IEpsonRobot _robot;
        private readonly string _filename;
        private readonly ContinuousPathMode _cpMode;
        private readonly double _waitDelay;
        private readonly PathDispensingMode _dispenseMode;
        private readonly IEnumerable<OutputDigitalChannel> _channels;

        public CurvePreparedPathStep(IEpsonRobot robot, string filename, double dispensedLength, ContinuousPathMode cpMode, double waitDelay = 0, PathDispensingMode dispenseMode = PathDispensingMode.None, IEnumerable<OutputDigitalChannel> channels = null)
        {
            // A null, empty or whitespace filename is rejected before any other argument is
            // checked.
            if (string.IsNullOrWhiteSpace(filename))
                throw new ArgumentNullException(nameof(filename));

            _robot = robot ?? throw new ArgumentNullException(nameof(robot));
            _filename = filename;
            DispensedLength = dispensedLength;
            _cpMode = cpMode;
            _waitDelay = waitDelay;
            _dispenseMode = dispenseMode;
            // Null channels become an empty array, so CvMove always receives a sequence.
            _channels = channels ?? new OutputDigitalChannel[0];
        }
        /// <summary>
        /// Only stored and exposed here; Move does not pass it to the robot.
        /// </summary>
        public double DispensedLength { get; }

        public void Move(bool filePointsCheckedForSafeBounds)
        {
            _robot.CvMove(_filename, _cpMode, _waitDelay, _dispenseMode, _channels, filePointsCheckedForSafeBounds);
        }
    }
}
