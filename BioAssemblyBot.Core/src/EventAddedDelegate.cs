/*
 * Callback signature that receives one BabEvent and returns nothing.
 */
namespace BioAssemblyBot.Core
{
    public delegate void EventAddedDelegate(BabEvent e);
}
