/*
 * Makes a storage bay that owns a temperature tool holder. The constructor builds an ordered list
 * of temperature channel modes from calibration values according to the bay type, picks the analog
 * input that identifies the tool in the bay, and hands both to a new TemperatureToolHolder.
 * Cooling and heating bays share one identification input per type, while universal and Voltron
 * bays map their zero-based bay number to one of 24 numbered inputs. The remaining members read
 * through the tool holder and answer NaN or false when the holder is absent or is not a
 * temperature tool holder.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Physical;

namespace BioAssemblyBot.Core.Temperature
{

    /// <summary>
    /// Registers PhysicalProvider as a known type, so data-contract serialization can resolve that
    /// concrete type where a declared base or interface type appears.
    /// </summary>
    [DataContract, KnownType(typeof(PhysicalProvider))]
    public class TemperatureStorageBay : StorageBay
    {
        /// <summary>
        /// Sets no tool holder itself; the temperature members then answer NaN or false unless
        /// ToolHolder holds a TemperatureToolHolder.
        /// </summary>
        public TemperatureStorageBay()
        {
        }
        /// <summary>
        /// The base constructor runs first with every argument except io, which goes only to the
        /// tool holder; calibrationOrder defaults to -1 when the caller gives none. Unsupported bay
        /// types and out-of-range bay numbers throw NotSupportedException after the base has
        /// already run.
        /// </summary>
        public TemperatureStorageBay(IPhysicalProvider physical, Guid id, int bayNumber, StorageBayType storageBayType, SixAxisPoint position, bool isCalibrated, IGpioManager io, 
            Point3d distanceOutsideVector, CalibrationValues calibrationValues, int calibrationOrder = -1)
          : base(physical, id, bayNumber, storageBayType, position, isCalibrated, distanceOutsideVector, calibrationValues, calibrationOrder)
        {
            // Each Add call below appends to this list through ref, so the order of the calls
            // fixes the order the tool holder receives.
            var temperatureToolholders = new List<TemperatureChannelMode>();
            //For each temperature bay tool identifier number, an additional output is required to activate internal switching for the sensor.
            //Number is set to prefix/suffix in list view... so ordering is important.
            switch (storageBayType)
            {
                // Cooling bays collect startup, maintenance and humidity modes, in that order.
                case StorageBayType.Cooling:
                    CalibrationValuesExtensions.AddStartupTemperatureChannelModes(calibrationValues, this, ref temperatureToolholders);
                    CalibrationValuesExtensions.AddMaintenanceTemperatureChannelModes(calibrationValues, this, ref temperatureToolholders);
                    CalibrationValuesExtensions.AddHumidityTemperatureChannelModes(calibrationValues, this, ref temperatureToolholders);

                    // Every cooling bay reads its tool identity from the same
                    // CoolingBayToolIdentification input, whatever its bay number.
                    ToolHolder = new TemperatureToolHolder(this, physical, InputAnalogEnum.CoolingBayToolIdentification, temperatureToolholders, io, calibrationValues);
                    break;
                case StorageBayType.Heating:
                    // Heating bays collect warming, humidity, shaker, Co2 and auxiliary modes, in
                    // that order.
                    CalibrationValuesExtensions.AddWarmingTemperatureChannelModes(calibrationValues, this, ref temperatureToolholders);
                    CalibrationValuesExtensions.AddHumidityTemperatureChannelModes(calibrationValues, this, ref temperatureToolholders);
                    CalibrationValuesExtensions.AddShakerTemperatureChannelModes(calibrationValues, this, ref temperatureToolholders);
                    CalibrationValuesExtensions.AddCo2TemperatureChannelModes(calibrationValues, this, ref temperatureToolholders);
                    CalibrationValuesExtensions.AddAuxiliaryTemperatureChannelModes(calibrationValues, this, ref temperatureToolholders);

                    // Like cooling bays, all heating bays share one identification input
                    // regardless of bay number.
                    ToolHolder = new TemperatureToolHolder(this, physical, InputAnalogEnum.HeatingBayToolIdentification, temperatureToolholders, io, calibrationValues);
                    break;
                case StorageBayType.Universal:
                    // Universal bays take the cooling set, then the heating set without its
                    // humidity entry, so humidity appears once, before warming, unlike its
                    // position in a heating bay.
                    CalibrationValuesExtensions.AddStartupTemperatureChannelModes(calibrationValues, this, ref temperatureToolholders);
                    CalibrationValuesExtensions.AddMaintenanceTemperatureChannelModes(calibrationValues, this, ref temperatureToolholders);
                    CalibrationValuesExtensions.AddHumidityTemperatureChannelModes(calibrationValues, this, ref temperatureToolholders);
                    CalibrationValuesExtensions.AddWarmingTemperatureChannelModes(calibrationValues, this, ref temperatureToolholders);
                    CalibrationValuesExtensions.AddShakerTemperatureChannelModes(calibrationValues, this, ref temperatureToolholders);
                    CalibrationValuesExtensions.AddCo2TemperatureChannelModes(calibrationValues, this, ref temperatureToolholders);
                    CalibrationValuesExtensions.AddAuxiliaryTemperatureChannelModes(calibrationValues, this, ref temperatureToolholders);

                    // Initial value; the switch below either replaces it or throws.
                    var gpio = InputAnalogEnum.Unknown;
                    if (storageBayType == StorageBayType.Universal)
                        switch (bayNumber + 1)
                        {
                            // bayNumber is zero-based and the switch adds one, so bay 0 reads
                            // UniversalBayToolIdentification1, bay 5 reads input 6, and bay 23
                            // reads input 24.
                            case 1:
                                gpio = InputAnalogEnum.UniversalBayToolIdentification1;
                                break;
                            case 2:
                                gpio = InputAnalogEnum.UniversalBayToolIdentification2;
                                break;
                            case 3:
                                gpio = InputAnalogEnum.UniversalBayToolIdentification3;
                                break;
                            case 4:
                                gpio = InputAnalogEnum.UniversalBayToolIdentification4;
                                break;
                            case 5:
                                gpio = InputAnalogEnum.UniversalBayToolIdentification5;
                                break;
                            case 6:
                                gpio = InputAnalogEnum.UniversalBayToolIdentification6;
                                break;
                            case 7:
                                gpio = InputAnalogEnum.UniversalBayToolIdentification7;
                                break;
                            case 8:
                                gpio = InputAnalogEnum.UniversalBayToolIdentification8;
                                break;
                            case 9:
                                gpio = InputAnalogEnum.UniversalBayToolIdentification9;
                                break;
                            case 10:
                                gpio = InputAnalogEnum.UniversalBayToolIdentification10;
                                break;
                            case 11:
                                gpio = InputAnalogEnum.UniversalBayToolIdentification11;
                                break;
                            case 12:
                                gpio = InputAnalogEnum.UniversalBayToolIdentification12;
                                break;
                            case 13:
                                gpio = InputAnalogEnum.UniversalBayToolIdentification13;
                                break;
                            case 14:
                                gpio = InputAnalogEnum.UniversalBayToolIdentification14;
                                break;
                            case 15:
                                gpio = InputAnalogEnum.UniversalBayToolIdentification15;
                                break;
                            case 16:
                                gpio = InputAnalogEnum.UniversalBayToolIdentification16;
                                break;
                            case 17:
                                gpio = InputAnalogEnum.UniversalBayToolIdentification17;
                                break;
                            case 18:
                                gpio = InputAnalogEnum.UniversalBayToolIdentification18;
                                break;
                            case 19:
                                gpio = InputAnalogEnum.UniversalBayToolIdentification19;
                                break;
                            case 20:
                                gpio = InputAnalogEnum.UniversalBayToolIdentification20;
                                break;
                            case 21:
                                gpio = InputAnalogEnum.UniversalBayToolIdentification21;
                                break;
                            case 22:
                                gpio = InputAnalogEnum.UniversalBayToolIdentification22;
                                break;
                            case 23:
                                gpio = InputAnalogEnum.UniversalBayToolIdentification23;
                                break;
                            case 24:
                                gpio = InputAnalogEnum.UniversalBayToolIdentification24;
                                break;
                            default:
                                // Bay numbers below 0 or above 23 have no universal input and stop
                                // construction; the message shows the zero-based number.
                                throw new NotSupportedException($"The bay index {bayNumber} is out of range for the analog input identifier.");
                        }

                    // Unlike cooling and heating bays, each universal bay gets its own
                    // identification input.
                    ToolHolder = new TemperatureToolHolder(this, physical, gpio, temperatureToolholders, io, calibrationValues);
                    break;

                case StorageBayType.Voltron:
                    // Voltron bays get only the shaker incubator channel modes.
                    CalibrationValuesExtensions.AddShakerIncubatorTemperatureChannelModes(calibrationValues, this, ref temperatureToolholders);
                    var gpioVoltron = InputAnalogEnum.Unknown;
                    // Uses the same zero-based mapping as universal bays, onto Voltron inputs 1 to
                    // 24; for example, bay 11 reads VoltronBayToolIdentification12.
                    switch (bayNumber + 1)
                    {
                        case 1:
                            gpioVoltron = InputAnalogEnum.VoltronBayToolIdentification1;
                            break;
                        case 2:
                            gpioVoltron = InputAnalogEnum.VoltronBayToolIdentification2;
                            break;
                        case 3:
                            gpioVoltron = InputAnalogEnum.VoltronBayToolIdentification3;
                            break;
                        case 4:
                            gpioVoltron = InputAnalogEnum.VoltronBayToolIdentification4;
                            break;
                        case 5:
                            gpioVoltron = InputAnalogEnum.VoltronBayToolIdentification5;
                            break;
                        case 6:
                            gpioVoltron = InputAnalogEnum.VoltronBayToolIdentification6;
                            break;
                        case 7:
                            gpioVoltron = InputAnalogEnum.VoltronBayToolIdentification7;
                            break;
                        case 8:
                            gpioVoltron = InputAnalogEnum.VoltronBayToolIdentification8;
                            break;
                        case 9:
                            gpioVoltron = InputAnalogEnum.VoltronBayToolIdentification9;
                            break;
                        case 10:
                            gpioVoltron = InputAnalogEnum.VoltronBayToolIdentification10;
                            break;
                        case 11:
                            gpioVoltron = InputAnalogEnum.VoltronBayToolIdentification11;
                            break;
                        case 12:
                            gpioVoltron = InputAnalogEnum.VoltronBayToolIdentification12;
                            break;
                        case 13:
                            gpioVoltron = InputAnalogEnum.VoltronBayToolIdentification13;
                            break;
                        case 14:
                            gpioVoltron = InputAnalogEnum.VoltronBayToolIdentification14;
                            break;
                        case 15:
                            gpioVoltron = InputAnalogEnum.VoltronBayToolIdentification15;
                            break;
                        case 16:
                            gpioVoltron = InputAnalogEnum.VoltronBayToolIdentification16;
                            break;
                        case 17:
                            gpioVoltron = InputAnalogEnum.VoltronBayToolIdentification17;
                            break;
                        case 18:
                            gpioVoltron = InputAnalogEnum.VoltronBayToolIdentification18;
                            break;
                        case 19:
                            gpioVoltron = InputAnalogEnum.VoltronBayToolIdentification19;
                            break;
                        case 20:
                            gpioVoltron = InputAnalogEnum.VoltronBayToolIdentification20;
                            break;
                        case 21:
                            gpioVoltron = InputAnalogEnum.VoltronBayToolIdentification21;
                            break;
                        case 22:
                            gpioVoltron = InputAnalogEnum.VoltronBayToolIdentification22;
                            break;
                        case 23:
                            gpioVoltron = InputAnalogEnum.VoltronBayToolIdentification23;
                            break;
                        case 24:
                            gpioVoltron = InputAnalogEnum.VoltronBayToolIdentification24;
                            break;
                        default:
                            // Bays outside 0 to 23 throw here as well.
                            throw new NotSupportedException($"The bay index {bayNumber} is out of range for the analog input identifier.");
                    }
                    // The Voltron holder gets the per-bay input chosen above and the single-type
                    // mode list.
                    ToolHolder = new TemperatureToolHolder(this, physical, gpioVoltron, temperatureToolholders, io, calibrationValues);
                    break;
                default:
                    // Every other StorageBayType value is rejected after the base constructor has
                    // run, so no TemperatureStorageBay is produced for it.
                    throw new NotSupportedException("Cannot handle bay type - " + storageBayType);
            }
        }

        /// <summary>
        /// Typed view of the inherited ToolHolder; it is null when none is set or when the holder
        /// is another type, and every temperature member below relies on that null to fall back.
        /// </summary>
        public TemperatureToolHolder TemperatureToolHolder
        {
            // An as-cast, so a holder of any other type yields null instead of throwing.
            get { return ToolHolder as TemperatureToolHolder; }
        }

        /// <summary>
        /// The bay's target temperature; NaN when it has no temperature tool holder or no suitable tool.
        /// </summary>
        public float TemperatureCelsius => TemperatureToolHolder?.TargetTemperature ?? float.NaN;

        /// <summary>
        /// Comparing with true turns a missing holder, whose result would be a null nullable bool,
        /// into false.
        /// </summary>
        public bool IsActive() => TemperatureToolHolder?.IsActive() == true;

        /// <summary>
        /// Forwards a raw analog reading to the tool holder; it is ignored when there is no
        /// temperature tool holder.
        /// </summary>
        public void SetAnalogInputValue(ushort analogInputValue)
        {
            (ToolHolder as TemperatureToolHolder)?.SetAnalogInputValue(analogInputValue);
        }

        /// <summary>
        /// Bays the temperature-bias calibration leaves out: a fixed bay, an impounded bay, an
        /// observation bay. Nothing in this program marks a bay so; each stays false until set.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool IsFixed { get; set; }

        /// <summary>
        /// XmlIgnore keeps this out of XML, and without DataMember the data contract leaves it out
        /// too, so it is false again after a reload through either serializer.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool IsImpoundedBay { get; set; }

        /// <summary>
        /// Like the two flags above, not written by either serializer.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool IsObservationBay { get; set; }
    }
}
