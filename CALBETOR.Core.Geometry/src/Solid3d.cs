using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CALBETOR.Core.Geometry
{
    public class Solid3d : BaseSolid3d
    {
        public List<BaseSolid3d> Components { get; set; }

        /// <summary>
        /// When there is exactly one component, the base solid's test is used. Otherwise the query
        /// matches if any component matches.
        /// </summary>
        public override bool IsInside(BoundingBox node)
        {
            return Components.Count == 1 ? base.IsInside(node) : Components.Any(a => a.IsInside(node));
        }

        public override string DrawCAD()
        {
            var s = new StringBuilder();
            foreach(var comp in Components)
            {
                s.Append(comp.DrawCAD());
            }

            return s.ToString();
        }

        /// <summary>
        /// <para>Overidded to vastly improve performance.  Call base so that compound solids only occur in </para>
        /// <para>in TraceSearchSpace.  Everywhere else, only the full comprised solid is used.</para>
        /// </summary>
        public override bool Contains(Point3d pt)
        {
            // The cheap bounds check runs first, so the per-component tests only happen for points
            // inside the combined box.
            return Components.Count == 1 ? base.Contains(pt) : Bounds.Contains(pt) && Components.Any(a => a.Contains(pt));
        }

        /// <summary>
        /// <para>Overidded to vastly improve performance.  Call base so that compound solids only occur in </para>
        /// <para>in TraceSearchSpace.  Everywhere else, only the full comprised solid is used.</para>
        /// </summary>
        public override bool Contains(BoundingBox box)
        {
            return Components.Count == 1 ? base.Contains(box) : Bounds.Contains(box) && Components.Any(a => a.Contains(box));
        }

        public Solid3d()
        {
            Components = new List<BaseSolid3d>();
        }

        public Solid3d(string name) : this()
        {
            Name = name;
        }

        /// <summary>
        /// The single component's bounds become this solid's bounds, without being copied.
        /// </summary>
        public Solid3d(BaseSolid3d component) : this()
        {
            Components.Add(component);
            Bounds = component.Bounds;
        }

        /// <summary>
        /// Bounds is the union of every component's box. When solids is null or empty, Bounds is
        /// left unset.
        /// </summary>
        public Solid3d(string name, IEnumerable<BaseSolid3d> solids) : this(name)
        {
            if(solids != null && solids.Count() > 0)
            {
                Components.AddRange(solids);
                Bounds = Components.ElementAt(0).Bounds;
                for(int i = 1; i < Components.Count; i++)
                {
                    Bounds += Components[i].Bounds;
                }
            }
        }
    }
}
