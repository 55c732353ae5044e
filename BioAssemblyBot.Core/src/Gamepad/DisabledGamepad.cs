/*
 * An IGamepad that always reports a disconnected, disabled controller: thumbsticks at (0, 0),
 * triggers at 0 and no button pressed. Every backing field keeps its default value because nothing
 * assigns it. The events exist to satisfy the interface but are never raised in this class.
 */
using CALBETOR.Core.Geometry;
using System;

namespace BioAssemblyBot.Core.Gamepad
{
    public sealed class DisabledGamepad: IGamepad
    {
        private readonly bool _isConnected;

        private readonly double _triggerLeft;
        private readonly double _triggerRight;
        private readonly Point2d _thumbstickLeft = new Point2d(0, 0);
        private readonly Point2d _thumbstickRight = new Point2d(0, 0);
        private readonly bool _shoulderLeft;
        private readonly bool _shoulderRight;
        private readonly bool _up;

        public DisabledGamepad()
        {
        }

        public bool IsConnected => _isConnected;

        /// <summary>
        /// Reading always gives false, and any assignment throws InvalidOperationException, even an
        /// assignment of false.
        /// </summary>
        public bool IsEnabled { get { return false; } set { throw new InvalidOperationException(o._c416259b35ed4051956efe802480b49d); } }

        public Point2d ThumbStickLeft => _thumbstickLeft;

        public Point2d ThumbStickRight => _thumbstickRight;

        public double TriggerLeft => _triggerLeft;

        public double TriggerRight => _triggerRight;

        public bool IsShoulderLeftPressed => _shoulderLeft;

        public bool IsShoulderRightPressed => _shoulderRight;

        public bool IsUpPressed => _up;

        public event EventHandler<EventArgs> IsConnectedChanged;
        public event EventHandler<EventArgs> IsEnabledChanged;
        public event EventHandler<EventArgs> StartButtonPressed;
        public event EventHandler<EventArgs> BackButtonPressed;
        public event EventHandler<EventArgs> XButtonPressed;
    }
}
