/*
 * Contract for a gamepad used for manual input. Read-only properties give stick positions as
 * two-dimensional points, trigger amounts and shoulder and up button states. Events signal
 * connection and enablement changes and presses of the start, back and X buttons. IsEnabled is the
 * only settable member.
 */
using CALBETOR.Core.Geometry;
using System;

namespace BioAssemblyBot.Core.Gamepad
{
    public interface IGamepad
    {
        bool IsConnected { get; }

        bool IsEnabled { get; set; }

        Point2d ThumbStickLeft { get; }

        Point2d ThumbStickRight { get; }

        double TriggerLeft { get; }

        double TriggerRight { get; }

        bool IsShoulderLeftPressed { get; }

        bool IsShoulderRightPressed { get; }

        bool IsUpPressed { get; }

        event EventHandler<EventArgs> IsConnectedChanged;

        event EventHandler<EventArgs> IsEnabledChanged;

        event EventHandler<EventArgs> StartButtonPressed;

        event EventHandler<EventArgs> BackButtonPressed;

        event EventHandler<EventArgs> XButtonPressed;
    }
}
