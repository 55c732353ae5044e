/*
 * Names a set of microplate stations by listing their names as plain strings;
 * MicroplateStationGroupData loads and saves lists of these groups as JSON. The list starts empty,
 * and the setter replaces it with whatever is given, including null.
 */
using CALBETOR.Core.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.Containers
{
    public sealed class MicroplateStationGroup
    {
        #region Fields

        private string _name = string.Empty;
        private IList<string> _microplateStationNames = new List<string>();

        #endregion

        #region Constructors

        public MicroplateStationGroup()
        { }
        #endregion

        #region Properties

        public string Name
        {
            get { return this._name; }
            set { this._name = value; }
        }

        public IList<string> MicroplateStationNames
        {
            get { return this._microplateStationNames; }
            set { this._microplateStationNames = value; }
        }

        #endregion
    }
}
