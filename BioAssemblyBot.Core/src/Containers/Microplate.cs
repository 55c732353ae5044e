/*
 * Describes a microplate's grid and taught positions. From these it derives well names, tool
 * compatibility, approximate well sizes, well origins and well visiting orders. Wells are numbered
 * row by row from zero, so index = row * ColumnCount + column. Three taught points drive the size
 * estimate: the first well, the last well of the first row, and the last well. WellPlacements
 * supplies per-label origins. Wells lists the indices in use, and both traversal methods return
 * only those.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BioAssemblyBot.Core.Physical;
using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Core.Containers
{
    public sealed class Microplate
    {
        private string _mName = string.Empty;
        private int _mRowCount;
        private int _mColumnCount;
        private SixAxisPoint _mFirstWellLocation = new SixAxisPoint();
        private SixAxisPoint _mFirstRowLastWellLocation = new SixAxisPoint();
        private SixAxisPoint _mLastWellLocation = new SixAxisPoint();
        private double _mHeightDelta;
        private double _mApproachDistance;
        private double _mSingleCellApproachDistance;
        /// <summary>
        /// Indices of the wells in use; both traversal methods take their membership from this
        /// list.
        /// </summary>
        private List<int> _mWells = new List<int>();
        /// <summary>
        /// Searched by label in TryGetWellOrigin.
        /// </summary>
        private List<MicroplateWellPlacement> _mWellPlacements = new List<MicroplateWellPlacement>();
        private ToolTipOperationShape _mTipUsageShape = ToolTipOperationShape.SingleTip;

        public Microplate()
        {
        }

        public string Name
        {
            get => _mName;
            set => _mName = value;
        }

        public int RowCount
        {
            get => _mRowCount;
            set => _mRowCount = value;
        }

        public int ColumnCount
        {
            get => _mColumnCount;
            set => _mColumnCount = value;
        }

        public double HeightDelta
        {
            get => _mHeightDelta;
            set => _mHeightDelta = value;
        }

        public double ApproachDistance
        {
            get => _mApproachDistance;
            set => _mApproachDistance = value;
        }

        public double SingleCellApproachDistance
        {
            get => _mSingleCellApproachDistance;
            set => _mSingleCellApproachDistance = value;
        }

        public SixAxisPoint FirstWellLocation
        {
            get => _mFirstWellLocation;
            set => _mFirstWellLocation = value;
        }

        public SixAxisPoint FirstRowLastWellLocation
        {
            get => _mFirstRowLastWellLocation;
            set => _mFirstRowLastWellLocation = value;
        }

        public SixAxisPoint LastWellLocation
        {
            get => _mLastWellLocation;
            set => _mLastWellLocation = value;
        }

        public List<int> Wells
        {
            get => _mWells;
            set => _mWells = value;
        }

        public List<MicroplateWellPlacement> WellPlacements
        {
            get => _mWellPlacements;
            set => _mWellPlacements = value;
        }

        /// <summary>
        /// Counts every grid position, not only those in Wells; a zero row or column count gives 0.
        /// </summary>
        public int NumWells => ColumnCount * RowCount;

        public ToolTipOperationShape TipUsageShape
        {
            get => _mTipUsageShape;
            set => _mTipUsageShape = value;
        }

        /// <summary>
        /// Get the well name based on well index
        /// </summary>
        /// <param name="wellIndex"></param>
        /// <returns></returns>
        /// <remarks>Will follow the engineering convention of X, Y, ie. the rows are the X and the Y is the columns</remarks>
        public string GetWellName(int wellIndex)
        {
            // With NumWells at 0 every index is rejected, which also keeps the division below from
            // running with a zero ColumnCount.
            if (wellIndex < 0 || wellIndex > NumWells - 1)
                return string.Empty;
            // Example with 12 columns: index 13 gives row 1, letter B, and column 13 % 12 + 1 = 2,
            // so "B2"; index 0 gives "A1".
            var rowIndex = wellIndex / ColumnCount;
            var columnNumber = (wellIndex % ColumnCount) + 1;
            var rowLetter = (char)('A' + rowIndex);
            return $"{rowLetter}{columnNumber}";
        }

        /// <summary>
        /// Gets whether the provided tool can be used within the current microplate form factor
        /// </summary>
        /// <param name="toolType"></param>
        /// <returns></returns>
        public bool IsAllowedToolFormFactor(ToolType toolType)
        {
            // Every tool other than AmbientPipette8Channel is allowed. That tool fits only a
            // 96-position grid, as 8 by 12 or 12 by 8.
            return toolType != ToolType.AmbientPipette8Channel || ((RowCount == 12 && ColumnCount == 8) || (RowCount == 8 && ColumnCount == 12));
        }

        public void GetApproximateWellSize(float wallThickness, out float approximateSquareWellColumnSize, out float approximateSquareWellRowSize, out float approximateCircularWellDiameterSize)
        {
            // A negative wall would enlarge the sizes when it is subtracted at the end.
            if (wallThickness < 0)
                throw new ArgumentOutOfRangeException($"wallThickness was negative; value should be positive; value was {wallThickness} for microplate named '{Name}'");

            // Spans are divided by count minus one below, so one row or column would divide by
            // zero.
            if (RowCount <= 1 || ColumnCount <= 1)
                throw new ArgumentOutOfRangeException($"Microplate data has RowCount {RowCount} or ColumnCount {ColumnCount} that represents a single row or column  in Microplate Name '{Name}'; Unable to determine approximate well size values");

            // NaN in any coordinate marks an unset location, per the messages; left in, it would
            // make every result NaN.
            if (float.IsNaN(FirstRowLastWellLocation.XYZ.X) || float.IsNaN(FirstRowLastWellLocation.XYZ.Y) || float.IsNaN(FirstRowLastWellLocation.XYZ.Z))
                throw new ArgumentOutOfRangeException("Microplate location for FirstRowLastWellLocation was NOT specified in the Microplate Data CSV file location for Microplate named '" + Name + "'.");
            if (float.IsNaN(FirstWellLocation.XYZ.X) || float.IsNaN(FirstWellLocation.XYZ.Y) || float.IsNaN(FirstWellLocation.XYZ.Z))
                throw new ArgumentOutOfRangeException("Microplate location for FirstWellLocation was NOT specified in the Microplate Data CSV file location for Microplate named '" + Name + "'.");
            if (float.IsNaN(LastWellLocation.XYZ.X) || float.IsNaN(LastWellLocation.XYZ.Y) || float.IsNaN(LastWellLocation.XYZ.Z))
                throw new ArgumentOutOfRangeException("Microplate location for LastWellLocation was NOT specified in the Microplate Data CSV file location for Microplate named '" + Name + "'.");
            
            // Diagonal check to determine orientation
            var xChange = Math.Abs(FirstRowLastWellLocation.XYZ.X - FirstWellLocation.XYZ.X);
            // xChange and yChange describe a layout whose first row runs along X and which extends
            // along Y to the last well.
            var yChange = Math.Abs(LastWellLocation.XYZ.Y - FirstRowLastWellLocation.XYZ.Y);
            var legacyYChange = Math.Abs(FirstRowLastWellLocation.XYZ.Y - FirstWellLocation.XYZ.Y);
            var legacyXChange = Math.Abs(LastWellLocation.XYZ.X - FirstRowLastWellLocation.XYZ.X);

            // The default layout assumes the first row runs along Y and the plate extends along X
            // from the end of that row.
            var xDimension = legacyXChange;
            var yDimension = legacyYChange;

            //check if spiral orientation
            if (xChange > legacyXChange && yChange > legacyYChange)
            {
                xDimension = xChange;
                yDimension = yChange;
            }

            //determine # of bins for row and col dimensions
            float dimensionWithMoreBins;
            float dimensionWithLessBins;
            // The longer span always goes with the larger of RowCount and ColumnCount, and ties
            // give it to columns. Despite the names, dimensionWithMoreBins always ends up as the
            // row span and dimensionWithLessBins as the column span. Example: 8 rows and 12
            // columns with spans 99 and 63 give a column pitch of 99 / 11 = 9 and a row pitch of
            // 63 / 7 = 9.
            if (xDimension > yDimension)
            {
                if (RowCount > ColumnCount)
                {
                    dimensionWithMoreBins = xDimension;
                    dimensionWithLessBins = yDimension;
                }
                else
                {
                    dimensionWithMoreBins = yDimension;
                    dimensionWithLessBins = xDimension;
                }
            }
            else
            {
                if (RowCount > ColumnCount)
                {
                    dimensionWithMoreBins = yDimension;
                    dimensionWithLessBins = xDimension;
                }
                else
                {
                    dimensionWithMoreBins = xDimension;
                    dimensionWithLessBins = yDimension;
                }
            }

            // The spans run from well center to well center, so n wells cover n - 1 pitches.
            approximateSquareWellColumnSize = dimensionWithLessBins / (ColumnCount - 1);
            approximateSquareWellRowSize = dimensionWithMoreBins / (RowCount - 1);
            // The circle that fits a cell is bounded by the smaller pitch; in the example above
            // with a wall of 1, all three outputs become 8.
            approximateCircularWellDiameterSize = Math.Min(approximateSquareWellColumnSize, approximateSquareWellRowSize);

            //if the wall thickness is greater than zero then the approximately circular well diameter size should take into account the wall thickness that can be negotiated by the tool dispensed/retrieved liquids
            approximateCircularWellDiameterSize = approximateCircularWellDiameterSize - (float)wallThickness;
            // The results are not clamped, so a wall thicker than a pitch yields negative sizes.
            approximateSquareWellColumnSize = approximateSquareWellColumnSize - (float)wallThickness;
            approximateSquareWellRowSize = approximateSquareWellRowSize - (float)wallThickness;
        }

        public bool TryGetWellOrigin(string wellLabel, out Point3d origin)
        {
            // A null or blank label fails without searching.
            if (string.IsNullOrWhiteSpace(wellLabel))
            {
                origin = Point3d.Zero;
                return false;
            }

            // Matching is exact and case-sensitive and takes the first placement with that label;
            // a null WellPlacements counts as no match.
            var microplatePlacement = WellPlacements?.FirstOrDefault(x => x.Label == wellLabel);
            if (microplatePlacement != null)
            {
                // Only the placement's X and Y are returned, with Z set to 0, giving a position in
                // the plate plane.
                origin = new Point3d(microplatePlacement.Placement.XYZ.X, microplatePlacement.Placement.XYZ.Y, 0);
                return true;
            }
            origin = Point3d.Zero;
            return false;
        }


        #region Traversal List processing

        /// <summary>
        /// Returns the default well traversal list
        /// </summary>
        /// <returns></returns>
        /// <remarks>The well indexing approach uses array-index-based indexing so every well represented in the 
        /// microplate is derivable by using n*rows + n</remarks>
        public List<int> GetDefaultWellTraversalList()
        {
            // Returns the stored list itself, so changes made through the result also change
            // Wells.
            return Wells;
        }

        /// <summary>
        /// Returns the serpentine row well traversal list working in the rows as X dimension
        /// </summary>
        /// <returns></returns>
        /// <remarks>The well indexing approach uses array-index-based indexing so every well represented in the 
        /// microplate is derivable by using n*rows + n</remarks>
        public List<int> GetSerpentineRowWellTraversalList()
        {
            var defaultWellTraversalList = GetDefaultWellTraversalList();
            // With fewer than two rows there is no odd row to reverse, so Wells comes back as is,
            // in its own order.
            if (RowCount < 2)
                return defaultWellTraversalList;  
            var result = new List<int>(RowCount*ColumnCount);
            //fill initial result with initial order of wells
            var wellCount = 0;
            // Fills 0 to RowCount * ColumnCount - 1 in ascending order; the nested loops only fix
            // how many values are added.
            for (var i = 0; i < ColumnCount; i++)
            {
                for (var j = 0; j < RowCount; j++)
                {
                    result.Add(wellCount);
                    wellCount++;
                }
            }
            // Reverses each odd row (1, 3, ...) in place by swapping mirror positions up to the
            // row's middle. Example with 3 columns and 2 rows: [0,1,2,3,4,5] becomes
            // [0,1,2,5,4,3].
            for (var i = 1; i < RowCount; i = i + 2) //i is row 
            {
                // each odd row has order of well pickups to be reversed
                var rowStart = i * ColumnCount;
                var rowEnd = rowStart + ColumnCount - 1;
                // With an odd column count, the middle position swaps with itself.
                for (var j = rowStart; j <= rowStart + ((rowEnd - rowStart)/2); j++)
                {
                    var switchItem = rowStart + rowEnd - j;
                    var currentItem = result[j];
                    result[j] = result[switchItem];
                    result[switchItem] = currentItem;
                }
            }
            // Keeps only indices present in Wells. The order of Wells is ignored here, indices
            // outside the grid never appear, and duplicates in Wells are not repeated.
            result.RemoveAll(wellIndex => !defaultWellTraversalList.Contains(wellIndex));
            return result;
        }

        #endregion
    }
}
