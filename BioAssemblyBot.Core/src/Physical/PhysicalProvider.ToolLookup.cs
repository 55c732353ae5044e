/*
 * Looks up tools and storage bays by tool type, checks a requested light irradiance against the
 * tools on hand and the loaded light tool, stops temperature control after a scheduled time, and
 * keeps the stored microplate stations in line with the current station data. GetTools maps each
 * ToolType to its tool collection, and the tool lookups build on it. The
 * TemperatureControlShutoffTime property and the TemperatureControlShutoffTimer loop share
 * _temperatureControlShutoffTime under _temperatureControlShutoffLock, and the loop also waits for
 * the robot's print state to be Ready. Microplate station changes add, update in place, replace or
 * remove entries of _microplateStations under _lockPhysicalObjects.
 */
using BioAssemblyBot.ComputerVision;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Containers;
using BioAssemblyBot.Core.Extensions;
using BioAssemblyBot.Core.Temperature;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Tools.Pipette;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Timers;
using MathNet.Spatial.Euclidean;
using MathNet.Spatial.Units;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CALBETOR.PickAndPlace;
using BioAssemblyBot.Core.Pipette;
using CALBETOR.SingleCellDispense.Core;

namespace BioAssemblyBot.Core.Physical {
  /// <summary>
  /// Class to define the storage bays
  /// </summary>
  public sealed partial class PhysicalProvider : IPhysicalProvider {
    #region Public Properties

    /// <summary>
    /// Each tool type maps to its own collection, which may be empty; a type with no arm here
    /// throws NotImplementedException carrying the type's name.
    /// </summary>
    private IEnumerable<Tool> GetTools(ToolType toolType) => toolType switch {
      ToolType.Ambient => this.AmbientTools,
      ToolType.AmbientLargeCapacity => this.AmbientLargeCapacityTools,
      ToolType.AmbientDualDispense => this.AmbientDualDispenseTools,
      ToolType.AmbientDualTip => this.AmbientDualTipTools,
      ToolType.AmbientLightHead278 => this.AmbientLightHead278Tools,
      ToolType.AmbientLightHead365 => this.AmbientLightHead365Tools,
      ToolType.AmbientLightHead385 => this.AmbientLightHead385Tools,
      ToolType.AmbientLightHead400 => this.AmbientLightHead400Tools,
      ToolType.AmbientMechanicalDispense => this.AmbientMechanicalDispenseTools,
      ToolType.AmbientMechanicalDispenseCustom => this.AmbientMechanicalDispenseCustomTools,
      ToolType.AmbientViproHead500 => this.AmbientViproHead500Tools,
      ToolType.AmbientPipette => this.AmbientPipetteTools,
      ToolType.AmbientPipette8Channel => this.AmbientPipette8ChannelTools,
      ToolType.AmbientRingLight365 => this.AmbientRingLight365Tools,
      ToolType.AmbientRingLight405 => this.AmbientRingLight405Tools,
      ToolType.AmbientSingleCell => this.AmbientSingleCellTools,
      ToolType.Cooling => this.CoolingTools,
      ToolType.CoolingV2 => this.CoolingV2Tools,
      ToolType.DisplacementSensor => this.DisplacementSensorTools,
      ToolType.Heating => this.HeatingTools,
      ToolType.HeatingCooling => this.HeatingCoolingTools,
      ToolType.HeatingRingLight365 => this.HeatingRingLight365Tools,
      ToolType.HeatingRingLight405 => this.HeatingRingLight405Tools,
      ToolType.HeatingV2 => this.HeatingV2Tools,
      ToolType.MechanicalPickAndPlace => this.MechanicalPickAndPlaceTools,
      ToolType.Probe => this.ProbeTools,
      ToolType.Voltron => this.VoltronTools,
      ToolType.AmbientPuredyneKitB => this.AmbientPuredyneKitBTools,
      ToolType.AmbientTissueGripper => this.AmbientTissueGripperTools,
      _ => throw new NotImplementedException($"{toolType}"),
    };
    /// <summary>
    /// Prefers the tool whose Identifier equals the requested one and otherwise falls back to the
    /// first tool of that type. For example, a request for identifier 3 with only tools 1 and 2
    /// present returns tool 1.
    /// </summary>
    public Tool GetMostAppropriateTool(ToolIdentifier toolIdentifier) {
      Tool toolToUse = null;

      // With no identifier given, the search by identifier is skipped and only the fallback is
      // used.
      if (toolIdentifier.Identifier.HasValue)
        toolToUse = GetTools(toolIdentifier.Type).FirstOrDefault(t => t.Identifier == toolIdentifier.Identifier.Value);

      if (toolToUse is null)
        toolToUse = GetFirstTool(toolIdentifier.Type);

      return toolToUse;
    }
    /// <summary>
    /// First throws InvalidOperationException when no tool of this type is present, and
    /// GetMostAppropriateTool passes that on.
    /// </summary>
    public Tool GetFirstTool(ToolType toolType) => this.GetTools(toolType).First();

    /// <summary>
    /// toolPresence true (the default) finds a bay that holds a tool of this type, for taking it
    /// out; null finds an empty bay, for putting one away; false throws NotImplementedException.
    /// Only the listed ambient types and HeatingCooling get candidate bays, so other types such as
    /// Heating or Probe always get null.
    /// </summary>
    public StorageBay GetFirstStorageBay(ToolType toolType, bool? toolPresence = true) {
      StorageBay storageBay = null;
      // Starting from an empty list means a type that matches no branch finds no bay.
      IEnumerable<StorageBay> potentialStorageBays = new List<StorageBay>();
      if (toolType == ToolType.Ambient) {
        if (this.AmbientStorageBays.Any())
          potentialStorageBays = this.AmbientStorageBays;
      } else if (toolType == ToolType.AmbientLargeCapacity || toolType == ToolType.AmbientPipette || toolType == ToolType.AmbientPipette8Channel
        || toolType == ToolType.AmbientSingleCell || toolType == ToolType.AmbientViproHead500 || toolType == ToolType.AmbientDualTip
        || toolType == ToolType.DisplacementSensor || toolType == ToolType.MechanicalPickAndPlace) {
        if (this.AmbientStorageBays.Any())
          potentialStorageBays = this.AmbientStorageBays;
      } else if(toolType == ToolType.AmbientLightHead278 || toolType == ToolType.AmbientLightHead365 || toolType == ToolType.AmbientLightHead385 || toolType == ToolType.AmbientLightHead400) {
        if(this.AmbientStorageBays.Any())
          potentialStorageBays = this.AmbientStorageBays;
      } else if(toolType == ToolType.HeatingCooling) {
        // HeatingCooling may sit in either kind of bay, so both lists are searched, heating bays
        // first; Union drops duplicate entries.
        if(this.HeatingStorageBays.Any() || this.CoolingStorageBays.Any())
          potentialStorageBays = this.HeatingStorageBays.Union(this.CoolingStorageBays);
      }

      if (toolPresence.HasValue) {
        //Get Storage Bay For removing a tool
        if (toolPresence == true) {
          foreach (var bay in potentialStorageBays) {
            // An empty bay gives a null ToolType through the null-conditional, so it never matches
            // here.
            if (bay.CurrentTool(false)?.ToolType == toolType) 
              if (bay.IsAppropriateToolType(this.ModelSeries, toolType, out var error)) {
                // The first bay that holds the tool and also passes IsAppropriateToolType for this
                // ModelSeries wins; the error text from that check is discarded.
                storageBay = bay;
                break;
              }
          }
        } else throw new NotImplementedException();
      }
      else //Get Storage Bay For Storing a tool
      {
        // Only empty bays that also accept this tool type for the ModelSeries are candidates for
        // storing.
        foreach (var bay in potentialStorageBays) {
          if (bay.CurrentTool(false) is null)
            if (bay.IsAppropriateToolType(this.ModelSeries, toolType, out var error)) {
              storageBay = bay;
              break;
            }
        }
      }
      return storageBay;
    }

    /// <summary>
    /// Returns the first heating bay for the heating variants and the first cooling bay for the
    /// cooling variants, without checking what the bay holds. A null type, HeatingCooling, any
    /// other type, or an empty bay list gives null.
    /// </summary>
    public TemperatureStorageBay GetFirstTemperatureStorageBay(ToolType? toolType) {
      TemperatureStorageBay temperatureStorageBay = null;
      if (toolType.HasValue) {
        switch ((ToolType)toolType) {
          case ToolType.Heating:
          case ToolType.HeatingRingLight365:
          case ToolType.HeatingRingLight405:
          case ToolType.HeatingV2:
            if (this.HeatingStorageBays.Any())
              temperatureStorageBay = this.HeatingStorageBays.First();
            break;
          case ToolType.Cooling:
          case ToolType.CoolingV2:
            if (this.CoolingStorageBays.Any())
              temperatureStorageBay = this.CoolingStorageBays.First();
            break;
        }
      }
      return temperatureStorageBay;
    }

    /// <summary>
    /// True when any light head or ring light tool has a range from GetWavelengthRange that
    /// contains the value, with both ends included. For example, a range of 360 to 370 accepts 365
    /// and 370. With no such tools it returns false.
    /// </summary>
    public bool IsToolIrradianceAllowed(float irradiance) {
      foreach (Tool tool in this.AmbientLightHeadTools.Union(this.RingLightTools)) {
        this.LightControllerForToolType(tool.ToolType).GetWavelengthRange(tool.ToolType, out float lowEnd, out float highEnd);
        if (lowEnd <= irradiance && irradiance <= highEnd) {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Adequate only when no stage's bounding box intersects the cage restriction boundary; with no
    /// stages it is true.
    /// </summary>
    public bool IsToolIrradianceCageShieldingAdequate() {
      var boundary = CalibrationValues.RestrictionBoundaries.BABCageRestrictionBoundary.CalibrationBoundingBox;
      return !this.Stages.Any((s) => s.BoundingBox.Intersects(boundary.BoundingBox));
    }

    /// <summary>
    /// Determines if it is OK to use this light controller
    /// </summary>
    /// <param name="headUsage">The requested light head usage</param>
    /// <returns>True or false, if the light controller is capable and also a human readable string describing the situation</returns>
    public bool IsLightControllerCapable(LightController.LightHeadUsage headUsage, out string error) {
      // if tool on the machine isn't acceptable fail here immediately.
      if (!this.IsToolIrradianceAllowed(headUsage.Irradiance)) {
        error = $"Requested irradiance of {headUsage.Irradiance}Âµw/cmÂ² but is not allowed by current tooling inventory";
        return false;
      }

      // Only the eight light head and ring light types can report a range, so any other loaded
      // tool fails the same way as an empty tool slot.
      Tool tool = this.Robot.CurrentTool(false);
      // there isn't anything possible to determine capability if no tool loaded
      if (tool is null || (tool.ToolType != ToolType.AmbientLightHead278 && tool.ToolType != ToolType.AmbientLightHead365 && tool.ToolType != ToolType.AmbientLightHead385 && tool.ToolType != ToolType.AmbientLightHead400
        && tool.ToolType != ToolType.HeatingRingLight365 && tool.ToolType != ToolType.AmbientRingLight365 && tool.ToolType != ToolType.AmbientRingLight405 && tool.ToolType != ToolType.HeatingRingLight405)) {
        error = "No light head tool loaded";
        return false;
      }

      // The range depends on the loaded tool's type and Identifier as well as the head usage; the
      // third out value is unused, and basis explains a failure.
      var result = this.LightControllerForToolType(tool.ToolType).GetIrradianceRange(tool.ToolType, tool.Identifier, headUsage, out float lowEnd, out float highEnd, out float _, out string basis);
      if (!result) {
        error = "Attempt to determine irradiance range failed: " + basis;
        return false;
      }

      float requestedIrradiance = headUsage.Irradiance;

      // The low end is allowed and the high end is not: with a range of 100 to 500, a request of
      // 100 passes and 500 fails.
      if (requestedIrradiance < lowEnd) {
        error = $"Current tool does not have the capability to produce irradiance as low as {requestedIrradiance}Âµw/cmÂ² but has {lowEnd}Âµw/cmÂ²";
        return false;
      }
      if (requestedIrradiance >= highEnd) {
        error = $"Current tool does not have the capability to produce irradiance as high as {requestedIrradiance}Âµw/cmÂ² has {highEnd}Âµw/cmÂ²";
        return false;
      }

      error = string.Empty;
      return true;
    }

    /// <summary>
    /// Null means no shutoff is pending, and a time schedules one. The setter takes the lock that
    /// the timer loop holds while it checks and clears the value, but the getter reads without it.
    /// </summary>
    public DateTime? TemperatureControlShutoffTime {
      get => _temperatureControlShutoffTime;
      set {
        lock (_temperatureControlShutoffLock) {
          if (_temperatureControlShutoffTime == value)
            return;
          _temperatureControlShutoffTime = value;
        }
      }
    }

    /// <summary>
    /// Runs until the thread is aborted. Each pass stops all temperature controllers only when a
    /// shutoff time is set, the print state is Ready and that time has been reached.
    /// </summary>
    private void TemperatureControlShutoffTimer() {
      try {
        while (true) {
          try {
            lock (_temperatureControlShutoffLock) {
              // Returning to the loop from inside the try still runs the finally, so every pass
              // sleeps, including the ones that stop early.
              if (_temperatureControlShutoffTime is null)
                continue;

              // Temperature control is never stopped while a print is in any state other than
              // Ready; the shutoff is only held back, and it fires on the first pass after
              // printing ends.
              if (_robotProvider.PrintState != PrintStates.Ready)
                continue;

              // Compared with local DateTime.Now, so the stored time must be in local time for the
              // delay to match.
              if (_temperatureControlShutoffTime > DateTime.Now)
                continue;

              try {
                Log.Info("Thermal control shutoff timer is trying to shut off temperature control");

                this.StopAllTemperatureControllers();
                // Clearing the time only after the stop succeeds makes the shutoff happen once. If
                // StopAllTemperatureControllers throws, the time stays set and the next pass tries
                // again.
                _temperatureControlShutoffTime = null;

                Log.Info("Thermal control shutoff timer is trying to shut off temperature control. Cancellation and turned off temperature control.");
              } catch (Exception ex) {
                Log.Error($"Thermal control shutoff timer has encountered an exception", ex);
              }
            }
          } finally {
            // The interval is in seconds. The sleep runs after the lock is released, so the setter
            // is not blocked while the loop waits.
            Thread.Sleep(TimeSpan.FromSeconds(TemperatureControlShutoffMonitorInterval));
          }
        }
      } catch (ThreadAbortException ex) {
        // ThreadAbortException is the only way out of the loop; any other exception thrown outside
        // the inner catch ends the thread without being logged here.
        Log.Info("Thermal control shutoff task is being aborted, normally this might be due to application shutdown", ex);
      }
    }

    /// <summary>
    /// canUpdate is true only when no existing station in the updated list needs a reset. The
    /// returned list holds the in-place updates first, then the stations that need a reset.
    /// </summary>
    public (bool canUpdate, List<MicroplateStation> microplateStations) CanUpdateMicroplateStationsWithoutReset(List<MicroplateStation> updatedMicroplateStationList) {

      // find existing microplate stations that are in the updated microplate station list
      // AND dont require reset for Destination and Supply container part definitions
      var microplateStationsToBeUpdated = this._microplateStations
        .Where(m => updatedMicroplateStationList.Any(u => u.Name == m.Name && !m.IsResetRequiredToUpdate(u)));
      // find existing microplate stations that are in the updated microplate station list
      // that are in the updated microplate station list
      // AND require a reset for Destination or SUpply container parts
      var microplateStationsToBeReset = this._microplateStations
        .Where(m => updatedMicroplateStationList.Any(u => u.Name == m.Name))
        .Where(m => m.IsResetRequiredToUpdate(updatedMicroplateStationList.Single(u => u.Name == m.Name)));
      // Combine the lists of foundInNewList, canBeReset
      var totalListUpdates = new List<MicroplateStation>();
      // Both queries are deferred and run here. Single throws if the updated list holds two
      // stations with the same name that is also an existing station. Updated stations with new
      // names appear in neither part.
      totalListUpdates.AddRange(microplateStationsToBeUpdated);
      // The reset query runs a second time in the Any of the return, so an unchanged list gives
      // the same answer.
      totalListUpdates.AddRange(microplateStationsToBeReset);
      // Return whether all microplate stations are updateable as well as a list of microplate stations that require updates
      return (canUpdate: !microplateStationsToBeReset.Any(), microplateStations: totalListUpdates);
    }

    /// <summary>
    /// Runs on a station data change and brings _microplateStations in line with
    /// MicroplateStationData.Instance. Each new name is added, each existing name is updated or
    /// replaced, and names missing from the new data are removed.
    /// </summary>
    private void MicroplateStationDataChanged(object sender, EventArgs e) {
      lock (_lockPhysicalObjects) {
        var microplateStationsLists = MicroplateStationData.Instance.GetMicroplateStations();
        foreach (var msUpdated in microplateStationsLists) {
          var msStored = _microplateStations.FirstOrDefault(p => p.Name == msUpdated.Name);

          if (msStored == null) {
            _microplateStations.Add(msUpdated);
            Log.InfoFormat("Read Additional Microplate Station: {0}", msUpdated.Name);
            continue;
          }

          // A station that needs a reset is replaced by the new object rather than changed.
          // Removing it and then adding the new one moves that name to the end of the list.
          if (msStored.IsResetRequiredToUpdate(msUpdated)) {
            _microplateStations.Remove(msStored);

            _microplateStations.Add(msUpdated);
            Log.WarnFormat("When updating microplate station data found reset required microplate station update: {0}. Disabling microplate station LLD AND optics in bulk", msStored.Name);
            continue;

          } else {
            // An in-place update keeps the same object, so references held elsewhere see the new
            // definition.
            msStored.UpdateStationDefinition(msUpdated);
            Log.InfoFormat("Read Updated Microplate in Machine Configuration: {0}", msStored.Name);
          }
        }

        // ToList takes a copy of the matches first, because removing items from the list while the
        // Where is still enumerating it would throw.
        foreach (var removedMicroplateStation in this._microplateStations.Where(p => !microplateStationsLists.Any(msl => msl.Name == p.Name)).ToList()) {
          _microplateStations.Remove(removedMicroplateStation);
          Log.InfoFormat("Removed Microplate Station: {0}", removedMicroplateStation.Name);
        }
      }
    }
    #endregion Public Properties
  }
}
