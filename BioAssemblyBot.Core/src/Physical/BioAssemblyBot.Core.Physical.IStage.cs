using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.RobotCalibration;
using BioAssemblyBot.Core.Provider;
using System;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.Physical
{
    /// <summary>
    /// A stage on the top of the physical machine.
    /// </summary>
    public interface IStage
    {
        /// <summary>
        /// Id is fixed; Name can change.
        /// </summary>
        Guid Id { get; }

        string Name { get; set; }

        StageType StageType { get; }

        /// <summary>
        /// Size of the stage.
        /// </summary>
        double Width { get; }
        double Depth { get; }
        double Height { get; }

        /// <summary>
        /// The calibration boundary of the stage.
        /// </summary>
        CalibrationBoundary Bounds { get; }

        /// <summary>
        /// The three Contains forms back StagesContaining on the physical provider.
        /// </summary>
        bool Contains(BoundingBox box);

        bool Contains(Point3d point);

        /// <summary>
        /// Ignores the height of the point, as StagesContaining2D does.
        /// </summary>
        bool Contains2D(Point3d point);

        /// <summary>
        /// The stage's box in robot space.
        /// </summary>
        BoundingBox BoundingBox { get; }

        /// <summary>
        /// True for the stage named as the primary (default-named) stage.
        /// </summary>
        bool PrimaryStage { get; }

        Point3d Center { get; }

        /// <summary>
        /// Points the robot passes through when it moves to or from this stage.
        /// </summary>
        List<RobotTransitionPoint> TransitionPointList { get; }

        /// <summary>
        /// Whether the robot can reach each corner, which limits where corner points can be taken.
        /// </summary>
        bool FrontLeftCornerAccessible { get; }
        bool FrontRightCornerAccessible { get; }
        bool BackLeftCornerAccessible { get; }
        bool BackRightCornerAccessible { get; }

        /// <summary>
        /// How many points are measured when this stage is calibrated.
        /// </summary>
        int NumberOfCalibrationPoints { get; }

        /// <summary>
        /// Warp in the robot's single shared space; the next method instead uses the stage's own
        /// position calibration.
        /// </summary>
        RectangularStageWarp CalculateStageWarpOneSpace(BioAssemblyBot.Core.Provider.IRobotProvider robotProvider);

        RectangularStageWarp CalculateStageWarpLocalCoordinateSystem(IRobotProvider robotProvider, StagePositionCalibration stagePositionCalibration);
    }
}
