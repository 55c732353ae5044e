/*
 * Reports which incubator zone the robot is in and whether a pick-and-place workflow, a move home
 * or an incubator door movement must stop. The constructor keeps one Incubator per calibration
 * entry. Each check compares the robot's current tool and position, read at call time, against the
 * incubator zones from the physical provider. Door checks look up the Incubator by
 * CALBETORIdentifier and then test only the first zone with that identifier.
 */
using System.Collections.Generic;
using System.Linq;

namespace BioAssemblyBot.Core.IncubatorController
{
    public sealed class IncubatorController : IIncubatorController
    {
        private readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(IncubatorController));
        private string _guid;
        private readonly List<Incubator> _incubators = new List<Incubator>();
        private readonly BioAssemblyBot.Core.Provider.IRobotProvider _robot;
        private readonly BioAssemblyBot.Core.Physical.IPhysicalProvider _physical;

        public IncubatorController(string guid, List<Calibration.Incubator> incubatorCalibrations, Provider.IRobotProvider robot, BioAssemblyBot.Core.Physical.IPhysicalProvider physical)
        {
            _guid = guid;
            _robot = robot;
            _physical = physical;

            _incubators = new List<Incubator>();
            // initialize the list of incubators
            foreach (var kvPair in incubatorCalibrations)
            {
                // Entries are kept in calibration order, duplicates included, so identifier
                // lookups return the first match.
                Incubators.Add(new Incubator(kvPair.FriendlyName, kvPair.CALBETORIdentifier));
            }
        }

        public string Guid => _guid;

        private void setGuid(string value)
        {
            _guid = value;
        }

        /// <summary>
        /// Gets the List of Incubators attached to this BioAssemblyBot.
        /// </summary>
        public List<Incubator> Incubators => _incubators;

        private Incubator getIncubatorByIdentifier(string identifier)
        {
            return Incubators.FirstOrDefault(i => i.CALBETORIdentifier == identifier);
        }

        /// <summary>
        /// Returns the identifier of the first zone, in provider order, whose box contains the
        /// robot. Zones without a box are skipped. Null means there are no zones or none contains
        /// the robot.
        /// </summary>
        public string GetIncubatorRobotIsIn()
        {
            if (_physical.Incubator == null)
            {
                return null;
            }
            foreach(var bound in _physical.Incubator)
            {
                if(bound.BoundingBox != null)
                {
                    // Position is re-read for each boxed zone rather than once before the loop.
                    var p = _robot.Position;
                    if(bound.BoundingBox.Contains(p))
                    { // there's an Incubator where we are
                        return bound.IncubatorCALBETORIdentifier;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Stops only when some zone is flagged for this, its tool type equals the current tool's
        /// and the robot is inside its box. With no tool the comparison uses null, which matches no
        /// zone.
        /// </summary>
        public bool ShouldStopPickAndPlaceWorkflow()
        {
            if (_physical.Incubator == null)
            {
                return false;
            }
            foreach (var bound in _physical.Incubator)
            {
                if (bound.StopsPickAndPlaceWorkflow)
                {
                    if (_robot.Robot.CurrentTool(false)?.ToolType == bound.ToolType)
                    {
                        if (bound.BoundingBox != null && bound.BoundingBox.Contains(_robot.Position))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same three-part test as ShouldStopPickAndPlaceWorkflow, keyed on StopsMoveToHome.
        /// </summary>
        public bool ShouldStopMoveToHome()
        {
            if (_physical.Incubator == null)
            {
                return false;
            }
            foreach (var bound in _physical.Incubator)
            {
                if (bound.StopsMoveToHome)
                {
                    if (_robot.Robot.CurrentTool(false)?.ToolType == bound.ToolType)
                    {
                        if (bound.BoundingBox != null && bound.BoundingBox.Contains(_robot.Position))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A null incubator, no zones or no zone with its identifier all give false, meaning the
        /// door may move. Only the first matching zone is tested.
        /// </summary>
        public bool ShouldStopIncubatorDoorMovement(Incubator incubator)
        {
            if (_physical.Incubator == null || incubator == null)
            {
                return false;
            }
            var bound = _physical.Incubator.FirstOrDefault(b => b.IncubatorCALBETORIdentifier == incubator.CALBETORIdentifier);
            if (bound == null)
            {
                return false;
            }

            if (bound.StopsIncubatorDoorMovement && _robot.Robot.CurrentTool(false)?.ToolType == bound.ToolType)
            {
                // last we need to determine that we're within the bounding box
            }
            else
            {
                return false; // if we don't stop on the current tool, we're always free to move
            }
            if (bound.BoundingBox != null && bound.BoundingBox.Contains(_robot.Position))
            {
                return true; // true for "should stop"
            }
            return false;
        }

        /// <summary>
        /// An unknown identifier returns false, so the door counts as not movable, even though
        /// ShouldStopIncubatorDoorMovement would not stop it.
        /// </summary>
        public bool CanMoveIncubatorDoor(string incubatorName)
        {
            var incubator = getIncubatorByIdentifier(incubatorName);
            if (incubator == null)
            {
                return false;
            }
            return !ShouldStopIncubatorDoorMovement(incubator);
        }
    }
}
