/*
 * Describes a printable material as a data contract: a Guid identity, display text, color,
 * viscosity, and a temperature-control mode with its temperature.
 */
using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core
{
    [DataContract]
    public class Material
    {
        public Material()
        {
            Name = String.Empty;
            Description = String.Empty;
            Id = Guid.NewGuid();
        }

        /// <summary>
        /// Unlike the parameterless constructor, this leaves Name and Description null; ToString
        /// still works because string concatenation treats null as empty, giving just the colon and
        /// space.
        /// </summary>
        public Material(Guid id)
        {
            Id = id;
        }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string Color { get; set; }


        [DataMember]
        public double Viscosity { get; set; }

        [DataMember]
        public TemperatureControlType TemperatureControl { get; set; }

        [DataMember]
        public double Temperature { get; set; }

        public override string ToString()
        {
            return Name + ": " + Description;
        }

    }
}
