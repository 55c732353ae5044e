/*
 * Maps named GPIO enums to hardware channel numbers held in four serializable lists, one for each
 * of input or output and analog or digital, and answers lookups in both directions. A forward
 * lookup returns the configured channel or null. On a miss it logs at most one warning per enum
 * for each instance, using a private list of already reported enums, so repeated misses stay
 * quiet. Digital inputs are stored as a bit mask, which HasFlag tests against a raw input word
 * while honouring Invert; HasOptionalFlag treats an input with no entry as present. Reverse
 * lookups collect every enum configured on a given channel or bit, optionally narrowed to one
 * device identifier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration.Gpio
{
    /// <summary>
    /// This is the base class that can contain all the required gettable GPIO.
    /// It is extended for the various services.
    /// </summary>
    [Serializable]
    public class GpioBaseCalibration
    {
        /// <summary>
        /// One logger shared by all instances of the class; every missing-channel warning below is
        /// written through it.
        /// </summary>
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(GpioBaseCalibration));

        /// <summary>
        /// GPIO Channels
        ///   Based on our standard maximums, we have maximum 24 Input and 24 Output digital
        ///   on a G8 for this release.
        /// </summary>
        public GpioBaseCalibration()
        {
            // Every lookup enumerates these lists without a null check, so they must be non-null;
            // anything assigned through the public setters has to keep that true.
            InputDigitalChannels = new List<InputDigitalChannel>();
            InputAnalogChannels = new List<InputAnalogChannel>();
            OutputDigitalChannels = new List<OutputDigitalChannel>();
            OutputAnalogChannels = new List<OutputAnalogChannel>();

            // Each instance starts with empty reported lists, so every new or deserialized
            // calibration warns again once per absent enum.
            _reportedMissingInputAnalogs = new List<InputAnalogEnum>();
            _reportedMissingInputDigitals = new List<InputDigitalEnum>();
            _reportedMissingOutputAnalogs = new List<OutputAnalogEnum>();
            _reportedMissingOutputDigitals = new List<OutputDigitalEnum>();
        }
        /// <summary>
        /// Channels
        /// </summary>
        public List<InputAnalogChannel> InputAnalogChannels { get;  set; }

        public List<InputDigitalChannel> InputDigitalChannels { get;  set; }

        public List<OutputAnalogChannel> OutputAnalogChannels { get;  set; }

        public List<OutputDigitalChannel> OutputDigitalChannels { get;  set; }

        /// <summary>
        /// Get the input analog channel number
        /// </summary>
        /// <param name="channelEnum"></param>
        /// <param name="produceWarning"></param>
        /// <returns></returns>
        public int? InputAnalog(InputAnalogEnum channelEnum, bool produceWarning = true)
        {
            // If the same enum appears more than once, the first entry wins.
            var retVal = InputAnalogChannels.FirstOrDefault(c => c.InputAnalogEnum == channelEnum);
            if (retVal != null)
            {
                // A negative channel such as -1 marks the input as not wired and yields null
                // without logging; only this analog input lookup applies that rule.
                if (retVal.Channel < 0)
                {
                    return null;
                }
                else
                {
                    return retVal.Channel;
                }
            }

            // This check runs before produceWarning is tested, so an enum that was already
            // reported returns null silently either way. ToList searches a copy of the list.
            if (_reportedMissingInputAnalogs.ToList().Any(missing => missing == channelEnum))
                return null;

            if (!produceWarning)
                return null;
                
            // The enum is recorded before the warning is logged, so later misses return at the
            // check above. The caller receives null, not -1.
            _reportedMissingInputAnalogs.Add(channelEnum);
            logger.Warn($"InputAnalogEnum {channelEnum} was not found in calibration, assuming -1 channel");
            return null;
        }

        /// <summary>
        /// Private helpers that return the whole InputDigitalChannel entry, not just its channel,
        /// so callers can read BitFieldValue and Invert; the first match wins.
        /// </summary>
        private InputDigitalChannel InputDigitalInternal(InputDigitalEnum input)
        {
            return InputDigitalChannels.FirstOrDefault(c => c.InputDigitalEnum == input);
        }

        private InputDigitalChannel InputDigitalInternal(InputDigitalEnum input, string deviceIdentifier)
        {
            // DeviceIdentifier is compared with string ==, which is ordinal and case-sensitive.
            return InputDigitalChannels.FirstOrDefault(c => (c.InputDigitalEnum == input && c.DeviceIdentifier == deviceIdentifier));
        }

        /// <summary>
        /// Unlike InputAnalog there is no negative-channel filter; Channel here is derived from
        /// BitFieldValue, not stored.
        /// </summary>
        public int? InputDigital(InputDigitalEnum channelEnum, bool produceWarning = true)
        {
            var retVal = InputDigitalInternal(channelEnum);

            if (retVal != null)
            {
                return retVal.Channel;
            }

            // The reported list is keyed by enum only and is shared with the device-specific
            // overload, so once either overload reports an enum, misses for that enum on any
            // device are silent.
            if (_reportedMissingInputDigitals.ToList().Any(missing => missing == channelEnum))
                return null;

            if (!produceWarning)
                return null;
                
            _reportedMissingInputDigitals.Add(channelEnum);
            logger.Warn($"InputDigitalEnum {channelEnum} was not found in calibration, assuming -1 channel");
            return null;
        }
        /// <summary>
        /// Same match as InputDigitalInternal(input, deviceIdentifier), but it returns only the
        /// channel number.
        /// </summary>
        public int? InputDigital(InputDigitalEnum channelEnum, string deviceIdentifier, bool produceWarning = true)
        {
            var retVal = InputDigitalChannels.FirstOrDefault(c => (c.InputDigitalEnum == channelEnum && c.DeviceIdentifier == deviceIdentifier));

            if (retVal != null)
            {
                return retVal.Channel;
            }

            if (_reportedMissingInputDigitals.ToList().Any(missing => missing == channelEnum))
                return null;

            if (!produceWarning)
                return null;
                
            _reportedMissingInputDigitals.Add(channelEnum);
            // The device identifier appears in the message, but only the enum is recorded as
            // reported.
            logger.Warn($"InputDigitalEnum {channelEnum}:{deviceIdentifier} was not found in calibration, assuming -1 channel");
            return null;
        }

        /// <summary>
        /// Null when no entry matches both the enum and the device; otherwise the entry's Invert
        /// setting.
        /// </summary>
        private bool? InvertInputDigital(InputDigitalEnum input, string deviceIdentifier)
        {
            return InputDigitalInternal(input, deviceIdentifier)?.Invert;
        }


        /// <summary>
        /// True when the configured bit is set in input, or clear when the entry is inverted. For
        /// example, BitFieldValue 8 (channel 3) with input 0b1010 gives 8 &amp; 10 = 8, so the
        /// result is true, or false if inverted. This call may log a missing-channel warning.
        /// </summary>
        public bool HasFlag(uint input, InputDigitalEnum channelEnum, string deviceIdentifier)
        {
            var channel = InputDigital(channelEnum, deviceIdentifier);

            // default for int? is null, so only a missing entry returns false here; channel 0
            // (BitFieldValue 1) is non-null and continues.
            if(channel == default)
            {
                // The input wasn't found
                return false;
            }

            // int & uint promotes both operands to long, so the mask test works on the full 32
            // bits of input.
            int bitFieldValue = default;
            var inputDigitalChannel = this.InputDigitalInternal(channelEnum, deviceIdentifier);
            if(inputDigitalChannel != null)
            {
                bitFieldValue = inputDigitalChannel.BitFieldValue;
            }

            var invert = this.InvertInputDigital(channelEnum, deviceIdentifier);
            // This is again a null test: false means "not inverted" and continues, and only a
            // missing entry returns false.
            if(invert == default)
            {
                // The input wasn't found
                return false;
            }

            if (invert.Value)
            {
                return (bitFieldValue & input) == 0;
            }
            else
            {
                return (bitFieldValue & input) != 0;
            }
        }

        /// <summary>
        /// This is a expermiental method, the calibration (non code defaults) does not have
        /// all the right flags in them yet. 
        /// 
        /// For instance, this method is intended to be used for every thermocouple input,
        /// because not all bioreactors have thermocouples.
        /// 
        /// Provides a "Has input flag" but will return TRUE:
        /// - if the InputDigital() is not found
        /// - if the HasFlag() method returns TRUE
        /// 
        /// Defaults to produceWarning:false instead of true because the warning can show
        /// up a lot. This could be adjusted in the future.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="channelEnum"></param>
        /// <param name="deviceIdentifier"></param>
        /// <param name="produceWarning"></param>
        /// <returns></returns>
        public bool HasOptionalFlag(uint input, InputDigitalEnum channelEnum, string deviceIdentifier, bool produceWarning = false)
        {
            // produceWarning is passed only to this first lookup. When the entry exists, HasFlag's
            // own lookup also finds it and so does not warn.
            var channel = InputDigital(channelEnum, deviceIdentifier, produceWarning);
            
            // A missing entry counts as "flag present", which is the opposite of HasFlag's false
            // result for the same case.
            if(channel == default)
            {
                // The input wasn't found, so NOT causing any issue
                return true;
            }

            var retVal = HasFlag(input, channelEnum, deviceIdentifier);

            return retVal;
        }

        /// <summary>
        /// Get the output analog channel
        /// </summary>
        /// <param name="channelEnum"></param>
        /// <param name="produceWarning"></param>
        /// <returns></returns>
        public int? OutputAnalog(OutputAnalogEnum channelEnum, bool produceWarning = true)
        {
            // Unlike InputAnalog, a negative configured channel is returned as is, not mapped to
            // null.
            var retVal = OutputAnalogChannels.FirstOrDefault(c => c.OutputAnalogEnum == channelEnum);
            if (retVal != null)
            {
                return retVal.Channel;
            }

            if (_reportedMissingOutputAnalogs.ToList().Any(missing => missing == channelEnum))
                return null;

            if (!produceWarning)
                return null;
                
            _reportedMissingOutputAnalogs.Add(channelEnum);
            logger.Warn($"OutputAnalogEnum {channelEnum} was not found in calibration, assuming -1 channel");
            return null;
        }

        /// <summary>
        /// Get the output digitial channel
        /// </summary>
        /// <param name="channelEnum"></param>
        /// <param name="produceWarning"></param>
        /// <returns></returns>
        public int? OutputDigital(OutputDigitalEnum channelEnum, bool produceWarning = true)
        {
            var retVal = OutputDigitalChannels.FirstOrDefault(c => c.OutputDigitalEnum == channelEnum);
            if (retVal != null)
            {
                return retVal.Channel;
            }

            if (_reportedMissingOutputDigitals.ToList().Any(missing => missing == channelEnum))
                return null;

            if (!produceWarning)
                return null;
                
            _reportedMissingOutputDigitals.Add(channelEnum);
            logger.Warn($"OutputDigitalEnum {channelEnum} was not found in calibration, assuming -1 channel");
            return null;
        }
        /// <summary>
        /// This device-specific overload shares the enum-keyed reported list with the overload
        /// above, so a miss reported by either silences both.
        /// </summary>
        public int? OutputDigital(OutputDigitalEnum channelEnum, string deviceIdentifier, bool produceWarning = true)
        {
            var retVal = OutputDigitalChannels.FirstOrDefault(c => (c.OutputDigitalEnum == channelEnum && c.DeviceIdentifier == deviceIdentifier));
            if (retVal != null)
            {
                return retVal.Channel;
            }

            if (_reportedMissingOutputDigitals.ToList().Any(missing => missing == channelEnum))
                return null;

            if (!produceWarning)
                return null;
                
            _reportedMissingOutputDigitals.Add(channelEnum);
            logger.Warn($"OutputDigitalEnum {channelEnum}:{deviceIdentifier} was not found in calibration, assuming -1 channel");
            return null;
        }

        /// <summary>
        /// Returns an (enum, invert) pair for each entry whose mask equals bitFieldValue exactly,
        /// across all devices, or an empty list if none match. A combined mask such as 3 matches
        /// only an entry stored as 3, not the entries for 1 and 2.
        /// </summary>
        public List<(InputDigitalEnum, bool)> GetInputDigitalEnumsFromBitFieldValue(int bitFieldValue)
        {
             var inputDigitalEnums = new List<(InputDigitalEnum, bool)>();

            foreach (var channel in InputDigitalChannels)
            {
                if(channel.BitFieldValue == bitFieldValue)
                {
                     inputDigitalEnums.Add((channel.InputDigitalEnum, channel.Invert));
                }
            }

            return inputDigitalEnums;
        }

        public List<(InputDigitalEnum, bool)> GetInputDigitalEnumsFromBitFieldValue(int bitFieldValue, string deviceIdentifier)
        {
             var inputDigitalEnums = new List<(InputDigitalEnum, bool)>();

            foreach (var channel in InputDigitalChannels)
            {
                if((channel.BitFieldValue == bitFieldValue) && (channel.DeviceIdentifier == deviceIdentifier))
                {
                     inputDigitalEnums.Add((channel.InputDigitalEnum, channel.Invert));
                }
            }

            return inputDigitalEnums;
        }


        public List<(InputDigitalEnum, bool)> GetInputDigitalEnumsFromChannelNumber(int channelNumber, string deviceIdentifier)
        {
            // This turns a channel number into the single-bit mask stored in BitFieldValue, the
            // inverse of InputDigitalChannel.Channel; channel 5 gives 32. C# uses only the low
            // five bits of the shift count, so channel 32 gives 1 and -1 gives int.MinValue.
            var bitFieldValue = 1 << channelNumber;
            var inputDigitalEnums = GetInputDigitalEnumsFromBitFieldValue(bitFieldValue, deviceIdentifier);

            return inputDigitalEnums;
        }

        /// <summary>
        /// Matches the stored Channel on every device; use the overload below to restrict the
        /// search to one device.
        /// </summary>
        public List<OutputDigitalEnum> GetOutputDigitalEnumsFromChannelNumber(int channelNumber)
        {
             var outputDigitalEnums = new List<OutputDigitalEnum>();

            foreach (var channel in OutputDigitalChannels)
            {
                if(channel.Channel == channelNumber)
                {
                     outputDigitalEnums.Add(channel.OutputDigitalEnum);
                }
            }

            return outputDigitalEnums;
        }

        public List<OutputDigitalEnum> GetOutputDigitalEnumsFromChannelNumber(int channelNumber, string deviceIdentifier)
        {
             var outputDigitalEnums = new List<OutputDigitalEnum>();

            foreach (var channel in OutputDigitalChannels)
            {
                if((channel.Channel == channelNumber) && (channel.DeviceIdentifier == deviceIdentifier))
                {
                     outputDigitalEnums.Add(channel.OutputDigitalEnum);
                }
            }

            return outputDigitalEnums;
        }

        /// <summary>
        /// Collects every analog input configured on this channel number across all devices,
        /// including -1 if the caller passes it.
        /// </summary>
        public List<InputAnalogEnum> GetInputAnalogEnumsFromChannelNumber(int channelNumber)
        {
            var inputAnalogEnums = new List<InputAnalogEnum>();

            foreach (var channel in InputAnalogChannels)
            {
                if(channel.Channel == channelNumber)
                {
                    
                    inputAnalogEnums.Add(channel.InputAnalogEnum);
                }
            }

            return inputAnalogEnums;

        }

        /// <summary>
        /// Same reverse lookup for analog outputs, with no device filter.
        /// </summary>
        public List<OutputAnalogEnum> GetOutputAnalogEnumFromChannelNumber(int channelNumber)
        {
            var outputAnalogEnums = new List<OutputAnalogEnum>();

            foreach (var channel in OutputAnalogChannels)
            {
                if(channel.Channel == channelNumber)
                {
                    
                    outputAnalogEnums.Add(channel.OutputAnalogEnum);
                }
            }

            return outputAnalogEnums;
        }


        /// <summary>
        /// Per-instance memory of the enums already warned about. The lists only grow, and as
        /// private fields they are not written by XmlSerializer.
        /// </summary>
        private readonly List<InputAnalogEnum> _reportedMissingInputAnalogs;
        private readonly List<InputDigitalEnum> _reportedMissingInputDigitals;
        private readonly List<OutputAnalogEnum> _reportedMissingOutputAnalogs;
        private readonly List<OutputDigitalEnum> _reportedMissingOutputDigitals;
    }
}
