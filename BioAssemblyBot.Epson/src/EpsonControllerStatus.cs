/*
 * Holds one snapshot of an Epson controller's mode and state flags plus an error code, readable by
 * anyone but settable only through internal setters, so only code in this assembly can fill it in.
 * Equals and GetHashCode both work by reflecting over every public property, so two snapshots with
 * the same values compare equal and hash alike, and ToString prints all twelve values on one line.
 */
using System;
using System.Reflection;
using System.Text;
using System.Linq;

namespace BioAssemblyBot.Epson
{

    /// <summary>
    /// Every property starts at false or 0, so a fresh instance equals any other snapshot that has
    /// never been set.
    /// </summary>
    public class EpsonControllerStatus
    {

        bool test = false;
        public bool Test
        {
            get { return test; }
        }
        /// <summary>
        /// Each flag pairs a public read-only getter with an internal setter, which keeps the
        /// snapshot read-only outside the assembly.
        /// </summary>
        internal void SetTest(bool val) { test = val; }


        bool teach = false;
        public bool Teach
        {
            get { return teach; }
        }
        internal void SetTeach(bool val) { teach = val; }

        bool auto = false;
        public bool Auto
        {
            get { return auto; }
        }
        internal void SetAuto(bool val) { auto = val; }


        bool warning = false;
        public bool Warning
        {
            get { return warning; }
        }
        internal void SetWarning(bool val) { warning = val; }

        bool serror = false;
        public bool SError
        {
            get { return serror; }
        }
        internal void SetSError(bool val) { serror = val; }


        bool safeguard = false;
        public bool Safeguard
        {
            get { return safeguard; }
        }
        internal void SetSafeguard(bool val) { safeguard = val; }


        bool estop = false;
        public bool EStop
        {
            get { return estop; }
        }
        internal void SetEStop(bool val) { estop = val; }


        bool error = false;
        public bool Error
        {
            get { return error; }
        }
        internal void SetError(bool val) { error = val; }


        bool pause = false;
        public bool Paused
        {
            get { return pause; }
        }
        internal void SetPaused(bool val) { pause = val; }


        bool running = false;
        public bool Running
        {
            get { return running; }
        }
        internal void SetRunning(bool val) { running = val; }


        bool ready = false;
        public bool Ready
        {
            get { return ready; }
        }
        internal void SetReady(bool val) { ready = val; }


        int errorCode = 0;
        public int ErrorCode
        {
            get { return errorCode; }
        }
        internal void SetErrorCode(int val) { errorCode = val; }

        public override int GetHashCode()
        {
            // Starts from the FNV offset basis and folds in each property value, reading the same
            // properties Equals compares so equal objects get equal hashes.
            int hash = unchecked((int)2166136261);
            foreach (var pi in this.GetType().GetProperties())
            {
                if (pi.GetValue(this) != null)
                {
                    // Multiplication binds tighter than XOR, so the running hash is multiplied by
                    // the FNV prime before the value's hash is mixed in; a bool adds 1 or 0 and
                    // ErrorCode adds its own value.
                    hash = hash * 16777619 ^ pi.GetValue(this).GetHashCode();
                }
            }
            return hash;
        }
        /// <summary>
        /// Checks equality of two Epson Controller Statuses.
        /// </summary>
        public override bool Equals(object rhs)
        {
            if (rhs == null)
            {
                return false;
            }
            // Requiring the exact same runtime type means a subclass instance never equals a base
            // instance, even with identical values.
            if (this.GetType() != rhs.GetType())
            {
                return false;
            }
            if (System.Object.ReferenceEquals(rhs, this))
            {
                return true;
            }
            var propertyInfoList = (rhs as EpsonControllerStatus).GetType().GetProperties();
            for (int i = 0; i < propertyInfoList.Length; i++)
            {
                // Looks up the matching property by name on this object; the type check above
                // guarantees it exists.
                var lhsI = this.GetType().GetProperties().FirstOrDefault(pi => pi.Name == propertyInfoList[i].Name).GetValue(this);
                var rhsI = propertyInfoList[i].GetValue(rhs);
                // The values are boxed bools and ints, so Equals compares by value; for example,
                // ErrorCode 5 against 5 matches, while 5 against 0 returns false.
                if (!lhsI.Equals(rhsI))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Displays Epson Controller Status values.
        /// </summary>
        /// <returns>a string representation of the class</returns>
        public override String ToString()
        {
            var msg = new StringBuilder("EpsonControllerStatus: ");
            // All values are formatted with default ToString, so bools appear as True or False, as
            // in "Test_False, ... ErrorCode_0".
            msg.Append(String.Format(
                "Test_{0}, Teach_{1}, Auto_{2}, Ready_{3}, Running_{4}, Paused_{5}, EStop_{6}, Safeguard_{7}, Error_{8}, SError_{9}, Warning_{10}, ErrorCode_{11}",
                Test, Teach, Auto, Ready, Running, Paused, EStop, Safeguard, Error, SError, Warning, ErrorCode));

            return msg.ToString();
        }
    }
}
