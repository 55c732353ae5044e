/*
 * Describes a well plate at a location: its column count, row count and barcode, on top of the
 * inherited location identifier and status. Unlike the other concrete events here, the class is
 * not sealed, so it can be extended. All values are set once through the constructor and
 * serialized. No check bounds the counts, so zero or negative sizes pass through.
 */
using System.Runtime.Serialization;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.SingleCell.EventArgs.Base;

namespace BioAssemblyBot.Core.Orchestration.SingleCell.EventArgs
{
    [DataContract]
    public class WellPlateIdentifierStatusEventArgs : LocationIdentifierBaseArgs
    {
        public WellPlateIdentifierStatusEventArgs(OrchestratalStatus baseState,
                                                    string locationIdentifier,
                                                    int numColumns,
                                                    int numRows,
                                                    string barcode)
            : base(baseState, locationIdentifier)
        {
            NumColumns = numColumns;
            NumRows = numRows;
            Barcode = barcode;
        }

        [DataMember]
        public int NumColumns { get; private set; }
        [DataMember]
        public int NumRows { get; private set; }
        [DataMember]
        public string Barcode { get; private set; }
    }    
}
