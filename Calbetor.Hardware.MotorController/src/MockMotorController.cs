/*
 * Simulates a motor controller in memory for testing, with no hardware behind it. Absolute,
 * relative and stored-position moves write into an eight-slot position array, and
 * SetStoredPosition fills the stored-position slots that PositionStored later copies from.
 * Capabilities are built lazily on the first GetDeviceCaps call and reused by
 * GetPositionAbsoluteBounds, while velocity and acceleration bounds come from the Axes list
 * instead. Motion-control calls such as Stop, Home, Velocity and Park only report success or, for
 * some, validate the axis index.
 */
using System;
using System.Collections.Generic;
using Calbetor.Hardware.MotorController.Caps;

namespace Calbetor.Hardware.MotorController.Devices
{
    /// <summary>
    /// Mock implementation to allow a soft gantry device to be used for testing
    /// </summary>
    public sealed class MockMotorController : MotorControllerBase, IMotorControllerDevice
    {
        /// <summary>
        /// Placeholder whose empty UniqueIdentifier marks the caps as not yet built; GetDeviceCaps
        /// swaps in the real set on first use.
        /// </summary>
        private MotorControllerDeviceCaps _caps = new MotorControllerDeviceCaps(string.Empty, new List<AxisCaps<int>>());

        public MotorControllerDeviceCaps GetDeviceCaps()
        {
            // Id is never empty here because DeviceId always has a value, so the rebuild runs once
            // and later calls return the same object. Each of the eight axes allows the full int
            // range.
            if (_caps.UniqueIdentifier==string.Empty)
            {
                _caps = new MotorControllerDeviceCaps(Id, new List<AxisCaps<int>>(new[]
                {
                    new AxisCaps<int>(int.MinValue, int.MaxValue),
                    new AxisCaps<int>(int.MinValue, int.MaxValue),
                    new AxisCaps<int>(int.MinValue, int.MaxValue),
                    new AxisCaps<int>(int.MinValue, int.MaxValue),
                    new AxisCaps<int>(int.MinValue, int.MaxValue),
                    new AxisCaps<int>(int.MinValue, int.MaxValue),
                    new AxisCaps<int>(int.MinValue, int.MaxValue),
                    new AxisCaps<int>(int.MinValue, int.MaxValue)
                }));
            }
            return _caps;
        }

        /// <summary>
        /// The initializer is overwritten in the constructor with the requested identifier.
        /// </summary>
        public override int? DeviceId { get; } = 0;

        /// <summary>
        /// These two fixed strings go into the base Id, so DeviceId 10 gives "AS02" + "0" + "1" +
        /// "0A" = "AS02010A".
        /// </summary>
        public override string VendorIdentifierAddress { get; } = "0";

        public override string ProductIdentifierAddress { get; } = "1";

        public string CommunicationRequested { get; } = "mock";
        public string CommunicationVerified { get; set; } = "mock";
        public string Manufacturer { get; } = "mock";
        public string Model { get; } = "motor controller";

        /// <summary>
        /// Nine entries with addresses 0 to 8 and microstep size 1; the velocity and acceleration
        /// bound methods check against this list rather than against the eight-slot position array.
        /// </summary>
        public IList<MotorControllerAxis> Axes { get; } = new List<MotorControllerAxis>
        {
            new MotorControllerAxis(0, 1),
            new MotorControllerAxis(1, 1),
            new MotorControllerAxis(2, 1),
            new MotorControllerAxis(3, 1),
            new MotorControllerAxis(4, 1),
            new MotorControllerAxis(5, 1),
            new MotorControllerAxis(6, 1),
            new MotorControllerAxis(7, 1),
            new MotorControllerAxis(8, 1)
        };

        private int[] _position = new int[8];
        /// <summary>
        /// Each slot starts at its own index, so PositionStored on axis 3 before any
        /// SetStoredPosition moves that axis to 3.
        /// </summary>
        private int[] _storedPositions = {0, 1, 2, 3, 4, 5, 6, 7};

        /// <summary>
        /// The base UniqueIdentifier gets the decimal form, so 10 becomes "10", while Id uses the
        /// hex form through DeviceId.
        /// </summary>
        public MockMotorController(byte requestedUniqueIdentifier) : base(requestedUniqueIdentifier.ToString())
        {
            DeviceId=requestedUniqueIdentifier;
        }

        public void Initialize() { }
        public void Shutdown() { }

        /// <summary>
        /// Returns Id whatever communication method or disconnect flag is passed.
        /// </summary>
        public string GetDeviceIdentifier(string communicationMethod, bool disconnect = false)
        {
            return Id;
        }

        public MotorControllerDeviceConfiguration DeviceConfiguration { get; }

        /// <summary>
        /// Out-of-range axes return false without changing state; the position is stored as given,
        /// with no clamping to the caps bounds.
        /// </summary>
        public bool SetAbsolutePosition(int axis, int positionAbsolute)
        {
            if (axis < 0 || axis >= _position.Length)
            {
                return false;
            }

            _position[axis] = positionAbsolute;
            return true;
        }

        public bool PositionRelative(int axis, int positionRelative)
        {
            if (axis < 0 || axis >= _position.Length)
            {
                return false;
            }

            // Adds to the current value, so 100 followed by +25 gives 125.
            _position[axis] += positionRelative;
            return true;
        }

        public bool PositionStored(int axis, int positionStore)
        {
            if (axis < 0 || axis >= _position.Length)
            {
                return false;
            }

            // Copies the stored slot into the position, so after SetStoredPosition(2, 500) this
            // sets axis 2 to 500.
            _position[axis] = _storedPositions[axis];
            return true;
        }


        public bool GetAbsolutePosition(int axis, out int? position)
        {
            if (axis < 0 || axis >= _position.Length)
            {
                position = null;
                return false;
            }

            position = _position[axis];
            return true;
        }

        /// <summary>
        /// Bounds come from _caps, which GetDeviceCaps builds on first use.
        /// </summary>
        public bool GetPositionAbsoluteBounds(int axis, out int? minPosition, out int? maxPosition)
        {
            GetDeviceCaps();
            if (axis < 0 || axis >= _caps.Axes.Count)
            {
                minPosition = null;
                maxPosition = null;
                return false;
            }
            minPosition = _caps.Axes[axis].MinPosition;
            maxPosition = _caps.Axes[axis].MaxPosition;

            return true;
        }


        public bool SetStoredPosition(int axis, int positionToStore)
        {
            if (axis < 0 || axis >= _storedPositions.Length)
            {
                return false;
            }

            _storedPositions[axis] = positionToStore;
            return true;
        }

        /// <summary>
        /// Only the axis index is checked, and no position changes.
        /// </summary>
        public bool Stop(int axis)
        {
            if (axis < 0 || axis >= _position.Length)
            {
                return false;
            }

            return true;
        }

        public bool EStop(int axis)
        {
            return axis >= 0 && axis < _position.Length;
        }

        /// <summary>
        /// Homing leaves the position where it is; only the index is checked.
        /// </summary>
        public bool Home(int axis)
        {
            if (axis < 0 || axis >= _position.Length)
            {
                return false;
            }

            return true;
        }

        public bool Park(bool power)
        {
            return true;
        }

        public bool GetVelocityBounds(int axis, out int? minVelocity, out int? maxVelocity)
        {
            if (axis < 0 || axis >= Axes.Count)
            {
                minVelocity = null;
                maxVelocity = null;
                return false;
            }

            // The two-argument constructor used for Axes leaves speed and acceleration at 0, so
            // these bounds come out as 0 and 0.
            minVelocity = (int) Axes[axis].MinimumSpeed;
            maxVelocity = (int) Axes[axis].MaximumSpeed;

            return true;

        }

        public bool GetAccelerationBounds(int axis, out int? minAcceleration, out int? maxAcceleration)
        {
            if (axis < 0 || axis >= Axes.Count)
            {
                minAcceleration = null;
                maxAcceleration = null;
                return false;
            }

            minAcceleration = (int)Axes[axis].MinimumAcceleration;
            maxAcceleration = (int)Axes[axis].MaximumAcceleration;

            return true;
        }


        /// <summary>
        /// Reports not busy for any axis, with no index check.
        /// </summary>
        public bool GetIsBusy(int axis, out bool? isBusy)
        {
            isBusy = false;
            return true;
        }

        public bool Velocity(int axis, int velocity)
        {
            return true;
        }

        public bool Acceleration(int axis, int acceleration)
        {
            return true;
        }

        public bool IsMoving(int axis)
        {
            return false;
        }

        public bool SetRunCurrent(int axis, double current)
        {
            return true;
        }

        /// <summary>
        /// Gets the list of error descriptions that decodes the error bits that are set.
        /// </summary>
        public List<string> GetHumanReadableErrorState()
        {
            return new List<string>();
        }

        /// <summary>
        /// Gets the list of error descriptions that decodes the error bits that are set.
        /// </summary>
        public List<string> GetEngineeringErrorState()
        {
            return new List<string>();
        }
    }
}
