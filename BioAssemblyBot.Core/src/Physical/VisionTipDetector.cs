/*
 * Describes the vision tip detector as a physical object with an Id and a DistanceOutsideVector,
 * which is a direction chosen per model series. Both constructors that take arguments run
 * SetDistanceOutsideVector. It keeps a non-zero vector, otherwise picks one for the series, and
 * throws for series it cannot target. LeftExteriorX and RightExteriorX give the detector's X
 * edges, and IsInsideBoundaries defers to the base Contains.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Core.Physical
{
    [Serializable]
    [DataContract(IsReference = true)]
    public class VisionTipDetector : PhysicalObject
    {
        #region Public Fields

        [DataMember]
        public Point3d DistanceOutsideVector;

        #endregion Public Fields

        #region Constructor Methods

        public VisionTipDetector()
            : base(null)
        {
        }

        public VisionTipDetector(ModelSeries modelSeries)
            : base(null)
        {
            SetDistanceOutsideVector(modelSeries);
        }

        public VisionTipDetector(
            Guid id,
            SixAxisPoint position,
            Point3d size,
            Point3d distanceOutsideVector,
            IPhysicalProvider physical)
            : base(physical, position, size)
        {
            Id = id;
            DistanceOutsideVector = distanceOutsideVector;
            // The passed vector is assigned first so that a non-zero value survives. Only a null
            // or all-zero vector is replaced by the series default.
            SetDistanceOutsideVector(physical.ModelSeries);
        }

        #endregion Constructor Methods

        #region Public Properties

        /// <summary>
        /// Treats Position X as the centre: with X at 100 and Width 20, the left edge is 90 and the
        /// right edge 110.
        /// </summary>
        public double LeftExteriorX => Position.XYZ.X - Width / 2;

        public double RightExteriorX => Position.XYZ.X + Width / 2;

        [DataMember]
        [XmlAttribute]
        public Guid Id { get; set; }

        #endregion Public Properties

        #region Private Methods

        private void SetDistanceOutsideVector(ModelSeries modelSeries)
        {
            // Series400 points along negative Y, while Series200 and Series500 point along
            // negative X. The ClickWell and QuaviDexLink layouts throw NotSupportedException, and
            // any other series throws NotImplementedException. Construction for those series
            // therefore fails unless the third constructor was given a non-zero vector.
            if (DistanceOutsideVector == null ||
               DistanceOutsideVector != null &&
               DistanceOutsideVector.X == 0 &&
               DistanceOutsideVector.Y == 0 &&
               DistanceOutsideVector.Z == 0)
            {
                switch (modelSeries)
                {
                    case ModelSeries.Series400:
                        DistanceOutsideVector = new Point3d(0, -1, 0);
                        break;

                    case ModelSeries.Series200:
                    case ModelSeries.Series500:
                        DistanceOutsideVector = new Point3d(-1, 0, 0);
                        break;

                    case ModelSeries.Series200ClickWell:
                    case ModelSeries.SeriesQuaviDexLinkLayoutA:
                    case ModelSeries.SeriesQuaviDexLinkLayoutB:
                        throw new NotSupportedException(
                            $"{modelSeries} is not supported as a target for vision system tip detection.");

                    default:
                        throw new NotImplementedException(
                            $"{modelSeries} has not been implemented as a target for vision system tip detection.");
                }
            }
        }

        public bool IsInsideBoundaries(Point3d position)
        {
            return Contains(position);
        }

        #endregion Private Methods
    }
}
