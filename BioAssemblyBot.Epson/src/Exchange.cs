using System;
using System.Collections.Generic;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Epson.SpelPoints;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration.Gpio;

namespace BioAssemblyBot.Epson
{
    /// <summary>
    /// Disambiguates values of robot control parameter setters (so the calling code can know when the event is raised).
    /// </summary>
    public class RobotControlParameterEvent<T>
    {
        /// <summary>
        /// The new value being set.
        /// </summary>
        public readonly T Value;

        /// <summary>
        /// The time when the set was called.
        /// </summary>
        public readonly DateTime WhenSet;

        /// <summary>
        /// A unique identifier for the set.
        /// </summary>
        public readonly Guid Id;

        /// <summary>
        /// Each construction gets its own timestamp and Guid, so two events carrying the same value
        /// still differ, and a listener can tell repeated sets apart.
        /// </summary>
        public RobotControlParameterEvent(T value)
        {
            Value = value;
            // Local time, not UTC, so comparisons across a daylight-saving change can be off by an
            // hour.
            WhenSet = DateTime.Now;
            Id = Guid.NewGuid();
        }
    }

    /// <summary>
    /// A definition (value object) holding data about a particular robot tool.
    /// </summary>
    public struct RobotToolDefinition
    {
        public int MeasuredToolNumber;
        public float X;
        public float Y;
        public float Z;
        public float U;
        public float V;
        public float W;

        /// <summary>
        /// The string form and hash are computed once in the constructor. The public fields can
        /// still be reassigned afterwards, so ToString and GetHashCode read the current fields.
        /// </summary>
        private readonly string _toString;
        private readonly int _cachedHashCode;

        public RobotToolDefinition(int measuredToolNumber, Point3d xyz, PointUVW uvw)
        {
            MeasuredToolNumber = measuredToolNumber;
            X = xyz.X;
            Y = xyz.Y;
            Z = xyz.Z;
            U = uvw.U;
            V = uvw.V;
            W = uvw.W;

            // Example: tool 2 at (1.5, 0, 10) with rotation (90, 0, 0) gives "2:1.5,0,10,90,0,0".
            // The formatting uses the current culture, so the decimal separator can vary.
            _toString = string.Format("{0}:{1},{2},{3},{4},{5},{6}", MeasuredToolNumber, X, Y, Z, U, V, W);
            // Equal definitions produce the same text and so the same hash. This holds only while
            // the fields keep their constructor values.
            _cachedHashCode = _toString.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("{0}:{1},{2},{3},{4},{5},{6}", MeasuredToolNumber, X, Y, Z, U, V, W);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is RobotToolDefinition))
                return false;

            var other = (RobotToolDefinition)obj;

            // Compares the float fields exactly, with no tolerance, so values that differ only by
            // rounding are unequal. A NaN component makes a definition unequal even to itself.
            return MeasuredToolNumber == other.MeasuredToolNumber &&
                X == other.X && Y == other.Y && Z == other.Z &&
                U == other.U && V == other.V && W == other.W;
        }

        /// <summary>
        /// Returns a hash computed from the current fields, consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                return (((((MeasuredToolNumber * 31 + HashComponent(X)) * 31 + HashComponent(Y)) * 31
                    + HashComponent(Z)) * 31 + HashComponent(U)) * 31 + HashComponent(V)) * 31 + HashComponent(W);
            }
        }

        private static int HashComponent(float value)
        {
            return value == 0f ? 0 : value.GetHashCode();
        }
    }

    /// <summary>
    /// The arm of the robot.
    /// </summary>
    public enum Arm
    {
        Righty = 0,
        Lefty = 1,
        /// <summary>
        /// None is given no explicit value, so it takes 2, following Lefty.
        /// </summary>
        None
    }

    /// <summary>
    /// The elbow (pitch) of the robot.
    /// </summary>
    public enum Elbow
    {
        Above = 0,
        Below = 1,
        None
    }

    /// <summary>
    /// The wrist rotation of the robot.
    /// </summary>
    public enum Wrist
    {
        Flipped = 0,
        NotFlipped = 1,
        None
    }

    /// <summary>
    /// Provides an abstraction over the Epson Robot controller.
    /// </summary>
    public interface IEpsonRobot
    {
        /// <summary>
        /// Runs a series of points in a curve pattern.
        /// </summary>
        /// <param name="filename">The name of the point file.</param>
        /// <param name="points">The points in the curve.</param>
        /// <param name="earlyRetractPointIndex">The index in the array of points to start the pipette retract. NULL if not applicable.</param>
        /// <param name="channels">The channels to turn on during the curve operation.</param>
        void Curve(string filename, ISpelPoint[] points, int? earlyRetractPointIndex = null, IEnumerable<OutputDigitalChannel> channels = null);
        
        /// <summary>
        /// Runs a single point operation (most commonly to aspirate).
        /// </summary>
        /// <param name="filename">The name of the point file.</param>
        /// <param name="cpMode">Continuous path mode option for moving operation.</param>
        /// <param name="waitDelay">The time, in seconds, to wait after reaching the final position.</param>
        /// <param name="dispenseMode">Pipette dispense mode for moving operation.</param>
        /// <param name="channels">The channels to turn on during the moving operation.</param>
        /// <param name="filePointsCheckedForSafeBounds">Indicates whether the internal robot object already checked these points are safe (so return as safe point for each movement)</param>
        void CvMove(string filename, ContinuousPathMode cpMode, double waitDelay, PathDispensingMode dispenseMode, IEnumerable<OutputDigitalChannel> channels, bool filePointsCheckedForSafeBounds = false);
    }
}
