// Stand-in for the imager service (Imager / ImagerControllerClient, part 011) at POST /imager:
// imagerService { imagers { <id> { _initialize | _getIsRunning | openDoor | closeDoor } } }. Each imager keeps
// whether it is initialized and whether its door is open; door moves are refused until it is initialized.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    public sealed class ImagerStandIn : GraphQLStandIn
    {
        private static readonly Regex Call = new Regex(@"imagers\s*\{\s*(\w+)\s*\{\s*(\w+)\s*\}");
        private readonly Dictionary<string, Unit> _imagers = new Dictionary<string, Unit>();

        public sealed class Unit
        {
            public bool Initialized, DoorOpen;
        }

        public ImagerStandIn(int port, IEnumerable<string> imagerIds) : base(port, "imager")
        {
            foreach (var id in imagerIds)
                _imagers[id] = new Unit();
        }

        public Unit this[string id] { get { lock (Sync) return _imagers[id]; } }

        protected override JToken Execute(string query)
        {
            var match = Call.Match(query);
            if (!match.Success)
                return Error("unsupported imager request");
            string id = match.Groups[1].Value, field = match.Groups[2].Value;
            if (!_imagers.TryGetValue(id, out var unit))
                return Error("unknown imager " + id);
            JToken result;
            switch (field)
            {
                case "_initialize":
                    unit.Initialized = true;
                    result = new JObject { ["success"] = true };
                    break;
                case "_getIsRunning":
                    result = Response(unit.Initialized);
                    break;
                case "openDoor":
                case "closeDoor":
                    if (unit.Initialized)
                        unit.DoorOpen = field == "openDoor";
                    result = Response(unit.Initialized);
                    break;
                default:
                    return Error("unknown imager field " + field);
            }
            return new JObject { ["imagerService"] = new JObject { ["imagers"] = new JObject { [id] = new JObject { [field] = result } } } };
        }

        private static JObject Response(bool success) => new JObject { ["response"] = new JObject { ["success"] = success } };
    }
}
