/*
 * Holds seven adjustable offsets (pressure, vacuum, Z, speed, acceleration, start delay and end
 * delay) for data-contract serialization and change notification. Each setter compares the new
 * value with its backing field and raises PropertyChanged only when the value differs, passing its
 * own name through NotifyPropertyChanged. ToString builds a one-line summary from some of the
 * values. The class is marked Obsolete, so references to it are flagged as obsolete.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core
{
    /// <summary>
    /// With DataContract, only the members tagged DataMember are serialized; the backing fields and
    /// the event are not.
    /// </summary>
    [DataContract]
    [Obsolete]
    public class Offsets : INotifyPropertyChanged
    {
        private double _accelerationOffset;

        private double _endDelay;

        private double _pressureOffset;

        private double _speedOffset;

        private double _startDelay;

        private double _vacuumOffset;

        private double _zOffset;

        [DataMember] public double Pressure
        {
            get => _pressureOffset;
            set
            {
                // This is an exact double comparison, so assigning the same value raises no event.
                // Assigning NaN always raises one, because NaN never equals itself.
                if (value == _pressureOffset)
                    return;
                _pressureOffset = value;
                NotifyPropertyChanged();
            }
        }

        [DataMember] public double Vacuum
        {
            get => _vacuumOffset;
            set
            {
                if (value == _vacuumOffset)
                    return;
                _vacuumOffset = value;
                NotifyPropertyChanged();
            }
        }

        [DataMember] public double Z
        {
            get => _zOffset;
            set
            {
                if (value == _zOffset)
                    return;
                _zOffset = value;
                NotifyPropertyChanged();
            }
        }

        [DataMember] public double Speed
        {
            get => _speedOffset;
            set
            {
                if (value == _speedOffset)
                    return;
                _speedOffset = value;
                NotifyPropertyChanged();
            }
        }

        [DataMember] public double Acceleration
        {
            get => _accelerationOffset;
            set
            {
                if (value == _accelerationOffset)
                    return;
                _accelerationOffset = value;
                NotifyPropertyChanged();
            }
        }

        [DataMember] public double StartDelay
        {
            get => _startDelay;
            set
            {
                if (value == _startDelay)
                    return;
                _startDelay = value;
                NotifyPropertyChanged();
            }
        }

        [DataMember] public double EndDelay
        {
            get => _endDelay;
            set
            {
                if (value == _endDelay)
                    return;
                _endDelay = value;
                NotifyPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling setter's name, so a call from the Pressure setter
        /// reports "Pressure". The null-conditional Invoke does nothing when no handler is
        /// attached.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public override string ToString()
        {
            // Z is printed straight from its field and the other values through their getters;
            // Vacuum is not included.
            return $@"z:{_zOffset}  P: {Pressure} V:{Speed} A:{Acceleration} Start:{StartDelay} End:{EndDelay}";
        }
    }
}
