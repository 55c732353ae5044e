/*
 * Names a storage bot: the name given at construction is kept and exposed read-only.
 */
namespace BioAssemblyBot.Core.BioStorageBotController
{
    public class BioStorageBot : IBioStorageBot
    {
        readonly string _name;
        public BioStorageBot(string name)
        {
            _name = name;
        }
        public string Name
        {
            get { return _name; }
        }
    }
}
