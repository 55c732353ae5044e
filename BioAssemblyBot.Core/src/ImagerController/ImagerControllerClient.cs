/*
 * Reports which imager zone the robot is in and whether a motion must stop there, and sends door
 * commands to imagers over a GraphQL HTTP client. The constructor builds the Imager list from
 * calibration entries and creates the client. Each stop check compares the robot's current tool
 * and position against the imager zones of the physical provider. Tool and position are read at
 * call time and never stored. Door commands first look up an Imager by identifier and then pass it
 * the shared client.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BioAssemblyBot.Core.ImagerController
{
    public sealed class ImagerControllerClient : IImagerController
    {
        private readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ImagerControllerClient));
        private string _guid;
        private readonly List<Imager> _imagers = new List<Imager>();
        private readonly BioAssemblyBot.Core.Provider.IRobotProvider _robot;
        private readonly BioAssemblyBot.Core.Physical.IPhysicalProvider _physical;
        private readonly string _host, _port;
        /// <summary>
        /// Static, so every instance shares one client, and constructing any instance replaces it
        /// for all the others.
        /// </summary>
        private static GraphQL.Client.Http.GraphQLHttpClient _client;

        public ImagerControllerClient(string guid, string host, string port, List<Calibration.Imager> imagerCalibrations, Provider.IRobotProvider robot, BioAssemblyBot.Core.Physical.IPhysicalProvider physical)
        {
            _guid = guid;
            _robot = robot;
            _physical = physical;
            _host = host;
            _port = port;

            // The endpoint is http, then host, a colon, port and the /imager path, with host and
            // port joined exactly as given.
            string queryPath = host + ":" + port;
            Client = new GraphQL.Client.Http.GraphQLHttpClient("http://" + queryPath + "/imager", new GraphQL.Client.Serializer.Newtonsoft.NewtonsoftJsonSerializer());

            _imagers = new List<Imager>();
            // One Imager is made per calibration entry, in list order. Duplicates are kept, and
            // lookups later return the first match. An empty list leaves no imagers, so every
            // identifier lookup then fails.
            foreach (var kvPair in imagerCalibrations)
            {
                Imagers.Add(new Imager(kvPair.FriendlyName, kvPair.CALBETORIdentifier));
            }
        }

        public string Guid => _guid;

        private void setGuid(string value)
        {
            _guid = value;
        }

        public List<Imager> Imagers => _imagers;

        private string getHost()
        {
            return _host;
        }

        private string getPort()
        {
            return _port;
        }

        public static GraphQL.Client.Http.GraphQLHttpClient Client
        {
            get { return _client; }
            set { _client = value; }
        }

        /// <summary>
        /// Matches on CALBETORIdentifier only, not on FriendlyName, and returns null when nothing
        /// matches.
        /// </summary>
        private Imager getImagerByIdentifier(string identifier)
        {
            return Imagers.FirstOrDefault(i => i.CALBETORIdentifier == identifier);
        }

        /// <summary>
        /// Returns the identifier of the first zone, in provider order, whose box contains the
        /// robot, so with overlapping zones the earlier one wins. Returns null when there are no
        /// zones or none contains the robot.
        /// </summary>
        public string GetImagerRobotIsIn()
        {
            if(_physical.Imager == null)
            {
                return null;
            }
            // Position is read once, so every zone is tested against the same point.
            var p = _robot.Position;
            foreach(var bound in _physical.Imager)
            {
                if(bound.BoundingBox != null && bound.BoundingBox.Contains(p))
                {
                    return bound.ImagerCALBETORIdentifier;
                }
            }
            return null;
        }

        /// <summary>
        /// Stops only when a zone is flagged for this, the current tool type equals the zone's tool
        /// type and the robot lies inside the box. When there is no tool, the null-conditional
        /// gives null, which matches no zone. As in GetImagerRobotIsIn, zones without a box are
        /// skipped.
        /// </summary>
        public bool ShouldStopLinkGantryMovement()
        {
            if(_physical.Imager == null)
            {
                return false;
            }
            foreach(var bound in _physical.Imager)
            {
                if(bound.StopsLinkGantryMovement)
                {
                    if(_robot.Robot.CurrentTool(false)?.ToolType == bound.ToolType)
                    {
                        if(bound.BoundingBox != null && bound.BoundingBox.Contains(_robot.Position))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same three-part test as ShouldStopLinkGantryMovement, keyed on
        /// StopsPickAndPlaceWorkflow. One matching zone is enough to stop.
        /// </summary>
        public bool ShouldStopPickAndPlaceWorkflow()
        {
            if (_physical.Imager == null)
            {
                return false;
            }
            foreach (var bound in _physical.Imager)
            {
                if (bound.StopsPickAndPlaceWorkflow)
                {
                    if (_robot.Robot.CurrentTool(false)?.ToolType == bound.ToolType)
                    {
                        if (bound.BoundingBox != null && bound.BoundingBox.Contains(_robot.Position))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same three-part test as ShouldStopLinkGantryMovement, keyed on StopsMoveToHome.
        /// </summary>
        public bool ShouldStopMoveToHome()
        {
            if (_physical.Imager == null)
            {
                return false;
            }
            foreach (var bound in _physical.Imager)
            {
                if (bound.StopsMoveToHome)
                {
                    if (_robot.Robot.CurrentTool(false)?.ToolType == bound.ToolType)
                    {
                        if (bound.BoundingBox != null && bound.BoundingBox.Contains(_robot.Position))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike the other checks, this one examines only the first zone whose identifier equals
        /// the imager's CALBETORIdentifier. A null imager, no zones or no matching zone all give
        /// false, meaning the door may move.
        /// </summary>
        public bool ShouldStopImagerDoorMovement(Imager imager)
        {
            if(_physical.Imager == null || imager == null)
            {
                return false;
            }
            var bound = _physical.Imager.FirstOrDefault(b => b.ImagerCALBETORIdentifier == imager.CALBETORIdentifier);
            if(bound == null)
            {
                return false;
            }

            if(bound.StopsImagerDoorMovement && _robot.Robot.CurrentTool(false)?.ToolType == bound.ToolType)
            {
                // last we need to determine that we're within the bounding box
            }
            else
            {
                return false; // if we don't stop on the current tool, we're always free to move
            }
            // Reached only when the zone is flagged and the tool matches. A zone without a box
            // never stops the door.
            if(bound.BoundingBox != null && bound.BoundingBox.Contains(_robot.Position))
            {
                return true; // true for "should stop"
            }
            return false;
        }

        /// <summary>
        /// Same three-part test as ShouldStopLinkGantryMovement, keyed on
        /// StopsBioStorageBotGantryMovement.
        /// </summary>
        public bool ShouldStopBioStorageBotGantryMovement()
        {
            if (_physical.Imager == null)
            {
                return false;
            }
            foreach (var bound in _physical.Imager)
            {
                if (bound.StopsBioStorageBotGantryMovement)
                {
                    if (_robot.Robot.CurrentTool(false)?.ToolType == bound.ToolType)
                    {
                        if (bound.BoundingBox != null && bound.BoundingBox.Contains(_robot.Position))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// An identifier that names no imager gives false, so an unknown door counts as not
        /// movable. ShouldStopImagerDoorMovement does the opposite and allows movement when it
        /// finds no zone.
        /// </summary>
        public bool CanMoveImagerDoor(string imagerName )
        {
            var imager = getImagerByIdentifier(imagerName);
            if(imager == null)
            {
                return false;
            }
            return !ShouldStopImagerDoorMovement(imager);
        }

        /// <summary>
        /// The identifier is matched against CALBETORIdentifier. An unknown one returns false
        /// without sending anything. Otherwise the Imager's own result, using the shared client, is
        /// returned. The zone check is not run here.
        /// </summary>
        public bool OpenDoor(string friendlyIdentifier)
        {
            var imager = getImagerByIdentifier(friendlyIdentifier);
            if(imager == null)
            {
                return false;
            }
            return imager.OpenDoor(Client);
        }

        /// <summary>
        /// Same lookup and result handling as OpenDoor.
        /// </summary>
        public bool CloseDoor(string friendlyIdentifier)
        {
            var imager = getImagerByIdentifier(friendlyIdentifier);
            if (imager == null)
            {
                return false;
            }
            return imager.CloseDoor(Client);
        }

        /// <summary>
        /// Only MechanicalPickAndPlace with the Cage entry type is accepted. Any other tool or
        /// entry type throws NotImplementedException before anything is looked up.
        /// </summary>
        public CALBETOR.Core.Geometry.SixAxisPoint EntryPoint(string imagerName, Physical.ToolType toolType, EntryPointType entryPointTypeRequested)
        {
            if(toolType != Physical.ToolType.MechanicalPickAndPlace)
            {
                throw new NotImplementedException("Unrecognized tool type;" + string.Format("{0} is not a supported type of selection.", toolType));
            }
            if(entryPointTypeRequested != EntryPointType.Cage)
            {
                throw new NotImplementedException("Unrecognized entry point type;" + string.Format("{0} is not a supported type of selection.", entryPointTypeRequested));
            }
            // Takes the first zone whose identifier equals imagerName, then that zone's first
            // entry point of the requested type, and returns its position.
            var imager = _physical.Imager.FirstOrDefault(i => i.ImagerCALBETORIdentifier == imagerName);
            var ep = imager.EntryPoints.FirstOrDefault(i => i.Type == entryPointTypeRequested);

            return ep.Position;
        }
    }
}
