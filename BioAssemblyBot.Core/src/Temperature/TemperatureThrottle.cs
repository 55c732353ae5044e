/*
 * Scales a heating or cooling power request down as the measured temperature nears its target,
 * using percentage bands keyed by distance from the target. The bands are either passed to the
 * constructor, which sorts and checks them, or set through the XML-serialized property, and
 * ThrottleRequest reads that list on every call. Near either edge of the allowed range the bands
 * are skipped and the request is only cut to zero once outside the range. Elsewhere the first
 * matching band scales the request, and an overshoot past the target in the current mode zeroes
 * it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BioAssemblyBot.Core;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Temperature;
using BioAssemblyBot.Core.Gpio;
using log4net;

namespace BioAssemblyBot.Core.Temperature
{
    [Serializable]
    public sealed class TemperatureThrottle
    {
        /// <summary>
        /// Edge distance used when no bands are set. The settings constructor replaces it with the
        /// widest band's variation, while the parameterless constructor used for deserialization
        /// keeps 3.0.
        /// </summary>
        private readonly double _temperatureThrottleVariationMax = 3.0;

        #region Constructors

        // Creates the default temperature throttle object. Reason for a separate constructor: allows
        // settings to be deserialized without argument errors.
        public TemperatureThrottle()
        {
        }


        public TemperatureThrottle(IEnumerable<TemperatureThrottleSetting> settings)
        {
            // Sorting by ascending variation lets the check below compare neighbours, and it makes
            // the first band found in ThrottleRequest the narrowest. A null settings sequence
            // throws from OrderBy.
            TemperatureThrottleSettings = settings.OrderBy(ts => ts.TemperatureVariation).ToList();

            TemperatureThrottleSetting lastTemperatureThrottleSetting = null;
            foreach (TemperatureThrottleSetting temperatureThrottleSetting in TemperatureThrottleSettings)
            {
                // Throttling may stay equal or fall as variation widens, but never rise. For
                // example, bands (2°, 50%) then (5°, 80%) throw, while (2°, 80%) then (5°, 50%)
                // pass. On the first pass the null-conditional comparison is false, so nothing is
                // compared.
                if (lastTemperatureThrottleSetting?.Throttling < temperatureThrottleSetting.Throttling)
                {
                    throw new Exception($"TemperatureThrottleSettings contains an error. A temperature throttle of {lastTemperatureThrottleSetting?.TemperatureVariation} ° with a throttle of {lastTemperatureThrottleSetting?.Throttling}% applies for {temperatureThrottleSetting.TemperatureVariation} ° as well and throttles that amound. It makes no sense to throttle {temperatureThrottleSetting.Throttling}% instead, because the throttling would be lower! Either increase or decrease {temperatureThrottleSetting.Throttling}%.");
                }
                lastTemperatureThrottleSetting = temperatureThrottleSetting;
            }

            if (TemperatureThrottleSettings.Any())
            {
                _temperatureThrottleVariationMax = TemperatureThrottleSettings.Max(ts => ts.TemperatureVariation);
            }
        }
        #endregion  // Constructors


        #region Public properties
        [XmlArray("TemperatureThrottleSettings")]
        public List<TemperatureThrottleSetting> TemperatureThrottleSettings { get; set; }
        #endregion // Public properties


        public float ThrottleRequest(float request, TemperatureOperationMode operationMode, float? currentTemperature, float targetTemperature, float targetTemperatureMinimum, float targetTemperatureMaximum)
        {
            if (Math.Abs(request) < 0.01)
            {
                // If we don't request anything, don't attempt any throttling
                return request;
            }

            if (!currentTemperature.HasValue)
            {
                // if Temperature measurement did not have any values, we don't throttle
                return request;
            }

            // Recomputed on each call because the property can be replaced after construction;
            // with no bands it falls back to the field.
            double temperatureThrottleVariationMax = TemperatureThrottleSettings != null && TemperatureThrottleSettings.Any() ? TemperatureThrottleSettings.Max(ts => ts.TemperatureVariation) : _temperatureThrottleVariationMax;
            // The comparison is strict. With a maximum variation of 3, a maximum allowed of 40 and
            // a current of 38.5, the distance 1.5 is inside the edge zone. A reading 3 or more
            // degrees beyond a limit does not enter this branch and goes on to the bands.
            if (Math.Abs(currentTemperature.Value - targetTemperatureMaximum) < temperatureThrottleVariationMax || Math.Abs(currentTemperature.Value - targetTemperatureMinimum) < temperatureThrottleVariationMax)
            {
                // In that case, we just make sure to stop once outside the allowed range:

                if (currentTemperature - targetTemperatureMaximum > 0)
                {
                    return 0;
                }

                if (targetTemperatureMinimum - currentTemperature > 0)
                {
                    return 0;
                }

                // Inside the range but near an edge, the request passes through without band
                // scaling or the mode check.
                return request;
            }

            // Only the first band that matches applies. For example, Throttling 75 turns a request
            // of 80 into 80 * 25 / 100 = 20. If TemperatureThrottleSettings was never set, no
            // band applies.
            foreach (TemperatureThrottleSetting temperatureThrottleSetting in (TemperatureThrottleSettings ?? new List<TemperatureThrottleSetting>()).OrderBy(ts => ts.TemperatureVariation))
            {
                // Strict less-than: a distance exactly equal to a band's variation falls into the
                // next wider band.
                if (Math.Abs(currentTemperature.Value - targetTemperature) < temperatureThrottleSetting.TemperatureVariation)
                {
                    // Throttling is a percentage, so 100 gives zero and 0 leaves the request
                    // unchanged.
                    request *= (100 - temperatureThrottleSetting.Throttling) / 100f;
                    break;
                }
            }

            // Runs after band scaling and overrides it: heating above target or cooling below
            // target yields zero. Other modes keep the scaled value.
            if ((operationMode == TemperatureOperationMode.Heating && currentTemperature > targetTemperature) ||
                (operationMode == TemperatureOperationMode.Cooling && currentTemperature < targetTemperature))
            {
                request = 0;
            }
            return request;
        }

    }

    /// <summary>
    /// One band: within TemperatureVariation degrees of the target, the request is cut by
    /// Throttling percent. Both values serialize as XML attributes.
    /// </summary>
    [Serializable]
    public sealed class TemperatureThrottleSetting
    {
        #region Constructors
        // Creates the default temperature throttle setting object. Reason for a separate constructor: allows
        // settings to be deserialized without argument errors.
        // ReSharper disable once UnusedMember.Global
        public TemperatureThrottleSetting()
        {
        }


        public TemperatureThrottleSetting(double temperatureVariation, short throttling)
        {
            TemperatureVariation = temperatureVariation;
            Throttling = throttling;
        }

        #endregion  // Constructors


        #region Public properties

        [XmlAttribute]
        public double TemperatureVariation { get; set; }

        [XmlAttribute]
        public short Throttling { get; set; }

        #endregion // Public properties
    }
}
