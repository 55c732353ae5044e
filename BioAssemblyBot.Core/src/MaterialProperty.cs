/*
 * Groups the settings for printing one material, serialized as a data contract around a Material.
 * These cover two pressures, line size, speed and acceleration, delays, retract and extend moves,
 * dispense rate and UV light settings. The Needs* members turn the numbers into yes/no checks,
 * treating a positive value as enabled. ToString builds a short label from the same checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using log4net;

namespace BioAssemblyBot.Core
{
    [DataContract]
    public class MaterialProperty
    {
        private static ILog _log = LogManager.GetLogger(typeof(MaterialProperty));

        public enum UvLightSourceTypes
        {
            OmniCure,
            RingLight
        }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public Material Material { get; set; }

        [DataMember]
        public double Pressure { get; set; }

        [DataMember]
        public double SecondaryPressure { get; set; }

        /// <summary>
        /// Both temperature checks are false when Material is null, as it is after the Guid
        /// constructor.
        /// </summary>
        public bool NeedsCooling => Material?.TemperatureControl == TemperatureControlType.Cooled;

        public bool NeedsHeating => Material?.TemperatureControl == TemperatureControlType.Heated;

        [DataMember]
        public double LightIrradiance { get; set; }

        [DataMember]
        public double PrintALayerCureALayerLightIrradiance { get; set; }

        [DataMember]
        public double LightWavelength { get; set; }

        [DataMember]
        public BetweenLayersMethod BetweenLayers { get; set; }

        [DataMember]
        public double PauseBetweenLayersDuration { get; set; }

        [DataMember]
        public PrintPneumaticControlMethod PrintPneumaticControl { get; set; }

        [DataMember]
        public double DualDispenseDelay { get; set; }

        [DataMember]
        public double FocusingLensDiameter { get; set; }

        [DataMember]
        public int LightHeadArmPosition { get; set; }

        [DataMember]
        public int PrintALayerCureEveryNthLayerStep { get; set; } = 1;

        /// <summary>
        /// A public field rather than a property; the copy constructor still copies it because it
        /// walks fields, and DataMember serializes fields too.
        /// </summary>
        [DataMember]
        public UvLightSourceTypes UvLightSource;

        [DataMember]
        public double CureVelocityMmPerSec { get; set; } = 11;

        public bool NeedsLightIrradiance => LightIrradiance > 0;

        public bool NeedsPrintALayerCureALayerLightIrradiance => PrintALayerCureALayerLightIrradiance > 0;

        /// <summary>
        /// Requires at least one irradiance above zero and an exact double match. For example,
        /// LightIrradiance 0, PrintALayerCureALayerLightIrradiance 5 and LightWavelength 365 give
        /// true for 365 but false for 365.0001.
        /// </summary>
        public bool NeedsLightWavelength(double wavelength)
        {
            return (NeedsLightIrradiance || NeedsPrintALayerCureALayerLightIrradiance) && wavelength == LightWavelength;
        }

        /// <summary>
        /// Both pressures must be positive; a SecondaryPressure set while Pressure is 0 does not
        /// count, and ToString then shows no pressure at all.
        /// </summary>
        public bool NeedsDualDispense => Pressure > 0 && SecondaryPressure > 0;

        public bool NeedsDualDispenseDelay => 0 < DualDispenseDelay;

        [DataMember]
        public double LineWidth { get; set; }

        [DataMember]
        public double LineHeight { get; set; }

        [DataMember]
        public double Speed { get; set; }

        [DataMember]
        public double Acceleration { get; set; }

        [DataMember]
        public double StartDelay { get; set; }

        [DataMember]
        public double EndDelay { get; set; }

        [DataMember]
        public int TestingState { get; set; }

        [DataMember]
        public double RetractLength { get; set; }

        [DataMember]
        public double RetractRate { get; set; }

        [DataMember]
        public double ExtendLength { get; set; }

        [DataMember]
        public double ExtendRate { get; set; }

        [DataMember]
        public double DispenseRate { get; set; }

        [DataMember]
        public double EarlyRetractLength { get; set; }

        /// <summary>
        /// Copies every field found by reflection, including the compiler-generated backing fields
        /// of the auto-properties, the UvLightSource field and the static log field. Reference
        /// fields are assigned, not cloned, so the copy shares the same Material instance as rhs.
        /// </summary>
        public MaterialProperty(MaterialProperty rhs)
        {
            foreach (FieldInfo field in rhs.GetType().GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                GetType().GetField(field.Name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).SetValue(this, field.GetValue(rhs));
            }
        }

        /// <summary>
        /// Gives this object a fresh Material with its own new Guid, but leaves this object's Id as
        /// Guid.Empty.
        /// </summary>
        public MaterialProperty()
        {
            Material = new Material();
        }

        public MaterialProperty(Guid id)
        {
            Id = id;
        }

        /// <summary>
        /// Builds a label of parts joined by two spaces, each added only when its check passes. For
        /// example, "Gel", 0.4 by 0.2, Pressure 20, SecondaryPressure 0 and Speed 10 give "Gel
        /// 0.4x0.2 mm  20 psi  10 mm/sec". The wavelength appears only for LightIrradiance, not for
        /// the layer-cure irradiance.
        /// </summary>
        public override string ToString()
        {
            try
            {
                List<string> values = new List<string>() { Material.Name };
                if (LineWidth > 0 && LineHeight > 0)
                {
                    values.Add($"{LineWidth}x{LineHeight} mm");
                }

                if (NeedsDualDispense)
                {
                    values.Add($"{Pressure}/{SecondaryPressure} psi");
                }
                else if (Pressure > 0)
                {
                    values.Add($"{Pressure} psi");
                }

                if (Speed > 0)
                {
                    values.Add($"{Speed} mm/sec");
                }

                if (NeedsCooling)
                {
                    values.Add($"{Material.Temperature}C");
                }

                if (NeedsHeating)
                {
                    values.Add($"{Material.Temperature}C");
                }

                if (NeedsLightIrradiance)
                {
                    values.Add($"{LightWavelength} nm");
                }

                return String.Join("  ", values);
            }
            catch
            {
                // Any exception lands here, such as the NullReferenceException from Material.Name
                // when Material is null. It is traced, breaks into an attached debugger, and falls
                // back to the object.ToString type name.
                System.Diagnostics.Trace.WriteLine("Failure in ToString");
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
                return base.ToString();
            }
        }

    }
}
