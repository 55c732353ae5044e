/*
 * Checks the behavior-bound calibration and turns hardware input events into updates of the
 * physical model. Temperature signals go out as raw events and are also applied to stages, media
 * containers, bays and the robot. Tool presence and identification signals decide which tool the
 * robot arm or a storage bay holds. Each location has its own lock and last-accepted timestamp,
 * and the presence and identification handlers for that location share them, so older events are
 * dropped. Light-controller and single-cell power completions set Ready on their tool groups.
 * Calibration faults are logged and then thrown with CalibrationValues.EstopString as the message.
 */
using log4net;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BioAssemblyBot.ComputerVision;

using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Microcontroller;
using BioAssemblyBot.Core.RobotController;
using BioAssemblyBot.Core.SingleCell;
using BioAssemblyBot.Core.Temperature;
using BioAssemblyBot.Core.LightController;

namespace BioAssemblyBot.Core.Physical
{
  public sealed partial class PhysicalProvider : IPhysicalProvider
  {
    # region Private Helpers
    /// <summary>
    /// Checks the behavior-bound calibration and stops the run on the first fault by logging it and
    /// throwing an Exception carrying CalibrationValues.EstopString. It returns early when there is
    /// no imager-controller section or no imager bounds, so the incubator and microscope checks
    /// further down run only when imager bounds exist. An imager bound that stops door movement
    /// must have a non-empty identifier that matches exactly one imager. For each of the three
    /// controllers, every pair of distinct bounds is then compared, and a pair fails when either
    /// bounding box contains the other.
    /// </summary>
    private void SanityCheckImagerControllerCalibrationValues()
    {
      if (CalibrationValues.ImagerController == null)
        return;

      if (CalibrationValues.ImagerController.BehaviorBounds == null)
        return;

      // Bounds with StopsImagerDoorMovement false skip every identifier check and only take part
      // in the containment checks below.
      foreach (BehaviorBoundCalibration behaviorBound in CalibrationValues.ImagerController.BehaviorBounds)
      {
        if (behaviorBound.StopsImagerDoorMovement)
        {
          //Check for null
          if (String.IsNullOrEmpty(behaviorBound.ImagerCALBETORIdentifier))
          {
            Log.Error($"{behaviorBound.ToolType}: SanityCheckImagerControllerCalibrationValues found that the \'{nameof(BehaviorBoundCalibration.ImagerCALBETORIdentifier)}\' was null or empty, but \'{nameof(BehaviorBoundCalibration.StopsImagerDoorMovement)}\' was marked TRUE. If a Behavior Bound Calibration has \'{nameof(BehaviorBoundCalibration.StopsImagerDoorMovement)}\' marked TRUE, then it MUST have an CALBETOR Identifier.");
            throw new Exception(CalibrationValues.EstopString);
          }

          // An imager list that exists but is empty fails here, before the match count is taken.
          if (CalibrationValues.ImagerController?.Imagers?.Any() == false)
          {
            Log.Error($"{behaviorBound.ToolType}: SanityCheckImagerControllerCalibrationValues found that the ImagerController had no imagers and that BehaviorBoundCalibration \'{behaviorBound.ImagerCALBETORIdentifier}\' had \'{behaviorBound.ImagerCALBETORIdentifier}\' marked as TRUE for {nameof(BehaviorBoundCalibration.StopsImagerDoorMovement)}. If a Behavior Bound Calibration has \'{nameof(BehaviorBoundCalibration.StopsImagerDoorMovement)}\' marked as TRUE, then it MUST have a corresponding Imager.");
            throw new Exception(CalibrationValues.EstopString);
          }

          // Make sure our behavior bound refers to an Imager we actually have
          var count = CalibrationValues.ImagerController.Imagers.Count(i => i.CALBETORIdentifier == behaviorBound.ImagerCALBETORIdentifier);
          // Counts imagers whose CALBETORIdentifier equals the bound's identifier by string
          // equality. For example, a bound naming "X" with imagers "A" and "B" gives 0 and halts.
          if (count == 0)
          {
            Log.Error($"{behaviorBound.ToolType}: SanityCheckImagerControllerCalibrationValues found that the {nameof(ImagerControllerCalibration.Imagers)} did not have an Imager with CALBETOR Identifier matching BehaviorBound {behaviorBound.ImagerCALBETORIdentifier}. There were {CalibrationValues.ImagerController.Imagers.Count()} Imagers mentioned in the {nameof(ImagerControllerCalibration.Imagers)}, none for \'{behaviorBound.ImagerCALBETORIdentifier}\'. If a Behavior Bound Calibration has \'{nameof(BehaviorBoundCalibration.StopsImagerDoorMovement)}\' marked as TRUE, then it MUST have a corresponding Imager.");
            throw new Exception(CalibrationValues.EstopString);
          }

          // Duplicates are rejected as well, because a door-stopping bound must resolve to one
          // imager; two imagers both named "A" give a count of 2 and halt.
          if (count > 1)
          {
            Log.Error($"SanityCheckImagerControllerCalibrationValues found that the {nameof(ImagerControllerCalibration.Imagers)} had {count} Imagers with matching CALBETOR Identifier. There should be exactly one, and it should correspond with {nameof(BehaviorBoundCalibration)}.{nameof(BehaviorBoundCalibration.StopsImagerDoorMovement)} marked as true.");
            throw new Exception(CalibrationValues.EstopString);
          }
        }
      }


      // Make sure no behaviors intersect one another
      foreach (var behaviorBoundA in CalibrationValues.ImagerController.BehaviorBounds)
      {
        // The nested loops visit each pair in both orders, and the test below is symmetric, so the
        // first pair found throws and no later pairs are checked.
        foreach (var behaviorBoundB in CalibrationValues.ImagerController.BehaviorBounds)
        {
          // A bound is never compared with itself; only distinct entries, by the == comparison,
          // are tested.
          if (behaviorBoundA == behaviorBoundB)
            continue;

          // Only containment is tested, as CalibrationBoundingBox.Contains defines it: the pair
          // fails when either box contains the other.
          if (behaviorBoundA.CalibrationBoundingBox.Contains(behaviorBoundB.CalibrationBoundingBox) || behaviorBoundB.CalibrationBoundingBox.Contains(behaviorBoundA.CalibrationBoundingBox))
          {
            // Search for Behavior Intersections

            var err = "SanityCheckImagerControllerCalibrationValues found that the CalibrationValues.ImagerController.BehaviorBounds intersect each other. The Behavior Bounds should not intersect by design. Either design new and dexterous dexterous system, or move the Behavior Bounds so that they do not intersect." + Environment.NewLine;
            // The message gives both identifiers and the Min and Max points of both boxes, so the
            // conflicting pair can be found in the calibration.
            err += $"BehaviorBound CALBETOR Identifier:{behaviorBoundA.ImagerCALBETORIdentifier}, Behavior Bound Box Points:{behaviorBoundA.CalibrationBoundingBox.BoundingBox.Min},{behaviorBoundA.CalibrationBoundingBox.BoundingBox.Max}{Environment.NewLine}";
            err += $"BehaviorBound CALBETOR Identifier:{behaviorBoundB.ImagerCALBETORIdentifier}, Behavior Bound Box Points:{behaviorBoundB.CalibrationBoundingBox.BoundingBox.Min},{behaviorBoundB.CalibrationBoundingBox.BoundingBox.Max}";

            Log.Error(err);
            throw new Exception(CalibrationValues.EstopString);
          }
        }
      }

      // Same pairwise containment check for the incubator bounds, with IncubatorCALBETORIdentifier
      // in the message.
      foreach (var behaviorBoundA in CalibrationValues.IncubatorController.BehaviorBounds)
      {
        foreach (var behaviorBoundB in CalibrationValues.IncubatorController.BehaviorBounds)
        {
          if (behaviorBoundA == behaviorBoundB)
            continue;

          if (behaviorBoundA.CalibrationBoundingBox.Contains(behaviorBoundB.CalibrationBoundingBox) ||
              behaviorBoundB.CalibrationBoundingBox.Contains(behaviorBoundA.CalibrationBoundingBox))
          {
            // Search for Behavior Intersections

            var err = "SanityCheckImagerControllerCalibrationValues found that the CalibrationValues.IncubatorController.BehaviorBounds intersect each other. The Behavior Bounds should not intersect by design. Either design new and dexterous dexterous system, or move the Behavior Bounds so that they do not intersect." + Environment.NewLine;
            err += $"BehaviorBound CALBETOR Identifier:{behaviorBoundA.IncubatorCALBETORIdentifier}, Behavior Bound Box Points:{behaviorBoundA.CalibrationBoundingBox.BoundingBox.Min},{behaviorBoundA.CalibrationBoundingBox.BoundingBox.Max}{Environment.NewLine}";
            err += $"BehaviorBound CALBETOR Identifier:{behaviorBoundB.IncubatorCALBETORIdentifier}, Behavior Bound Box Points:{behaviorBoundB.CalibrationBoundingBox.BoundingBox.Min},{behaviorBoundB.CalibrationBoundingBox.BoundingBox.Max}";

            Log.Error(err);
            throw new Exception(CalibrationValues.EstopString);
          }
        }
      }

      // Same pairwise containment check for the microscope bounds, with
      // MicroscopeCALBETORIdentifier in the message.
      foreach (var behaviorBoundA in CalibrationValues.MicroscopeController.BehaviorBounds)
      {
        foreach (var behaviorBoundB in CalibrationValues.MicroscopeController.BehaviorBounds)
        {
          if (behaviorBoundA == behaviorBoundB)
            continue;

          if (behaviorBoundA.CalibrationBoundingBox.Contains(behaviorBoundB.CalibrationBoundingBox) ||
              behaviorBoundB.CalibrationBoundingBox.Contains(behaviorBoundA.CalibrationBoundingBox))
          {
            // Search for Behavior Intersections

            var err = "SanityCheckImagerControllerCalibrationValues found that the CalibrationValues.MicroscopeController.BehaviorBounds intersect each other. The Behavior Bounds should not intersect by design. Either design new and dexterous dexterous system, or move the Behavior Bounds so that they do not intersect." + Environment.NewLine;
            err += $"BehaviorBound CALBETOR Identifier:{behaviorBoundA.MicroscopeCALBETORIdentifier}, Behavior Bound Box Points:{behaviorBoundA.CalibrationBoundingBox.BoundingBox.Min},{behaviorBoundA.CalibrationBoundingBox.BoundingBox.Max}{Environment.NewLine}";
            err += $"BehaviorBound CALBETOR Identifier:{behaviorBoundB.MicroscopeCALBETORIdentifier}, Behavior Bound Box Points:{behaviorBoundB.CalibrationBoundingBox.BoundingBox.Min},{behaviorBoundB.CalibrationBoundingBox.BoundingBox.Max}";

            Log.Error(err);
            throw new Exception(CalibrationValues.EstopString);
          }
        }
      }
    }
    # endregion

    #region Event Handlers

    /// <summary>
    /// Raises the raw analog event first, so listeners get the signal even when it maps to no
    /// temperature stage. Then the stage converts the signal, and StageTemperatureChanged is raised
    /// with the event time and the stage's CurrentTemperature.
    /// </summary>
    private void _Microcontroller_OnStageTemperatureValueChangedEvent(object sender, MicrocontrollerInputAnalogEventArgs e)
    {
      StageTemperatureAnalogSignalChanged?.Invoke(this, e);

      // Any other translated object, or null, ends the handler after the raw event.
      if (!(TranslateToPhysicalObject(e.InputAnalogEnum) is TemperatureStage tempStage))
      { return; }

      tempStage.SetAnalogInputValue(e.Signal);

      var temperatureEventArgs = new TemperatureEventArgs(e.When, tempStage.CurrentTemperature);

      StageTemperatureChanged?.Invoke(this, temperatureEventArgs);
    }

    /// <summary>
    /// Same flow as the stage handler, applied to the media container: raw event,
    /// SetAnalogInputValue, then MediaContainerTemperatureChanged with the converted temperature.
    /// </summary>
    private void _Microcontroller_OnMediaContainerTemperatureValueChangedEvent(object sender, MicrocontrollerInputAnalogEventArgs e)
    {
      MediaContainerTemperatureAnalogSignalChanged?.Invoke(this, e);

      if (!(TranslateToPhysicalObject(e.InputAnalogEnum) is TemperatureMediaContainer temp))
      { return; }

      temp.SetAnalogInputValue(e.Signal);

      var temperatureEventArgs = new TemperatureEventArgs(e.When, temp.CurrentTemperature);

      MediaContainerTemperatureChanged?.Invoke(this, temperatureEventArgs);
    }

    /// <summary>
    /// Storage bays only get the raw event and the stored value; no converted-temperature event is
    /// raised here.
    /// </summary>
    private void _Microcontroller_OnStorageBayToolTemperatureAnalogSignalChangedEvent(object sender, MicrocontrollerInputAnalogEventArgs e)
    {
      StorageBayToolTemperatureAnalogSignalChanged?.Invoke(this, e);

      if (TranslateToPhysicalObject(e.InputAnalogEnum) is TemperatureStorageBay temperatureStorageBay)
        temperatureStorageBay.SetAnalogInputValue(e.Signal);
    }

    /// <summary>
    /// The raw event always goes out first. The converted event is raised only when the robot has a
    /// TemperatureToolHolder, because that holder supplies CurrentTemperature.
    /// </summary>
    private void _Microcontroller_OnRobotToolTemperatureAnalogSignalChangedEvent(object sender, MicrocontrollerInputAnalogEventArgs e)
    {
      RobotToolTemperatureAnalogSignalChanged?.Invoke(this, e);

      var robot = TranslateToPhysicalObject(e.InputAnalogEnum) as Robot;

      if (robot == null)
      { return; }

      robot.SetAnalogInput(e.Signal);

      if (robot.TemperatureToolHolder != null)
      {
        RobotToolTemperatureChanged?.Invoke(this,
            new TemperatureEventArgs(e.When, robot.TemperatureToolHolder.CurrentTemperature));
      }
    }

    private void _Microcontroller_OnRobotToolAnalogSignalChangedEvent(object sender, MicrocontrollerInputAnalogEventArgs e)
    {

    }

    /// <summary>
    /// Handles the arm's digital tool-present input. The identification handler below uses the same
    /// lock and timestamp, so presence and identification events for the arm are processed one at a
    /// time and ordered against each other.
    /// </summary>
    private void _RobotController_OnRobotToolPresenceChangedEvent(object sender, RobotControllerInputDigitalEventArgs e)
    {
      var robot = TranslateToPhysicalObject(e.InputDigitalEnum) as Robot;

      if (robot == null)
      { return; }

      // Events whose When is earlier than the last accepted one are dropped, while equal
      // timestamps are still processed. For example, once an event at t=10 is accepted, one
      // stamped t=9 returns with no change.
      lock (_lockAddRemoveToolsRobotArm)
      {
        // ignore updates that have been received out of order and/or while stage/robot has been re-homing
        if (e.When < _lastToolIdentificationReceivedRobotArm) { return; }

        // Presence changes carry no tool identity, so the single configured tool is assumed to
        // be the one on the arm; any other count, including zero, throws.
        if (Tools.Count() != 1)
          throw new NotSupportedException($"{ModelSeries}: {Tools.Count()} robot tools are not yet supported (only 1) {Environment.NewLine} {nameof(PhysicalProvider)} has not been updated");

        // The tool added is the configured entry, not one read from the arm.
        var tool = Tools.First();
        var currentTool = robot.CurrentTool(false);

        // Unlike the bay, the arm follows the input: on adds the tool to an empty arm, off removes it.
        if (e.Signal ? currentTool == null : currentTool != null)
        {
          Log.Info($"Robot Arm Tool presence {e.Signal} for Tool Type {tool.ToolType} with identifier {tool.Identifier}. Event received at t={e.When}.");
          // The arm is empty when the input comes on, so only the off state removes a tool.
          if (e.Signal)
          {
            robot.AddTool(tool);
          }
          else
          {
            robot.RemoveTool();
          }

          // When the input goes off, listeners receive ToolType.Unknown with a null identifier,
          // which marks the arm as empty.
          var toolId = e.Signal ? new ToolIdentifier(tool.ToolType, tool.Identifier) : new ToolIdentifier(ToolType.Unknown, null);
          // The change is raised through Utilities.HandleBeginInvoke while the lock is still held.
          Utilities.HandleBeginInvoke(RobotToolChanged, new RobotToolIdentifiedEventArgs(robot, toolId));
        }

        // The timestamp advances even when nothing changed, so any later-arriving event stamped
        // earlier is ignored.
        _lastToolIdentificationReceivedRobotArm = e.When;
      }
    }


    /// <summary>
    /// Handles the arm's analog identification signal. The raw value is stored before the robot
    /// lookup and before the stale-event check, so LastToolIdentificationSignalRobotArm reflects
    /// every reading, including dropped ones.
    /// </summary>
    private void _Microcontroller_OnRobotToolIdentificationChangedEvent(object sender, MicrocontrollerInputAnalogEventArgs e)
    {
      LastToolIdentificationSignalRobotArm = e.Signal;

      var robot = TranslateToPhysicalObject(e.InputAnalogEnum) as Robot;

      if (robot == null)
      { return; }

      lock (_lockAddRemoveToolsRobotArm)
      {
        // ignore updates that have been received out of order and/or while stage/robot has been re-homing
        if (e.When < _lastToolIdentificationReceivedRobotArm) { return; }

        // Breaking these apart into their own bool makes the logic easier to read. Basically the logic is based on
        //  'absence of tool' and 'change in tool type'.
        Tool currentTool = robot.CurrentTool(false);

        // IdentifyTool turns the signal into a tool type and identifier. A type of Unknown means
        // no tool was recognized.
        var ti = robot.IdentifyTool(e.Signal);

        // Control for flickering tool ID readings 
        var addingNewTool = currentTool == null && ti.Type != ToolType.Unknown;
        // A reading equal to the held type causes no action, so repeated identical readings do not
        // remove and re-add the tool. An Unknown reading while a tool is held counts as a change:
        // the tool is removed and nothing is added. For example, with type A held, a reading of A
        // does nothing and a reading of Unknown empties the arm.
        var changingToolType = currentTool != null && ti.Type != currentTool.ToolType;
        if (addingNewTool || changingToolType)
        {
          // With LockToolTypeAfterPickUp on, a type change is ignored while the holder's
          // IsToolTypeLocked is set and the signal shows no metal.
          if (CalibrationValues.Identification.LockToolTypeAfterPickUp)
          {
            // The signal is divided by 100 and compared with NoToolSignalThreshold. For example, a
            // signal of 450 gives 4.5, which counts as no metal when the threshold is 4.5 or
            // lower. The early return below skips the timestamp update, so the previous timestamp
            // remains the reference.
            var metalNotSensed = e.Signal / 100d >= CalibrationValues.Identification.NoToolSignalThreshold;
            if (changingToolType && robot.TemperatureToolHolder?.IsToolTypeLocked == true && metalNotSensed)
            {
              Log.Info($"Ignoring Tool Identification Signal Value for Robot Due To isToolTypeLocked while signal is {e.Signal}");
              return;
            }
          }

          //Unlock the Tool type which was maybe locked from Pickup
          if (Robot.TemperatureToolHolder != null)
            Robot.TemperatureToolHolder.IsToolTypeLocked = false;

          Log.Info($"New Value for Robot Arm Tool Type {ti.Type} with identifier {ti.Identifier} and strength {e.Signal}. Event received at t={e.When}.  Removing Tool");

          // The old tool is removed before any new one is added, so the arm never holds two tools.
          // If Tools is null or the type is Unknown, the arm stays empty.
          robot.RemoveTool();

          if (Tools != null)
          {
            if (ti.Type != ToolType.Unknown)
            {
              // try to identify which tool we have, given what we've learned from the arm

              var tool = GetMostAppropriateTool(ti);

              // The tool is chosen from the configured tools by GetMostAppropriateTool, using the
              // identified type and identifier.
              robot.AddTool(tool);

            }
          }

          // The event carries the identified value even when no tool was added, for example an
          // Unknown reading.
          var robotToolIdentifiedEventArgs = new RobotToolIdentifiedEventArgs(robot, ti);

          Utilities.HandleBeginInvoke(RobotToolChanged, robotToolIdentifiedEventArgs);
        }

        _lastToolIdentificationReceivedRobotArm = e.When;
      }
    }

    /// <summary>
    /// Handles a bay's digital presence input. The per-bay lock and timestamp arrays are indexed by
    /// bay.Number, so they must cover every number the lookup can return, and bays with the same
    /// Number share one slot.
    /// </summary>
    private void _RobotController_OnStorageBayToolPresenceChangedEvent(object sender, RobotControllerInputDigitalEventArgs e)
    {
      var bay = TranslateToPhysicalObject(e.InputDigitalEnum) as StorageBay;

      if (bay == null)
      { return; }

      lock (_lockAddRemoveToolsBays[bay.Number])
      {
        // ignore updates that have been received out of order and/or while stage/robot has been re-homing
        if (e.When < _lastToolIdentificationReceivedBays[bay.Number]) { return; }

        // Breaking these apart into their own bool makes the logic easier to read. Basically the logic is based on
        //  'absence of tool' vs the 'presence of a new tool id'.
        var currentTool = bay.CurrentTool(false);

          // As with the arm, exactly one configured tool is required. Zero or several tools throw
          // NotSupportedException while the bay lock is held.
          if (Tools.Count() != 1)
              throw new NotSupportedException($"{ModelSeries}: {Tools.Count()} storage bay tools are not yet supported (only 1) {Environment.NewLine} {nameof(PhysicalProvider)} has not been updated");

          var tool = Tools.First();

          // The identifier comes from the configured tool, not from the signal.
          var toolId = new ToolIdentifier(tool.ToolType, tool.Identifier);

        // Control for flickering tool ID readings 
        var addingNewTool = currentTool == null && tool.ToolType != ToolType.Unknown; //adding new tool
        // e.Signal does not enter this decision and is only logged. An empty bay gets the
        // configured tool, a bay holding a different type is swapped, and a bay holding the same
        // type is left alone, whether the input is on or off.
        var changingToolType = currentTool != null && tool.ToolType != currentTool.ToolType; //changing tool type
        if (addingNewTool || changingToolType)
        {
            Log.Info($"Bay {bay.Number} Tool Type {tool.ToolType} with identifier {tool.Identifier} and strength {e.Signal}. Event received {e.When}.  Removing Tool");
            bay.RemoveTool();

            if (Tools != null)
            {
                if (tool.ToolType != ToolType.Unknown)
                {
                  bay.AddTool(tool);
                }
            }

          // HadToolIdentifier records the identifier last applied to this bay and is set only when
          // a change happens.
          bay.HadToolIdentifier = toolId;

          // also raise "generic" events
          var storageBayToolIdentifiedEventArgs = new StorageBayToolIdentifiedEventArgs(bay, toolId);
          Utilities.HandleBeginInvoke(StorageBayToolChanged, storageBayToolIdentifiedEventArgs);
        }

        // The same rule as for the arm: the timestamp advances even when nothing changed.
        _lastToolIdentificationReceivedBays[bay.Number] = e.When;
      }
    }

    /// <summary>
    /// Follows the arm identification flow, keyed per bay. It has no tool-type lock rule and also
    /// records HadToolIdentifier.
    /// </summary>
    private void _Microcontroller_OnStorageBayToolIdentificationChangedEvent(object sender, MicrocontrollerInputAnalogEventArgs e)
    {
      var bay = TranslateToPhysicalObject(e.InputAnalogEnum) as StorageBay;

      if (bay == null)
      { return; }

      lock (_lockAddRemoveToolsBays[bay.Number])
      {
        // ignore updates that have been received out of order and/or while stage/robot has been re-homing
        if (e.When < _lastToolIdentificationReceivedBays[bay.Number]) { return; }

        // Breaking these apart into their own bool makes the logic easier to read. Basically the logic is based on
        //  'absence of tool' vs the 'presence of a new tool id'.
        var currentTool = bay.CurrentTool(false);

        var ti = bay.IdentifyTool(e.Signal);

        // Control for flickering tool ID readings 
        var addingNewTool = currentTool == null && ti.Type != ToolType.Unknown;
        // An Unknown reading on an occupied bay empties it, and HadToolIdentifier then holds that
        // Unknown identifier.
        var changingToolType = currentTool != null && ti.Type != currentTool.ToolType;
        if (addingNewTool || changingToolType)
        {
          Log.Info($"Bay {bay.Number} Tool Type {ti.Type} with identifier {ti.Identifier} and strength {e.Signal}. Event received {e.When}.  Removing Tool");
          bay.RemoveTool();

          if (Tools != null)
          {
            if (ti.Type != ToolType.Unknown)
            {
              // try to identify which tool we have, given what we've learned from the bay
              var tool = GetMostAppropriateTool(ti);

              bay.AddTool(tool);
            }
          }

          bay.HadToolIdentifier = ti;

          // also raise "generic" events
          var storageBayToolIdentifiedEventArgs = new StorageBayToolIdentifiedEventArgs(bay, ti);
          // The change is raised through Utilities.HandleBeginInvoke while the bay lock is still
          // held.
          Utilities.HandleBeginInvoke(StorageBayToolChanged, storageBayToolIdentifiedEventArgs);
        }

        _lastToolIdentificationReceivedBays[bay.Number] = e.When;
      }
    }

    # endregion

    #region Ring Light Event Handlers

    /// <summary>
    /// Ready follows the success of power-on, so a failed power-on marks every ring-light tool not
    /// ready.
    /// </summary>
    private void RingLightController_PowerOnComplete(object sender, LightControllerPowerEventArgs e)
    {
      var ready = e.Success;
      foreach (var tool in RingLightTools)
      { tool.Ready = ready; }
    }

    private void RingLightController_PowerOffComplete(object sender, LightControllerPowerEventArgs e)
    {
      // Tools become not ready only when the power-off succeeded. A failed power-off (Success
      // false) leaves them with Ready true.
      var ready = !e.Success;
      foreach (var tool in RingLightTools)
      { tool.Ready = ready; }
    }

    /// <summary>
    /// Same rules for the 365 light-head tools: a successful power-on means ready and a successful
    /// power-off means not ready.
    /// </summary>
    private void LightHeadController_PowerOnComplete(object sender, LightControllerPowerEventArgs e)
    {
      var ready = e.Success;
      foreach (var tool in AmbientLightHead365Tools)
      { tool.Ready = ready; }
    }

    private void LightHeadController_PowerOffComplete(object sender, LightControllerPowerEventArgs e)
    {
      var ready = !e.Success;
      foreach (var tool in AmbientLightHead365Tools)
      { tool.Ready = ready; }
    }

    #endregion

    #region Single Cell Event Handlers
    /// <summary>
    /// Only a successful power-on (e true) starts initialization; a false value leaves Ready
    /// unchanged.
    /// </summary>
    private void SingleCellProvider_PowerOnComplete(object sender, bool e)
    {
      if (e == true)
      {
        try
        {
          // InitializeAsync is not awaited, so the catch only sees exceptions thrown before its
          // first await; later failures are handled by the continuation, which marks the tools not ready.
          var initTask = SingleCellProvider.InitializeAsync(this, CancellationToken.None);
          // Tools are marked ready as soon as InitializeAsync returns its task, before
          // initialization finishes. A later fault sets them back to not ready.
          foreach (var tool in AmbientSingleCellTools)
          { tool.Ready = true; }
          // The continuation runs only on a fault. Success or cancellation changes nothing.
          initTask.ContinueWith(t =>
          {
            Log.Error("Single cell initialization failed.", t.Exception);
            foreach (var tool in AmbientSingleCellTools)
            { tool.Ready = false; }
          }, TaskContinuationOptions.OnlyOnFaulted);
        }
        catch
        {
          foreach (var tool in AmbientSingleCellTools)
          { tool.Ready = false; }
          // The tools are marked not ready first and then the original exception is rethrown to
          // the event raiser.
          throw;
        }
      }
    }

    private void SingleCellProvider_PowerOffComplete(object sender, bool e)
    {
      // Mirrors the light handlers: a successful power-off gives not ready, and a failed one gives
      // ready.
      var ready = !e;
      foreach (var tool in AmbientSingleCellTools)
      { tool.Ready = ready; }
    }
    #endregion

    /// <summary>
    /// Get-only, so it is assigned at construction. It names the model in the NotSupportedException
    /// messages above.
    /// </summary>
    public ModelSeries ModelSeries { get; }

    #region Private Methods

    /// <summary>
    /// Maps a digital input to the robot or to a storage bay: ambient bays 1 to 10 and universal
    /// bays 1 to 24, looked up by number and type. Callers cast the result with as and return on
    /// null, so a lookup that yields no bay makes the event a no-op.
    /// </summary>
    private PhysicalObject TranslateToPhysicalObject(InputDigitalEnum digitalEnum)
    {
      PhysicalObject physicalObject;
      switch (digitalEnum)
      {
        case InputDigitalEnum.ToolOnArm:
          // The as cast yields null when the Robot property is not a Robot, and the handlers treat
          // that as no robot.
          physicalObject = Robot as Robot;
          break;
        case InputDigitalEnum.AmbientBayToolPresence1:
          physicalObject = GetStorageBayByNumber(1, StorageBayType.Ambient);
          break;
        case InputDigitalEnum.AmbientBayToolPresence2:
          physicalObject = GetStorageBayByNumber(2, StorageBayType.Ambient);
          break;
        case InputDigitalEnum.AmbientBayToolPresence3:
          physicalObject = GetStorageBayByNumber(3, StorageBayType.Ambient);
          break;
        case InputDigitalEnum.AmbientBayToolPresence4:
          physicalObject = GetStorageBayByNumber(4, StorageBayType.Ambient);
          break;
        case InputDigitalEnum.AmbientBayToolPresence5:
          physicalObject = GetStorageBayByNumber(5, StorageBayType.Ambient);
          break;
        case InputDigitalEnum.AmbientBayToolPresence6:
          physicalObject = GetStorageBayByNumber(6, StorageBayType.Ambient);
          break;
        case InputDigitalEnum.AmbientBayToolPresence7:
          physicalObject = GetStorageBayByNumber(7, StorageBayType.Ambient);
          break;
        case InputDigitalEnum.AmbientBayToolPresence8:
          physicalObject = GetStorageBayByNumber(8, StorageBayType.Ambient);
          break;
        case InputDigitalEnum.AmbientBayToolPresence9:
          physicalObject = GetStorageBayByNumber(9, StorageBayType.Ambient);
          break;
        case InputDigitalEnum.AmbientBayToolPresence10:
          physicalObject = GetStorageBayByNumber(10, StorageBayType.Ambient);
          break;

        // Universal bays are numbered separately from ambient bays, so the same number can appear
        // under both types.
        case InputDigitalEnum.UniversalBayToolPresence1:
          physicalObject = GetStorageBayByNumber(1, StorageBayType.Universal);
          break;
        case InputDigitalEnum.UniversalBayToolPresence2:
          physicalObject = GetStorageBayByNumber(2, StorageBayType.Universal);
          break;
        case InputDigitalEnum.UniversalBayToolPresence3:
          physicalObject = GetStorageBayByNumber(3, StorageBayType.Universal);
          break;
        case InputDigitalEnum.UniversalBayToolPresence4:
          physicalObject = GetStorageBayByNumber(4, StorageBayType.Universal);
          break;
        case InputDigitalEnum.UniversalBayToolPresence5:
          physicalObject = GetStorageBayByNumber(5, StorageBayType.Universal);
          break;
        case InputDigitalEnum.UniversalBayToolPresence6:
          physicalObject = GetStorageBayByNumber(6, StorageBayType.Universal);
          break;
        case InputDigitalEnum.UniversalBayToolPresence7:
          physicalObject = GetStorageBayByNumber(7, StorageBayType.Universal);
          break;
        case InputDigitalEnum.UniversalBayToolPresence8:
          physicalObject = GetStorageBayByNumber(8, StorageBayType.Universal);
          break;
        case InputDigitalEnum.UniversalBayToolPresence9:
          physicalObject = GetStorageBayByNumber(9, StorageBayType.Universal);
          break;
        case InputDigitalEnum.UniversalBayToolPresence10:
          physicalObject = GetStorageBayByNumber(10, StorageBayType.Universal);
          break;
        case InputDigitalEnum.UniversalBayToolPresence11:
          physicalObject = GetStorageBayByNumber(11, StorageBayType.Universal);
          break;
        case InputDigitalEnum.UniversalBayToolPresence12:
          physicalObject = GetStorageBayByNumber(12, StorageBayType.Universal);
          break;
        case InputDigitalEnum.UniversalBayToolPresence13:
          physicalObject = GetStorageBayByNumber(13, StorageBayType.Universal);
          break;
        case InputDigitalEnum.UniversalBayToolPresence14:
          physicalObject = GetStorageBayByNumber(14, StorageBayType.Universal);
          break;
        case InputDigitalEnum.UniversalBayToolPresence15:
          physicalObject = GetStorageBayByNumber(15, StorageBayType.Universal);
          break;
        case InputDigitalEnum.UniversalBayToolPresence16:
          physicalObject = GetStorageBayByNumber(16, StorageBayType.Universal);
          break;
        case InputDigitalEnum.UniversalBayToolPresence17:
          physicalObject = GetStorageBayByNumber(17, StorageBayType.Universal);
          break;
        case InputDigitalEnum.UniversalBayToolPresence18:
          physicalObject = GetStorageBayByNumber(18, StorageBayType.Universal);
          break;
        case InputDigitalEnum.UniversalBayToolPresence19:
          physicalObject = GetStorageBayByNumber(19, StorageBayType.Universal);
          break;
        case InputDigitalEnum.UniversalBayToolPresence20:
          physicalObject = GetStorageBayByNumber(20, StorageBayType.Universal);
          break;
        case InputDigitalEnum.UniversalBayToolPresence21:
          physicalObject = GetStorageBayByNumber(21, StorageBayType.Universal);
          break;
        case InputDigitalEnum.UniversalBayToolPresence22:
          physicalObject = GetStorageBayByNumber(22, StorageBayType.Universal);
          break;
        case InputDigitalEnum.UniversalBayToolPresence23:
          physicalObject = GetStorageBayByNumber(23, StorageBayType.Universal);
          break;
        case InputDigitalEnum.UniversalBayToolPresence24:
          physicalObject = GetStorageBayByNumber(24, StorageBayType.Universal);
          break;
        default:
          // An unmapped input throws here, and the exception leaves the calling handler before its
          // lock is taken.
          throw new NotImplementedException($"{digitalEnum} cannot be translated into a physical object");
      }
      return physicalObject;
    }

    #endregion

  }
}
