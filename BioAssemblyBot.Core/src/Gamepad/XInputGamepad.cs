/*
 * Polls one XInput controller slot in an endless loop and turns its raw state into normalized
 * stick, trigger and button values plus events. Instances come from GetGamepadForUserIndex, which
 * keeps one per user index in a shared dictionary; the private constructor checks the settings and
 * starts polling. Each pass reads the state and tracks connection changes. When the packet number
 * changes, it fires Back, Start and X events on button release, reshapes the sticks through
 * ApplyDeadZoneAndScalar, scales the triggers and stores the shoulder and up-pad flags. Properties
 * and events are written and raised from the polling loop, not from the caller's thread.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Gamepad.XInput;
using log4net;

namespace BioAssemblyBot.Core.Gamepad
{
    public sealed class XInputGamepad : IGamepad
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(XInputGamepad));
        /// <summary>
        /// One instance per user index, shared by every caller of GetGamepadForUserIndex.
        /// </summary>
        private static readonly ConcurrentDictionary<int, XInputGamepad> GamepadForUserIndex = new ConcurrentDictionary<int, XInputGamepad>();
        private static readonly CancellationTokenSource CancellationTokenSource = new CancellationTokenSource();

        private readonly uint _userIndex;
        /// <summary>
        /// Dead zone as a fraction of full stick travel, on the same scale as the normalized stick
        /// values.
        /// </summary>
        private readonly double _thumbStickDeadZoneAsDouble;
        private readonly double _thumbStickScalar;
        private readonly byte _triggerDeadZone;
        private readonly Thread _thread;
        
        /// <summary>
        /// Changes only inside the polling loop, which raises IsConnectedChanged after each flip.
        /// </summary>
        public bool IsConnected { get; private set; }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                // Raises IsEnabledChanged only on a real change, so setting the same value twice
                // fires once at most.
                if (value == _isEnabled) return;
                _isEnabled = value;
                IsEnabledChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private double _triggerLeft;
        public double TriggerLeft
        {
            get { return _triggerLeft; }
            private set { _triggerLeft = value; }
        }

        private double _triggerRight;
        public double TriggerRight
        {
            get { return _triggerRight; }
            private set { _triggerRight = value; }
        }
        
        private Point2d _thumbStickLeft = new Point2d(0, 0);
        public Point2d ThumbStickLeft
        {
            get { return _thumbStickLeft; }
            private set { _thumbStickLeft = value; }
        }

        private Point2d _thumbStickRight = new Point2d(0, 0);
        public Point2d ThumbStickRight
        {
            get { return _thumbStickRight; }
            private set { _thumbStickRight = value; }
        }

        private bool _isShoulderLeftPressed;
        public bool IsShoulderLeftPressed
        {
            get { return _isShoulderLeftPressed; }
            private set { _isShoulderLeftPressed = value; }
        }

        private bool _isShoulderRightPressed;
        public bool IsShoulderRightPressed
        {
            get { return _isShoulderRightPressed; }
            private set { _isShoulderRightPressed = value; }
        }

        private bool _isUpPressed;

        public bool IsUpPressed
        {
            get { return _isUpPressed; }
            private set { _isUpPressed = value; }
        }

        public event EventHandler<EventArgs> IsConnectedChanged;
        public event EventHandler<EventArgs> IsEnabledChanged;

        public event EventHandler<EventArgs> StartButtonPressed;
        public event EventHandler<EventArgs> BackButtonPressed;
        public event EventHandler<EventArgs> XButtonPressed;

        private bool _isEnabled;

        /// <summary>
        /// Access the collection of active Gamepad instances.
        /// </summary>
        public static XInputGamepad GetGamepadForUserIndex(int userIndex, short thumbStickDeadZone, double thumbStickScalar, byte triggerDeadZone)
        {
            // If the index is already present, the existing instance is returned and the dead
            // zone, scalar and trigger values passed here are ignored. An out-of-range argument
            // makes the constructor throw; the exception surfaces from this call and nothing is
            // stored.
            return GamepadForUserIndex.GetOrAdd(userIndex, userInt => new XInputGamepad(userIndex, thumbStickDeadZone, thumbStickScalar, triggerDeadZone));
        }

        private XInputGamepad(int userIndex, short thumbStickDeadZone, double thumbStickScalar, byte triggerDeadZone)
        {
            // Valid slots are 0 to 3. thumbStickScalar must lie in (0, 1] because it weights the
            // cubic part of the stick curve against the linear part.
            if (userIndex < 0 || userIndex > 3) throw new ArgumentOutOfRangeException($"{nameof(userIndex)} : {userIndex}", nameof(userIndex));
            if (thumbStickScalar <= 0 || thumbStickScalar > 1) throw new ArgumentOutOfRangeException($"{nameof(thumbStickScalar)} : {thumbStickScalar}", nameof(thumbStickScalar));

            _userIndex = (uint)userIndex;
            // Converts the raw dead zone to the stick's [-1, 1] scale, so 6553 gives about 0.2;
            // Abs makes a negative setting act like its positive value.
            _thumbStickDeadZoneAsDouble = Math.Abs(thumbStickDeadZone / 32767.0);
            _thumbStickScalar = thumbStickScalar;
            _triggerDeadZone = triggerDeadZone;

            _thread = new Thread(ThreadProcAsync) { Name = $"{nameof(XInputGamepad)}_{userIndex}" };
            // Polling begins as soon as the instance is built, before any caller has had a chance
            // to subscribe to events.
            _thread.Start();
        }

        /// <summary>
        /// Thread procedure for polling for device changes.
        /// </summary>
        private async void ThreadProcAsync(object threadParameter)
        {
            // currentState holds the last parsed packet; comparing newState against it finds
            // button releases and skips reads that did not change.
            var currentState = new XInputState();
            var newState = new XInputState();

            // Main message/loop
            while (true)
            {
                try
                {
                    // Get the state of the device at the desired index
                    var result = XInputFunctions.XInputGetState(_userIndex, ref newState);

                    // See if the device is connected
                    if (result == 0x0000048F)
                    {
                        // Signal that the device is disconnected
                        if (IsConnected)
                        {
                            Logger.Info("XInputGamepad IsConnected changed to false");
                            IsConnected = false;
                            IsConnectedChanged?.Invoke(this, EventArgs.Empty);
                        }
                        
                        // Reset the state
                        SetDefaultValuesToProperties();
                        // Zeroing the cached packet number makes a fresh nonzero packet after
                        // reconnection differ from it, so that packet is parsed.
                        currentState.PacketNumber = 0;
                        // Polls an absent slot once a second instead of every 15 ms.
                        await Task.Delay(1000);
                    }
                    else
                    {
                        // Signal that the device is now connected
                        if (!IsConnected)
                        {
                            Logger.Info("XInputGamepad IsConnected changed to true");
                            IsConnected = true;
                            IsConnectedChanged?.Invoke(this, EventArgs.Empty);
                        }

                        // Any other nonzero result counts as connected but unreadable: values are
                        // cleared, the code is logged and the loop waits a second.
                        if (result != 0)
                        {
                            SetDefaultValuesToProperties();
                            Logger.Warn($"Result of XInputFunctions.XInputGetState(_userIndex, ref newState) is {result}");
                            await Task.Delay(1000);
                        }
                        else
                        {
                            // If the state has changed, parse it and determine states
                            if (newState.PacketNumber != currentState.PacketNumber)
                            {
                                // Release edge: this fires when Back was down in the cached packet
                                // and is up in the new one, so holding the button fires nothing
                                // until it is let go. Back is checked regardless of IsEnabled.
                                if ((currentState.GamepadState.Buttons & XInputButtons.Back) ==
                                    XInputButtons.Back &&
                                    (newState.GamepadState.Buttons & XInputButtons.Back) ==
                                    0)
                                {
                                    BackPressed();
                                }

                                // Start and X fire only while enabled. The cached packet still
                                // updates while disabled, so a release that happens then is never
                                // replayed.
                                if (IsEnabled)
                                {
                                    if ((currentState.GamepadState.Buttons & XInputButtons.Start) ==
                                        XInputButtons.Start &&
                                        (newState.GamepadState.Buttons & XInputButtons.Start) ==
                                        0)
                                    {
                                        StartPressed();
                                    }

                                    if ((currentState.GamepadState.Buttons & XInputButtons.X) ==
                                        XInputButtons.X &&
                                        (newState.GamepadState.Buttons & XInputButtons.X) ==
                                        0)
                                    {
                                        PressX();
                                    }
                                }

                                // Calculate the thumb sticks with dead zone and scalars
                                var thumbStickLeftX = newState.GamepadState.ThumbLeftX / (double)short.MaxValue;
                                // Dividing by short.MaxValue maps the stick to about [-1, 1], and
                                // -32768 yields slightly below -1. An exact zero skips the curve
                                // because ApplyDeadZoneAndScalar divides by the value to get its
                                // sign.
                                if (Math.Abs(thumbStickLeftX) > 0)
                                    thumbStickLeftX = ApplyDeadZoneAndScalar(thumbStickLeftX, _thumbStickDeadZoneAsDouble, _thumbStickScalar);
                                var thumbStickLeftY = newState.GamepadState.ThumbLeftY / (double)short.MaxValue;
                                if (Math.Abs(thumbStickLeftY) > 0)
                                    thumbStickLeftY = ApplyDeadZoneAndScalar(thumbStickLeftY, _thumbStickDeadZoneAsDouble, _thumbStickScalar);
                                ThumbStickLeft = new Point2d(thumbStickLeftX, thumbStickLeftY);

                                var thumbStickRightX = newState.GamepadState.ThumbRightX / (double)short.MaxValue;
                                if (Math.Abs(thumbStickRightX) > 0)
                                    thumbStickRightX = ApplyDeadZoneAndScalar(thumbStickRightX, _thumbStickDeadZoneAsDouble, _thumbStickScalar);
                                var thumbStickRightY = newState.GamepadState.ThumbRightY / (double)short.MaxValue;
                                if (Math.Abs(thumbStickRightY) > 0)
                                    thumbStickRightY = ApplyDeadZoneAndScalar(thumbStickRightY, _thumbStickDeadZoneAsDouble, _thumbStickScalar);
                                ThumbStickRight = new Point2d(thumbStickRightX, thumbStickRightY);

                                // Apply deadzone to triggers, and scale to [0,1]
                                TriggerLeft = newState.GamepadState.TriggerLeft < _triggerDeadZone
                                    ? 0
                                    : (double)newState.GamepadState.TriggerLeft / byte.MaxValue;
                                // As with the left trigger, the dead zone only zeroes small
                                // readings and the rest is not rescaled. With a dead zone of 30,
                                // raw 29 gives 0, raw 30 gives 30/255 ≈ 0.118 and raw 255 gives 1.
                                TriggerRight = newState.GamepadState.TriggerRight < _triggerDeadZone
                                    ? 0
                                    : (double)newState.GamepadState.TriggerRight / byte.MaxValue;

                                // These flags copy the current packet directly, unlike the
                                // edge-triggered Back, Start and X events.
                                IsShoulderLeftPressed =
                                    (newState.GamepadState.Buttons & XInputButtons.ShoulderLeft) ==
                                    XInputButtons.ShoulderLeft;
                                IsShoulderRightPressed =
                                    (newState.GamepadState.Buttons & XInputButtons.ShoulderRight) ==
                                    XInputButtons.ShoulderRight;
                                IsUpPressed =
                                    (newState.GamepadState.Buttons & XInputButtons.DigitalPadUp) ==
                                    XInputButtons.DigitalPadUp;

                                // Cache this packet
                                currentState = newState;
                            }

                            // Sets the polling interval while connected, whether or not the packet
                            // changed.
                            await Task.Delay(15);
                        }
                    }
                }
                catch (TaskCanceledException exception)
                {
                    Logger.Info("XInputGamepad ThreadProcAsync TaskCanceledException", exception);
                    // A cancelled delay ends the polling loop for good, while the instance stays
                    // in the dictionary.
                    break;
                }
                catch (ThreadAbortException exception)
                {
                    Logger.Info("XInputGamepad ThreadProcAsync ThreadAbortException", exception);
                    break;
                }
                catch (Exception exception)
                {
                    // Other failures are logged, and polling resumes with the next pass of the
                    // loop.
                    Logger.Error("XInputGamepad ThreadProcAsync Exception", exception);
                }
            }
        }

        /// <summary>
        /// Applies a cubic response curve blended with a linear one by scalar, removes the dead
        /// zone offset, then zeroes inputs still inside the dead zone.
        /// </summary>
        private static double ApplyDeadZoneAndScalar(double value, double deadZone, double scalar)
        {
            // With scalar 1 and dead zone 0.2: value 1 gives (1 − 0.008) / 0.992 = 1 and value 0.5
            // gives 0.117 / 0.992 ≈ 0.118; with scalar 0.5, value 1 gives 0.896 / 0.896 = 1.
            var result = ((scalar * Math.Pow(value, 3) + (1 - scalar) * value) - (Math.Abs(value) / value) * (scalar * Math.Pow(deadZone, 3) + (1 - scalar) * deadZone)) / (1 - (scalar * Math.Pow(deadZone, 3) + (1 - scalar) * deadZone));
            // The cut-off compares the input with the dead zone, so in the scalar 1
            // example an input of 0.5 keeps its curved value.
            if (Math.Abs(value) >= deadZone)
                return result;
            // Inside the dead zone the output is flat zero; for example, value 0.1 with dead zone
            // 0.2 returns 0.
            return 0;
        }

        /// <summary>
        /// Puts sticks, triggers and shoulder flags at rest so readers see no input while the pad
        /// is absent or unreadable.
        /// </summary>
        private void SetDefaultValuesToProperties()
        {
            ThumbStickLeft = new Point2d(0, 0);
            ThumbStickRight = new Point2d(0, 0);
            TriggerLeft = 0;
            TriggerRight = 0;
            IsShoulderLeftPressed = false;
            IsShoulderRightPressed = false;
        }

        /// <summary>
        /// React to the Back button being pressed.
        /// </summary>
        private void BackPressed()
        {
            // Runs when Back is released, not when it is pressed down.
            Logger.Info("XInputGamepad BackPressed");
            BackButtonPressed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// React to the Start button being pressed.
        /// </summary>
        private void StartPressed()
        {
            // Runs on release of Start, and only while IsEnabled is true.
            Logger.Info("XInputGamepad StartPressed");
            StartButtonPressed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// React to the X button being pressed.
        /// </summary>
        private void PressX()
        {
            // Runs on release of X, and only while IsEnabled is true.
            Logger.Info("XInputGamepad PressX");
            XButtonPressed?.Invoke(this, EventArgs.Empty);
        }
    }
}
