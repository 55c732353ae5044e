/*
 * Holds a gantry's name, fixed at construction and exposed read-only through IGantry.
 */
namespace BioAssemblyBot.Core.GantryController
{
    public class Gantry : IGantry
    {
        private readonly string _name;

        public Gantry(string name)
        {
            _name = name;
        }

        public string Name
        {
            get { return _name; }
        }
    }
}
