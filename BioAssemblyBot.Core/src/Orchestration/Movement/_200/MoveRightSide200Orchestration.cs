/*
 * Base for the right-side storage-bay moves. At construction it looks up bays 0, 1, 2 and 4 by
 * Number and reads the robot's safety point once. It exposes these values to subclasses through
 * read-only properties and registers requirement checks that report any that are missing. It also
 * derives FrontCenterPoint from those values and offers a nearest-bay search over every bay except
 * number 3.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using static BioAssemblyBot.Core.Orchestration.Components.Orchestration;

#endregion

namespace BioAssemblyBot.Core.Orchestration.Movement._200
{
    public abstract class MoveRightSide200Orchestration : StorageBayOrchestration
    {
        private readonly StorageBay firstBay;
        private readonly StorageBay secondBay;
        private readonly StorageBay thirdBay;
        private readonly StorageBay lastBay;
        private readonly SixAxisPoint safety;
        protected SixAxisPoint FrontCenterPoint;

        protected MoveRightSide200Orchestration(IRobotProvider robot, string name, IPhysicalProvider physicalProvider) : base(robot, physicalProvider, name)
        {
            // FirstOrDefault leaves a field null when no bay has that number, and takes the first
            // match when several do.
            firstBay = PhysicalProvider.StorageBays.FirstOrDefault(_ => _.Number == 0);
            secondBay = PhysicalProvider.StorageBays.FirstOrDefault(_ => _.Number == 1);
            thirdBay = PhysicalProvider.StorageBays.FirstOrDefault(_ => _.Number == 2);
            lastBay = PhysicalProvider.StorageBays.FirstOrDefault(_ => _.Number == 4);
            safety = robot.GetSafety();
            
            var requirements = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(()=> FirstBay != null, "No bay found with Number 0"),
                new OrchestrationValidation(()=> SecondBay != null, "No bay found with Number 1"),
                new OrchestrationValidation(()=> ThirdBay != null, "No bay found with Number 2"),
                new OrchestrationValidation(()=> LastBay != null, "No bay found with Number 4"),
                new OrchestrationValidation(()=> Safety!= null, "No safety found"),
            };
            // Built in the constructor, before the requirement checks can run; left unset when the
            // safety point or bay 0 is missing so the checks can report it.
            if (Safety != null && FirstBay != null)
            {
                // Example: safety at X 500, Z 300 and an outside Y of 120 for bay 0 give a
                // front-center point of (500, 120, 300) with the safety orientation.
                FrontCenterPoint = new SixAxisPoint(Safety.XYZ.X, FirstBay.DistanceOutsidePoint.Y, Safety.XYZ.Z, Safety.UVW.U,
                    Safety.UVW.V, Safety.UVW.W);
            }
            Requirements = requirements.AsReadOnly();
        }

        protected StorageBay FirstBay => firstBay;
        protected StorageBay SecondBay => secondBay;
        protected StorageBay ThirdBay => thirdBay;
        protected StorageBay LastBay => lastBay;
        protected SixAxisPoint Safety => safety;

        
        /// <summary>
        /// Returns the bay, other than bay 3, whose outside point is nearest the current position;
        /// on equal distances the earlier bay in the list wins because OrderBy is stable.
        /// </summary>
        protected StorageBay GetNearestStorageBay()
        {
            try
            {
                var current = this.Robot.Position;
                StorageBay result = null;
                var bays = PhysicalProvider.StorageBays.Where(_ => _.Number != 3).ToList();
                if (bays.Any())
                {
                    result = bays.OrderBy(_ => _.DistanceOutsidePoint.Distance(current)).FirstOrDefault();
                }

                // A missing safety point stops the search with an error even when a bay was found.
                if (Robot.GetSafety() is null)
                {
                    var message = "MoveRightSide200Orchestration is broken. Current location is below safety point.";
                    Log.Error(message);
                    throw new Exception(message);
                }

                // This fallback is reached only when there is no bay other than number 3, because
                // any non-empty list yields a nearest bay above. It picks bay 4 when the current Y
                // is at or past the start of its lane. It picks bay 0 when Y is at or before the
                // end of bay 0's lane, and otherwise throws.
                if (result is null)
                {
                    if (current.Y >= LastBay.StorageBayLane.Min.Y)
                    {
                        result = LastBay;
                    }
                    else if (current.Y <= FirstBay.StorageBayLane.Max.Y)
                    {
                        result = FirstBay;
                    }
                    else
                    {
                        var message = "MoveRightSide200Orchestration is broken. Current location is left from ends.";
                        Log.Error(message);
                        throw new Exception(message);
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                var message = $"An error occurred during MoveRightSide200Orchestration.Error: {ex}.";
                Log.Error(message);
                // A bare throw keeps the original stack trace after the error is logged.
                throw;
            }
        }
    }
}
