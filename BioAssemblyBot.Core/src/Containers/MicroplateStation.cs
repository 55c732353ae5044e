using CALBETOR.Core.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BioAssemblyBot.Core.Containers
{
    /// <summary>
    /// Holds one stack of microplates as a stack of string identifiers, topmost plate first. All
    /// reads and writes of the stack go through _lock, and the other settings are plain fields with
    /// no locking.
    /// </summary>
    public sealed class MicroplateStation
    {
        #region Constants

        public const double MICROPLATE_STATION_LENGTH_DEFAULT = 133.76;
        public const double MICROPLATE_STATION_WIDTH_DEFAULT = 90.48;
        public const double MICROPLATE_STATION_HEIGHT_DEFAULT = 34;

        #endregion

        #region Fields

        private int _resetMicroplateCount;
        private int _maxMicroplateCount;
        private string _microplateName;
        private string _name = string.Empty;
        private SixAxisPoint _firstMicroplateGripperLocation = new SixAxisPoint(new Point3d(0, 0, 0), new PointUVW(0, 0, 0));
        /// <summary>
        /// Length, width and height are readonly and always equal the defaults, because no setter
        /// or constructor changes them.
        /// </summary>
        private readonly double _length = MICROPLATE_STATION_LENGTH_DEFAULT;
        private readonly double _width = MICROPLATE_STATION_WIDTH_DEFAULT;
        private readonly double _height = MICROPLATE_STATION_HEIGHT_DEFAULT;
        /// <summary>
        /// Position of the gripper over the pick-and-place base that clears the station. The
        /// default is 28 and it can be set freely.
        /// </summary>
        private double _pickAndPlaceGripperPositionToLeaveStation = 28;
        private Stack<string> _microplateIdentifiers = new Stack<string>();
        private object _lock = new object();

        #endregion

        #region Constructors

        public MicroplateStation()
        {
        }

        #endregion

        #region Properties

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public SixAxisPoint FirstMicroplateGripperLocation
        {
            get { return _firstMicroplateGripperLocation; }
            set { _firstMicroplateGripperLocation = value; }
        }

        public int ResetMicroplateCount
        {
            get { return _resetMicroplateCount; }
            set { _resetMicroplateCount = value; }
        }

        public double Length
        {
            get { return _length; }
        }

        public double Width
        {
            get { return _width; }
        }

        public double Height
        {
            get { return _height; }
        }

        /// <summary>
        /// The position to which the gripper has to move over the pick-n-place robot base in order to allow
        /// the tissue bonding tool to come into the workstation without colliding with anything, and to also
        /// allow an operator to get to the microplate station.
        /// </summary>
        public double PickAndPlaceGripperPositionToLeaveStation
        {
            get { return _pickAndPlaceGripperPositionToLeaveStation; }
            set { _pickAndPlaceGripperPositionToLeaveStation = value; }
        }

        public int MicroplateCount
        {
            get
            {
                lock (_lock)
                {
                    return _microplateIdentifiers.Count;
                }
            }
        }

        public int MaxMicroplateCount
        {
            get { return _maxMicroplateCount; }
            set { _maxMicroplateCount = value; }
        }

        public string MicroplateName
        {
            get { return _microplateName; }
            set { _microplateName = value; }
        }

        /// <summary>
        /// The type follows only from ResetMicroplateCount: zero means Output, a positive count
        /// means Input, and a negative count means Unknown.
        /// </summary>
        public MicroplateStationType MicroplateStationType
        {
            get
            {
                if (ResetMicroplateCount == 0)
                {
                    return MicroplateStationType.Output;
                }

                if (ResetMicroplateCount > 0)
                {
                    return MicroplateStationType.Input;
                }

                // There is no valid type yet.
                return MicroplateStationType.Unknown;
            }
        }

        public List<string> MicroplateInstances
        {
            get
            {
                lock (_lock)
                {
                    // Returns a copy, which gets topmost identifier first.
                    return _microplateIdentifiers.ToList();
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// True when the stack holds a microplate with this identifier.
        /// </summary>
        public bool HasMicroplate(string identifier)
        {
            return MicroplateInstances.Contains(identifier);
        }

        /// <summary>
        /// Refills the stack. An Input station gets ResetMicroplateCount fresh numeric identifiers,
        /// and any other type is left empty. firstIdentifier is advanced past the numbers used, so
        /// calling this on several stations in turn gives identifiers that never repeat.
        /// </summary>
        public void ResetMicroplateInstances(ref int firstIdentifier)
        {
            lock (_lock)
            {
                // Clear any microplates that may be here already.
                _microplateIdentifiers.Clear();

                // Populate microplates
                if (MicroplateStationType == MicroplateStationType.Input)
                {
                    var identifiers = new List<string>();
                    for (int i = 0; i < ResetMicroplateCount; ++i)
                    {
                        identifiers.Add(firstIdentifier.ToString());
                        ++firstIdentifier;
                    }

                    // The list is reversed before pushing so the lowest number ends up on top.
                    // With firstIdentifier 5 and a count of 3, the stack reads 5, 6, 7 from the
                    // top and firstIdentifier returns as 8.
                    identifiers.Reverse();
                    foreach (string identifier in identifiers)
                    {
                        _microplateIdentifiers.Push(identifier);
                    }
                }
            }
        }

        /// <summary>
        /// Pushes a microplate onto the microplate station.
        /// </summary>
        /// <param name="identifier">A generated unique identifier that can later be used to return this microplate back to where it
        /// came from.</param>
        /// <returns>True is the push was success, or false if the push couldn't be performed.</returns>
        public bool PushMicroplate(string identifier)
        {
            lock (_lock)
            {
                // Refuses the push once the stack holds MaxMicroplateCount plates. With a maximum
                // of zero or less, every push fails. Duplicate identifiers are not checked.
                if (_microplateIdentifiers.Count >= MaxMicroplateCount)
                {
                    return false;
                }

                _microplateIdentifiers.Push(identifier);
                return true;
            }
        }

        /// <summary>
        /// Pops the top most microplate from the stack.
        /// </summary>
        /// <param name="actualIdentifier">The actual identifier of the microplate popped.</param>
        /// <returns>True is the pop was success, or false if the pop couldn't be performed (e.g. there was
        /// no microplate to remove).</returns>
        public bool PopMicroplate(out string actualIdentifier)
        {
            lock (_lock)
            {
                // Set before the empty check so the out value is null whenever the method returns
                // false.
                actualIdentifier = null;

                if (!_microplateIdentifiers.Any())
                {
                    return false;
                }

                actualIdentifier = _microplateIdentifiers.Pop();
                return true;
            }
        }

        /// <summary>
        /// Peeks the top most microplate from the stack.
        /// </summary>
        /// <param name="actualIdentifier">The actual identifier of the microplate peeked.</param>
        /// <returns>True is the peek was success, or false if the peek couldn't be performed (e.g. there was
        /// no microplate to remove).</returns>
        public bool PeekMicroplate(out string actualIdentifier)
        {
            lock (_lock)
            {
                actualIdentifier = null;

                if (!_microplateIdentifiers.Any())
                {
                    return false;
                }

                actualIdentifier = _microplateIdentifiers.Peek();
                return true;
            }
        }

        /// <summary>
        /// Gets the microplates above a microplate if it exists (useful for removal or rearanging to get to the one below.)
        /// </summary>
        /// <param name="identifier">The identifer to search for as having microplates above it.</param>
        /// <param name="identifiersAbove">The microplate identifiers above the provided one, or empty list otherwise.</param>
        /// <returns>True if the there are microplates above the provided one (if it exists), otherwise false.</returns>
        public bool GetPeekAboveMicroplates(string identifier, out List<string> identifiersAbove)
        {
            lock (_lock)
            {
                identifiersAbove = new List<string>();
                bool foundIdentifier = false;
                // A Stack enumerates from the top, so the plates collected before the match are
                // exactly the ones sitting above it, topmost first.
                foreach (string microplate in _microplateIdentifiers)
                {
                    if (String.Compare(microplate, identifier) == 0)
                    {
                        foundIdentifier = true;
                        break;
                    }
                    else
                    {
                        identifiersAbove.Add(microplate);
                    }
                }

                // If the identifier is not present, the caller gets an empty list and not the
                // whole stack.
                if (!foundIdentifier)
                {
                    identifiersAbove.Clear();
                }

                return foundIdentifier;
            }
        }

        /// <summary>
        /// Pops the top most microplate from the stack.
        /// </summary>
        /// <param name="optionalDesiredIdentifier">Optional value to provide.  If not null or empty string, ensures that identifier provided is the one removed from the stack.</param>
        /// <param name="actualIdentifier">The actual identifier of the microplate popped.</param>
        /// <returns>True is the pop was success, or false if the pop couldn't be performed (e.g. there was
        /// no microplate to remove).</returns>
        public bool PopMicroplate(string optionalDesiredIdentifier, out string actualIdentifier)
        {
            // When the top plate does not match the desired identifier, the method returns false
            // but actualIdentifier still holds the top plate's identifier, and nothing is popped.
            actualIdentifier = null;
            lock (_lock)
            {
                if (!_microplateIdentifiers.Any())
                {
                    return false;
                }

                actualIdentifier = _microplateIdentifiers.Peek();

                // A null or empty desired identifier means any top plate is accepted.
                if (!string.IsNullOrEmpty(optionalDesiredIdentifier) &&
                    String.Compare(optionalDesiredIdentifier, actualIdentifier) != 0)
                {
                    return false;
                }

                actualIdentifier = _microplateIdentifiers.Pop();
                return true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether a reset will be required to use an alternative definition for
        /// this microplate station.
        /// </summary>
        /// <param name="updatedMicroplateStation">The alternative definition for this station.</param>
        /// <returns>True if a reset is required to load the information into this microplate station.</returns>
        public bool IsResetRequiredToUpdate(MicroplateStation updatedMicroplateStation)
        {
            if (updatedMicroplateStation == null)
            {
                throw new ArgumentNullException("updatedMicroplateStation was null.");
            }

            if (updatedMicroplateStation.Name != this.Name)
            {
                return true;
            }

            if (MicroplateCount == 0)
            {
                return false;
            }

            if (updatedMicroplateStation.MicroplateName != this.MicroplateName)
            {
                return true;
            }

            // Lowering the maximum is allowed as long as the current plates still fit. For
            // example, holding 3 plates and going from a maximum of 10 to 4 needs no reset, but
            // going to 2 does.
            if (updatedMicroplateStation.MaxMicroplateCount < this.MaxMicroplateCount &&
                MicroplateCount > updatedMicroplateStation.MaxMicroplateCount)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies only the location and the counts. The stack contents, the name and MicroplateName
        /// are left as they are. Changing ResetMicroplateCount can change MicroplateStationType.
        /// </summary>
        public void UpdateStationDefinition(MicroplateStation microplateStation)
        {
            if (IsResetRequiredToUpdate(microplateStation))
            {
                throw new InvalidOperationException("Attempt to update station definition for microplate station " +
                    this.Name + "when a reset is required first!");
            }

            // The location is copied into a new SixAxisPoint so this station does not share the
            // same point object with the update source.
            this.FirstMicroplateGripperLocation = new SixAxisPoint(microplateStation.FirstMicroplateGripperLocation);
            this.MaxMicroplateCount = microplateStation.MaxMicroplateCount;
            this.ResetMicroplateCount = microplateStation.ResetMicroplateCount;
        }

        #endregion
    }
}
