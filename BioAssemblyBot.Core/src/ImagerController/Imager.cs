/*
 * Sends door commands to one imager through a GraphQL service, addressing it by CALBETORIdentifier
 * inside the query text. OpenDoor and CloseDoor both call InitializeImager first, which sends an
 * initialize mutation and then queries whether the imager is running. A door command is sent only
 * if both steps report success. Each request blocks on the asynchronous call. Any exception or
 * missing response field yields false, and exceptions are logged.
 */
using BioAssemblyBot.ComputerVision;
using GraphQL;
using GraphQL.Client.Http;
using log4net;
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;


namespace BioAssemblyBot.Core.ImagerController
{
    /// <summary>
    /// Serializable through DataContract: only FriendlyName and CALBETORIdentifier are written, and
    /// the static logger is never part of the serialized state.
    /// </summary>
    [DataContract]
    [Serializable]
    public class Imager : IImager
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(Imager));

        [DataMember]
        public string FriendlyName { get; set; }

        [DataMember]
        public string CALBETORIdentifier { get; set; }

        /// <summary>
        /// No checks are made here. The identifier later becomes both part of each query string and
        /// the key used to read each response.
        /// </summary>
        public Imager(string friendlyName, string calbetorIdentifier)
        {
            FriendlyName = friendlyName;
            CALBETORIdentifier = calbetorIdentifier;
        }

        /// <summary>
        /// Returns true only when the initialize mutation reports success and the follow-up running
        /// query also reports success. Every failure path returns false, so callers cannot tell
        /// which step failed.
        /// </summary>
        private bool InitializeImager(GraphQLHttpClient client)
        {
            // CALBETORIdentifier is spliced straight into the query text, so it must be a valid
            // field name in the imagers schema or the request fails and is logged.
            string initializeMutation =
                @"mutation{imagerService{imagers{" + CALBETORIdentifier + "{_initialize}}}}";
            bool isInitialized;
            try
            {
                // Calling Result blocks the calling thread until the HTTP round trip completes.
                // Failures surface inside the try block, so they are logged rather than thrown.
                var initializeResponse = client.SendQueryAsync<dynamic>(new GraphQLRequest { Query = initializeMutation }).Result;
                // A null _initialize field returns false without logging, unlike the exception
                // path below.
                if (initializeResponse.Data.imagerService.imagers[CALBETORIdentifier]._initialize == null) return false;
                // The cast needs success to be present and boolean. Otherwise the runtime binder
                // throws, and the catch block turns that into a logged false.
                isInitialized = (bool)initializeResponse.Data.imagerService.imagers[CALBETORIdentifier]._initialize.success;
            }
            catch (Exception e)
            {
                _log.Error($"Initialize Imager encountered exception:\n{e.Data}\n" +
                    $"{e.StackTrace}\n{e.Message}\n{e.InnerException}");
                return false;
            }
            if (!isInitialized) return false;

            // This is a read-only query, not a mutation, and it runs only after initialization
            // succeeded. Its result nests success one level deeper, under response.
            string getIsRunningMutation = @"query{imagerService{imagers{" + CALBETORIdentifier + "{_getIsRunning}}}}";
            bool getIsRunning;
            try
            {
                var getIsRunningResponse = client.SendQueryAsync<dynamic>(new GraphQLRequest { Query = getIsRunningMutation }).Result;
                // Both the field and its response wrapper are checked, so either being null
                // returns false before the cast.
                if (getIsRunningResponse.Data.imagerService.imagers[CALBETORIdentifier]._getIsRunning == null
                    || getIsRunningResponse.Data.imagerService.imagers[CALBETORIdentifier]._getIsRunning?.response == null) return false;
                getIsRunning = (bool)getIsRunningResponse.Data.imagerService.imagers[CALBETORIdentifier]._getIsRunning.response.success;
            }
            catch (Exception e)
            {
                _log.Error($"Initializing Imager:{CALBETORIdentifier} encountered exception:\n" +
                    $"{e.Data}\n{e.StackTrace}\n{e.Message}\n{e.InnerException}");
                return false;
            }
            if (!getIsRunning) return false;

            return true;

        }

        /// <summary>
        /// Opens the door of the imager
        /// </summary>
        /// <returns>'True' if succesful, 'False' if not</returns>
        public bool OpenDoor(GraphQLHttpClient client)
        {
            // Every door command starts a fresh initialize-and-running check. A single OpenDoor
            // call therefore sends three requests when all steps succeed.
            if (!InitializeImager(client)) return false;

            string openDoorMutation =
                @"mutation{imagerService{imagers{" + CALBETORIdentifier + "{openDoor}}}}";
            try
            {
                var openDoorResponse = client.SendQueryAsync<dynamic>(new GraphQLRequest { Query = openDoorMutation }).Result;
                if (openDoorResponse.Data.imagerService.imagers[CALBETORIdentifier].openDoor == null
                    || openDoorResponse.Data.imagerService.imagers[CALBETORIdentifier].openDoor?.response == null) return false;
                // The service's success flag is passed straight back to the caller.
                return (bool)openDoorResponse.Data.imagerService.imagers[CALBETORIdentifier].openDoor.response.success;
            }
            catch (Exception e)
            {
                _log.Error($"Imager:{CALBETORIdentifier} encountered exception opening door:\n" +
                    $"{e.Data}\n{e.StackTrace}\n{e.Message}\n{e.InnerException}");
                return false;
            }
        }

        /// <summary>
        /// Closes the door of the imager
        /// </summary>
        /// <returns>'True' if succesful, 'False' if not</returns>
        public bool CloseDoor(GraphQLHttpClient client)
        {
            if (!InitializeImager(client)) return false;
            string closeDoorMutation =
                @"mutation{imagerService{imagers{" + CALBETORIdentifier + "{closeDoor}}}}";
            try
            {
                var closeDoorResponse = client.SendQueryAsync<dynamic>(new GraphQLRequest { Query = closeDoorMutation }).Result;
                // The null-conditional covers both a missing closeDoor field and a missing
                // response, so one check is enough here.
                if (closeDoorResponse.Data.imagerService.imagers[CALBETORIdentifier].closeDoor?.response == null) return false;
                // A response whose success field is absent or not boolean makes this cast throw,
                // which the catch block reports as false.
                var isClosed = (bool)closeDoorResponse.Data.imagerService.imagers[CALBETORIdentifier].closeDoor.response.success;
                return isClosed;
            }
            catch (Exception e)
            {
                _log.Error($"Imager:{CALBETORIdentifier} encountered exception closing door:\n" +
                    $"{e.Data}\n{e.StackTrace}\n{e.Message}\n{e.InnerException}");
                return false;
            }
        }

    }
}
