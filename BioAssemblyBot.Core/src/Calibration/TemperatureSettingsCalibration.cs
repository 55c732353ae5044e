/*
 * Collects the temperature settings: a flag to continue automatically, a preparation timeout in
 * minutes, and lists of PID mode settings keyed by tool type, stage type and media container type.
 */
using BioAssemblyBot.Core.Temperature;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public sealed class TemperatureSettingsCalibration
    {
        public TemperatureSettingsCalibration()
        {
        }

        [System.Runtime.Serialization.DataMember]
        [XmlAttribute]
        public bool AutomaticallyContinueWhenTemperaturesHit;

        [System.Runtime.Serialization.DataMember]
        [XmlAttribute]
        public int MaximumPrepareTemperatureTimeoutInMinutes { get; set; }

        /// <summary>
        /// The three lists have no DataMember attribute, so only XmlSerializer carries them. The
        /// constructor leaves all three null until they are assigned or deserialized.
        /// </summary>
        [XmlArray("TemperatureToolTypeSettings")]
        public List<TemperatureToolTypeSetting> TemperatureToolTypeSettings { get; set; }

        [XmlArray("TemperatureStageTypeSettings")]
        public List<TemperatureStageTypeSetting> TemperatureStageTypeSettings { get; set; }

        [XmlArray("TemperatureMediaContainerTypeSettings")]
        public List<TemperatureMediaContainerTypeSetting> TemperatureMediaContainerTypeSettings { get; set; }
    }
}
