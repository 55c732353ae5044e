/*
 * Wraps a motor controller REST service reached over HTTP under the base path /Motor/OEM/. Each
 * motor operation builds a relative path from the device identifier, axis and values, sends a GET
 * or a bodiless POST, and parses the plain-text response body as a bool or a double. A network
 * error or timeout is logged, raises Disconnected, waits five seconds and tries again until the
 * token is cancelled. A success that follows such failures raises Reconnected. An HTTP error
 * status or an unparsable body becomes a plain Exception that is not retried. PingAsync makes a
 * single attempt with no retry and no events.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using log4net;
using Newtonsoft.Json;
using System.Net.Http.Headers;


namespace BioAssemblyBot.Core.MotorController
{
    /// <summary>
    /// Client class for communicating with Motor Controller service
    /// </summary>
    public sealed class MotorControllerClient : IMotorController
    {
        /// <summary>
        /// Every failed attempt and every unparsable error body is logged through this logger.
        /// </summary>
        private readonly ILog m_Log = LogManager.GetLogger(typeof(MotorControllerClient));
        /// <summary>
        /// Fixed pause between attempts. Nothing else limits retries, so a service that stays down
        /// is retried every five seconds until the caller cancels.
        /// </summary>
        private readonly TimeSpan m_DefaultRetryDelay = TimeSpan.FromSeconds(5);
        /// <summary>
        /// One HttpClient per instance, reused by every call. Its request timeout surfaces as
        /// TaskCanceledException, which the retry filters treat like a lost connection.
        /// </summary>
        private readonly HttpClient m_Client = new HttpClient();
        private readonly Uri m_Uri;

        /// <summary>
        /// Backing delegate for Disconnected. It is changed only by the compare-exchange loops
        /// below and read without a lock when raised.
        /// </summary>
        private EventHandler<EventArgs> m_OnDisconnected;
        private EventHandler<EventArgs> m_OnReconnected;

        /// <summary>
        /// Constructor for MotorControllerClient class
        /// </summary>
        /// <param name="motorControlHost"></param>
        /// <param name="motorControlPort"></param>
        public MotorControllerClient(string motorControlHost, int motorControlPort)
        {
            // Only the host is checked; the port is used as given. A host that cannot form a valid
            // URI makes the Uri constructor throw instead.
            if (string.IsNullOrWhiteSpace(motorControlHost))
            {
                throw new ArgumentNullException(nameof(motorControlHost));
            }

            // The trailing slash must stay, or every relative endpoint path would drop the OEM
            // segment when combined.
            m_Uri = new Uri($"http://{motorControlHost}:{motorControlPort}/Motor/OEM/");
        }

        /// <summary>
        /// Event that is called when the motor control service disconnects from motor controller
        /// or disappears entirely. Possibly due to failure or watchdog killing
        /// </summary>
        public event EventHandler<EventArgs> Disconnected
        {
            // Lock-free add. It reads the current list, builds a combined list and stores it only
            // if the field still holds what was read. If another thread changed the field in
            // between, the loop repeats, so a concurrent subscription is not lost.
            add { EventHandler<EventArgs> existingHandlers, newHandlers; do { existingHandlers = m_OnDisconnected; newHandlers = (EventHandler<EventArgs>)Delegate.Combine(existingHandlers, value); } while (existingHandlers != System.Threading.Interlocked.CompareExchange(ref m_OnDisconnected, newHandlers, existingHandlers)); }
            // Same compare-exchange loop as add. Removing a handler that is not subscribed leaves
            // the list unchanged.
            remove { EventHandler<EventArgs> existingHandlers, newHandlers; do { existingHandlers = m_OnDisconnected; newHandlers = (EventHandler<EventArgs>)Delegate.Remove(existingHandlers, value); } while (existingHandlers != System.Threading.Interlocked.CompareExchange(ref m_OnDisconnected, newHandlers, existingHandlers)); }
        }

        /// <summary>
        /// Event that is called when we reconnect to motor control service after a failure
        /// </summary>
        public event EventHandler<EventArgs> Reconnected
        {
            // Same lock-free combine and compare-exchange pattern as Disconnected, applied to the
            // reconnect list.
            add { EventHandler<EventArgs> existingHandlers, newHandlers; do { existingHandlers = m_OnReconnected; newHandlers = (EventHandler<EventArgs>)Delegate.Combine(existingHandlers, value); } while (existingHandlers != System.Threading.Interlocked.CompareExchange(ref m_OnReconnected, newHandlers, existingHandlers)); }
            remove { EventHandler<EventArgs> existingHandlers, newHandlers; do { existingHandlers = m_OnReconnected; newHandlers = (EventHandler<EventArgs>)Delegate.Remove(existingHandlers, value); } while (existingHandlers != System.Threading.Interlocked.CompareExchange(ref m_OnReconnected, newHandlers, existingHandlers)); }
        }

        private void RaiseDisconnected()
        {
            // The null-conditional reads the field once, so a concurrent removal of the last
            // handler cannot cause a null call. Handlers run synchronously inside the request
            // method that raised them.
            m_OnDisconnected?.Invoke(this, EventArgs.Empty);
        }

        private void RaiseReconnected()
        {
            m_OnReconnected?.Invoke(this, EventArgs.Empty);
        }

        /// <inheritdoc />
        public async Task<bool> GetIsBusyAsync(string deviceIdentifier, int axis, CancellationToken cancelToken = default(CancellationToken))
        {
            // Counts attempts, including the first. A value above one at success means at least
            // one earlier attempt failed.
            var retryCount = 0;
            // Holds the time the first attempt started, reported in every failure log entry.
            var firstFailure = DateTime.Now;

            // The loop is left only by returning a result, by an exception the filter does not
            // catch, or by cancellation. A token that is already cancelled skips the loop and goes
            // straight to the final throw.
            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    retryCount++;
                    var url = new Uri($"IsBusy/{deviceIdentifier}/{axis}", UriKind.Relative);
                    // If the token is cancelled during the request, the TaskCanceledException
                    // matches the retry filter. The following delay then throws on the cancelled
                    // token, and that exception leaves the method.
                    var response = await m_Client.GetAsync(new Uri(m_Uri, url), cancelToken).ConfigureAwait(false);
                    var json = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        // bool.TryParse accepts "true" or "false" in any casing and with
                        // surrounding whitespace. A quoted JSON string such as "\"true\"" fails
                        // and lands in the throw below.
                        if (!bool.TryParse(json, out bool result))
                        {
                            // A plain Exception does not match the retry filter, so an unparsable
                            // success body ends the call at once.
                            throw new Exception($"could not parse success response: {json}");
                        }
                        // Reconnected fires only for failures earlier in this same call, not for
                        // failures seen by other calls.
                        if (retryCount > 1)
                        {
                            // we are logging these events separately
                            RaiseReconnected();
                        }
                        return result;
                    }

                    // Fallback message when the body yields nothing better.
                    string message = response.ReasonPhrase;
                    try
                    {
                        // try to get more precise error from response json
                        var error = JsonConvert.DeserializeObject<RestServiceError>(json);
                        // Prefers ExceptionMessage, then Message, then the status reason phrase.
                        // For an empty body, deserialization yields null, the property access
                        // throws, and the catch below logs the raw body instead.
                        message = error.ExceptionMessage ?? error.Message ?? response.ReasonPhrase;
                    }
                    catch
                    {
                        m_Log.Error($"fail response contents: {json}");
                    }
                    // HTTP error statuses are not retried. Only transport failures and timeouts
                    // loop.
                    throw new Exception(message);
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                {
                    m_Log.Error($"exception contacting motor control, attempt {retryCount}, first attempt {firstFailure}: {ex.Message}", ex);

                    // Raised on every failed attempt, not once per outage. For example, three
                    // failures and then a success give three Disconnected events and one
                    // Reconnected.
                    RaiseDisconnected();

                    // delay, await can throw TaskCanceledException 
                    await Task.Delay(m_DefaultRetryDelay, cancelToken).ConfigureAwait(false);
                }
            }

            // Reached only when the loop check finds the token cancelled.
            throw new OperationCanceledException("operation has been cancelled.");
        }

        /// <inheritdoc />
        public async Task<bool> HomeAsync(string deviceIdentifier, int axis, CancellationToken cancelToken = default(CancellationToken))
        {
            // Same retry, event and error handling as GetIsBusyAsync, but it sends a POST and
            // returns the service's bool answer.
            var retryCount = 0;
            var firstFailure = DateTime.Now;

            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    retryCount++;
                    var url = new Uri($"Home/{deviceIdentifier}/{axis}", UriKind.Relative);
                    // POST with no content. The device, axis and command travel only in the path.
                    var response = await m_Client.PostAsync(new Uri(m_Uri, url), null, cancelToken).ConfigureAwait(false);
                    var json = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        if (!bool.TryParse(json, out bool result))
                        {
                            // As in the other methods, an unparsable body escapes the retry loop
                            // as a plain Exception.
                            throw new Exception($"could not parse success response: {json}");
                        }
                        if (retryCount > 1)
                        {
                            // we are logging these events separately
                            RaiseReconnected();
                        }
                        return result;
                    }

                    string message = response.ReasonPhrase;
                    try
                    {
                        // try to get more precise error from response json
                        var error = JsonConvert.DeserializeObject<RestServiceError>(json);
                        message = error.ExceptionMessage ?? error.Message ?? response.ReasonPhrase;
                    }
                    catch
                    {
                        m_Log.Error($"fail response contents: {json}");
                    }
                    throw new Exception(message);
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                {
                    m_Log.Error($"exception contacting motor control, attempt {retryCount}, first attempt {firstFailure}: {ex.Message}", ex);

                    // One Disconnected per failed homing attempt, followed by the fixed delay.
                    RaiseDisconnected();

                    await Task.Delay(m_DefaultRetryDelay, cancelToken).ConfigureAwait(false);
                }
            }

            throw new OperationCanceledException("operation has been cancelled.");
        }

        /// <inheritdoc />        
        public async Task<double> SetVelocityAsync(string deviceIdentifier, int axis, double velocity, MotorVelocityUnits velocityUnit, CancellationToken cancelToken = default(CancellationToken))
        {
            // Retry loop identical to the other methods. The parsed double the service returns is
            // the method's result.
            var retryCount = 0;
            var firstFailure = DateTime.Now;

            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    // The velocity is formatted with the invariant culture, so 1.5 becomes "1.5"
                    // and never "1,5", which would alter the path. The unit enum name is inserted
                    // with its casing unchanged.
                    retryCount++;
                    // Post is odd, that's not really what we're doing, but somehow Get with query parameters won't work
                    var url = new Uri($"SetVelocity/{deviceIdentifier}/{axis}/{velocity.ToString(CultureInfo.InvariantCulture)}/{velocityUnit}", UriKind.Relative);
                    var response = await m_Client.PostAsync(new Uri(m_Uri, url), null, cancelToken).ConfigureAwait(false);
                    var json = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        // Invariant parse with a '.' decimal point and optional thousands
                        // separators, so "1,234.5" yields 1234.5. Exponent forms such as "1e3" are
                        // also accepted.
                        if (!double.TryParse(json, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double result))
                        {
                            throw new Exception($"could not parse success response: {json}");
                        }
                        if (retryCount > 1)
                        {
                            // we are logging these events separately
                            RaiseReconnected();
                        }
                        return result;
                    }

                    string message = response.ReasonPhrase;
                    try
                    {
                        // try to get more precise error from response json
                        var error = JsonConvert.DeserializeObject<RestServiceError>(json);
                        message = error.ExceptionMessage ?? error.Message ?? response.ReasonPhrase;
                    }
                    catch
                    {
                        m_Log.Error($"fail response contents: {json}");
                    }
                    throw new Exception(message);
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                {
                    m_Log.Error($"exception contacting motor control, attempt {retryCount}, first attempt {firstFailure}: {ex.Message}", ex);

                    RaiseDisconnected();

                    await Task.Delay(m_DefaultRetryDelay, cancelToken).ConfigureAwait(false);
                }
            }

            throw new OperationCanceledException("operation has been cancelled.");
        }

        /// <inheritdoc />
        public async Task SetRunCurrentAsync(string deviceIdentifier, int axis, double current, CancellationToken cancelToken = default(CancellationToken))
        {
            var retryCount = 0;
            var firstFailure = DateTime.Now;

            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    // Same retry pattern with a current value in the path, formatted with the
                    // invariant culture.
                    retryCount++;
                    // Post is odd, that's not really what we're doing, but somehow Get with query parameters won't work
                    var url = new Uri($"SetRunCurrent/{deviceIdentifier}/{axis}/{current.ToString(CultureInfo.InvariantCulture)}", UriKind.Relative);
                    var response = await m_Client.PostAsync(new Uri(m_Uri, url), null, cancelToken).ConfigureAwait(false);
                    var json = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        // No body parsing here. Any success status completes the call, whatever
                        // the body contains.
                        if (retryCount > 1)
                        {
                            // we are logging these events separately
                            RaiseReconnected();
                        }
                        return;
                    }

                    string message = response.ReasonPhrase;
                    try
                    {
                        // try to get more precise error from response json
                        var error = JsonConvert.DeserializeObject<RestServiceError>(json);
                        message = error.ExceptionMessage ?? error.Message ?? response.ReasonPhrase;
                    }
                    catch
                    {
                        m_Log.Error($"fail response contents: {json}");
                    }
                    // The service's error text becomes the message of a non-retried Exception, as
                    // in the methods above.
                    throw new Exception(message);
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                {
                    m_Log.Error($"exception contacting motor control, attempt {retryCount}, first attempt {firstFailure}: {ex.Message}", ex);

                    RaiseDisconnected();

                    await Task.Delay(m_DefaultRetryDelay, cancelToken).ConfigureAwait(false);
                }
            }

            throw new OperationCanceledException("operation has been cancelled.");
        }

        /// <inheritdoc />
        public async Task<double> MoveAbsoluteAsync(string deviceIdentifier, int axis, double position, MotorDistanceUnits units = MotorDistanceUnits.Default, CancellationToken cancelToken = default (CancellationToken))
        {
            var retryCount = 0;
            var firstFailure = DateTime.Now;

            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    // The position is formatted with the invariant culture. The unit enum name is
                    // lower-cased, unlike in SetVelocityAsync, so the default unit is sent as
                    // "default".
                    retryCount++;
                    var url = new Uri($"MoveAbsolute/{deviceIdentifier}/{axis}/{position.ToString(CultureInfo.InvariantCulture)}/{units.ToString().ToLower()}", UriKind.Relative);
                    var response = await m_Client.PostAsync(new Uri(m_Uri, url), null, cancelToken).ConfigureAwait(false);
                    var json = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        // The returned double is the value the service reports, parsed the same
                        // way as in SetVelocityAsync.
                        if (!double.TryParse(json, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double result))
                        {
                            throw new Exception($"could not parse success response: {json}");
                        }
                        if (retryCount > 1)
                        {
                            // we are logging these events separately
                            RaiseReconnected();
                        }
                        return result;
                    }

                    string message = response.ReasonPhrase;
                    try
                    {
                        // try to get more precise error from response json
                        var error = JsonConvert.DeserializeObject<RestServiceError>(json);
                        message = error.ExceptionMessage ?? error.Message ?? response.ReasonPhrase;
                    }
                    catch
                    {
                        m_Log.Error($"fail response contents: {json}");
                    }
                    throw new Exception(message);
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                {
                    m_Log.Error($"exception contacting motor control, attempt {retryCount}, first attempt {firstFailure}: {ex.Message}", ex);

                    // A failed move attempt is reported and retried like any other call.
                    RaiseDisconnected();

                    await Task.Delay(m_DefaultRetryDelay, cancelToken).ConfigureAwait(false);
                }
            }

            throw new OperationCanceledException("operation has been cancelled.");
        }

        /// <inheritdoc />
        public async Task<double> GetAbsolutePositionAsync(string deviceIdentifier, int axis, CancellationToken cancelToken = default(CancellationToken))
        {
            var retryCount = 0;
            var firstFailure = DateTime.Now;

            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    // Read-only query: GET to the GetPosition endpoint with the same retry
                    // behaviour as GetIsBusyAsync.
                    retryCount++;
                    var url = new Uri($"GetPosition/{deviceIdentifier}/{axis}", UriKind.Relative);
                    var response = await m_Client.GetAsync(new Uri(m_Uri, url), cancelToken).ConfigureAwait(false);
                    var json = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        // Invariant parse of the position text, for example "12.5" yields 12.5.
                        // Anything unparsable ends the call without retry.
                        if (!double.TryParse(json, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double result))
                        {
                            throw new Exception($"could not parse success response: {json}");
                        }
                        if (retryCount > 1)
                        {
                            // we are logging these events separately
                            RaiseReconnected();
                        }
                        return result;
                    }

                    string message = response.ReasonPhrase;
                    try
                    {
                        // try to get more precise error from response json
                        var error = JsonConvert.DeserializeObject<RestServiceError>(json);
                        message = error.ExceptionMessage ?? error.Message ?? response.ReasonPhrase;
                    }
                    catch
                    {
                        m_Log.Error($"fail response contents: {json}");
                    }
                    throw new Exception(message);
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                {
                    m_Log.Error($"exception contacting motor control, attempt {retryCount}, first attempt {firstFailure}: {ex.Message}", ex);

                    // Failed position reads raise Disconnected like the other operations.
                    RaiseDisconnected();

                    await Task.Delay(m_DefaultRetryDelay, cancelToken).ConfigureAwait(false);
                }
            }

            throw new OperationCanceledException("operation has been cancelled.");
        }

        /// <inheritdoc />
        public async Task<bool> PingAsync(CancellationToken cancelToken = default(CancellationToken))
        {
            // Single attempt with no retry loop and no events. Network errors and timeouts reach
            // the caller as exceptions rather than as false.
            var url = new Uri($"Ping", UriKind.Relative);
            var response = await m_Client.GetAsync(new Uri(m_Uri, url), cancelToken).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                // Any success status counts as reachable; the body is ignored.
                return true;
            }
            try
            {
                // The result is discarded. This call only decides whether the raw body is written
                // to the log.
                JsonConvert.DeserializeObject<RestServiceError>(json);
            }
            catch
            {
                m_Log.Error($"fail response contents: {json}");
            }
            // Any non-success status reports the service as unreachable.
            return false;
        }
    }
}
