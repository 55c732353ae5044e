using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BioAssemblyBot.Core.Containers.SingleCell
{
    /// <summary>
    /// Single-cell helpers on the containers.
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// The offset id a way point holds before its micrometer offset is measured.
        /// </summary>
        public static readonly string UninitializedNullReference = Guid.Empty.ToString();

        private static readonly ConditionalWeakTable<Microplate, Dictionary<int, bool>> _wellsForUse = new ConditionalWeakTable<Microplate, Dictionary<int, bool>>();

        /// <summary>
        /// Column by column, down one column and up the next.
        /// </summary>
        public static List<int> GetTravelingWellTraversalList(this Microplate microplate)
        {
            var result = new List<int>(microplate.RowCount * microplate.ColumnCount);
            for (var column = 0; column < microplate.ColumnCount; column++)
            {
                for (var i = 0; i < microplate.RowCount; i++)
                {
                    var row = column % 2 == 0 ? i : microplate.RowCount - 1 - i;
                    result.Add(row * microplate.ColumnCount + column);
                }
            }
            return result;
        }

        public static void MarkWellForUseAsGood(this Microplate microplate, Guid wellUuid, int row, int column)
        {
            _wellsForUse.GetOrCreateValue(microplate)[row * microplate.ColumnCount + column] = true;
        }

        public static void MarkWellForUseAsBad(this Microplate microplate, Guid wellUuid, int row, int column)
        {
            _wellsForUse.GetOrCreateValue(microplate)[row * microplate.ColumnCount + column] = false;
        }
    }
}
