using System;

namespace BioAssemblyBot.Core.Gpio
{
    /// <summary>
    /// Event args used to notify third parties that a particular state
    /// has occurred.
    /// </summary>
    public class DiscreteValueChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Create an object
        /// </summary>
        public DiscreteValueChangedEventArgs()
        {
        }

        /// <summary>
        /// Create an object with defined values.
        /// </summary>
        /// <param name="bit">The bit number.</param>
        /// <param name="state">The state.</param>
        public DiscreteValueChangedEventArgs(int bit, bool state)
        {
            // Bit and State are public fields, so they can be changed after construction. The
            // parameterless constructor leaves them at 0 and false.
            Bit = bit;
            this.State = state;
        }

        /// <summary>
        /// Gets the state
        /// </summary>
        public bool State;

        /// <summary>
        /// Gets the Bit.
        /// </summary>
        public int Bit;
    }
}
