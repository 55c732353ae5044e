using System;
using System.Runtime.Serialization;
using CALBETOR;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Physical.Robots;

namespace BioAssemblyBot.Core.Physical
{
    [Serializable]
    [DataContract(IsReference = true)]
    [KnownType(typeof(EpsonC4))]
    [KnownType(typeof(EpsonLs3))]
    [KnownType(typeof(EpsonT3))]
    [KnownType(typeof(EpsonT6))]
    public abstract class PhysicalObject
    {
        [DataMember]
        public readonly IPhysicalProvider PhysicalProvider;
        protected BoundingBox BoundingBox;

        protected PhysicalObject(IPhysicalProvider physical) : base()
        {
            PhysicalProvider = physical;
        }

        protected PhysicalObject(IPhysicalProvider physical, SixAxisPoint center, Point3d size)
        {
            PhysicalProvider = physical;
            Position = center;
            Size = size;
            BoundingBox = new BoundingBox(center.XYZ, size);
        }

        protected PhysicalObject(IPhysicalProvider physical, BoundingBox boundingBox)
        {
            PhysicalProvider = physical;
            BoundingBox = boundingBox;
        }

        [DataMember]
        [System.Xml.Serialization.XmlElement]
        public SixAxisPoint Position { get; set; }

        [DataMember]
        [System.Xml.Serialization.XmlElement]
        public Point3d Size { get; set; }

        public virtual double Width => BoundingBox?.Size.X ?? 0.0;

        public virtual double Depth => BoundingBox?.Size.Y ?? 0.0;

        public virtual double Height => BoundingBox?.Size.Z ?? 0.0;

        public Point3d Center => BoundingBox?.Center;
        public Point3d Min => BoundingBox?.Min;
        public Point3d Max => BoundingBox?.Max;

        public bool Contains(BoundingBox box) => BoundingBox != null && BoundingBox.Contains(box);

        public bool Contains(Point3d point) => BoundingBox != null && BoundingBox.Contains(point);

        public bool Contains2D(Point3d point) => BoundingBox != null && BoundingBox.Contains2D(point);

        public virtual bool IsCurrentlyUsed() => false;

        public virtual string LoggerFriendlyName => GetType().ToString();

        protected static SixAxisPoint AdjustFromTopCenterToTrueCenter(SixAxisPoint originalCenter, double height)
        {
            var center = new SixAxisPoint(originalCenter);
            center.XYZ.Z -= (float) height / 2;
            return center;
        }
    }
}
