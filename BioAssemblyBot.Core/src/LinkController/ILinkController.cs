/*
 * Named link controller that moves a gantry shuttle bay to an ingress or egress position
 * asynchronously with a bool result, and raises status and gamepad status change events.
 */
using System.Threading.Tasks;
using BioAssemblyBot.Core.GantryController;
using BioAssemblyBot.Core.ImagerController;

namespace BioAssemblyBot.Core.LinkController
{
    public interface ILinkController
    {
        string Name { get; }

        string Guid { get; }

        Task<bool> MoveGantryShuttleBay(string name, IngressEgressPosition position);

        #region Events

        event System.EventHandler<LinkStatus> LinkControllerStatusChanged;

        event System.EventHandler<Gamepad.GamepadStatus> LinkControllerGamepadStatusChanged;

        #endregion Events
    }
}
