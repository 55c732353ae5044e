/*
 * Decides whether a physical behavior should be stopped right now by checking calibrated bounds
 * from the physical provider against the robot's current tool and position. Each ShouldStop method
 * walks the same bound collection. It skips any bound whose flag for that behavior is off, whose
 * tool type differs from the mounted tool, or whose box does not contain the robot position, and
 * returns true at the first bound that passes all three tests.
 * CanMoveBioStorageBotGantryShuttleBay first looks the name up in the list built by the
 * constructor, and only then defers to the BioStorageBot gantry check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Core.BioStorageBotController
{
    /// <summary>
    /// Controls the BioAssemblyBot gantry mounted on the CALBETOR LINK.
    /// </summary>
    public sealed class BioStorageBotControllerClient : IBioStorageBotController
    {
        /// <summary>
        /// Written only through SetGuid from the constructor and read back through Guid.
        /// </summary>
        private string _guid;
        private readonly IRobotProvider _robotProvider;
        private readonly IPhysicalProvider _physicalProvider;
        private readonly ILog _log = LogManager.GetLogger(typeof(BioStorageBotControllerClient));
        private readonly List<BioStorageBot> _bioStorageBots = new List<BioStorageBot>();

        /// <summary>
        /// Initializes a new instance of the <see cref="BioStorageBotControllerClient"/> class.
        /// </summary>
        /// <param name="guid">The unique identifier.</param>
        /// <param name="robot">The control provider for the LINK robot.</param>
        /// <param name="physical">The physical provider for the LINK robotic phisycal behaviors.</param>
        public BioStorageBotControllerClient(string guid, IRobotProvider robot, IPhysicalProvider physical)
        {
            SetGuid(guid);

            _robotProvider = robot;
            _physicalProvider = physical;
            // Replaces the field's initial empty list with one holding a single bot built from a
            // resource, so GetBioStorageBot can only find that bot's name.
            _bioStorageBots = new List<BioStorageBot>()
               {
                   new BioStorageBot(CALBETOR.Core.Properties.Resources.BioStorageBot)
               };
        }

        /// <inheritdoc />
        public string Guid => _guid;

        private void SetGuid(string guid)
        {
            _guid = guid;
        }

        /// <inheritdoc />
        public List<BioStorageBot> BioStorageBots => _bioStorageBots;

        private BioStorageBot GetBioStorageBot(string bioStorageBotName)
        {
            // String equality here is ordinal and case-sensitive. An unknown name yields null, and
            // if two bots shared a name the first in the list would win.
            return BioStorageBots.FirstOrDefault(x => x.Name == bioStorageBotName);
        }

        /// <inheritdoc />
        public bool ShouldStopLinkGantryMovement()
        {
            // With no calibrated bounds, nothing can block the movement.
            if (_physicalProvider.BioStorageBot == null)
                return false;

            foreach (var calibratedBounds in _physicalProvider.BioStorageBot)
            {
                // Only bounds flagged for LINK gantry movement count here; the sibling methods
                // below differ solely in which flag they test.
                if (!calibratedBounds.StopsLinkGantryMovement)
                    continue;

                // With no tool mounted, the null-conditional gives null, which never equals a
                // bound's tool type, so no bound matches and the method returns false.
                if (_robotProvider.Robot.CurrentTool(false)?.ToolType != calibratedBounds.ToolType)
                    continue;

                // A bound without a box yields null, and "!= true" treats that the same as a
                // position outside the box.
                if (calibratedBounds.BoundingBox?.Contains(_robotProvider.Position) != true)
                    continue;

                // The first matching bound ends the scan; the order of bounds changes only how
                // many are checked, not the result.
                return true;
            }

            return false;
        }

        /// <inheritdoc />
        public bool ShouldStopPickAndPlaceWorkflow()
        {
            if (_physicalProvider.BioStorageBot == null)
                return false;

            foreach (var calibratedBounds in _physicalProvider.BioStorageBot)
            {
                // Same scan as ShouldStopLinkGantryMovement, filtered on the pick-and-place flag.
                if (!calibratedBounds.StopsPickAndPlaceWorkflow)
                    continue;

                if (_robotProvider.Robot.CurrentTool(false)?.ToolType != calibratedBounds.ToolType)
                    continue;

                if (calibratedBounds.BoundingBox?.Contains(_robotProvider.Position) != true)
                    continue;

                return true;
            }

            return false;
        }

        /// <inheritdoc />
        public bool ShouldStopMoveToHome()
        {
            if (_physicalProvider.BioStorageBot == null)
                return false;

            foreach (var calibratedBounds in _physicalProvider.BioStorageBot)
            {
                // Same scan, filtered on the move-to-home flag.
                if (!calibratedBounds.StopsMoveToHome)
                    continue;

                if (_robotProvider.Robot.CurrentTool(false)?.ToolType != calibratedBounds.ToolType)
                    continue;

                if (calibratedBounds.BoundingBox?.Contains(_robotProvider.Position) != true)
                    continue;

                return true;
            }

            return false;
        }

        /// <inheritdoc />
        public bool ShouldStopImagerDoorMovement()
        {
            if (_physicalProvider.BioStorageBot == null)
                return false;

            foreach (var calibratedBounds in _physicalProvider.BioStorageBot)
            {
                // Same scan, filtered on the imager door flag.
                if (!calibratedBounds.StopsImagerDoorMovement)
                    continue;

                if (_robotProvider.Robot.CurrentTool(false)?.ToolType != calibratedBounds.ToolType)
                    continue;

                if (calibratedBounds.BoundingBox?.Contains(_robotProvider.Position) != true)
                    continue;

                return true;
            }

            return false;
        }

        /// <inheritdoc />
        public bool ShouldStopBioStorageBotGantryMovement()
        {
            if (_physicalProvider.BioStorageBot == null)
                return false;

            foreach (var calibratedBounds in _physicalProvider.BioStorageBot)
            {
                // Same scan, filtered on the BioStorageBot gantry flag;
                // CanMoveBioStorageBotGantryShuttleBay depends on this result.
                if (!calibratedBounds.StopsBioStorageBotGantryMovement)
                    continue;

                if (_robotProvider.Robot.CurrentTool(false)?.ToolType != calibratedBounds.ToolType)
                    continue;

                if (calibratedBounds.BoundingBox?.Contains(_robotProvider.Position) != true)
                    continue;

                return true;
            }

            return false;
        }

        /// <inheritdoc />
        public bool CanMoveBioStorageBotGantryShuttleBay(string bioStorageBotName)
        {
            // An unknown name returns false before any bounds are checked.
            if (GetBioStorageBot(bioStorageBotName) == null)
            {
                return false;
            }

            // Example: for a known name, with the robot holding a bound's tool inside a box
            // flagged to stop this gantry, this returns false; once the robot moves out of every
            // such box, it returns true.
            return !ShouldStopBioStorageBotGantryMovement();
        }
    }
}
