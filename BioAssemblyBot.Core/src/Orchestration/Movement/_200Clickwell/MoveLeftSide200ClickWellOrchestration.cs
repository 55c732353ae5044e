/*
 * Abstract base for 200 Clickwell storage-bay moves. It keeps the target bay, an event sender and
 * two reference bays taken from the provider's bay list. The constructor looks the reference bays
 * up immediately, so an unsuitable bay list fails construction rather than validation; the
 * remaining conditions are collected as lazy requirement checks. Subclasses can use
 * GetStorageBayEscapePoint to get a point beside the bay that keeps the arm's current Y and Z.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration.Movement._200Clickwell
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Components;
    using log4net;
    using Orchestration.Utilities;
    using Physical;
    using Provider;

    public abstract class MoveLeftSide200ClickWellOrchestration : StorageBayOrchestration
    {
        private readonly StorageBay firstBay;
        private readonly StorageBay lastBay;
        private readonly IRobotProvider robotProvider;
        /// <summary>
        /// This is the step size: the X distance between FirstBay and LastBay must be a whole
        /// multiple of it for the last requirement to pass.
        /// </summary>
        private float maxStep = 3.0f;
        protected readonly ILog Log = LogManager.GetLogger(typeof(MoveLeftSide200ClickWellOrchestration));
        protected readonly StorageBay Bay;
        protected readonly IEventSender EventSender;

        protected MoveLeftSide200ClickWellOrchestration(IRobotProvider robot, IEventSender eventSender, string name, IPhysicalProvider physicalProvider, StorageBay bay)
            : base(robot, physicalProvider, name
        )
        {
            // Picks the first bay whose position is exactly (0, 0, 0). First throws when no bay
            // matches. Because the lambda dereferences Position, a bay without a position that is
            // reached before the match also throws.
            this.firstBay = PhysicalProvider
                .StorageBays
                .First(b => b.Position.XYZ.X == 0 &&
                            b.Position.XYZ.Y == 0 &&
                            b.Position.XYZ.Z == 0);

            // Picks the first bay with no position at all. First throws when every bay has one.
            this.lastBay = PhysicalProvider
                .StorageBays
                .First(b => b.Position == null);

            this.robotProvider = robot;
            this.Bay = bay;
            this.EventSender = eventSender;

            // The checks are lambdas evaluated later. The final one requires the absolute X
            // difference between FirstBay and LastBay to divide evenly by maxStep: a difference of
            // 9 gives 9 % 3 = 0 and passes, while 10 gives 1 and fails. Its message is
            // interpolated here, once, and shows n/a when LastBay has no position.
            var requirements = new List<OrchestrationValidation>()
            {
                new OrchestrationValidation(() => PhysicalProvider.StorageBays != null, Validation.StorageBaysCanNotBeNull),
                new OrchestrationValidation(() => Robot != null, Validation.RobotCanNotBeNull),
                new OrchestrationValidation(() => PhysicalProvider != null, Validation.PhysicalProviderCanNotBeNull),
                new OrchestrationValidation(() => Robot.Robot != null, Validation.RobotCantBeNull),
                new OrchestrationValidation(() => Robot.Robot.Flip != null, Validation.RobotsFlipCantBeNull),
                new OrchestrationValidation(()=> Robot.Robot.Flip.Arm != null, Validation.RobotsFlipArmCantBeNull),
                new OrchestrationValidation(()=> Bay.Position != null, Validation.StorageBayArrivalPositionCantBeNull),
                new OrchestrationValidation(()=> PhysicalProvider.StorageBays.Any(x => x.Id == Bay.Id), Validation.StorageBayNeedsToBeValid),
                new OrchestrationValidation(()=> PhysicalProvider.StorageBays.First(x => x.Id == Bay.Id).Equals(Bay), Validation.StorageBayInPhysicalProviderAndOrchestrationMustMatch),
                new OrchestrationValidation(() => Math.Abs(this.firstBay.Position.XYZ.X - this.lastBay.Position.XYZ.X) % maxStep == 0,
                                            $"Absolute difference {(this.LastBay.Position != null ? Math.Abs(this.FirstBay.Position.XYZ.X - this.LastBay.Position.XYZ.X).ToString() : "n/a")} of positions from first to last cannot be divided with reminder by {maxStep}"),
            };
            Requirements = requirements.AsReadOnly();
        }

        protected StorageBay FirstBay => this.firstBay;
        protected StorageBay LastBay => this.lastBay;

        public IRobotProvider RobotProvider => this.robotProvider;
        /// <summary>
        /// Takes the Lefty outside position for the bay, then starts from the flip arm's current
        /// position and replaces only X with the outside X and the orientation with the bay's UVW.
        /// With the arm at (50, 200, 80) and an outside X of 120, the result is (120, 200, 80) in
        /// the bay's orientation.
        /// </summary>
        public SixAxisPoint GetStorageBayEscapePoint(StorageBay bay)
        {
            var po = GetOutsideStorageBayPosition(bay, RobotPartArm.Lefty);
            var point = RobotProvider.Robot.Flip.Arm.Position;
            point.XYZ.X = po.X;
            point.UVW = bay.Position.UVW;
            return point;
        }
    }
}
