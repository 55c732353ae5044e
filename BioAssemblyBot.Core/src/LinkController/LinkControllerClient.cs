/*
 * Connects to a Link Controller through GraphQL at an HTTP address built from a host and a port,
 * opens two subscription streams for link status and gamepad status, and republishes their
 * payloads as events. Both streams feed one response handler, which logs GraphQL errors and raises
 * the event matching whichever part of the payload is present through Utilities.HandleBeginInvoke.
 * An error on either stream disposes both streams and opens them again. Separately,
 * MoveGantryShuttleBay sends a mutation built from a bay name and position, then reads a success
 * flag back through dynamic member access.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Timers;
using log4net;
using GraphQL;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.Newtonsoft;
using System.Threading;
using Microsoft.CSharp.RuntimeBinder;
using System.Collections.Generic;
using BioAssemblyBot.Core.Gamepad;
using BioAssemblyBot.Core.GantryController;

namespace BioAssemblyBot.Core.LinkController
{
    public sealed class LinkControllerClient : ILinkController
    {
        #region members

        private readonly ILog _log = LogManager.GetLogger(typeof(LinkControllerClient));

        private readonly GraphQLHttpClient _graphQLClient;
        /// <summary>
        /// Handles are kept so that a reopen can dispose the previous streams before it replaces
        /// them with new ones.
        /// </summary>
        private IDisposable _linkStatusSubscription;
        private IDisposable _gamepadStatusSubscription;

        /// <summary>
        /// Backing delegates for the custom event accessors below; the response handler reads these
        /// fields directly when raising events.
        /// </summary>
        private EventHandler<LinkStatus> _linkControllerStatusChangedEvent;
        private EventHandler<GamepadStatus> _linkControllerGamepadStatusChangedEvent;

        private string _name;
        private string _guid;

        #endregion

        #region events

        // Link controller status updated
        public event EventHandler<LinkStatus> LinkControllerStatusChanged
        {
            // Lock-free add: combine the handler with a snapshot, then publish the result with
            // CompareExchange only if the field still holds that snapshot. If another thread
            // changed the field in the meantime, retry with the value it returned. Delegates are
            // immutable, so each attempt builds a new list.
            add
            {
                EventHandler<LinkStatus> prevHandler;
                EventHandler<LinkStatus> currHandler = _linkControllerStatusChangedEvent;

                do
                {
                    prevHandler = currHandler;
                    EventHandler<LinkStatus> newHandler = (EventHandler<LinkStatus>)Delegate.Combine(prevHandler, value);
                    currHandler = Interlocked.CompareExchange(ref _linkControllerStatusChangedEvent, newHandler, prevHandler);
                }
                while (currHandler != prevHandler);
            }

            // Same retry loop using Delegate.Remove; removing a handler that was never added
            // leaves the list unchanged.
            remove
            {
                EventHandler<LinkStatus> prevHandler;
                EventHandler<LinkStatus> currHandler = _linkControllerStatusChangedEvent;

                do
                {
                    prevHandler = currHandler;
                    EventHandler<LinkStatus> newHandler = (EventHandler<LinkStatus>)Delegate.Remove(prevHandler, value);
                    currHandler = Interlocked.CompareExchange(ref _linkControllerStatusChangedEvent, newHandler, prevHandler);
                }
                while (currHandler != prevHandler);
            }
        }

        // Gamepad status updated
        public event EventHandler<GamepadStatus> LinkControllerGamepadStatusChanged
        {
            // Same compare-and-swap pattern as the link status event, applied to the gamepad
            // handler field.
            add
            {
                EventHandler<GamepadStatus> prevHandler;
                EventHandler<GamepadStatus> currHandler = _linkControllerGamepadStatusChangedEvent;

                do
                {
                    prevHandler = currHandler;
                    EventHandler<GamepadStatus> newHandler = (EventHandler<GamepadStatus>)Delegate.Combine(prevHandler, value);
                    currHandler = Interlocked.CompareExchange(ref _linkControllerGamepadStatusChangedEvent, newHandler, prevHandler);
                }
                while (currHandler != prevHandler);
            }

            remove
            {
                EventHandler<GamepadStatus> prevHandler;
                EventHandler<GamepadStatus> currHandler = _linkControllerGamepadStatusChangedEvent;

                do
                {
                    prevHandler = currHandler;
                    EventHandler<GamepadStatus> newHandler = (EventHandler<GamepadStatus>)Delegate.Remove(prevHandler, value);
                    currHandler = Interlocked.CompareExchange(ref _linkControllerGamepadStatusChangedEvent, newHandler, prevHandler);
                }
                while (currHandler != prevHandler);
            }
        }

        #endregion

        #region constructor

        /// <summary>
        /// The port string must parse as an integer, otherwise int.Parse throws before the client
        /// or any subscription exists.
        /// </summary>
        public LinkControllerClient(string name, string guid, string hostIP, string port)
        {
            SetName(name);
            SetGuid(guid);

            // Create the dynamic Uri based on the input
            var graphQLUriBuilder = new UriBuilder
            {
                Scheme = "http",
                Host = hostIP,
                Port = int.Parse(port)
            };

            // Attempt to create a GraphQL client
            _graphQLClient = new GraphQLHttpClient(graphQLUriBuilder.ToString(),
                                                   new NewtonsoftJsonSerializer());

            // Open our subscriptions to the Link Controller
            try
            {
                // Despite its name, this method returns void and only creates the streams and
                // registers callbacks. Errors the streams report later go to HandleException
                // rather than to this catch.
                OpenLinkControllerSubscriptionsAsync();
            }
            catch (Exception exc)
            {
                var errorMessage = string.Format("LinkControllerClient: Exception occurred during class initialization! Message: {0}. StackTrace: {1}. InnerException: {2}",
                    exc.Message,
                    exc.StackTrace,
                    exc.InnerException);

                _log.Error(errorMessage);

                // The original exception is kept as InnerException, so construction fails outright
                // instead of producing a client without subscriptions.
                throw new Exception(errorMessage, exc);
            }
        }

        #endregion

        #region accessors 

        public string Name { get => _name; }

        private void SetName(string value)
        {
            _name = value;
        }

        public string Guid { get => _guid; }

        private void SetGuid(string value)
        {
            _guid = value;
        }

        #endregion

        #region methods

        /// <summary>
        /// Can be called again to reconnect. The old handles are disposed first so the previous
        /// streams stop delivering before new ones start. Both streams deserialize into the same
        /// result type and share one response callback and one error callback.
        /// </summary>
        private void OpenLinkControllerSubscriptionsAsync()
        {
             _log.Info("Attempting to open Link Controller subscriptions...");

            // Dispose previous subscriptions (it's ok if they are null, we just won't get any cool updates)
            _linkStatusSubscription 
                ?.Dispose();
            _gamepadStatusSubscription
                ?.Dispose();

            #region LinkController Subscription subscription

            // Create a new GraphQLRequest for a Link Controller Subscription
            var linkStatusSubscriptionRequest = new GraphQLRequest()
            {
                Query =
                @"
                subscription {
                    linkController {
                        currentLinkStatus {
                        stepDescription,
                        systemState,
                        safetyStatus
                        }
                    }
                }
                "
            };
            
            // Subscribe to the GraphQL Subscription Stream
            var linkStatusSubscription = _graphQLClient.CreateSubscriptionStream<LinkControllerSubscriptionResult>(linkStatusSubscriptionRequest);

            // Every response on this stream goes to the shared handler, and an error on it reopens
            // both streams.
            _linkStatusSubscription = linkStatusSubscription.Subscribe(response => { HandleLinkControllerSubscriptionResponse(response); }, exception => { HandleException(exception); });

            #endregion
            
            #region LinkController Gamepad subscription

            // Create a new GraphQLRequest for a Link Controller Gamepad Subscription
            var linkControllerGamepadSubscriptionRequest = new GraphQLRequest();
            {
                linkControllerGamepadSubscriptionRequest.Query =
                @"
                subscription {
                    linkController {
                      currentGamepadStatus {
                        isEnabled,
                        isConnected
                      }
                    }
                }
                "
                ;
            }

            // Subscribe to the GraphQL Subscription Stream
            var gamepadStatusSubscription = _graphQLClient.CreateSubscriptionStream<LinkControllerSubscriptionResult>(linkControllerGamepadSubscriptionRequest);

            // Same callbacks as the link status stream. The handler tells the two payloads apart
            // by which field is non-null.
            _gamepadStatusSubscription = gamepadStatusSubscription.Subscribe(response => { HandleLinkControllerSubscriptionResponse(response); }, exception => { HandleException(exception); });

            #endregion
        }

        /// <summary>
        /// GraphQL errors are logged but do not stop processing, so a response carrying both errors
        /// and data still raises events. A payload without a linkController field returns after
        /// logging. Each event is raised only when its own field is present, so with the two
        /// queries above the link stream raises only the link event and the gamepad stream only the
        /// gamepad event.
        /// </summary>
        private void HandleLinkControllerSubscriptionResponse(GraphQLResponse<LinkControllerSubscriptionResult> response)
        {
            // First check if any GraphQL Errors occurred
            if (response.Errors != null)
            {
                foreach (var error in response.Errors)
                {
                    _log.ErrorFormat("LinkControllerClient: A Link Controller Subscription error occurred! Error: {0}", error.Message);
                }
            }

            if (response.Data?.LinkController == null)
            {
                return;
            }

            // Call LC status changed event handler if needed
            if(response.Data?.LinkController.CurrentLinkStatus != null)
                Utilities.HandleBeginInvoke(_linkControllerStatusChangedEvent, response.Data.LinkController.CurrentLinkStatus);

            // Call gamepad status changed event handler if needed
            if (response.Data?.LinkController.CurrentGamepadStatus != null)
                Utilities.HandleBeginInvoke(_linkControllerGamepadStatusChangedEvent, response.Data.LinkController.CurrentGamepadStatus);
        }

        /// <summary>
        /// A null exception is logged as a cancellation, but execution continues to the general log
        /// and the reopen, so every call reopens both subscriptions.
        /// </summary>
        private void HandleException(Exception exception)
        {
            if (exception == null)
            {
                _log.Error("LinkControllerClient: GraphQLHttpClient operation was cancelled (i.e. the CancellationToken was signalled or the async task timed out).");
            }

            // Something else bad happened
            _log.Error("LinkControllerClient: A GraphQLHttpClient error occurred. Attempting to re-establish subscription...", exception);

            // A failure while reopening is logged and rethrown from inside the stream's error
            // callback, using the same message wording as construction.
            try
            {
                // Reopen the subscription
                OpenLinkControllerSubscriptionsAsync();
            }
            catch(Exception exc)
            {
                var errorMessage = string.Format("LinkControllerClient: Exception occurred during class initialization! Message: {0}. StackTrace: {1}. InnerException: {2}",
                    exc.Message,
                    exc.StackTrace,
                    exc.InnerException);
                
                _log.Error(errorMessage);
                
                throw new Exception(errorMessage, exc);
            }
        }

        /// <summary>
        /// Returns true only when the controller reports success. Transport failures, missing
        /// fields and parse failures are thrown as a wrapped Exception instead of returning false.
        /// </summary>
        public async Task<bool> MoveGantryShuttleBay(string name, IngressEgressPosition position)
        {
            // Create request body
            var request = new GraphQLRequest();
            // The field names are shuttleBay_ plus the uppercased name, then pipe plus the
            // uppercased position name; for example, name "left" gives shuttleBay_LEFT. A null
            // name throws here, outside the try, so that exception is not wrapped.
            request.Query = "mutation {" +
                "  shuttleBay_" + name.ToUpper() + " {" +
                "    pipe" + position.ToString().ToUpper() + " {" +
                "      newGantryPosition {" +
                "        success" +
                "      }" +
                "    }" +
                "  }" +
                "}";


            // Send the move data request
            try
            {
                // The response is read as dynamic, so the field names below are resolved at run
                // time against the deserialized JSON.
                var responseObject = await _graphQLClient.SendQueryAsync<dynamic>(request);
                
                // Error checking
                if (responseObject == null)
                    return false;

                // The null-conditional indexers give a null pipe if either level is missing. The
                // member access on the next statement then throws at run time, and the catch below
                // wraps that exception.
                var pipe = responseObject.Data
                    ?["shuttleBay_" + name.ToUpper()]
                    ?["pipe" + position.ToString().ToUpper()];

                // The value is cast to string and compared case-insensitively with "true", so
                // "True" and "TRUE" both count as success. Any other text, or null, gives false.
                var success = string.Compare((string)pipe
                    .newGantryPosition
                    .success, "true", true) == 0;

                // Optional lookups make a missing commandErrors field fall back to "none"; the
                // value is used only in the failure log below.
                var commandErrors = (string)pipe
                    ?.commandErrors
                    ?.success ?? "none";

                // Print possible errors
                if (!success)
                {
                    // The command was received but failed to execute. Print any errors.
                    _log.ErrorFormat("LinkControllerClient: The command was received but failed to execute. Errors: {0}", commandErrors);
                }

                // False here means the controller answered but did not report success.
                return success;
            }
            catch (Exception exc)
            {
                var errorMessage = string.Format("LinkControllerClient: Exception occurred trying to move gantry. Name: {0}, Position: {1}, Exception message: {2}, StackTrace: {3}, InnerException: {4}",
                    name,
                    position.ToString(),
                    exc.Message,
                    exc.StackTrace,
                    exc.InnerException);

                _log.Error(errorMessage);

                // Callers get a wrapped Exception whose message includes the name, the position
                // and the original details, with the original exception as InnerException.
                throw new Exception(errorMessage, exc);
            }
        }
        #endregion
    }
}
