/*
 * Builds the dispenser object a robot task uses, choosing the implementation from the dispenser
 * type in the calibration values. Each branch filters the calibration's output digital channels by
 * command type, so dispense, active-move and tracking-pulse channels must carry the right type
 * before creation. Combined dispensers are built by first creating a pressure controller (Festo or
 * Clippard Cordis) and a mechanical or head dispenser, then wrapping both. The Puredyne variants
 * also hand that same pressure controller instance to the dispensing tool. Several outcomes return
 * null rather than throwing, so callers must check the result.
 */
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Provider;
using log4net;
using System;
using System.Linq;
using System.Net;

namespace BioAssemblyBot.Core.Physical.Dispenser
{
    /// <summary>Creates <see cref="IDispenserProvider"/> objects.</summary>
    public sealed class DispenserFactory
    {
        /// <summary>Creates a <see cref="IDispenserProvider"/> implementation from the specified <see cref="CalibrationValues.DispenserValues"/>.</summary>
        /// <param name="calibration">The configuration of the dispenser.</param>
        /// <param name="robot">The robot.</param>
        /// <returns>Returns a configured dispenser.</returns>
        /// <exception cref="InvalidOperationException">If the specified calibration is null.</exception>
        public static IDispenserProvider CreateDispenser(CalibrationValues calibration, IRobotProvider robot)
        {
            // The logger is fetched on each call and is used only on the paths that return null.
            log4net.ILog logger = LogManager.GetLogger(typeof(DispenserFactory));

            // Ensure a dispenser is sent in.
            if (calibration == null)
                throw new InvalidOperationException("A dispenser must be configured before a robot task can be executed.");
            // A missing dispenser section yields null for every model series. Only the log level
            // differs: Info for the series listed below, which normally run without a dispenser,
            // and Error for any other series.
            if (calibration.Dispenser == null)
            {
                // If there is no dispenser required, return a null pointer.
                if (calibration.Default.ModelSeries == ModelSeries.Series200ClickWell)
                {
                    logger.Info($"The {calibration.Default.ModelSeries} series printer generally does not configure a dispensing device.");
                    return null;
                }
                else if (calibration.Default.ModelSeries == ModelSeries.SeriesQuaviDexLinkLayoutA || calibration.Default.ModelSeries == ModelSeries.SeriesQuaviDexLinkLayoutB)
                {
                    logger.Info($"The {calibration.Default.ModelSeries} series printer generally does not configure a dispensing device.");
                    return null;
                }
                else
                {
                    
                    // This still returns null instead of throwing, so the problem shows only in
                    // the log and callers get the same result as for the series above.
                    logger.Error($"Dispenser configuration is required for the {calibration.Default.ModelSeries} series printer.");
                    return null;
                }
            }

            // Create the dispenser based on the configuration type.
            switch (calibration.Dispenser.Type)
            {
                // The host is resolved through DNS and the first returned address is used; First
                // throws if resolution yields no addresses. All dispense-type channels are passed,
                // while the tracking pulse is optional, because FirstOrDefault gives null when no
                // channel has that type. Example: channels D1 and D2 (dispense) plus T (tracking
                // pulse) give the controller D1, D2 and T.
                case DispenserType.Festo:
                    return new FestoRegulatorController(
                        new IPEndPoint(Dns.GetHostAddresses(calibration.Dispenser.Host).First(), calibration.Dispenser.Port),
                        calibration.Dispenser.MinimumPressure,
                        calibration.Dispenser.MaximumPressure,
                        robot,
                        calibration.Channels.OutputDigitalChannels.Where(d => d.Type == OutputDigitalChannel.CommandType.Dispense),
                        calibration.Dispenser.WarnOnPressureProblems,
                        calibration.Dispenser.FlipOutputs,
                        calibration.Channels.OutputDigitalChannels.FirstOrDefault(d => d.Type == OutputDigitalChannel.CommandType.TrackingPulse));
                // Unlike Festo, the mechanical dispenser gets a single channel, the first
                // dispense-type one, and First throws InvalidOperationException if none exists.
                // Its settings come from the ambient mechanical custom calibration rather than
                // from a host and port.
                case DispenserType.IdeaDrive:
                    return new IdeaDriveMechanicalDispenser(
                        calibration.AmbientMechanicalDispenseCustom,
                        calibration.Dispenser.MinimumPressure,
                        calibration.Dispenser.MaximumPressure,
                        robot,
                        calibration.Channels.OutputDigitalChannels.First(d => d.Type == OutputDigitalChannel.CommandType.Dispense));
                // This is built the same way as IdeaDrive, but the object initializer sets
                // IsTestModeEnabled after the constructor has run, so anything the constructor
                // does happens before test mode is switched on.
                case DispenserType.IdeaDriveTest:
                    return new IdeaDriveMechanicalDispenser(
                        calibration.AmbientMechanicalDispenseCustom,
                        calibration.Dispenser.MinimumPressure,
                        calibration.Dispenser.MaximumPressure,
                        robot,
                        calibration.Channels.OutputDigitalChannels.First(d => d.Type == OutputDigitalChannel.CommandType.Dispense))
                        {
                            IsTestModeEnabled = true
                        };
                // The dispense and active-move channels are passed as unevaluated Where queries,
                // so they are filtered again each time the dispenser enumerates them. The combined
                // Cordis cases below materialize the dispense list with ToArray.
                case DispenserType.ClippardCordis:
                    var dispenseChannels = calibration.Channels.OutputDigitalChannels.Where(d => d.Type == OutputDigitalChannel.CommandType.Dispense);
                    var activeMoveChannels = calibration.Channels.OutputDigitalChannels.Where(d => d.Type == OutputDigitalChannel.CommandType.ActiveMoveTrigger);
                    return new ClippardCordisDispenser(robot, calibration.Dispenser, dispenseChannels, activeMoveChannels);
                // This builds both a Festo controller and an IdeaDrive dispenser from the same
                // channel list. With D1 and D2 configured, Festo drives D1 and D2 while IdeaDrive
                // gets only D1. Both receive the same minimum and maximum pressure.
                case DispenserType.FestoIdeaDrive:
                    var festo = new FestoRegulatorController(
                        new IPEndPoint(Dns.GetHostAddresses(calibration.Dispenser.Host).First(), calibration.Dispenser.Port),
                        calibration.Dispenser.MinimumPressure,
                        calibration.Dispenser.MaximumPressure,
                        robot,
                        calibration.Channels.OutputDigitalChannels.Where(d => d.Type == OutputDigitalChannel.CommandType.Dispense),
                        calibration.Dispenser.WarnOnPressureProblems,
                        calibration.Dispenser.FlipOutputs,
                        calibration.Channels.OutputDigitalChannels.FirstOrDefault(d => d.Type == OutputDigitalChannel.CommandType.TrackingPulse));

                    var idea = new IdeaDriveMechanicalDispenser(
                        calibration.AmbientMechanicalDispenseCustom,
                        calibration.Dispenser.MinimumPressure,
                        calibration.Dispenser.MaximumPressure,
                        robot,
                        calibration.Channels.OutputDigitalChannels.First(d => d.Type == OutputDigitalChannel.CommandType.Dispense));
                    // The composite is the only holder of the two parts built above.
                    return new FestoIdeaDriveMechanicalDispenser(festo, idea);
                // Same shape as FestoIdeaDrive, but the mechanical part is AllMotion, configured
                // from the AllMotion mechanical dispense calibration.
                case DispenserType.FestoAllMotion:
                    var festo1 = new FestoRegulatorController(
                        new IPEndPoint(Dns.GetHostAddresses(calibration.Dispenser.Host).First(), calibration.Dispenser.Port),
                        calibration.Dispenser.MinimumPressure,
                        calibration.Dispenser.MaximumPressure,
                        robot,
                        calibration.Channels.OutputDigitalChannels.Where(d => d.Type == OutputDigitalChannel.CommandType.Dispense),
                        calibration.Dispenser.WarnOnPressureProblems,
                        calibration.Dispenser.FlipOutputs,
                        calibration.Channels.OutputDigitalChannels.FirstOrDefault(d => d.Type == OutputDigitalChannel.CommandType.TrackingPulse));
                    // AllMotion takes only the first dispense channel, so a configuration with no
                    // dispense channel throws here even though the Festo construction above
                    // accepted it.
                    var im = new AllMotionMechanicalDispenser(
                        calibration.AllMotionMechanicalDispense,
                        calibration.Dispenser.MinimumPressure,
                        calibration.Dispenser.MaximumPressure,
                        robot,
                        calibration.Channels.OutputDigitalChannels.First(d => d.Type == OutputDigitalChannel.CommandType.Dispense));
                    return new FestoAllMotionMechanicalDispenser(festo1, im);
                case DispenserType.FestoAllMotionPuredyneKitB:
                    var festo2 = new FestoRegulatorController(
                        new IPEndPoint(Dns.GetHostAddresses(calibration.Dispenser.Host).First(), calibration.Dispenser.Port),
                        calibration.Dispenser.MinimumPressure,
                        calibration.Dispenser.MaximumPressure,
                        robot,
                        calibration.Channels.OutputDigitalChannels.Where(d => d.Type == OutputDigitalChannel.CommandType.Dispense),
                        calibration.Dispenser.WarnOnPressureProblems,
                        calibration.Dispenser.FlipOutputs,
                        calibration.Channels.OutputDigitalChannels.FirstOrDefault(d => d.Type == OutputDigitalChannel.CommandType.TrackingPulse));
                    var im1 = new AllMotionMechanicalDispenser(
                        calibration.AllMotionMechanicalDispense,
                        calibration.Dispenser.MinimumPressure,
                        calibration.Dispenser.MaximumPressure,
                        robot,
                        calibration.Channels.OutputDigitalChannels.First(d => d.Type == OutputDigitalChannel.CommandType.Dispense));
                    // The Puredyne tool gets the same festo2 instance that the composite wraps, so
                    // the tool and the composite act on one controller object rather than two.
                    var pdd = new Core.DispensingTool.AmbientPuredyneDispensingTool(calibration.AmbientPuredyneKitB, robot, festo2);
                    return new FestoAllMotionPuredyneDispenser(festo2, im1, pdd);
                // Pairs the Clippard Cordis pressure dispenser with an AllMotion mechanical
                // dispenser. Cordis receives every dispense channel, while AllMotion receives only
                // the first.
                case DispenserType.CordisAllMotion:
                    var dispenseChannels1 = calibration.Channels.OutputDigitalChannels.Where(d => d.Type == OutputDigitalChannel.CommandType.Dispense).ToArray();
                    var activeMoveChannels1 = calibration.Channels.OutputDigitalChannels.Where(d => d.Type == OutputDigitalChannel.CommandType.ActiveMoveTrigger);
                    var cordis = new ClippardCordisDispenser(robot, calibration.Dispenser, dispenseChannels1, activeMoveChannels1);
                    var cordisallmotion = new AllMotionMechanicalDispenser(
                        calibration.AllMotionMechanicalDispense,
                        calibration.Dispenser.MinimumPressure,
                        calibration.Dispenser.MaximumPressure,
                        robot,
                        calibration.Channels.OutputDigitalChannels.First(d => d.Type == OutputDigitalChannel.CommandType.Dispense));
                    return new CordisAllMotionMechanicalDispenser(cordis, cordisallmotion);
                // As in CordisAllMotion, with an ambient Puredyne Kit B tool added. The tool is
                // given the cordis2 instance that the composite also holds.
                case DispenserType.CordisAllMotionPuredyneKitB:
                    var dispenseChannels2 = calibration.Channels.OutputDigitalChannels.Where(d => d.Type == OutputDigitalChannel.CommandType.Dispense).ToArray();
                    var activeMoveChannels2 = calibration.Channels.OutputDigitalChannels.Where(d => d.Type == OutputDigitalChannel.CommandType.ActiveMoveTrigger);
                    var cordis2 = new ClippardCordisDispenser(robot, calibration.Dispenser, dispenseChannels2, activeMoveChannels2);
                    var cordisallmotion1 = new AllMotionMechanicalDispenser(
                        calibration.AllMotionMechanicalDispense,
                        calibration.Dispenser.MinimumPressure,
                        calibration.Dispenser.MaximumPressure,
                        robot,
                        calibration.Channels.OutputDigitalChannels.First(d => d.Type == OutputDigitalChannel.CommandType.Dispense));
                    var pdd1 = new Core.DispensingTool.AmbientPuredyneDispensingTool(calibration.AmbientPuredyneKitB, robot, cordis2);
                    return new CordisAllMotionPuredyneDispenser(cordis2, cordisallmotion1, pdd1);
                // Cordis drives the pressure channels, and the Vipro 500 head is configured from
                // the ambient Vipro head 500 calibration. That calibration is also passed straight
                // to the composite, together with the robot and the same materialized dispense
                // array that Cordis received.
                case DispenserType.CordisVipro:
                    var dispenseChannels3 = calibration.Channels.OutputDigitalChannels.Where(d => d.Type == OutputDigitalChannel.CommandType.Dispense).ToArray();
                    var activeMoveChannels3 = calibration.Channels.OutputDigitalChannels.Where(d => d.Type == OutputDigitalChannel.CommandType.ActiveMoveTrigger);
                    var cordisvipro = new ClippardCordisDispenser(robot, calibration.Dispenser, dispenseChannels3, activeMoveChannels3);
                    var vipro500 = new ViscotecViproDispenser(calibration.AmbientViproHead500);
                    return new CordisViproDispenser(calibration.AmbientViproHead500, cordisvipro, vipro500, dispenseChannels3, robot);
                // Even with no dispenser hardware, the configured dispense channels are passed
                // along; the array is empty if none are defined.
                case DispenserType.NoDispenser:
                    return new NoDispenser(
                        calibration.Channels.OutputDigitalChannels.Where(d => d.Type == OutputDigitalChannel.CommandType.Dispense).ToArray());
                // An unknown type logs an error and returns null, like a missing configuration,
                // instead of throwing.
                default:
                    logger.Error($"Unsupported dispenser configuration type of {calibration.Dispenser.Type}.");
                    return null;
            }
        }
    }
}
