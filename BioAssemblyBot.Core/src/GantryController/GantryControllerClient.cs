/*
 * Talks to a gantry controller over GraphQL on HTTP, and checks the robot's tool and position to
 * decide whether gantry-related motions should stop. Construction fetches the shuttle bay names
 * once and builds one Gantry per name, and every later lookup by name searches that list. A move
 * can first reset and home the gantry, waiting for the idle state after each step. It then sends a
 * move mutation and polls the returned task against a timeout. The reset-before-move flag starts
 * set, is cleared after a successful home, and is set again whenever the robot reports an
 * emergency stop.
 */
#pragma warning disable SA1649

namespace BioAssemblyBot.Core.GantryController
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using CALBETOR.Core.Geometry;
    using BioAssemblyBot.Core.Physical;
    using BioAssemblyBot.Core.Provider;
    using GraphQL;
    using GraphQL.Client.Http;
    using GraphQL.Client.Serializer.Newtonsoft;
    using log4net;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// This wraps the GraphQL interface for making calls to the Gantry controller laptop.
    /// </summary>
    public sealed class GantryControllerClient : IGantryController
    {
        /// <summary>
        /// Shared logger; every failure path below writes here before returning false or
        /// rethrowing.
        /// </summary>
        private readonly ILog _log = LogManager.GetLogger(typeof(GantryControllerClient));

        /// <summary>
        /// A single HTTP GraphQL client, built in the constructor, sends every query and mutation
        /// from this class.
        /// </summary>
        private readonly GraphQLHttpClient _client;

        /// <summary>
        /// Supplies print state change events, the current position and the current tool, for the
        /// stop checks and the reset flag.
        /// </summary>
        private readonly IRobotProvider _robot;

        /// <summary>
        /// Supplies the gantry behavior entries (tool type, bounding box, stop flags, crossover
        /// points) that the stop checks and CrossoverPoint read.
        /// </summary>
        private readonly IPhysicalProvider _physical;

        /// <summary>
        /// The time between two gantry state requests in milliseconds.
        /// </summary>
        private static readonly int WaitTimeBetweenRequestsInMillis = 3000;

        /// <summary>
        /// The maximum time to wait for the gantry to stop moving in milliseconds.
        /// </summary>
        private static readonly int MaxWaitTimeMillis = 60000;

        /// <summary>
        /// Holds one entry per shuttle bay reported at construction. The list instance is never
        /// replaced, so a reference obtained from Gantries stays current.
        /// </summary>
        private readonly List<Gantry> _gantries = new List<Gantry>();

        /// <summary>
        /// Starts true so the first move always resets and homes. It is cleared only after a
        /// successful home and set again on an emergency stop.
        /// </summary>
        private bool _shouldResetOnNextMove = true;

        private string _guid;

        /// <summary>
        /// Initializes a new instance of the <see cref="GantryControllerClient"/> class.
        /// </summary>
        /// <param name="guid">The guid of the machine this controller corresponds to.</param>
        /// <param name="hostIP">The Host IP Address.</param>
        /// <param name="port">The Gantry Controller port.</param>
        /// <param name="robot">The Robot Provider.</param>
        /// <param name="physical">The Physical Provider.</param>
        public GantryControllerClient(string guid, string hostIP, string port, IRobotProvider robot, IPhysicalProvider physical)
        {
            Guid = guid;
            _robot = robot;
            _physical = physical;

            // The endpoint is plain HTTP on the given host and port with the path graphql.
            // int.Parse runs before the try block, so a non-numeric port throws a FormatException
            // that is neither logged nor wrapped.
            var uriBuilder = new UriBuilder()
            {
                Scheme = "http",
                Host = hostIP,
                Port = int.Parse(port),
                Path = "graphql",
            };

            _client = new GraphQLHttpClient(
                uriBuilder.ToString(),
                new NewtonsoftJsonSerializer());

            var request = new GraphQLRequest
            {
                Query = @"
                    {
                        gantry {
                            shuttle_bays
                        }
                    }",
            };

            // Get the shuttle bays from the controller.
            try
            {
                // Blocks the constructor on this query. Any transport or parse failure lands in
                // the catch, where it is logged with the host and port and rethrown, so an
                // unreachable controller prevents construction.
                var result = _client.SendQueryAsync<object>(request, CancellationToken.None).Result;
                if (((dynamic)result.Data)?.gantry?.shuttle_bays != null)
                {
                    // Assigning through the setter clears the backing list but keeps the same
                    // instance, so the Add calls below fill _gantries itself. If shuttle_bays is
                    // missing, the list stays empty and every later lookup by name returns null.
                    Gantries = new List<Gantry>();
                    var numberOfShuttleBays = ((dynamic)result.Data)?.gantry?.shuttle_bays.Count;
                    for (int i = 0; i < numberOfShuttleBays; i++)
                    {
                        // Each array element is cast to string and becomes the Gantry name that
                        // GetGantryByGantryShuttleBayName matches.
                        var gantryShuttleBayName = (string)((dynamic)result.Data)?.gantry?.shuttle_bays[i];
                        Gantries.Add(new Gantry(gantryShuttleBayName));
                    }
                }
            }
            catch (Exception e)
            {
                var msg = $"Gantry Controller not available. Host: '{hostIP}' Port: '{port}' with error '{e.Message}' {e.StackTrace} ({e.InnerException})";
                _log.Error(msg);
                throw new Exception(msg, e);
            }

            // The handler is attached only after the bay list is built, so a constructor that
            // throws leaves no handler attached.
            _robot.PropertyChanged += _robot_PropertyChanged;
        }

        /// <inheritdoc/>
        public string Guid
        {
            get
            {
                return _guid;
            }

            private set
            {
                _guid = value;
            }
        }

        /// <summary>
        /// Gets or sets the time in seconds a shuttle movement may take.
        /// </summary>
        public int ShuttleMovementTimeoutSeconds { get; set; }

        /// <inheritdoc/>
        public List<Gantry> Gantries
        {
            get
            {
                return _gantries;
            }

            private set
            {
                _gantries.Clear();
                _gantries.AddRange(value);
            }
        }

        /// <summary>
        /// Looks up a Gantry by its shuttle bay name.
        /// </summary>
        /// <param name="gantryShuttleBayName">The shuttle bay name used as the gantry identifier.</param>
        /// <returns>The Gantry or null.</returns>
        private Gantry GetGantryByGantryShuttleBayName(string gantryShuttleBayName)
        {
            // Uses an exact, case-sensitive match on Name. If names repeat, the first bay wins,
            // and null means the controller did not report that name.
            var gantry = Gantries.FirstOrDefault(g => g.Name == gantryShuttleBayName);
            return gantry;
        }

        /// <summary>
        /// Sends the gantry_reset mutation and returns true for any non-null response without
        /// inspecting its contents. Transport errors are logged and rethrown wrapped rather than
        /// returned as false.
        /// </summary>
        public async Task<bool> ResetGantry()
        {
            var request = new GraphQLRequest
            {
                Query = @"
                    mutation gantryReset {
                        gantry_reset
                    }",
            };

            try
            {
                var response = await _client.SendQueryAsync<object>(request, CancellationToken.None);
                if (response == null)
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                var msg = $"{e.Message} {e.StackTrace} ({e.InnerException})";
                _log.Error(msg);
                throw new Exception(msg, e);
            }

            return true;
        }

        /// <summary>
        /// Has the same shape as ResetGantry, for gantry_home: true on any non-null response, false
        /// on null, rethrow on exception. MoveGantryShuttleBay calls it only after the reset and a
        /// wait for idle.
        /// </summary>
        public async Task<bool> HomeGantry()
        {
            var request = new GraphQLRequest
            {
                Query = @"
                    mutation gantryHome {
                        gantry_home
                    }",
            };

            try
            {
                var response = await _client.SendQueryAsync<object>(request, CancellationToken.None);
                if (response == null)
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                var msg = $"{e.Message} {e.StackTrace} ({e.InnerException})";
                _log.Error(msg);
                throw new Exception(msg, e);
            }

            return true;
        }

        /// <summary>
        /// Returns false rather than throwing on each failure path: unknown bay, a blocking robot
        /// position, a failed reset or home, a bad response, a timeout or a failed task. True means
        /// the controller reported the move task COMPLETE.
        /// </summary>
        public async Task<bool> MoveGantryShuttleBay(string gantryShuttleBayName, IngressEgressPosition position)
        {
            var gantry = GetGantryByGantryShuttleBayName(gantryShuttleBayName);
            if (gantry == null)
            {
                _log.ErrorFormat("Tried to Move a non-existent gantry {0}. No Action Taken", gantryShuttleBayName);
                return false;
            }

            // CanMoveGantryShuttleBay repeats the lookup, so after the check above this branch
            // fires when ShouldStopLinkGantryMovement finds the robot's tool inside a stopping
            // bounding box.
            if (!CanMoveGantryShuttleBay(gantryShuttleBayName))
            {
                _log.Info($"Will not move {gantryShuttleBayName}:{position} to destination because of Sensors blocking the path of the Gantry. No Action Taken");
                return false;
            }

            // The steps run as reset, one second pause, wait for idle, home, pause, wait for idle
            // again. An exception before the home succeeds is logged and turned into false, and
            // the flag stays set, so the next move repeats the whole sequence.
            if (_shouldResetOnNextMove)
            {
                try
                {
                    if (!await ResetGantry())
                    {
                        _log.Error("Error while resetting gantry");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    var msg = $"Error while resetting gantry and waiting for link gantry PLC: {ex.Message}";
                    _log.Error(msg, ex);
                    return false;
                }

                await Task.Delay(TimeSpan.FromSeconds(1));

                try
                {
                    // Waits until the reset settles into IDLE. An ERROR_STOP state throws from
                    // TrackGantry and ends the move with false.
                    await MonitorRobotStartup();

                    if (!await HomeGantry())
                    {
                        _log.Error("Error while homing gantry");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    var msg = $"Error while homing gantry: {ex.Message}";
                    _log.Error(msg, ex);
                    return false;
                }

                // The flag is cleared before the post-home wait, so a failure in that wait still
                // skips the reset and home on the next move.
                _shouldResetOnNextMove = false;

                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(1));
                    await MonitorRobotStartup();
                }
                catch (Exception ex)
                {
                    _log.Error("Error while waiting for the gantry to be ready after homing", ex);
                    return false;
                }
            }

            // Even if the Ingress and Egress are the same position, we need to move to the position
            // to initialize the start of the Incubator Load/Unload process.
            var request = new GraphQLRequest
            {
                Query = @"
                    mutation gantryMoveTo {
                        gantry_move_to(pos: " + position.ToString() + @" )
                    }",
            };

            // The position's ToString text is inserted unquoted into the mutation as a GraphQL
            // enum literal, so it must be a value the controller's schema accepts.
            try
            {
                // Retrieve a response from the Gantry with the position.
                var response = await _client.SendQueryAsync<object>(request, CancellationToken.None);
                if (response == null)
                {
                    _log.Error("Received null response from gantry.");
                    return false;
                }

                // The mutation answers with a string, which is passed to TrackTask as the field
                // name to query under gantry.tasks. An empty or missing value ends the move here.
                var x = ((dynamic)response.Data)?.gantry_move_to?.Value as string;
                if (string.IsNullOrWhiteSpace(x))
                {
                    _log.ErrorFormat("Received unknown response message from gantry: {0}", response.Data);
                    return false;
                }

                using (var cts = new CancellationTokenSource()) // used to signal we're done with race below
                {
                    // ShuttleMovementTimeoutSeconds must be set above zero. At 0 the delay
                    // completes at once while TrackTask first waits a second, so the timeout wins
                    // and the move returns false. At 30, the task gets about 30 seconds, polled
                    // once per second.
                    Task timeoutTask = Task.Delay(TimeSpan.FromSeconds(ShuttleMovementTimeoutSeconds), cts.Token);
                    Task shuttleMoveTask = TrackTask(x, cts.Token);

                    var task = await Task.WhenAny(timeoutTask, shuttleMoveTask); // race the timeout vs the move command
                    // Cancelling ends the pending delay, or makes TrackTask leave its loop at its
                    // next check. The losing task is not awaited.
                    cts.Cancel(); // signals the loser (either of the two) to terminate

                    if (task == timeoutTask)
                    {
                        _log.Error("Timeout moving link gantry.");
                        return false;
                    }

                    // if move command has failed, the first branch takes effect; else, the second one
                    if (shuttleMoveTask.IsCanceled || shuttleMoveTask.IsFaulted)
                    {
                        // A faulted TrackTask carries the exception it threw, such as a FAILED or
                        // CANCELLED message with the controller's reason, or a request error.
                        if (shuttleMoveTask.Exception != null)
                        {
                            // Flatten unwraps nested AggregateExceptions, so the first underlying
                            // cause is logged rather than the wrapper.
                            var ex = shuttleMoveTask.Exception.Flatten();
                            if (ex.InnerExceptions.Any())
                            {
                                _log.Error($"Error while moving link gantry. Exception: {ex.InnerException.Message}", ex.InnerException);
                            }
                            else
                            {
                                _log.Error($"Error while moving link gantry. Exception: {shuttleMoveTask.Exception.Message}", shuttleMoveTask.Exception);
                            }

                            return false;
                        }

                        _log.Error("Link gantry was cancelled.");
                        return false;
                    }

                    // command move succeeded
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Catches failures of the move mutation and anything else thrown in the block; the
                // method returns false rather than propagating them.
                var msg = $"Error while moving link gantry: {ex.Message}";
                _log.Error(msg, ex);
                return false;
            }
        }

        /// <summary>
        /// Returns one bay's raw state text, which WaitForGantryToStopMoving compares with IDLE.
        /// Unlike the move path, every failure here throws, including an unknown bay name.
        /// </summary>
        public async Task<string> GetGantryState(string gantryShuttleBayName)
        {
            var gantry = GetGantryByGantryShuttleBayName(gantryShuttleBayName);
            if (gantry == null)
            {
                throw new Exception("Tried to Move a non-existent gantry " + gantryShuttleBayName);
            }

            var request = new GraphQLRequest
            {
                Query = $@"{{ gantry {{ states {{ {gantryShuttleBayName} }} }} }}",
            };

            try
            {
                var response = await _client.SendQueryAsync<object>(request, CancellationToken.None);

                if (response == null)
                {
                    throw new Exception("Received null response from gantry. GantryShuttleBayName: " + gantryShuttleBayName + ".");
                }

                // Reads the state of the requested bay, indexed by the same name the query asked for.
                string gantryState = ((dynamic)response.Data).gantry.states[gantryShuttleBayName].ToString();

                return gantryState;
            }
            catch (Exception ex)
            {
                // Every exception is wrapped and rethrown, so the null-response exception above
                // reaches the caller wrapped once more, with its message appended to the new one.
                var msg = $"Error getting state of gantry '{gantryShuttleBayName}': {ex.Message} {ex.StackTrace} ({ex.InnerException})";
                _log.Error(msg);
                throw new Exception(msg, ex);
            }
        }

        /// <summary>
        /// Returns true when any gantry behavior flagged StopsLinkGantryMovement matches the
        /// robot's current tool type and has a bounding box containing the robot's position. A null
        /// behavior list means nothing stops. CanMoveGantryShuttleBay uses this before each move.
        /// </summary>
        public bool ShouldStopLinkGantryMovement()
        {
            if (_physical.Gantry is null)
            {
                return false;
            }

            foreach (var gantryBehavior in _physical.Gantry)
            {
                if (gantryBehavior.StopsLinkGantryMovement && _robot.Robot.CurrentTool(false)?.ToolType == gantryBehavior.ToolType && gantryBehavior.BoundingBox != null && gantryBehavior.BoundingBox.Contains(_robot.Position))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runs the same test as ShouldStopLinkGantryMovement, keyed on StopsPickAndPlaceWorkflow;
        /// a behavior without a bounding box never matches.
        /// </summary>
        public bool ShouldStopPickAndPlaceWorkflow()
        {
            if (_physical.Gantry is null)
            {
                return false;
            }

            foreach (var gantryBehavior in _physical.Gantry)
            {
                if (gantryBehavior.StopsPickAndPlaceWorkflow && _robot.Robot.CurrentTool(false)?.ToolType == gantryBehavior.ToolType && gantryBehavior.BoundingBox != null && gantryBehavior.BoundingBox.Contains(_robot.Position))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runs the same test keyed on StopsMoveToHome; the first matching behavior returns true
        /// and the rest are not checked.
        /// </summary>
        public bool ShouldStopMoveToHome()
        {
            if (_physical.Gantry is null)
            {
                return false;
            }

            foreach (var gantryBehavior in _physical.Gantry)
            {
                if (gantryBehavior.StopsMoveToHome && _robot.Robot.CurrentTool(false)?.ToolType == gantryBehavior.ToolType && gantryBehavior.BoundingBox != null && gantryBehavior.BoundingBox.Contains(_robot.Position))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runs the same test keyed on StopsImagerDoorMovement; the robot's tool and position are
        /// read fresh on each call.
        /// </summary>
        public bool ShouldStopImagerDoorMovement()
        {
            if (_physical.Gantry is null)
            {
                return false;
            }

            foreach (var gantryBehavior in _physical.Gantry)
            {
                if (gantryBehavior.StopsImagerDoorMovement && _robot.Robot.CurrentTool(false)?.ToolType == gantryBehavior.ToolType && gantryBehavior.BoundingBox != null && gantryBehavior.BoundingBox.Contains(_robot.Position))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runs the same test keyed on StopsBioStorageBotGantryMovement.
        /// </summary>
        public bool ShouldStopBioStorageBotGantryMovement()
        {
            if (_physical.Gantry is null)
            {
                return false;
            }

            foreach (var gantryBehavior in _physical.Gantry)
            {
                if (gantryBehavior.StopsBioStorageBotGantryMovement && _robot.Robot.CurrentTool(false)?.ToolType == gantryBehavior.ToolType && gantryBehavior.BoundingBox != null && gantryBehavior.BoundingBox.Contains(_robot.Position))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true only when the bay name is known and ShouldStopLinkGantryMovement is false.
        /// It does not ask the controller for the bay's current state.
        /// </summary>
        public bool CanMoveGantryShuttleBay(string gantryShuttleBayName)
        {
            // See if the request Gantry is known about.
            var gantry = GetGantryByGantryShuttleBayName(gantryShuttleBayName);
            if (gantry == null)
            {
                return false;
            }

            if (ShouldStopLinkGantryMovement())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Looks up a crossover position from local configuration only: the first gantry behavior
        /// with the given tool type, then that behavior's first crossover point of the requested
        /// type.
        /// </summary>
        public SixAxisPoint CrossoverPoint(string gantryName, ToolType toolType, CrossoverPointType pointTypeRequested)
        {
            if (toolType != ToolType.MechanicalPickAndPlace) {
                throw new NotImplementedException("CrossoverPoint method only implemented for MechanicalPickAndPlace tool type. Tool Type Requested: " + string.Format("{0}", toolType));
            }

            if (pointTypeRequested != CrossoverPointType.Left && pointTypeRequested != CrossoverPointType.Right)
            {
                throw new NotImplementedException("CrossoverPoint method only implemented for Left and Right crossover points. Crossover Point Type Requested: " + string.Format("{0}", pointTypeRequested));
            }

            // Both lookups use FirstOrDefault, so when several entries match, the earlier one in
            // configuration order wins.
            var crossoverPoint = _physical.Gantry
                        .FirstOrDefault(g => g.ToolType == toolType)
                        .CrossoverPoints.FirstOrDefault(p => p.Type == pointTypeRequested).Position;
            return crossoverPoint;
        }

        /// <summary>
        /// Blocks the calling thread, polling GetGantryState every 3000 ms until it returns IDLE or
        /// 60000 ms have passed. For example, a gantry that never reports IDLE gets about 20 polls
        /// before the exception reports 60 seconds.
        /// </summary>
        public void WaitForGantryToStopMoving(string gantryIdentifier)
        {
            bool result = false;
            var start = DateTime.UtcNow;
            do
            {
                // .Result waits synchronously, so an exception from GetGantryState arrives wrapped
                // in an AggregateException.
                var state = GetGantryState(gantryIdentifier).Result;

                if (state == "IDLE")
                {
                    result = true;
                }
                else
                {
                    Thread.Sleep(WaitTimeBetweenRequestsInMillis);
                }

                if (result)
                {
                    break;
                }
            }
            while ((DateTime.UtcNow - start).TotalMilliseconds < MaxWaitTimeMillis);

            if (!result)
            {
                throw new Exception(string.Format("Gantry did not stop moving within '{0}' seconds.", MaxWaitTimeMillis / 1000));
            }
        }

        /// <summary>
        /// Runs on every property change of the robot provider. Only a change of PrintState to
        /// Estop matters; no other state clears the flag.
        /// </summary>
        private void _robot_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(_robot.PrintState) &&
                _robot.PrintState == PrintStates.Estop)
            {
                // We'll need to reset and rehome the gantry before the next move.
                _shouldResetOnNextMove = true;
            }
        }

        /// <summary>
        /// Queries the gantry state once.
        /// </summary>
        /// <returns>Bool indicating whether the gantry is idle.</returns>
        private async Task<bool> TrackGantry()
        {
            // Queries shuttle_bay_6 only, so idle always means shuttle_bay_6 is idle.
            var request = new GraphQLRequest
            {
                Query = @"{ gantry { states { shuttle_bay_6 } } }",
            };

            // Reads shuttle_bay_6's state and returns true only for IDLE. ERROR_STOP throws, and
            // any other state returns false so the caller keeps polling.
            try
            {
                var response = await _client.SendQueryAsync<object>(request, CancellationToken.None);
                if (response == null)
                {
                    throw new Exception("Received null response from gantry.");
                }

                var gantryState = ((dynamic)response.Data).gantry.states.shuttle_bay_6.ToString();
                // The ERROR_STOP exception is caught by the catch below and rethrown wrapped, so
                // callers see the gantry state inside the message.
                if (gantryState.Equals("ERROR_STOP"))
                {
                    throw new Exception($"Link gantry is in {gantryState} state.");
                }

                return gantryState.Equals("IDLE");
            }
            catch (Exception e)
            {
                var msg = string.Format("Error tracking gantry movement: {0} {1} ({2})", e.Message, e.StackTrace, e.InnerException);
                _log.Error(msg);
                throw new Exception(msg, e);
            }
        }

        /// <summary>
        /// Polls the gantry state until the gantry is idle and logs how long that took.
        /// </summary>
        /// <returns>Awaitable task.</returns>
        private async Task MonitorRobotStartup()
        {
            // MoveGantryShuttleBay calls this after the reset and after the home. It has no time
            // limit of its own: it returns only once TrackGantry reports IDLE, and any exception
            // from TrackGantry propagates to the caller.
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            // Polls about once per second plus request time; for example, a gantry that is idle on
            // the third query logs roughly two seconds.
            while (!await TrackGantry())
            {
                await Task.Delay(TimeSpan.FromSeconds(1));
            }

            stopwatch.Stop();

            _log.Info($"Gantry successfully initialized ({stopwatch.ElapsedMilliseconds} ms)");
        }

        /// <summary>
        /// Tracks the task until completed.
        /// </summary>
        /// <param name="gantryShuttleBayName">The task returned by the move command.</param>
        /// <param name="token">Stops the tracking when cancelled.</param>
        /// <returns>The task.</returns>
        private async Task TrackTask(string gantryShuttleBayName, CancellationToken token)
        {
            // The name argument is the string returned by gantry_move_to, and it becomes a field
            // under gantry.tasks, so the query asks for that task's status.
            var request = new GraphQLRequest
            {
                Query = $@"
                    {{
                        gantry {{
                            tasks {{
                                {gantryShuttleBayName}
                            }}
                        }}
                    }}",
            };

            // Only the token ends the loop without a status. The request itself is sent with
            // CancellationToken.None, so a request already in flight finishes before the
            // cancellation is seen.
            while (!token.IsCancellationRequested)
            {
                // The delay comes first, so the first status check happens one second after the
                // move was accepted.
                await Task.Delay(TimeSpan.FromSeconds(1));

                var response = await _client.SendQueryAsync<object>(request, CancellationToken.None);
                // The status is read from the field named by the same string the query used. A
                // missing field or a non-string value becomes null and is retried.
                var result = ((dynamic)response.Data)?.gantry?.tasks?[gantryShuttleBayName]?.Value as string;
                if (string.IsNullOrWhiteSpace(result))
                {
                    _log.ErrorFormat("Null or whitespace result received from tracking '{0}'. Retrying.", gantryShuttleBayName);
                    continue;
                }

                // COMPLETE ends tracking successfully and PENDING or IN_PROGRESS keep polling.
                // FAILED and CANCELLED throw with a reason, and any other status is logged as a
                // warning and polled again.
                switch (result)
                {
                    case "COMPLETE":
                        _log.DebugFormat("Gantry COMPLETE for '{0}' task.", gantryShuttleBayName);
                        // This break leaves only the switch; the break after the switch then ends
                        // the loop.
                        break;

                    case "PENDING":
                        _log.DebugFormat("Gantry PENDING for '{0}' task.", gantryShuttleBayName);
                        continue;

                    case "IN_PROGRESS":
                        _log.DebugFormat("Gantry IN_PROGRESS for '{0}' task.", gantryShuttleBayName);
                        continue;

                    default:
                        // The reason is read from a message field beside the task statuses; if it
                        // is absent or not a string, the fixed fallback text is used.
                        var reason = ((dynamic)response.Data)?.gantry?.tasks?.message?.Value as string ?? "no reason given";
                        if (result == "FAILED")
                        {
                            _log.ErrorFormat("Gantry FAILED for '{0}' task. Check Mover app. Reason: {1}", gantryShuttleBayName, reason);
                            // The exception faults the task that MoveGantryShuttleBay races, which
                            // then logs the inner message and returns false.
                            throw new Exception("Gantry task '" + gantryShuttleBayName + "' FAILED. Check Mover app. Reason: " + reason);
                        }

                        if (result == "CANCELLED")
                        {
                            _log.ErrorFormat("Gantry CANCELLED for '{0}' task. Reason: {1}", gantryShuttleBayName, reason);
                            throw new Exception("Gantry task '" + gantryShuttleBayName + "' was CANCELLED. Reason: " + reason);
                        }

                        _log.WarnFormat("Unknown state for '{0}' task: '{1}'.", gantryShuttleBayName, result);
                        continue;
                }

                // Made it past all the error conditions and success is a valid move !
                break;
            }
        }
    }
}
