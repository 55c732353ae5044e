/*
 * Abstract base that gives each restriction calibration a RestrictionType, written as an XML
 * attribute and marked as a data member.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    [Serializable()]
    public abstract class BaseRestrictionCalibration : IBaseRestriction
    {
        [XmlAttribute()]
        [DataMember]
        public CalibrationRestrictionType RestrictionType { get; set; }
    }
}
