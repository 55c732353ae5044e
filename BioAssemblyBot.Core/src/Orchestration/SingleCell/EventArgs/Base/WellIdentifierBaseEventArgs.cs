/*
 * Extends the location-identifier base with a column and a row, so derived events name a single
 * well within a location; all three values are fixed at construction and serialized.
 */
using System.Runtime.Serialization;
using BioAssemblyBot.Core.Orchestration.Components;

namespace BioAssemblyBot.Core.Orchestration.SingleCell.EventArgs.Base
{
    [DataContract]
    public abstract class WellIdentifierBaseEventArgs : LocationIdentifierBaseArgs
    {
        public WellIdentifierBaseEventArgs(OrchestratalStatus baseState,
            string locationIdentifier,
            int column,
            int row)
            : base(baseState, locationIdentifier)
        {
            Column = column;
            Row = row;
        }

        [DataMember]
        public int Column { get; private set; }
        [DataMember]
        public int Row { get; private set; }
    }    
}
