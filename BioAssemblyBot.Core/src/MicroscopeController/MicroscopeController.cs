/*
 * Builds Microscope objects from calibration entries and answers whether the robot, at its current
 * position and with its current tool, may carry on near them. Each query reads bounds from the
 * physical provider, and position and tool from the robot provider, at call time, so nothing is
 * cached. Microscopes and bounds are matched through CALBETORIdentifier. With no bounds
 * configured, every Should* check returns false and GetMicroscopeRobotIsIn returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;

namespace BioAssemblyBot.Core.MicroscopeController
{
    
    public sealed class MicroscopeController : IMicroscopeController
    {
        private string _guid;

        private readonly ILog _log = LogManager.GetLogger(typeof(MicroscopeController));

        private readonly List<Microscope> _microscopes = new List<Microscope>();

        private readonly IRobotProvider _robot;

        private readonly IPhysicalProvider _physical;

        /// <summary>
        /// Replaces the initializer's empty list, then adds one Microscope per calibration entry in
        /// the same order; a null calibration list makes the foreach throw.
        /// </summary>
        public MicroscopeController(string guid, List<Calibration.Microscope> microscopeCalibrations, IRobotProvider robot, IPhysicalProvider physical)
        {

            SetGuid(guid);
            _robot = robot;
            _physical = physical;
            _microscopes = new List<Microscope>();
            foreach (var microscopeCalibration in microscopeCalibrations)
            {
                Microscopes.Add(new Microscope(microscopeCalibration.FriendlyName, microscopeCalibration.CALBETORIdentifier));
            }
        }

        public string Guid => _guid;

        private void SetGuid(string value)
        {
            _guid = value;
        }

        public List<Microscope> Microscopes
        {
            get { return _microscopes; }
        }

        private Microscope GetMicroscopeFromMicroscopeName(string microscopeName)
        {
            // Matches CALBETORIdentifier, not FriendlyName, with ordinal string equality;
            // duplicates resolve to the first entry in calibration order, and an unknown name
            // gives null.
            return Microscopes.FirstOrDefault(microscope => microscope.CALBETORIdentifier == microscopeName);
        }

        public string GetMicroscopeRobotIsIn()
        {
            // Like the Should* methods, this guards against a null _physical.Microscope, and it
            // also skips bounds without a box.
            if (_physical.Microscope == null)
            {
                return null;
            }

            // The first bound whose box contains the position wins, so overlapping boxes resolve
            // by enumeration order; the identifier comes from the bound and need not match any
            // entry in Microscopes.
            foreach (BehaviorBound microscopeBound in _physical.Microscope)
            {
                if (microscopeBound.BoundingBox != null &&
                    microscopeBound.BoundingBox.Contains(_robot.Position))
                {
                    return microscopeBound.MicroscopeCALBETORIdentifier;
                }
            }
            return null;
        }

        public bool ShouldStopPickAndPlaceWorkflow()
        {
            if (_physical.Microscope == null)
            {
                return false;
            }

            foreach (BehaviorBound microscopeBound in _physical.Microscope)
            {
                // All four conditions must hold for one bound. With no current tool, the left side
                // of the tool comparison is null, which never equals the lifted bound tool type,
                // so the workflow is not stopped.
                if (microscopeBound.StopsPickAndPlaceWorkflow &&
                    (_robot.Robot.CurrentTool(false)?.ToolType == (ToolType?) microscopeBound.ToolType) &&
                    microscopeBound.BoundingBox != null &&
                    microscopeBound.BoundingBox.Contains(_robot.Position))
                {
                    return true;
                }
            }
            return false;
        }

        public bool ShouldStopMoveToHome()
        {
            if (_physical.Microscope == null)
            {
                return false;
            }

            foreach (BehaviorBound microscopeBound in _physical.Microscope)
            {
                // Same test as ShouldStopPickAndPlaceWorkflow, but keyed on the StopsMoveToHome
                // flag.
                if (microscopeBound.StopsMoveToHome &&
                    (_robot.Robot.CurrentTool(false)?.ToolType == (ToolType?) microscopeBound.ToolType) &&
                    microscopeBound.BoundingBox != null &&
                    microscopeBound.BoundingBox.Contains(_robot.Position))
                {
                    return true;
                }
            }
            return false;
        }

        public bool ShouldStopMicroscopeDoorMovement(Microscope microscope)
        {
            if (_physical.Microscope == null || microscope == null)
            {
                return false;
            }

            // Get microscope bounds behavior.
            BehaviorBound microscopeBound = _physical.Microscope.FirstOrDefault(mb => mb.MicroscopeCALBETORIdentifier == microscope.CALBETORIdentifier);

            // Only the first bound with this identifier is checked; further bounds for the same
            // microscope are ignored, and a microscope with no bound never blocks its door.
            if (microscopeBound == null)
            {
                return false;
            }

            // The empty then-branch lets a flag-and-tool match fall through to the position test;
            // failing either returns false.
            if (microscopeBound.StopsMicroscopeDoorMovement &&
                (_robot.Robot.CurrentTool(false)?.ToolType == (ToolType?) microscopeBound.ToolType))
            {}
            else
            {
                return false;
            }

            // If robot is in microscope bounds.
            if (microscopeBound.BoundingBox != null && microscopeBound.BoundingBox.Contains(_robot.Position))
            {
                return true;
            }

            return false;
            

        }

        /// <summary>
        /// Inverts ShouldStopMicroscopeDoorMovement, except that an unknown name returns false
        /// here, so its door is reported as not movable.
        /// </summary>
        public bool CanMoveMicroscopeDoor(string microscopeName)
        {
            Microscope microscope = GetMicroscopeFromMicroscopeName(microscopeName);

            if (microscope == null)
            {
                return false;
            }

            return !ShouldStopMicroscopeDoorMovement(microscope);

        }
    }
}
