/*
 * Base event data for robot controller status updates: the time passed to the constructor is
 * stored through a private setter and exposed read-only through When.
 */
using System;

namespace BioAssemblyBot.Core.RobotController
{
    public class RobotControllerStatusUpdateEventArgs
    {
        DateTime whenValue;
        public RobotControllerStatusUpdateEventArgs(DateTime when)
        {
            this.SetWhen(when);
        }

        public DateTime When
        {
            get
            {
                return this.whenValue;
            }
        }
        void SetWhen(DateTime value)
        {
            this.whenValue = value;
        }

    }
}
