/*
 * Tests whether a tool's axis-aligned box would overlap the box of a tool stored in any storage
 * bay. GetToolSize supplies each box size, using the tool's own size or the calibrated default.
 * The tip-station overload places the tool at the four corners of the tip grid in two XY
 * orientations. The storage-bay overload places it at the target bay, with the Y offset sign set
 * from the bay's T-slot facing, and skips that bay. Both return the first bay found to intersect.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Containers;
using BioAssemblyBot.Core.Physical;
using System.Collections.Generic;
using System.Linq;

namespace BioAssemblyBot.Core.Orchestration.StorageBays
{
    public static class ToolAndBayBoundsChecker
    {
        /// <summary>
        /// Falls back to CalibrationValues.Default.ToolSize when the tool's Size is the default
        /// value or nearly zero.
        /// </summary>
        private static Point3d GetToolSize(Tool tool, IPhysicalProvider physical)
        {
            Point3d toolSize;
            if (tool.Size != default && !tool.Size.NearEqual(Point3d.Zero))
            {
                    // Found tool - get tool size from calibrations.
                    toolSize = new Point3d(tool.Size);
            }
            else
            {
                    // Could not find tool - use default tool size from calibrations.
                    toolSize = new Point3d(physical.CalibrationValues.Default.ToolSize);
            }
            return toolSize;
        }

        public static bool TryGetIntersectingStoredTool(Tool tool, TipStation tipStation, IPhysicalProvider physical, out StorageBay bayWithIntersectingTool)
        {
            Point3d toolSize = GetToolSize(tool, physical);
            // The size is tested as given and with X and Y swapped. For example, a size of 30×10×5
            // is also tested as 10×30×5.
            List<Point3d> xyzToTest = new List<Point3d>()
            {
                toolSize,
                new Point3d(toolSize.Y,toolSize.X,toolSize.Z)
            };
            // The tool's position acts as an offset added to each corner. A null position counts
            // as zero.
            Point3d toolPosition = tool.Position != null ? new Point3d(tool.Position.XYZ) : Point3d.Zero;


            List<Point3d> tipstation = new List<Point3d>();
            // The two corners built from mixed X and Y take their Z from the first tip location.
            float zOfTipstation = tipStation.FirstTipLocation.XYZ.Z;
            tipstation.Add(tipStation.FirstTipLocation.XYZ);
            tipstation.Add(tipStation.LastTipLocation.XYZ);
            tipstation.Add(new Point3d(tipStation.FirstTipLocation.XYZ.X, tipStation.LastTipLocation.XYZ.Y, zOfTipstation));
            tipstation.Add(new Point3d(tipStation.LastTipLocation.XYZ.X, tipStation.FirstTipLocation.XYZ.Y, zOfTipstation));
            foreach (StorageBay bay in physical.StorageBays)
            {
                Tool storedTool = bay.CurrentTool();
                if (storedTool != null)
                {
                    Point3d storedToolSize = GetToolSize(storedTool, physical);
                    Point3d storedToolPosition = storedTool.Position != null ? new Point3d(storedTool.Position.XYZ) : Point3d.Zero;
                    // The stored tool's box starts at the bay position plus the tool's offset.
                    // This overload applies no T-slot facing flip.
                    BoundingBox bayToTest = new BoundingBox(bay.Position.XYZ + storedToolPosition, storedToolSize);

                    foreach (Point3d tipStationLocation in tipstation)
                    {
                        foreach (Point3d xyz in xyzToTest)
                        {
                            BoundingBox toolGizmo = new BoundingBox(tipStationLocation + toolPosition, xyz);
                            // Returns on the first hit, so the order of StorageBays decides which
                            // bay is reported.
                            if (toolGizmo.Intersects(bayToTest))
                            {
                                bayWithIntersectingTool = bay;
                                return true;
                            }
                        }
                    }
                }
            }
            bayWithIntersectingTool = null;
            return false;
        }

        public static bool TryGetIntersectingStoredTool(Tool toolToMove, StorageBay toOrFromBay, IPhysicalProvider physical, out StorageBay bayWithIntersectingTool)
        {
            Point3d toolSize = GetToolSize(toolToMove, physical);

            Point3d toolPosition = toolToMove.Position != null ? new Point3d(toolToMove.Position.XYZ) : Point3d.Zero;
            // Only the X component of the facing is used below.
            Point3d setVal = toOrFromBay.GetTSlotFacing(physical); // GetTSlotFacing returns Y or X, where one IS negative
            // Y is multiplied by the negated facing X. With Y = 20, a facing X of 1 gives -20, a
            // facing X of -1 gives 20, and a facing X of 0 gives 0. toolPosition is a new Point3d,
            // so the tool's own Position is not touched.
            toolPosition.Y *= setVal.X * -1; // This flips signs so we can make sure it's going in the correct direction
                                             // e.g. it flips 20 to -20 and 5 to -5, etc.

            BoundingBox toolGizmo = new BoundingBox(toOrFromBay.Position.XYZ + toolPosition, toolSize);
            // The target bay is excluded by Number, so a tool already stored there, such as the
            // tool being retrieved, never counts as a collision with itself.
            foreach (StorageBay bay in physical.StorageBays.Where(b => b.Number != toOrFromBay.Number))
            {
                Tool storedTool = bay.CurrentTool();
                if (storedTool != null) // could be empty
                {
                    // Found tool - get tool size from calibrations.
                    Point3d storedToolSize = GetToolSize(storedTool, physical);
                    Point3d storedtoolPosition = storedTool.Position != null ? new Point3d(storedTool.Position.XYZ) : Point3d.Zero;
                    Point3d isOrIsNotVal = bay.GetTSlotFacing(physical);
                    // The same facing flip is applied to each stored tool, so both boxes use one
                    // convention.
                    storedtoolPosition.Y *= isOrIsNotVal.X * -1;
                    BoundingBox bayToTest = new BoundingBox(bay.Position.XYZ + storedtoolPosition, storedToolSize);
                    if (toolGizmo.Intersects(bayToTest))
                    {
                        bayWithIntersectingTool = bay;
                        return true;
                    }
                }
            }
            // No stored tool in another bay overlaps, so the out value is null and the method
            // returns false.
            bayWithIntersectingTool = null;
            return false;
        }
    }
}
