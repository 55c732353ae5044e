/*
 * Maps the robot tool and each temperature storage bay to the analog input and digital output
 * lines that serve it, and passes each set of lines to
 * ExecuteableValidationCaseExtensions.AddTemperatureConfigurations together with the calibration
 * values and the object itself. Both SeqModes overloads thread one TemperatureChannelMode list by
 * reference, so the list left by one call is the list the next call receives. Bays are routed by
 * Type: cooling and heating bays share one path, and Voltron bays pick numbered lines from a
 * switch on their slot. Every call passes its lines in the same order: identification,
 * temperature, control signal, fan signal. A Voltron bay outside slots 1 to 24 ends the sequence
 * with NotSupportedException.
 */
using System;
using System.Collections.Generic;

using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Calibration.Gpio;

namespace BioAssemblyBot.Core.Temperature
{
    internal static partial class TemperatureCommon
    {
        /// <summary>
        /// Hands the robot tool's channel lines to the general overload. Unlike the bays, the tool
        /// is offered only once, with a single output that covers both heating and cooling. The
        /// list is passed by reference, so the overload can replace the caller's list instead of
        /// only adding to it.
        /// </summary>
        public static void SeqModes(CalibrationValues calibrationValues, PhysicalObject physicalObject, ref List<TemperatureChannelMode> tac)
        {
            // The robot tool has one identification input, one temperature input, one
            // heating/cooling output and one fan output. These are the four lines the overload
            // takes, in that order: identification, temperature value, control signal, fan signal.
            ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
              calibrationValues,
              physicalObject,
              InputAnalogEnum.RobotToolIdentification,
              InputAnalogEnum.RobotToolTemperatureValue,
              OutputDigitalEnum.RobotToolHeatingCoolingSignal,
              OutputDigitalEnum.RobotToolFanSignal,
              ref tac);
        }

        /// <summary>
        /// Hands a storage bay's channel lines to the general overload. The lines chosen depend on
        /// the bay's Type and, for Voltron bays, on its slot number. tac is passed by reference
        /// through every call. Calls made in sequence all act on whatever list the previous call
        /// left in the caller's variable.
        /// </summary>
        public static void SeqModes(CalibrationValues calibrationValues, TemperatureStorageBay bay, ref List<TemperatureChannelMode> tac)
        {
            // The null-conditional checks mean a null bay matches no branch. It returns without
            // touching tac and without throwing. A non-null bay whose Type is neither Cooling,
            // Heating nor Voltron is also skipped silently. Only an unsupported Voltron slot
            // number raises an error.
            if (bay?.Type == StorageBayType.Cooling || bay?.Type == StorageBayType.Heating)
            {
                // A cooling bay and a heating bay are treated alike. Both the cooling-bay line set
                // and the heating-bay line set are passed to the overload, whichever of the two
                // types the bay has. The cooling set always goes first. Any code that depends on
                // the order of entries in tac relies on this call order.
                ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                  calibrationValues,
                  bay,
                  InputAnalogEnum.CoolingBayToolIdentification,
                  InputAnalogEnum.CoolingBayToolTemperatureValue,
                  OutputDigitalEnum.CoolingBaySignal,
                  OutputDigitalEnum.CoolingBayFanSignal,
                  ref tac);
                // Like the call above, this runs for both bay types. The heating-bay lines are
                // therefore offered even for a bay whose Type is Cooling.
                ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                  calibrationValues,
                  bay,
                  InputAnalogEnum.HeatingBayToolIdentification,
                  InputAnalogEnum.HeatingBayToolTemperatureValue,
                  OutputDigitalEnum.HeatingBaySignal,
                  OutputDigitalEnum.HeatingBayFanSignal,
                  ref tac);
            }
            else if (bay?.Type == StorageBayType.Voltron)
            {
                // The bay number is zero-based, and the cases are one-based slot numbers. A bay
                // with Number 0 selects slot 1, and Number 23 selects slot 24. Number 24 or above,
                // or any negative value, falls through to the default and throws. For example,
                // Number -1 becomes 0, which matches no case. To change how slots are numbered,
                // change this offset and the case labels together, or every bay will be wired to
                // its neighbour's signal lines.
                switch (bay.Number + 1)
                {
                    // This case is slot 1, reached when bay.Number is 0.
                    case 1:
                        // Each Voltron slot is offered twice, cooling first and then heating. Both
                        // calls share the slot's identification input, temperature input and fan
                        // output; only the second output signal differs. Every case below follows
                        // the same two-call pattern with its own slot's numbered lines. A new slot
                        // must keep both calls, in this order, with matching numbers on all four
                        // lines. A mismatch would read one slot's sensor while driving another
                        // slot's output.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification1,
                            InputAnalogEnum.VoltronBayToolTemperatureValue1,
                            OutputDigitalEnum.VoltronBayCoolingSignal1,
                            OutputDigitalEnum.VoltronBayFanSignal1,
                            ref tac);
                        // This is the heating counterpart of the call above for the same slot. It
                        // reuses the slot 1 identification, temperature and fan lines.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification1,
                            InputAnalogEnum.VoltronBayToolTemperatureValue1,
                            OutputDigitalEnum.VoltronBayHeatingSignal1,
                            OutputDigitalEnum.VoltronBayFanSignal1,
                            ref tac);
                        // Each case ends with break. Falling into the next case would also hand
                        // over the next slot's lines for the same bay.
                        break;

                    // This case is slot 2, reached when bay.Number is 1.
                    case 2:
                        // Slot 2 cooling call. Here bay.Number is 1, and 1 + 1 gives 2, so all
                        // four lines carry the suffix 2.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification2,
                            InputAnalogEnum.VoltronBayToolTemperatureValue2,
                            OutputDigitalEnum.VoltronBayCoolingSignal2,
                            OutputDigitalEnum.VoltronBayFanSignal2,
                            ref tac);
                        // Slot 2 heating call, made after cooling as in slot 1. Only the third
                        // argument differs from the cooling call above; the identification,
                        // temperature and fan lines are the same three.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification2,
                            InputAnalogEnum.VoltronBayToolTemperatureValue2,
                            OutputDigitalEnum.VoltronBayHeatingSignal2,
                            OutputDigitalEnum.VoltronBayFanSignal2,
                            ref tac);
                        // C# does not let a non-empty case section run on into the next one. Each
                        // section must therefore end with break, throw or return, or the file does
                        // not compile.
                        break;

                    // This case is slot 3, reached when bay.Number is 2.
                    case 3:
                        // Slot 3 cooling call, reached for bay.Number 2. The identification,
                        // temperature and fan lines all use suffix 3, so the sensor read and the
                        // outputs driven belong to one slot.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification3,
                            InputAnalogEnum.VoltronBayToolTemperatureValue3,
                            OutputDigitalEnum.VoltronBayCoolingSignal3,
                            OutputDigitalEnum.VoltronBayFanSignal3,
                            ref tac);
                        // Slot 3 heating call. Moving it ahead of the cooling call would change
                        // the order in which the overload receives the two modes for this slot.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification3,
                            InputAnalogEnum.VoltronBayToolTemperatureValue3,
                            OutputDigitalEnum.VoltronBayHeatingSignal3,
                            OutputDigitalEnum.VoltronBayFanSignal3,
                            ref tac);
                        // Leaves the switch. Nothing follows the switch, so the method returns
                        // with tac as the two slot 3 calls left it.
                        break;

                    // Slot 4, reached when bay.Number is 3 and the switch tests 3 + 1 = 4.
                    case 4:
                        // Cooling comes first for slot 4, which keeps the cooling-then-heating
                        // order that every Voltron slot uses.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification4,
                            InputAnalogEnum.VoltronBayToolTemperatureValue4,
                            OutputDigitalEnum.VoltronBayCoolingSignal4,
                            OutputDigitalEnum.VoltronBayFanSignal4,
                            ref tac);
                        // Heating for slot 4 also passes VoltronBayFanSignal4, so both modes of
                        // the slot name the same fan output.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification4,
                            InputAnalogEnum.VoltronBayToolTemperatureValue4,
                            OutputDigitalEnum.VoltronBayHeatingSignal4,
                            OutputDigitalEnum.VoltronBayFanSignal4,
                            ref tac);
                        // End of slot 4; no other case runs for this bay.
                        break;

                    // Slot 5, for a bay whose Number is 4.
                    case 5:
                        // Cooling lines of slot 5. All four arguments must keep the suffix 5, so
                        // that the sensor and the outputs refer to the same slot.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification5,
                            InputAnalogEnum.VoltronBayToolTemperatureValue5,
                            OutputDigitalEnum.VoltronBayCoolingSignal5,
                            OutputDigitalEnum.VoltronBayFanSignal5,
                            ref tac);
                        // Heating lines of slot 5. They are passed with the same calibrationValues
                        // and bay object as the cooling call; neither value is read or changed by
                        // this method itself.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification5,
                            InputAnalogEnum.VoltronBayToolTemperatureValue5,
                            OutputDigitalEnum.VoltronBayHeatingSignal5,
                            OutputDigitalEnum.VoltronBayFanSignal5,
                            ref tac);
                        // Ends slot 5 after two modes have been offered and no exception has been
                        // raised.
                        break;

                    // Slot 6, selected when bay.Number is 5.
                    case 6:
                        // Cooling mode for slot 6. It is handed over before heating, following the
                        // same order as slots 1 to 5.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification6,
                            InputAnalogEnum.VoltronBayToolTemperatureValue6,
                            OutputDigitalEnum.VoltronBayCoolingSignal6,
                            OutputDigitalEnum.VoltronBayFanSignal6,
                            ref tac);
                        // Heating mode for slot 6. It uses the same identification and temperature
                        // inputs as the cooling call, so a single sensor serves both modes of the
                        // slot.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification6,
                            InputAnalogEnum.VoltronBayToolTemperatureValue6,
                            OutputDigitalEnum.VoltronBayHeatingSignal6,
                            OutputDigitalEnum.VoltronBayFanSignal6,
                            ref tac);
                        // Ends slot 6. The caller sees the resulting list through its own
                        // variable, because tac is a ref parameter.
                        break;

                    // Slot 7, reached when bay.Number is 6.
                    case 7:
                        // Slot 7 cooling. This call and the next share every line except the
                        // control output, which here is VoltronBayCoolingSignal7.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification7,
                            InputAnalogEnum.VoltronBayToolTemperatureValue7,
                            OutputDigitalEnum.VoltronBayCoolingSignal7,
                            OutputDigitalEnum.VoltronBayFanSignal7,
                            ref tac);
                        // Slot 7 heating. It drives VoltronBayHeatingSignal7 and keeps the fan
                        // line used by the cooling call.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification7,
                            InputAnalogEnum.VoltronBayToolTemperatureValue7,
                            OutputDigitalEnum.VoltronBayHeatingSignal7,
                            OutputDigitalEnum.VoltronBayFanSignal7,
                            ref tac);
                        // Stops after the two calls for slot 7.
                        break;

                    // Slot 8, from bay.Number 7, because 7 + 1 = 8.
                    case 8:
                        // Cooling for slot 8. If the overload throws here, the heating call below
                        // is never made, and the exception leaves the method with tac as it stood
                        // at that point.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification8,
                            InputAnalogEnum.VoltronBayToolTemperatureValue8,
                            OutputDigitalEnum.VoltronBayCoolingSignal8,
                            OutputDigitalEnum.VoltronBayFanSignal8,
                            ref tac);
                        // Heating for slot 8. It passes the slot 8 identification, temperature and
                        // fan lines again, alongside the slot 8 heating output.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification8,
                            InputAnalogEnum.VoltronBayToolTemperatureValue8,
                            OutputDigitalEnum.VoltronBayHeatingSignal8,
                            OutputDigitalEnum.VoltronBayFanSignal8,
                            ref tac);
                        // Ends slot 8. Control goes straight past the default to the end of the
                        // method.
                        break;

                    // Slot 9, chosen when bay.Number is 8.
                    case 9:
                        // Slot 9 cooling. The case labels run from 1 to 24 with no gaps, and each
                        // case's line suffix equals its label, so the suffix is always bay.Number
                        // + 1.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification9,
                            InputAnalogEnum.VoltronBayToolTemperatureValue9,
                            OutputDigitalEnum.VoltronBayCoolingSignal9,
                            OutputDigitalEnum.VoltronBayFanSignal9,
                            ref tac);
                        // Slot 9 heating, the second of the two calls that every Voltron slot
                        // makes.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification9,
                            InputAnalogEnum.VoltronBayToolTemperatureValue9,
                            OutputDigitalEnum.VoltronBayHeatingSignal9,
                            OutputDigitalEnum.VoltronBayFanSignal9,
                            ref tac);
                        // Ends slot 9 without touching any other slot's lines.
                        break;

                    // Slot 10, for bay.Number 9. From here the suffixes have two digits but follow
                    // the same rule.
                    case 10:
                        // Cooling for slot 10. The bay passed is the same object the switch
                        // tested, so the overload receives the bay whose Number selected these
                        // lines.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification10,
                            InputAnalogEnum.VoltronBayToolTemperatureValue10,
                            OutputDigitalEnum.VoltronBayCoolingSignal10,
                            OutputDigitalEnum.VoltronBayFanSignal10,
                            ref tac);
                        // Heating for slot 10, which completes the pair before the break.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification10,
                            InputAnalogEnum.VoltronBayToolTemperatureValue10,
                            OutputDigitalEnum.VoltronBayHeatingSignal10,
                            OutputDigitalEnum.VoltronBayFanSignal10,
                            ref tac);
                        // Ends slot 10. If this break were removed, the file would fail to compile
                        // rather than also hand over slot 11's lines.
                        break;

                    // Slot 11, from bay.Number 10.
                    case 11:
                        // Slot 11 cooling call, the first of two.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification11,
                            InputAnalogEnum.VoltronBayToolTemperatureValue11,
                            OutputDigitalEnum.VoltronBayCoolingSignal11,
                            OutputDigitalEnum.VoltronBayFanSignal11,
                            ref tac);
                        // Slot 11 heating call. It shares the slot 11 fan output with the cooling
                        // call.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification11,
                            InputAnalogEnum.VoltronBayToolTemperatureValue11,
                            OutputDigitalEnum.VoltronBayHeatingSignal11,
                            OutputDigitalEnum.VoltronBayFanSignal11,
                            ref tac);
                        // Ends slot 11.
                        break;

                    // Slot 12. A bay with Number 11 arrives here as 11 + 1 = 12.
                    case 12:
                        // Cooling for slot 12. It sits before heating, as it does in every slot,
                        // so the order of calls stays the same from slot to slot.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification12,
                            InputAnalogEnum.VoltronBayToolTemperatureValue12,
                            OutputDigitalEnum.VoltronBayCoolingSignal12,
                            OutputDigitalEnum.VoltronBayFanSignal12,
                            ref tac);
                        // Heating for slot 12, using the slot's single identification input and
                        // single temperature input.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification12,
                            InputAnalogEnum.VoltronBayToolTemperatureValue12,
                            OutputDigitalEnum.VoltronBayHeatingSignal12,
                            OutputDigitalEnum.VoltronBayFanSignal12,
                            ref tac);
                        // Ends slot 12.
                        break;

                    // Slot 13, for bay.Number 12, the first slot of the second dozen.
                    case 13:
                        // Cooling mode for slot 13. Its control output is the slot's cooling
                        // signal.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification13,
                            InputAnalogEnum.VoltronBayToolTemperatureValue13,
                            OutputDigitalEnum.VoltronBayCoolingSignal13,
                            OutputDigitalEnum.VoltronBayFanSignal13,
                            ref tac);
                        // Heating mode for slot 13. It passes the same three shared lines as the
                        // call above.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification13,
                            InputAnalogEnum.VoltronBayToolTemperatureValue13,
                            OutputDigitalEnum.VoltronBayHeatingSignal13,
                            OutputDigitalEnum.VoltronBayFanSignal13,
                            ref tac);
                        // Ends slot 13.
                        break;

                    // Slot 14, for bay.Number 13.
                    case 14:
                        // Cooling for slot 14. As in every slot, the fan line passed is the slot's
                        // own numbered VoltronBayFanSignal, not one fan shared by all Voltron
                        // bays.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification14,
                            InputAnalogEnum.VoltronBayToolTemperatureValue14,
                            OutputDigitalEnum.VoltronBayCoolingSignal14,
                            OutputDigitalEnum.VoltronBayFanSignal14,
                            ref tac);
                        // Heating for slot 14. Its output is the slot 14 heating signal.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification14,
                            InputAnalogEnum.VoltronBayToolTemperatureValue14,
                            OutputDigitalEnum.VoltronBayHeatingSignal14,
                            OutputDigitalEnum.VoltronBayFanSignal14,
                            ref tac);
                        // Ends slot 14.
                        break;

                    // Slot 15, for bay.Number 14.
                    case 15:
                        // Cooling for slot 15. To add a slot, add a new case label, both calls and
                        // a break, all using the new number, or the default will keep rejecting
                        // that bay.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification15,
                            InputAnalogEnum.VoltronBayToolTemperatureValue15,
                            OutputDigitalEnum.VoltronBayCoolingSignal15,
                            OutputDigitalEnum.VoltronBayFanSignal15,
                            ref tac);
                        // Heating for slot 15, the second call of the pair.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification15,
                            InputAnalogEnum.VoltronBayToolTemperatureValue15,
                            OutputDigitalEnum.VoltronBayHeatingSignal15,
                            OutputDigitalEnum.VoltronBayFanSignal15,
                            ref tac);
                        // Ends slot 15.
                        break;

                    // Slot 16, for bay.Number 15.
                    case 16:
                        // Cooling for slot 16. It is passed before the heating call below.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification16,
                            InputAnalogEnum.VoltronBayToolTemperatureValue16,
                            OutputDigitalEnum.VoltronBayCoolingSignal16,
                            OutputDigitalEnum.VoltronBayFanSignal16,
                            ref tac);
                        // Heating for slot 16. It reuses the slot 16 identification, temperature
                        // and fan lines.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification16,
                            InputAnalogEnum.VoltronBayToolTemperatureValue16,
                            OutputDigitalEnum.VoltronBayHeatingSignal16,
                            OutputDigitalEnum.VoltronBayFanSignal16,
                            ref tac);
                        // Ends slot 16.
                        break;

                    // Slot 17, for bay.Number 16.
                    case 17:
                        // Cooling for slot 17. Its control output is VoltronBayCoolingSignal17.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification17,
                            InputAnalogEnum.VoltronBayToolTemperatureValue17,
                            OutputDigitalEnum.VoltronBayCoolingSignal17,
                            OutputDigitalEnum.VoltronBayFanSignal17,
                            ref tac);
                        // Heating for slot 17. It reuses the slot 17 inputs and fan output.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification17,
                            InputAnalogEnum.VoltronBayToolTemperatureValue17,
                            OutputDigitalEnum.VoltronBayHeatingSignal17,
                            OutputDigitalEnum.VoltronBayFanSignal17,
                            ref tac);
                        // Ends slot 17.
                        break;

                    // Slot 18, for bay.Number 17.
                    case 18:
                        // Cooling for slot 18. Like the other cases, it makes no check of the
                        // bay's Type beyond the one already passed by the enclosing branch.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification18,
                            InputAnalogEnum.VoltronBayToolTemperatureValue18,
                            OutputDigitalEnum.VoltronBayCoolingSignal18,
                            OutputDigitalEnum.VoltronBayFanSignal18,
                            ref tac);
                        // Heating for slot 18. The control output changes to the slot 18 heating
                        // signal.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification18,
                            InputAnalogEnum.VoltronBayToolTemperatureValue18,
                            OutputDigitalEnum.VoltronBayHeatingSignal18,
                            OutputDigitalEnum.VoltronBayFanSignal18,
                            ref tac);
                        // Ends slot 18.
                        break;

                    // Slot 19, for bay.Number 18.
                    case 19:
                        // Cooling for slot 19. Its lines must all carry suffix 19, the same as the
                        // case label.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification19,
                            InputAnalogEnum.VoltronBayToolTemperatureValue19,
                            OutputDigitalEnum.VoltronBayCoolingSignal19,
                            OutputDigitalEnum.VoltronBayFanSignal19,
                            ref tac);
                        // Heating for slot 19. It is offered after cooling and shares the same fan
                        // line.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification19,
                            InputAnalogEnum.VoltronBayToolTemperatureValue19,
                            OutputDigitalEnum.VoltronBayHeatingSignal19,
                            OutputDigitalEnum.VoltronBayFanSignal19,
                            ref tac);
                        // Ends slot 19.
                        break;

                    // Slot 20, for bay.Number 19.
                    case 20:
                        // Cooling for slot 20, the first of the slot's two calls.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification20,
                            InputAnalogEnum.VoltronBayToolTemperatureValue20,
                            OutputDigitalEnum.VoltronBayCoolingSignal20,
                            OutputDigitalEnum.VoltronBayFanSignal20,
                            ref tac);
                        // Heating for slot 20. Only the control output differs from the call
                        // above.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification20,
                            InputAnalogEnum.VoltronBayToolTemperatureValue20,
                            OutputDigitalEnum.VoltronBayHeatingSignal20,
                            OutputDigitalEnum.VoltronBayFanSignal20,
                            ref tac);
                        // Ends slot 20.
                        break;

                    // Slot 21, for bay.Number 20.
                    case 21:
                        // Cooling for slot 21. It passes the slot 21 identification and
                        // temperature inputs.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification21,
                            InputAnalogEnum.VoltronBayToolTemperatureValue21,
                            OutputDigitalEnum.VoltronBayCoolingSignal21,
                            OutputDigitalEnum.VoltronBayFanSignal21,
                            ref tac);
                        // Heating for slot 21. It uses the same slot 21 identification,
                        // temperature and fan lines.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification21,
                            InputAnalogEnum.VoltronBayToolTemperatureValue21,
                            OutputDigitalEnum.VoltronBayHeatingSignal21,
                            OutputDigitalEnum.VoltronBayFanSignal21,
                            ref tac);
                        // Ends slot 21.
                        break;

                    // Slot 22, for bay.Number 21.
                    case 22:
                        // Cooling for slot 22. It hands tac by reference, like every other call
                        // here.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification22,
                            InputAnalogEnum.VoltronBayToolTemperatureValue22,
                            OutputDigitalEnum.VoltronBayCoolingSignal22,
                            OutputDigitalEnum.VoltronBayFanSignal22,
                            ref tac);
                        // Heating for slot 22, with the slot 22 heating output.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification22,
                            InputAnalogEnum.VoltronBayToolTemperatureValue22,
                            OutputDigitalEnum.VoltronBayHeatingSignal22,
                            OutputDigitalEnum.VoltronBayFanSignal22,
                            ref tac);
                        // Ends slot 22.
                        break;

                    // Slot 23, for bay.Number 22, one below the last case.
                    case 23:
                        // Cooling for slot 23. Its suffix is 23, which matches the case label.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification23,
                            InputAnalogEnum.VoltronBayToolTemperatureValue23,
                            OutputDigitalEnum.VoltronBayCoolingSignal23,
                            OutputDigitalEnum.VoltronBayFanSignal23,
                            ref tac);
                        // Heating for slot 23, the second call of the pair.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification23,
                            InputAnalogEnum.VoltronBayToolTemperatureValue23,
                            OutputDigitalEnum.VoltronBayHeatingSignal23,
                            OutputDigitalEnum.VoltronBayFanSignal23,
                            ref tac);
                        // Ends slot 23.
                        break;

                    // This case is slot 24, reached when bay.Number is 23. It is the highest slot
                    // with its own signal lines; any higher number goes to the default and throws.
                    case 24:
                        // Cooling for slot 24. This is the last numbered line set used in the
                        // switch, so no Voltron bay beyond Number 23 can be served without a new
                        // case.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification24,
                            InputAnalogEnum.VoltronBayToolTemperatureValue24,
                            OutputDigitalEnum.VoltronBayCoolingSignal24,
                            OutputDigitalEnum.VoltronBayFanSignal24,
                            ref tac);
                        // Heating for slot 24. It reuses the slot 24 identification, temperature
                        // and fan lines.
                        ExecuteableValidationCaseExtensions.AddTemperatureConfigurations(
                            calibrationValues,
                            bay,
                            InputAnalogEnum.VoltronBayToolIdentification24,
                            InputAnalogEnum.VoltronBayToolTemperatureValue24,
                            OutputDigitalEnum.VoltronBayHeatingSignal24,
                            OutputDigitalEnum.VoltronBayFanSignal24,
                            ref tac);
                        // Ends slot 24, the last case before the default. A bay with Number 24
                        // goes past every case label to the default.
                        break;

                    // Only slots 1 to 24 have wired signal lines. Any other value is rejected here
                    // rather than mapped to a nearby slot.
                    default:
                        // The message is formatted with the raw zero-based bay.Number, not the
                        // one-based value the switch tested. A bay with Number 24 is therefore
                        // reported as 24, even though it would have been slot 25. An unsupported
                        // slot number stops the whole build with an exception. The modes already
                        // handed to the overload for earlier channels stay as they are, because
                        // this method does nothing to undo them.
                        throw new NotSupportedException(string.Format(Common.MessagesInvalidTemperatureControllerSpecification, bay.Number));
                }
            }
        }
    }
}
