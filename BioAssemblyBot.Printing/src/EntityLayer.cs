/*
 * Describes one entity's layer. EntityLayer carries the material, Z height, optional slicer, print
 * layer and curing parameters, plus a list of EntityLayerSegment paths. Each segment is a point
 * array with matching normals and optional pressure percentages. Whether a layer is UV-cured,
 * printed or sliced is derived from which of those references are non-null. Progress is tracked by
 * comparing CompletedSegmentsCount with the segment count.
 */
namespace BioAssemblyBot.Printing
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using CALBETOR.Core.Geometry;
    using BioAssemblyBot.Core;

    public class EntityLayerSegment
    {
        #region Constructors and Destructors

        /// <summary>
        /// Points are required. Normals, if given, must match the point count one to one. Pressure
        /// percentages are stored as given, possibly null.
        /// </summary>
        public EntityLayerSegment(Guid id, Guid parentId, Point3d[] points, Point3d[] normals = null, double[] pressurePercentages = null)
        {
            if (points == null)
            {
                throw new ArgumentNullException("points");
            }

            if (normals == null)
            {
                // Without normals, every point gets the +Z unit normal, so Normals always has one
                // entry per point.
                Normals = points.Select(v => new Point3d(0f, 0f, 1.0f)).ToArray();
            }
            else
            {
                if (normals.Length != points.Length)
                {
                    throw new ArgumentException(string.Format("Normals array length {0} does not match Points array length {1}", normals.Length, points.Length), "normals");
                }

                // Normals are copied into a new array, while Points below keeps the caller's array
                // reference.
                Normals = normals.Select(v => v).ToArray();
            }

            this.Id = id;
            this.TopLevelParentId = parentId;
            this.Points = points;
            this.PressurePercentages = pressurePercentages;
        }

        #endregion

        #region Public Properties
        /// <summary>
        /// A Guid.Empty parent id marks a segment with no top-level parent.
        /// </summary>
        public bool HasParent { get { return this.TopLevelParentId != Guid.Empty; } }

        #endregion

        #region Public Fields

        public readonly Point3d[] Points;
        public readonly Point3d[] Normals;

        public readonly double[] PressurePercentages;

        public readonly Guid Id;
        public readonly Guid TopLevelParentId;
        #endregion
    }

    public class EntityLayer
    {
        #region Public Fields

        public int LastPointIndex;

        public MaterialProperty MaterialProperty;

        /// <summary>
        /// Starts at double.MinValue until a caller assigns the layer's height.
        /// </summary>
        public double Z = double.MinValue;

        public IEntitySlicer Slicer;

        public List<EntityLayerSegment> Segments;

        public int CompletedSegmentsCount;

        public PrintLayer PrintLayer;

        public string WellPlateWellLabel = string.Empty;

        private CuringParams _cureParameters;

        public bool IsTube;

        public bool IsGradientTube;
        #endregion

        #region Public Properties

        public CuringParams CureParameters
        {
            get
            {
                return this._cureParameters;
            }
            set
            {
                this._cureParameters = value;
            }
        }

        /// <summary>
        /// A layer counts as UV-cured whenever curing parameters have been assigned.
        /// </summary>
        public bool IsUvLayer
        {
            get
            {
                return this.CureParameters != null;
            }
        }

        private string _entityId;
        public string EntityId
        {
            get { return _entityId; }
            set { _entityId = value; }
        }

        public string EntityName;

        public bool IsUsingAlternateSlicingPlane;

        public bool IsUsingAlternateToolOrientation;

        public Point3d AlternateToolOrientation; // vector indicating  print orientation normal

        public bool IsPrintedLayer
        {
            get
            {
                return this.PrintLayer != null;
            }
        }

        public bool IsSlicedLayer
        {
            get
            {
                return this.Slicer != null;
            }
        }
        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// False while Segments is null; an empty list with a zero count counts as fully printed.
        /// </summary>
        public bool HasPrintedAllSegments()
        {
            return this.Segments != null && this.CompletedSegmentsCount == this.Segments.Count;
        }

        /// <summary>
        /// Segments must be set, since it is iterated directly. Each segment's normals are compared
        /// with its first normal, component by component and with exact equality. Any difference
        /// returns true, and segments with fewer than two normals are skipped.
        /// </summary>
        public bool HasOrientationChanges()
        {
            foreach (var seg in this.Segments)
            {
                if (seg.Normals != null && seg.Normals.Length >= 2)
                {
                    var normal = seg.Normals[0];
                    for (var i = 1; i < seg.Normals.Length; i++)
                    {
                        var normal1 = seg.Normals[i];
                        if (normal[0] != normal1[0])
                        {
                            return true;
                        }

                        if (normal[1] != normal1[1])
                        {
                            return true;
                        }

                        if (normal[2] != normal1[2])
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        #endregion
    }
}
