using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
    public abstract class LX500Command
    {
        #region Public Constructors

        protected LX500Command()
        {
        }

        #endregion Public Constructors

        #region Public Fields

        /// <summary>
        /// A public delegate field rather than an event, so any holder can replace or invoke it.
        /// </summary>
        public EventHandler<bool> LightControllerError;

        #endregion Public Fields

        #region Fields

        private string _commandString;

        #endregion Fields

        #region Constants

        /// <summary>
        /// Compared against device replies to detect an error response.
        /// </summary>
        public const string Error = "Err";

        #endregion Constants

        #region Protected Fields

        protected Regex ResponseRegex;

        #endregion Protected Fields

        #region Methods

        public abstract bool HandleResponse(object sender, LX500ReturnValueEventArgs args);

        protected static bool ParseMatch(Match match, string name, out int outVal)
        {
            outVal = 0;

            // An absent or empty group counts as a parse failure with outVal left at 0.
            // float.TryParse uses the invariant culture.
            return !string.IsNullOrEmpty(match.Groups[name].Value) && int.TryParse(match.Groups[name].Value, out outVal);
        }

        protected static bool ParseMatch(Match match, string name, out float outVal)
        {
            outVal = 0;

            return !string.IsNullOrEmpty(match.Groups[name].Value) && float.TryParse(match.Groups[name].Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out outVal);
        }

        protected static bool ParseMatch(Match match, string name, out bool outVal)
        {
            outVal = false;

            int i;
            if (string.IsNullOrEmpty(match.Groups[name].Value) || !int.TryParse(match.Groups[name].Value, out i))
            { return false; }

            // Any nonzero integer reads as true, so "2" parses as true.
            outVal = i != 0;
            return true;
        }

        #endregion Methods

        #region Instance Properties

        public string CommandString
        {
            get
            {
                return _commandString;
            }

            protected set
            {
                _commandString = value;
            }
        }

        /// <summary>
        /// The prefix used in the command string and response pattern; subclasses set it. Base
        /// constructors run before any derived field setup, so the value should come from a
        /// constant expression.
        /// </summary>
        protected abstract string Command { get; }

        #endregion Instance Properties
    }

    public sealed class LX500CommandAttribute : Attribute
    {
        #region Fields

        private string _command;

        private string _response;

        #endregion Fields

        #region Instance Properties

        public string Command
        {
            get
            {
                return _command;
            }
            set
            {
                _command = value;
            }
        }

        public string Response
        {
            get
            {
                return _response;
            }
            set
            {
                _response = value;
            }
        }

        #endregion Instance Properties
    }
}
