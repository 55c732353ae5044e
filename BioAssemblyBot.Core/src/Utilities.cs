/*
 * Static helpers: raising events by starting each subscriber asynchronously, reading and upserting
 * appSettings entries in the executable's configuration file, and returning an enum value's
 * Description text. Configuration failures are logged and not rethrown, and reads then return
 * null.
 */
using log4net;
using System;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Reflection;

namespace BioAssemblyBot.Core
{
    public static class Utilities
    {
        private static readonly ILog _logger =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Starts each handler with its own BeginInvoke and no completion callback, so the caller
        /// returns without waiting and a slow subscriber does not hold up the rest; a null handler
        /// returns silently.
        /// </summary>
        public static void HandleBeginInvoke<T>(object sender, EventHandler<T> eventHandler, T args)
        {
            var invocations = eventHandler?.GetInvocationList();
            if(invocations == null)
            {
                return;
            }

            foreach (var e in invocations.Cast<EventHandler<T>>())
            {
                e.BeginInvoke(sender, args, null, null);
            }
        }

        /// <summary>
        /// Extension form that raises the event with a null sender.
        /// </summary>
        public static void HandleBeginInvoke<T>(this EventHandler<T> eventHandler, T args)
        {
            HandleBeginInvoke<T>(null, eventHandler, args);
        }

        /// <summary>
        /// Unlike the generic overload, a null handler is logged, and exceptions inside the try are
        /// logged with source and stack trace, then rethrown.
        /// </summary>
        public static void HandleBeginInvoke(object sender, EventHandler eventHandler)
        {
            try
            {
                if (eventHandler != null)
                {
                    Delegate[] inv = eventHandler.GetInvocationList();
                    if (inv.Length == 0)
                    {
                        _logger.Info(string.Format("Utilities.HandleBeginInvoke: Delegate has 0 invocations! {0}",
                            eventHandler.Method));
                    }

                    foreach (var e in inv.Cast<EventHandler>())
                    {
                        // Each subscriber gets its own new EventArgs instance.
                        e.BeginInvoke(sender, new EventArgs(), null, null);
                    }
                }
                else
                {
                    _logger.Info("Utilities.HandleBeginInvoke: Delegate is null!");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Utilities.HandleBeginInvoke Error! " + ex.Message + "; " +
                              ex.Source + "; " + ex.StackTrace);
                throw;
            }
        }

        public static void HandleBeginInvoke(EventHandler eventHandler)
        {
            HandleBeginInvoke((object)null, eventHandler);
        }

        /// <summary>
        /// Reopens the configuration file on each call, so values saved by UpsertConfigValue are
        /// seen; returns null when the key is missing or an exception was logged.
        /// </summary>
        public static string GetConfigValue(string key)
        {
            try
            {
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                return config.AppSettings.Settings.AllKeys.Contains(key) ? config.AppSettings.Settings[key].Value : null;
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return null;
            }
        }

        public static void UpsertConfigValue(string key, object value)
        {
            try
            {
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                // Stored text is value.ToString(), so 5 becomes "5"; a null value throws inside
                // the try, is logged, and nothing is saved.
                if (config.AppSettings.Settings.AllKeys.Contains(key))
                {
                    config.AppSettings.Settings[key].Value = value.ToString();
                }
                else
                {
                    config.AppSettings.Settings.Add(key, value.ToString());
                }

                // Modified mode writes only changed settings back to the file.
                config.Save(ConfigurationSaveMode.Modified);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// <para>
        /// Enum extension which returns the description attribute defined
        /// in an enum declaration.
        /// </para>
        /// </summary>
        /// <typeparam name="T">Enumeration type</typeparam>
        /// <param name="source">Enumeration source value</param>
        /// <returns>Returns a string value from the System.Component.DescriptionAttribute class,
        /// or the ToString() representation of the source value if no DescriptionAttribute was found.
        /// </returns>
        public static string DescriptionAttr<T>(this T source)
        {
            // For an enum, ToString gives the member name that GetField looks up; a flags
            // combination or undefined number has no such field, so plain ToString text is
            // returned. Example: Device.Dispenser gives "dispenser".
            var fieldInfo = source.GetType().GetField(source.ToString());
            var atts = fieldInfo?.GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[];
            return atts?.Length > 0 ? atts[0].Description : source.ToString();
        }
    }
}
