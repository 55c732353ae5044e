/*
 * Shared base for movements that bring the robot out of a storage bay. The constructor looks up
 * three reference bays and the robot's safety point once, and registers validations for them.
 * GetNearestStorageBay tells subclasses which bay the robot is at. The reference bays and the
 * safety point stay fixed for the life of the instance, while the nearest bay is worked out from
 * the robot's live position on each call.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BioAssemblyBot.Core.Orchestration.Movement._400
{
    public abstract class MoveRightSide400Orchestration : StorageBayOrchestration
    {
        /// <summary>
        /// Reference bays chosen by Number in the constructor. Bay numbers are zero-based, so
        /// thirdBay is number 2 and fifthBay is number 4.
        /// </summary>
        private readonly StorageBay firstBay;
        private readonly StorageBay thirdBay;
        private readonly StorageBay fifthBay;
        private readonly SixAxisPoint safety;

        protected StorageBay FirstBay => firstBay;
        protected StorageBay ThirdBay => thirdBay;
        protected StorageBay FifthBay => fifthBay;

        protected SixAxisPoint Safety => safety;
        /// <summary>
        /// Made of the safety point's X, Z and orientation with the first bay's outside Y. It stays
        /// null when Safety or FirstBay is null.
        /// </summary>
        protected SixAxisPoint FrontCenterPoint;

        protected MoveRightSide400Orchestration(IRobotProvider robot, string name, IPhysicalProvider physicalProvider)
            : base(robot, physicalProvider, name)
        {
            // FirstBay is whichever bay has the lowest Number, which need not be 0.
            // Enumerable.First throws InvalidOperationException when no bay matches.
            this.firstBay = PhysicalProvider.StorageBays.First(u => u.Number == PhysicalProvider.StorageBays.Min(b => b.Number));
            this.thirdBay = PhysicalProvider.StorageBays.First(u => u.Number == 2);
            this.fifthBay = PhysicalProvider.StorageBays.First(u => u.Number == 4);
            // Read from the robot once here. GetNearestStorageBay reads it again on each call.
            this.safety = robot.GetSafety();

            // These checks run only when the framework evaluates Requirements. The
            // FrontCenterPoint line below is skipped when Safety or FirstBay is null, so these
            // checks can report it.
            List<OrchestrationValidation> requirements = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(() => this.FirstBay != null, "First storage bay must not be null to do this orchestration."),
                new OrchestrationValidation(() => this.ThirdBay != null, "Third storage bay must not be null to do this orchestration."),
                new OrchestrationValidation(() => this.FifthBay != null, "Fifth storage bay must not be null to do this orchestration."),
                new OrchestrationValidation(() => this.Safety != null, "Safety must not be null to do this orchestration.")
            };

            if (Safety != null && FirstBay != null)
                FrontCenterPoint = new SixAxisPoint(Safety.XYZ.X, FirstBay.DistanceOutsidePoint.Y, Safety.XYZ.Z, Safety.UVW.U, Safety.UVW.V, Safety.UVW.W);
            Requirements = requirements.AsReadOnly();
        }

        /// <summary>
        /// Returns the bay whose Minimums are closest to the robot. When no bay has minimums set,
        /// it falls back on comparing the robot's Y with the lanes of the first and fifth bays. It
        /// never returns null: every failure throws.
        /// </summary>
        protected StorageBay GetNearestStorageBay()
        {
            try
            {
                StorageBay nearestBay = null;
                var robotPosition = Robot.Position;
                // order the bays by distance
                var nearestBays = this.PhysicalProvider.StorageBays.Where(u => u.MinimumsArePointsSet).ToList();
                if (nearestBays.Any())
                {
                    nearestBay = nearestBays.OrderBy(u => u.Minimums.GetTotalDistanceMm(robotPosition)).FirstOrDefault();
                }

                // A missing safety point fails here even when a nearest bay was found.
                var safety = Robot.GetSafety();
                if (safety == null)
                {
                    var exception = "Safety is not set. We cannot move to safety.";
                    Log.Error(exception);
                    throw new Exception(exception);
                }
                if (nearestBay == null)
                {
                    // A Y at or past the start of the fifth bay's lane picks the fifth bay, and a
                    // Y at or before the end of the first bay's lane picks the first. For example,
                    // with the fifth lane's Min.Y at 500 and the first lane's Max.Y at 100, Y =
                    // 620 gives the fifth bay, Y = 80 gives the first, and Y = 300 throws.
                    if (robotPosition.Y >= this.FifthBay.StorageBayLane.Min.Y)
                    {
                        nearestBay = this.FifthBay;
                    }
                    else if (robotPosition.Y <= this.FirstBay.StorageBayLane.Max.Y)
                    {
                        nearestBay = this.FirstBay;
                    }
                    else
                    {
                        var exception = "The robot is not inside a storage bay. We cannot move to safety.";
                        Log.Error(exception);
                        throw new Exception(exception);
                    }
                }

                return nearestBay;
            }
            catch (Exception ex)
            {
                // Logs the full exception, so an error thrown above is logged twice. It then
                // rethrows with the original stack trace.
                var message = $"Error in {nameof(GetNearestStorageBay)}: {ex}";
                Log.Error(message);
                throw;
            }
        }
    }
}
