using System.Reflection;
using System.Xml.Serialization;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.RobotCalibration;
using BioAssemblyBot.Core.Provider;
using log4net;
using MathNet.Spatial.Euclidean;

namespace BioAssemblyBot.Core.Physical
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    [Serializable]
    [DataContract]
    [XmlInclude(typeof(Temperature.TemperatureStage))]
    [XmlInclude(typeof(RockerStage))]
    public class Stage : PhysicalObject, IStage
    {
        public Stage()
            : base(null)
        {
            Id = Guid.Empty;
            StageType = StageType.Ambient;
        }

        public Stage(
            Guid id,
            string name,
            CalibrationBoundary boundary,
            List<RobotTransitionPoint> transitionPointList,
            IPhysicalProvider physical,
            bool frontLeftCornerAccessible,
            bool frontRightCornerAccessible,
            bool backLeftCornerAccessible,
            bool backRightCornerAccessible)
            : base(physical)
        {
            Id = id;
            Name = name;
            Bounds = boundary;
            TransitionPointList = transitionPointList;
            StageType = StageType.Ambient;
            FrontLeftCornerAccessible = frontLeftCornerAccessible;
            FrontRightCornerAccessible = frontRightCornerAccessible;
            BackLeftCornerAccessible = backLeftCornerAccessible;
            BackRightCornerAccessible = backRightCornerAccessible;
        }
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private float _defaultStageZMax = 100;
        private float _defaultStageZMin;

        /// <summary>Gets or sets identifier for stage. Would like to have something meaningful, but can also use random GUID.</summary>
        [XmlAttribute]
        public Guid Id { get; set; }

        /// <summary> Gets or sets friendly name of Stage </summary>
        public string Name { get; set; }

        BoundingBox IStage.BoundingBox => BoundingBox;

        public bool PrimaryStage => Name == Calibration.PhysicalObject.StageV2.DefaultName;

        /// <summary> Gets or sets type of Stage. If the Stage were to be temperature controlled, this field would provide more information. </summary>
        [XmlAttribute]
        public StageType StageType { get; set; }

        public bool FrontLeftCornerAccessible { get; }
        public bool FrontRightCornerAccessible { get; }
        public bool BackLeftCornerAccessible { get; }
        public bool BackRightCornerAccessible { get; }

        private CalibrationBoundary _calibrationBoundary = null;
        /// Gets or sets boundary of the dependent, virtual object. If this is not set, then the robot is 'allowed' to traverse its entire range-of-motion.
        public CalibrationBoundary Bounds
        {
            get
            {
                if (_calibrationBoundary == null)
                {
                    return new CalibrationBoundary(BoundingBox.Min, BoundingBox.Max);
                }
                return _calibrationBoundary;
            }
            set
            {
                _calibrationBoundary = value;
                if (value == null)
                {
                    BoundingBox = new BoundingBox(-150, -125, PhysicalProvider?.CalibrationValues.RestrictionBoundaries.BABCageRestrictionBoundary.CalibrationBoundingBox.MinPoint.Z ?? _defaultStageZMin,
                        150, 125,
                        PhysicalProvider?.CalibrationValues.RestrictionBoundaries.BABCageRestrictionBoundary.CalibrationBoundingBox.MaxPoint.Z ?? _defaultStageZMax);
                }
                else
                {
                    BoundingBox = new BoundingBox(_calibrationBoundary.MinPoint.X, _calibrationBoundary.MinPoint.Y, _calibrationBoundary.MinPoint.Z, _calibrationBoundary.MaxPoint.X, _calibrationBoundary.MaxPoint.Y, _calibrationBoundary.MaxPoint.Z);
                }
            }
        }

        /// <summary>Gets or sets collection of transition points for the Stage in terms of the robot's local coordinate space.</summary>
        public List<RobotTransitionPoint> TransitionPointList { get; set; }

        /// <summary>
        /// This will be either a 4 point calibration, 5 point calibration, or 6 point calibration depending on how many
        /// of the stage's corners are detectable by the robot's attached position sensor
        /// </summary>
        public int NumberOfCalibrationPoints
        {
            get
            {
                int num = 4;
                if (!BackLeftCornerAccessible) num++;
                if (!BackRightCornerAccessible) num++;
                if (!FrontLeftCornerAccessible) num++;
                if (!FrontRightCornerAccessible) num++;
                return num;
            }
        }

        // Basically just a return point for calculated corners from stage mapping
        private void GetCalibrationCorners(bool checkIsCalibrated, out SixAxisPoint frontLeftCorner, out SixAxisPoint frontRightCorner, out SixAxisPoint rearLeftCorner, out SixAxisPoint rearRightCorner)
        {
            CalibrationValues calibrationValues = PhysicalProvider?.CalibrationValues;
            frontLeftCorner = frontRightCorner = rearLeftCorner = rearRightCorner = null;

            if (checkIsCalibrated && !calibrationValues.StagePosition.IsCalibrated) return;

            switch (NumberOfCalibrationPoints)
            {
                case 4:
                    if (!double.IsNaN(calibrationValues.StagePosition.RearLeftCorner.XYZ.X) && !double.IsNaN(calibrationValues.StagePosition.RearLeftCorner.XYZ.Y) &&
                        !double.IsNaN(calibrationValues.StagePosition.RearRightCorner.XYZ.X) && !double.IsNaN(calibrationValues.StagePosition.RearRightCorner.XYZ.Y) &&
                        !double.IsNaN(calibrationValues.StagePosition.FrontLeftCorner.XYZ.X) && !double.IsNaN(calibrationValues.StagePosition.FrontLeftCorner.XYZ.Y) &&
                        !double.IsNaN(calibrationValues.StagePosition.FrontRightCorner.XYZ.X) && !double.IsNaN(calibrationValues.StagePosition.FrontRightCorner.XYZ.Y))
                    {
                        frontLeftCorner = calibrationValues.StagePosition.FrontLeftCorner;
                        frontRightCorner = calibrationValues.StagePosition.FrontRightCorner;
                        rearLeftCorner = calibrationValues.StagePosition.RearLeftCorner;
                        rearRightCorner = calibrationValues.StagePosition.RearRightCorner;
                        return;
                    }

                    break;
                case 5:
                    if (!double.IsNaN(calibrationValues.StagePosition.PositionA.XYZ.X) && !double.IsNaN(calibrationValues.StagePosition.PositionA.XYZ.Y) && !double.IsNaN(calibrationValues.StagePosition.PositionB.XYZ.X) && !double.IsNaN(calibrationValues.StagePosition.PositionB.XYZ.Y) &&
                        !double.IsNaN(calibrationValues.StagePosition.PositionC.XYZ.X) && !double.IsNaN(calibrationValues.StagePosition.PositionC.XYZ.Y) && !double.IsNaN(calibrationValues.StagePosition.PositionD.XYZ.X) && !double.IsNaN(calibrationValues.StagePosition.PositionD.XYZ.Y) &&
                        !double.IsNaN(calibrationValues.StagePosition.PositionE.XYZ.X) && !double.IsNaN(calibrationValues.StagePosition.PositionE.XYZ.Y))
                    {
                        rearLeftCorner = calibrationValues.StagePosition.PositionA;

                        var line1 = new LineSegment(new Point3d(calibrationValues.StagePosition.PositionA.XYZ), new Point3d(calibrationValues.StagePosition.PositionB.XYZ));
                        var line2 = new LineSegment(new Point3d(calibrationValues.StagePosition.PositionD.XYZ), new Point3d(calibrationValues.StagePosition.PositionC.XYZ));

                        var intersection = line1.Find2DLineIntersection(line2);

                        if (intersection == null)
                        {
                            string errorMessage = $"Calculation of stage corner locations failed. Line one was {line1.a.X},{line1.a.Y},{line1.a.Z} -> {line1.b.X},{line1.b.Y},{line1.b.Z} and line two was {line2.b.X},{line2.b.Y},{line2.b.Z} -> {line2.a.X},{line2.a.Y},{line2.a.Z}, those lines have no intersection.";
                            Log.Error(errorMessage);
                            throw new Exception(errorMessage);
                        }

                        rearRightCorner = new SixAxisPoint(intersection.X, intersection.Y, intersection.Z, 0, 0, 0);
                        frontRightCorner = calibrationValues.StagePosition.PositionD;
                        frontLeftCorner = calibrationValues.StagePosition.PositionE;
                        return;
                    }

                    break;
                case 6:
                    if (!double.IsNaN(calibrationValues.StagePosition.PositionA.XYZ.X) && !double.IsNaN(calibrationValues.StagePosition.PositionA.XYZ.Y) && !double.IsNaN(calibrationValues.StagePosition.PositionB.XYZ.X) && !double.IsNaN(calibrationValues.StagePosition.PositionB.XYZ.Y) &&
                        !double.IsNaN(calibrationValues.StagePosition.PositionC.XYZ.X) && !double.IsNaN(calibrationValues.StagePosition.PositionC.XYZ.Y) && !double.IsNaN(calibrationValues.StagePosition.PositionD.XYZ.X) && !double.IsNaN(calibrationValues.StagePosition.PositionD.XYZ.Y) &&
                        !double.IsNaN(calibrationValues.StagePosition.PositionE.XYZ.X) && !double.IsNaN(calibrationValues.StagePosition.PositionE.XYZ.Y) && !double.IsNaN(calibrationValues.StagePosition.PositionF.XYZ.X) && !double.IsNaN(calibrationValues.StagePosition.PositionF.XYZ.Y))
                    {
                        // First let's check some assumption of the measurements:
                        // E->F should have a distance of 50 mm. Escape this method with an exception if it is grossly different.
                        // Keep in mind that the positions are NOT necessarily in a counter-clockwise or clockwise order here.
                        // Rather, `E` is between known corner `D` and `F`, whereas `F` is between `E` and `A` which is an unknown corner.
                        double eToF = Math.Abs(new Point3d(calibrationValues.StagePosition.PositionE.XYZ).Distance(new Point3d(calibrationValues.StagePosition.PositionF.XYZ)));

                        // F has a margin-of-error of ±10 at the time of this writing. Conservatively add some error for that AND the error of the positioner.
                        if (eToF > 50 + 5)
                        {
                            string errorMessage = $"Point E and F were measured at a distance of {eToF} mm, which is different from the expected distance ({55}mm). This is outside of the allowed range. We expect that you had an inaccurate measurement.{Environment.NewLine}{Environment.NewLine}Calculation will now escape with an exception.";
                            Log.Error(errorMessage);
                            throw new Exception(errorMessage);
                        }

                        // We will *also* check B->C here.
                        double aToB = Math.Abs(new Point3d(calibrationValues.StagePosition.PositionB.XYZ).Distance(new Point3d(calibrationValues.StagePosition.PositionC.XYZ)));
                        if (aToB > 100)
                        {
                            string errorMessage = $"Point B and C were measured at a distance of {aToB} mm, which is different from the expected distance ({100}mm). This is outside of the allowed range. We expect that you had an inaccurate measurement.{Environment.NewLine}{Environment.NewLine}Calculation will now escape with an exception.";
                            Log.Error(errorMessage);
                            throw new Exception(errorMessage);
                        }

                        rearLeftCorner = calibrationValues.StagePosition.PositionA;

                        var line1 = new LineSegment(new Point3d(calibrationValues.StagePosition.PositionA.XYZ), new Point3d(calibrationValues.StagePosition.PositionB.XYZ));
                        var line2 = new LineSegment(new Point3d(calibrationValues.StagePosition.PositionD.XYZ), new Point3d(calibrationValues.StagePosition.PositionC.XYZ));

                        Point3d intersection = line1.Find2DLineIntersection(line2);
                        if (intersection == null)
                        {
                            string errorMessage = $"Calculation of stage corner locations failed. Line one was {line1.a.X},{line1.a.Y},{line1.a.Z} -> {line1.b.X},{line1.b.Y},{line1.b.Z} and line two was {line2.b.X},{line2.b.Y},{line2.b.Z} -> {line2.a.X},{line2.a.Y},{line2.a.Z}, those lines have no intersection.";
                            Log.Error(errorMessage);
                            throw new Exception(errorMessage);
                        }
                        rearRightCorner = new SixAxisPoint(intersection.X, intersection.Y, intersection.Z, 0, 0, 0);
                        frontRightCorner = calibrationValues.StagePosition.PositionD;

                        // Here, intersect D->E with F->A, and we are done.
                        var line1New = new LineSegment(new Point3d(calibrationValues.StagePosition.PositionD.XYZ), new Point3d(calibrationValues.StagePosition.PositionE.XYZ));
                        var line2New = new LineSegment(new Point3d(calibrationValues.StagePosition.PositionA.XYZ), new Point3d(calibrationValues.StagePosition.PositionF.XYZ));
                        intersection = line1New.Find2DLineIntersection(line2New);
                        if (intersection == null)
                        {
                            string errorMessage = $"Calculation of stage corner locations failed. Line two was {line1New.a.X},{line1New.a.Y},{line1New.a.Z} -> {line1New.b.X},{line1New.b.Y},{line1New.b.Z} and line four was {line2New.b.X},{line2New.b.Y},{line2New.b.Z} -> {line2New.a.X},{line2New.a.Y},{line2New.a.Z}, those lines have no intersection.";
                            Log.Error(errorMessage);
                            throw new Exception(errorMessage);
                        }

                        frontLeftCorner = new SixAxisPoint(intersection.X, intersection.Y, intersection.Z, 0, 0, 0);
                        return;
                    }

                    break;
                default:
                    throw new NotImplementedException($"Unexpected number of stage calibration points {NumberOfCalibrationPoints}");
            }
        }

        /// <summary>
        /// This does the math to convert from calibration positions in terms of RobotCoordinates into the RectangularStageWarp class that represents one space
        /// </summary>
        public RectangularStageWarp CalculateStageWarpOneSpace(IRobotProvider robotProvider)
        {
            if (Name != Calibration.PhysicalObject.StageV2.DefaultName)
            {
                Log.Info("IGNORING stage " + Name + " (not a `PrimaryStage`)");
                return null;
            }
            if (PhysicalProvider == null)
            {
                throw new NullReferenceException("Shouldn't ever reach this point");
            }

            GetCalibrationCorners(true, out var frontLeftCorner, out var frontRightCorner, out var rearLeftCorner, out var rearRightCorner);

            if (frontLeftCorner == null || frontRightCorner == null || rearLeftCorner == null ||
                rearRightCorner == null) return null;

            SixAxisPoint calibrationFrontLeftWorld = robotProvider.ConvertCoordinate(rearLeftCorner, (int)RobotCoordinates.World,
                (int)RobotCoordinates.Local);
            Point3D frontLeftWorldPoint = new Point3D(calibrationFrontLeftWorld.XYZ.X, calibrationFrontLeftWorld.XYZ.Y, 0);

            SixAxisPoint calibrationRearLeftWorld = robotProvider.ConvertCoordinate(rearRightCorner, (int)RobotCoordinates.World,
                (int)RobotCoordinates.Local);
            Point3D rearLeftWorldPoint = new Point3D(calibrationRearLeftWorld.XYZ.X, calibrationRearLeftWorld.XYZ.Y, 0);

            SixAxisPoint calibrationFrontRightWorld = robotProvider.ConvertCoordinate(frontLeftCorner, (int)RobotCoordinates.World,
                (int)RobotCoordinates.Local);
            Point3D frontRightWorldPoint = new Point3D(calibrationFrontRightWorld.XYZ.X, calibrationFrontRightWorld.XYZ.Y, 0);

            SixAxisPoint calibrationRearRightWorld = robotProvider.ConvertCoordinate(frontRightCorner, (int)RobotCoordinates.World,
                (int)RobotCoordinates.Local);
            Point3D rearRightWorldPoint = new Point3D(calibrationRearRightWorld.XYZ.X, calibrationRearRightWorld.XYZ.Y, 0);

            RectangularStageWarp result = new RectangularStageWarp(
                PhysicalProvider.PrimaryStage.Width, PhysicalProvider.PrimaryStage.Depth,
                new Point2D(frontLeftWorldPoint.X, frontLeftWorldPoint.Y),
                new Point2D(rearLeftWorldPoint.X, rearLeftWorldPoint.Y),
                new Point2D(frontRightWorldPoint.X, frontRightWorldPoint.Y),
                new Point2D(rearRightWorldPoint.X, rearRightWorldPoint.Y));

            return result;
        }

        /// <summary>
        /// Gets a <see cref="RectangularStageWarp"/>, but specifically in terms of a <see cref="RobotLocalCoordinateSystem"/>. This
        /// function is used in a couple of methods that plan points in the tip's coordinate space.
        /// </summary>
        public RectangularStageWarp CalculateStageWarpLocalCoordinateSystem(IRobotProvider robotProvider, StagePositionCalibration stagePositionCalibration)
        {
            if (Name != Calibration.PhysicalObject.StageV2.DefaultName)
            {
                Log.Info("IGNORING stage " + Name + " (not a `PrimaryStage`)");
                return null;
            }
            if (PhysicalProvider == null)
            {
                throw new NullReferenceException("Shouldn't ever reach this point");
            }
            if (stagePositionCalibration == null)
            {
                throw new ArgumentNullException("stagePositionCalibration cannot be null here");
            }

            RobotLocalCoordinateSystem sys1 = new RobotLocalCoordinateSystem(robotProvider.GetLocalDef(1));

            GetCalibrationCorners(false, out var frontLeftCorner, out var frontRightCorner, out var rearLeftCorner, out var rearRightCorner);

            if (rearLeftCorner == null) throw new ArgumentNullException("rearLeftCorner cannot be null here");
            if (rearRightCorner == null) throw new ArgumentNullException("rearRightCorner cannot be null here");
            if (frontLeftCorner == null) throw new ArgumentNullException("frontLeftCorner cannot be null here");
            if (frontRightCorner == null) throw new ArgumentNullException("frontRightCorner cannot be null here");

            if (stagePositionCalibration.IsCalibrated)
            {
                SixAxisPoint calibrationFrontLeftLocal = sys1.FromWorld(rearLeftCorner, false);
                Point2D frontLeftLocalPoint = new Point2D(calibrationFrontLeftLocal.XYZ.X, calibrationFrontLeftLocal.XYZ.Y);

                SixAxisPoint calibrationRearLeftLocal = sys1.FromWorld(rearRightCorner, false);
                Point2D rearLeftLocalPoint = new Point2D(calibrationRearLeftLocal.XYZ.X, calibrationRearLeftLocal.XYZ.Y);

                SixAxisPoint calibrationFrontRightLocal = sys1.FromWorld(frontLeftCorner, false);
                Point2D frontRightLocalPoint = new Point2D(calibrationFrontRightLocal.XYZ.X, calibrationFrontRightLocal.XYZ.Y);

                SixAxisPoint calibrationRearRightLocal = sys1.FromWorld(frontRightCorner, false);
                Point2D rearRightLocalPoint = new Point2D(calibrationRearRightLocal.XYZ.X, calibrationRearRightLocal.XYZ.Y);

                RectangularStageWarp result = new RectangularStageWarp(
                    PhysicalProvider.PrimaryStage.Width, PhysicalProvider.PrimaryStage.Depth,
                    frontLeftLocalPoint, rearLeftLocalPoint,
                    frontRightLocalPoint, rearRightLocalPoint);

                return result;
            }

            return null;
        }

        public override string LoggerFriendlyName
        {
            get { return "Stage - " + Name; }
        }

    }
}
