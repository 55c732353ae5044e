/*
 * Holds the tool identification settings: how the tool signal is read, a no-tool signal threshold,
 * whether the tool type is locked after pickup, and the lists of tool types and individually
 * identified tools.
 */
using System.Collections.Generic;
using BioAssemblyBot.Core.Calibration.Identification;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    public sealed class ToolIdentificationCalibration
    {
        /// <summary>
        /// These field initializers are the defaults kept when a file omits an attribute:
        /// AnalogVoltage0To24, a threshold of 0.5, and no type locking.
        /// </summary>
        private ToolIdentificationTypeEnum _ToolIdentificationType = ToolIdentificationTypeEnum.AnalogVoltage0To24;
        private double _NoToolSignalThreshold = 0.5;
        private bool _LockToolTypeAfterPickUp = false;
        private List<ToolIdentification> _Tools;
        private List<ToolUniqueIdentification> _UniqueTools;

        public ToolIdentificationCalibration()
        {
            // Both lists start empty, so a file that lacks these elements still yields empty lists
            // rather than null.
            Tools = new List<ToolIdentification>();
            UniqueTools = new List<ToolUniqueIdentification>();
        }

        [XmlAttribute]
        public ToolIdentificationTypeEnum ToolIdentificationType {
            get { return _ToolIdentificationType; }
            set { _ToolIdentificationType = value; }
        }

        [XmlAttribute]
        public double NoToolSignalThreshold {
            get { return _NoToolSignalThreshold; }
            set { _NoToolSignalThreshold = value; }
        }

        [XmlAttribute]
        public bool LockToolTypeAfterPickUp {
            get { return _LockToolTypeAfterPickUp; }
            set { _LockToolTypeAfterPickUp = value; }
        }

        public List<ToolIdentification> Tools {
            get { return _Tools; }
            set { _Tools = value; }
        }

        public List<ToolUniqueIdentification> UniqueTools {
            get { return _UniqueTools; }
            set { _UniqueTools = value; }
        }
    }
}
