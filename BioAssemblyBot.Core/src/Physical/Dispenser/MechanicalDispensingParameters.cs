/*
 * Holds one set of five mechanical dispensing values, extend and retract lengths with their rates
 * plus a dispense rate, and tests whether a given set equals the stored one. Set checks every
 * value for NaN before storing any, then marks the object as set. IsMatch answers false until that
 * has happened, and Clear returns to the unset state with every value NaN.
 */
namespace BioAssemblyBot.Core.Physical.Dispenser
{
    using System;

    public sealed class MechanicalDispensingParameters
    {
        /// <summary>
        /// False until a successful Set and again after Clear; IsMatch relies on this flag rather
        /// than on the NaN values.
        /// </summary>
        private bool isSet;
        /// <summary>
        /// Every value starts as NaN, marking it as not yet supplied.
        /// </summary>
        private double extendRate = double.NaN;
        private double extend = double.NaN;
        private double dispenseRate = double.NaN;
        private double retractRate = double.NaN;
        private double retract = double.NaN;

        public MechanicalDispensingParameters()
        {
        }

        public double ExtendRate => this.extendRate;

        private void SetExtendRate(double a)
        {
            this.extendRate = a;
        }

        public double Extend => this.extend;

        private void SetExtend(double a)
        {
            this.extend = a;
        }

        public double DispenseRate => this.dispenseRate;

        private void SetDispenseRate(double a)
        {
            this.dispenseRate = a;
        }

        public double RetractRate => this.retractRate;

        private void SetRetractRate(double a)
        {
            this.retractRate = a;
        }

        public double Retract => this.retract;

        private void SetRetract(double a)
        {
            this.retract = a;
        }

        public void Set(
            double extend,
            double extendRate,
            double dispenseRate,
            double retract,
            double retractRate)
        {
            // All five checks run before any field is written, so a rejected call leaves the
            // earlier values and isSet unchanged.
            if (double.IsNaN(extendRate))
            {
                throw new ArgumentException("Extend Rate must be set.");
            }

            if (double.IsNaN(extend))
            {
                throw new ArgumentException("Extend must be set.");
            }

            if (double.IsNaN(dispenseRate))
            {
                throw new ArgumentException("Dispense Rate must be set.");
            }

            if (double.IsNaN(retractRate))
            {
                throw new ArgumentException("Retract Rate must be set.");
            }

            if (double.IsNaN(retract))
            {
                throw new ArgumentException("Retract must be set.");
            }

            this.SetExtendRate(extendRate);
            this.SetExtend(extend);
            this.SetDispenseRate(dispenseRate);
            this.SetRetractRate(retractRate);
            this.SetRetract(retract);
            this.isSet = true;
        }

        public bool IsMatch(
            double extend,
            double extendRate,
            double dispenseRate,
            double retract,
            double retractRate)
        {
            // An unset object never matches, whatever is passed in.
            if (!this.isSet)
            {
                return false;
            }

            // Values are compared with no tolerance: a stored Extend of 1.0 against 1.0000001
            // gives a difference above 0, so the result is false.
            if (Math.Abs(this.Extend - extend) > 0)
            {
                return false;
            }

            if (Math.Abs(this.ExtendRate - extendRate) > 0)
            {
                return false;
            }

            if (Math.Abs(this.DispenseRate - dispenseRate) > 0)
            {
                return false;
            }

            if (Math.Abs(this.Retract - retract) > 0)
            {
                return false;
            }

            return Math.Abs(this.RetractRate - retractRate) <= 0;
        }

        public void Clear()
        {
            // After this, IsMatch returns false until Set is called again.
            this.isSet = false;
            this.SetExtend(double.NaN);
            this.SetExtendRate(double.NaN);
            this.SetDispenseRate(double.NaN);
            this.SetRetract(double.NaN);
            this.SetRetractRate(double.NaN);
        }
    }
}
