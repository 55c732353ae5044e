/*
 * Serializable setting for one air line: a fixed line number and status flag, plus a pressure that
 * stays writable.
 */
namespace BioAssemblyBot.Core.Pressure
{
    using System.Runtime.Serialization;

    [DataContract]
    public class AirLineSetting
    {
        [DataMember]
        public readonly int AirLine;
        [DataMember]
        public readonly bool Status;
        [DataMember]
        public double Pressure;

        /// <summary>
        /// A direct cast, so an integer with no matching enum member gives an unnamed value rather
        /// than an error.
        /// </summary>
        public AirLineType AirLineType => (AirLineType)AirLine;

        public AirLineSetting(int airLine, bool status, double pressure)
        {
            this.AirLine = airLine;
            this.Status = status;
            this.Pressure = pressure;
        }
    }
}
