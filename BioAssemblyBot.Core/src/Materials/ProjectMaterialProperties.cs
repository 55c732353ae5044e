/*
 * Holds a project's overrides for one material: names, the storage bay it sits in, whether it is
 * in use, and pressure, temperature, speed, acceleration and start-delay values with allowed
 * limits. It is a data contract, and KnownType registers StorageBay with the serializer for the
 * Bay member.
 */
using System;
using System.Runtime.Serialization;
using BioAssemblyBot.Core.Physical;

namespace BioAssemblyBot.Core.Materials
{
    [DataContract]
    [KnownType(typeof(StorageBay))]
    public class ProjectMaterialProperties
    {
        /// <summary>
        /// Most numeric settings start as NaN to mean not set. NaN fails every comparison, so a
        /// check like Speed &gt; 0 stays false until a value is assigned; double.IsNaN is the test
        /// for unset. PressureMinimumAllowed, PressureMaximumAllowed and IsInUse are not assigned
        /// here and stay 0 and false.
        /// </summary>
        public ProjectMaterialProperties()
        {
            ProjectId = Guid.Empty;
            MaterialId = Guid.Empty;
            Bay = null;
            ShortName = string.Empty;
            LongName = string.Empty;
            PrimaryPressure = Double.NaN;
            SecondaryPressure = Double.NaN;
            Temperature = Double.NaN;
            SpeedMinimumAllowed = Double.NaN;
            SpeedMaximumAllowed = Double.NaN;
            Speed = Double.NaN;
            AccelerationMinimumAllowed = Double.NaN;
            AccelerationMaximumAllowed = Double.NaN;
            Acceleration = Double.NaN;
            StartDelay = Double.NaN;
        }

        [DataMember]
        public Guid ProjectId { get; set; }

        [DataMember]
        public Guid MaterialId { get; set; }

        [DataMember]
        public StorageBay Bay { get; set; }

        [DataMember]
        public bool IsInUse { get; set; }

        [DataMember]
        public string ShortName { get; set; }

        [DataMember]
        public string LongName { get; set; }

        [DataMember]
        public double PressureMinimumAllowed { get; set; }

        [DataMember]
        public double PressureMaximumAllowed { get; set; }

        [DataMember]
        public double PrimaryPressure { get; set; }

        [DataMember]
        public double SecondaryPressure { get; set; }

        /// <summary>
        /// Nullable, unlike the other limits, so a missing temperature limit is null rather than
        /// NaN.
        /// </summary>
        [DataMember]
        public double? TemperatureMinimumAllowed { get; set; }

        [DataMember]
        public double? TemperatureMaximumAllowed { get; set; }

        [DataMember]
        public double Temperature { get; set; }

        [DataMember]
        public double SpeedMinimumAllowed { get; set; }

        [DataMember]
        public double SpeedMaximumAllowed { get; set; }

        [DataMember]
        public double Speed { get; set; }

        [DataMember]
        public double AccelerationMinimumAllowed { get; set; }

        [DataMember]
        public double AccelerationMaximumAllowed { get; set; }

        [DataMember]
        public double Acceleration { get; set; }

        [DataMember]
        public double StartDelay { get; set; }
    }
}
