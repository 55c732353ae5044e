// Stand-in for the link gantry controller (GantryControllerClient, part 011) at POST /graphql:
// { gantry { shuttle_bays } }, mutation gantry_reset, gantry_home, gantry_move_to(pos: EXTENDED|RETRACTED) (answers a
// task id), { gantry { states { <bay> } } } and { gantry { tasks { <task id> } } }. The gantry keeps its state
// (ERROR_STOP until reset, then IDLE; HOMING / MOVING while a task runs), whether it is homed, its position and
// each task's state (IN_PROGRESS for the move time, then COMPLETE; FAILED when moved before homing).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    public sealed class GantryStandIn : GraphQLStandIn
    {
        private readonly List<string> _bays;
        private readonly Dictionary<string, Task> _tasks = new Dictionary<string, Task>();
        private readonly TimeSpan _moveTime;
        private string _state = "ERROR_STOP";
        private bool _homed;
        private Task _running;

        private sealed class Task
        {
            public string State;
            public DateTime End;
            public string Position;
            public string Message;
        }

        public GantryStandIn(int port, IEnumerable<string> bays, TimeSpan moveTime) : base(port, "graphql")
        {
            _bays = bays.ToList();
            _moveTime = moveTime;
        }

        public string Position { get; private set; } = "RETRACTED";

        protected override JToken Execute(string query)
        {
            Advance();
            if (query.Contains("gantry_reset"))
            {
                _state = "IDLE";
                _homed = false;
                return new JObject { ["gantry_reset"] = "OK" };
            }
            if (query.Contains("gantry_home"))
            {
                if (_state == "ERROR_STOP")
                    return Error("gantry is stopped: reset it first");
                _homed = true;
                Start("HOMING", Position);
                return new JObject { ["gantry_home"] = "OK" };
            }
            var move = Regex.Match(query, @"gantry_move_to\s*\(\s*pos\s*:\s*(\w+)\s*\)");
            if (move.Success)
            {
                string position = move.Groups[1].Value;
                if (position != "EXTENDED" && position != "RETRACTED")
                    return Error("unknown position " + position);
                string id = "task_" + (_tasks.Count + 1);
                _tasks[id] = _homed && _state == "IDLE"
                    ? Start("MOVING", position)
                    : new Task { State = "FAILED", Message = _homed ? "gantry is " + _state : "gantry is not homed" };
                return new JObject { ["gantry_move_to"] = id };
            }
            var fields = Regex.Match(query, @"(shuttle_bays|states|tasks)\s*(\{([^}]*)\})?");
            if (!query.Contains("gantry") || !fields.Success)
                return Error("unsupported gantry request");
            var names = fields.Groups[3].Value.Split(new[] { ' ', ',', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            JToken answer;
            switch (fields.Groups[1].Value)
            {
                case "shuttle_bays":
                    answer = new JArray(_bays);
                    break;
                case "states":
                    var states = new JObject();
                    foreach (var bay in names)
                    {
                        if (!_bays.Contains(bay))
                            return Error("unknown shuttle bay " + bay);
                        states[bay] = _state;
                    }
                    answer = states;
                    break;
                default:
                    var tasks = new JObject();
                    foreach (var id in names)
                    {
                        tasks[id] = _tasks.TryGetValue(id, out var task) ? task.State : null;
                        if (task?.Message != null)
                            tasks["message"] = task.Message;
                    }
                    answer = tasks;
                    break;
            }
            return new JObject { ["gantry"] = new JObject { [fields.Groups[1].Value] = answer } };
        }

        private Task Start(string state, string position)
        {
            _state = state;
            _running = new Task { State = "IN_PROGRESS", End = DateTime.UtcNow + _moveTime, Position = position };
            return _running;
        }

        private void Advance()
        {
            if (_running == null || DateTime.UtcNow < _running.End)
                return;
            Position = _running.Position;
            _running.State = "COMPLETE";
            _running = null;
            _state = "IDLE";
        }
    }
}
