/*
 * Carries three free-text fields describing the link: the current step, the system state and the
 * safety status. All start null, are never validated, and hold whatever text a caller assigns.
 */
namespace BioAssemblyBot.Core.LinkController
{
    public class LinkStatus
    {

        private string _stepDescription;

        private string _systemState;

        private string _safetyStatus;

        public LinkStatus()
        {

        }


        public string StepDescription
        {
            get { return this._stepDescription; }
            set { this._stepDescription = value; }
        }

        public string SystemState
        {
            get { return this._systemState; }
            set { this._systemState = value; }
        }

        public string SafetyStatus
        {
            get { return this._safetyStatus; }
            set { this._safetyStatus = value; }
        }
    }
}
