/*
 * Validates the calibration values held by the physical provider: stage geometry and insert sets,
 * tool identifiers, identification voltage bands and channels, vision tip detection and dispenser
 * channels, storage bay tools and positions, and single-cell extrusion settings. Every check reads
 * the shared _calibrationValues (or CalibrationValues) and either returns quietly or logs through
 * Log.Error and throws. Which rules apply depends on ModelSeries, the calibrated model series, the
 * tool types present or the configured identification and dispenser types. Several checks gather
 * every problem first and throw once, so a single run logs all of them.
 * SanityCheckStorageBayCalibrationValues runs the bay tool check before the bay position check.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Calibration.Identification;
using BioAssemblyBot.Core.Calibration.PhysicalObject;
using BioAssemblyBot.Core.Calibration.RobotCalibration;
using BioAssemblyBot.Core.Extensions;
using BioAssemblyBot.Core.Physical.Dispenser;
using BioAssemblyBot.Core.Physical.ModularStage;
using BioAssemblyBot.Core.ToolSensor;
using BioAssemblyBot.Tools.Pipette;
using MathNet.Spatial.Euclidean;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BioAssemblyBot.Core.Physical
{
	public sealed partial class PhysicalProvider : IPhysicalProvider
	{
		private void SanityCheckStageCalibrationValues()
        {
			// Only Series400, Series200 and Series500 are validated here. Any other series, listed
			// or not, leaves the switch without a check.
			switch (ModelSeries)
			{
				case ModelSeries.Series400:
				case ModelSeries.Series200:
				case ModelSeries.Series500:
					// Messages from the checks below are concatenated into this one string, and a
					// non-empty result makes the method throw at the end.
					string error = string.Empty;
					int singleStageInsertSetError = _calibrationValues.PhysicalObjects.StagesV2.Count(s => s.ModularStageInsertSetId.Equals(Guid.Empty));
					// A single stage with an empty ModularStageInsertSetId passes. Only a count of
					// two or more adds a message.
					if (singleStageInsertSetError > 1)
					{
						error += $"{singleStageInsertSetError} sets of single stage calibration values have a noninitialized ModularStageInsertSetId.";
					}

					// The Distinct count is compared with the full count. For example,
					// LoggerStrings "A", "B", "A" give 2 against 3, which is an error. Two null
					// LoggerStrings also collapse into one distinct value and fail.
					if (_calibrationValues.PhysicalObjects.StagesV2.Select(s => s.LoggerString).Distinct().Count() != _calibrationValues.PhysicalObjects.StagesV2.Select(s => s.LoggerString).Count())
					{
						error += "Each stage is required to have a unique LoggerString value for the server.";
					}

					List<StageV2> groundStages = _calibrationValues.PhysicalObjects.StagesV2.Where(s => s.IsGround).ToList();
					int systemGroundPlaneCount = groundStages.Count;
					// Zero ground stages pass. Exactly one must carry the name that nameof
					// produces, the literal "SystemGroundPlane".
					if (systemGroundPlaneCount > 1)
					{
						error += $"Too many ground planes in Stages calibration.  {systemGroundPlaneCount} ground planes found.";
					}
					else if (systemGroundPlaneCount == 1)
					{
						var groundStage = groundStages.First();
						if (groundStage.Name != nameof(PropertyNamesStageNames.SystemGroundPlane))
						{
							error += "Single Ground plane '" + groundStage.Name + "' is not named correctly in Stages calibration.  It should be named '" + nameof(PropertyNamesStageNames.SystemGroundPlane) + "'";
						}
					}

					// Pairwise containment test over all stages, so each pair is examined in both
					// directions. Stages with null Bounds are neither tested nor tested against.
					foreach (StageV2 stage in _calibrationValues.PhysicalObjects.StagesV2)
					{
						if (stage.Bounds != null)
                        {
							BoundingBox thisStageBoundingBox = new BoundingBox(stage.Bounds.MinPoint, stage.Bounds.MaxPoint);
							foreach (StageV2 otherStage in _calibrationValues.PhysicalObjects.StagesV2)
							{
								// ReferenceEquals skips only the comparison of a stage with
								// itself. Two distinct stage objects with equal boxes are still
								// compared.
								if (!ReferenceEquals(stage, otherStage) && otherStage.Bounds != null)
								{
									BoundingBox otherBoundingBox = new BoundingBox(otherStage.Bounds.MinPoint, otherStage.Bounds.MaxPoint);
									if (thisStageBoundingBox.Contains(otherBoundingBox))
									{

										// Only the containing stage's name gets the "unnamed"
										// substitute. The contained stage's name is used as is.
										var firstStageName = string.IsNullOrEmpty(stage.Name) ? "unnamed" : stage.Name;
										error += "The " + firstStageName + " stage contains the " + otherStage.Name + " stage.";
									}
								}
							}
						}
                    }


					foreach (StageV2 stage in _calibrationValues.PhysicalObjects.StagesV2)
					{
						// Transition points are grouped by the Key of their ModularStageLocation,
						// and only groups with more than one member are kept. A stage whose
						// TransitionPoints is null yields null and is skipped by the check below.
						var groupedTransitionPoints = stage.TransitionPoints?.GroupBy(b => b.ModularStageLocation.Key).Where(b => b.Count() > 1).ToList();
						if (groupedTransitionPoints != null && groupedTransitionPoints.IsCountValid())
						{
							error += $"Transition points incorrectly specified in the calibration for {stage.Name}.  Each modular location can only have one transition point." + Environment.NewLine;
							// Each duplicated location key is reported once, whatever the number
							// of repeats.
							foreach (var modularLocationKey in groupedTransitionPoints)
							{
								error += $"Modular location '{modularLocationKey.Key}', is duplicated.{Environment.NewLine}";
							}
						}
					}

					// Insert-set validation runs only when at least one stage claims an insert
					// set.
					if (_calibrationValues.PhysicalObjects.StagesV2.Any(s => s.ModularStageInsertSetId != System.Guid.Empty))
					{
						List<ModularStageInsertSet> invalidInsertSets;

						// This failure throws at once rather than joining the accumulated message.
						if (!_calibrationValues.PhysicalObjects.ModularStageInsertSets.IsCountValid())
						{
							error = "The collection of modular stage insert sets is invalid.  It has an invalid number of entries";
							Log.Error(error);
							throw new Exception(error);
						}

						List<StageV2> stagesOnPhysicalObject = _calibrationValues.PhysicalObjects.StagesV2.Where(s => s.ModularStageInsertSetId != System.Guid.Empty).ToList();
						// An insert set is invalid when IsStageCollectionValid rejects the Ids of
						// all stages that carry a non-empty insert-set id.
						invalidInsertSets = _calibrationValues.PhysicalObjects.ModularStageInsertSets.Where(s => !s.IsStageCollectionValid(stagesOnPhysicalObject.Select(stageV2 => stageV2.Id).ToList())).ToList();
						if (invalidInsertSets != null && invalidInsertSets.IsCountValid())
						{
							error = $"/n{invalidInsertSets.Count()} Invalid modular stage insert sets were found in the calibration:{Environment.NewLine}";

							for (int invalidInsertSetIndex = 0; invalidInsertSetIndex < invalidInsertSets.Count(); invalidInsertSetIndex++)
							{
								ModularStageInsertSet invalidInsertSet = invalidInsertSets[invalidInsertSetIndex];
								// A set whose Stages list is null or fails IsCountValid gets a
								// single message. Otherwise every entry in its Stages is listed.
								if (invalidInsertSet.Stages == null || !invalidInsertSet.Stages.IsCountValid())
								{
									error += $"{invalidInsertSetIndex + 1}: ModularStageInsertSet '{invalidInsertSet.Id}' does not have the 3 stages it should have.";
								}
								else
								{
									foreach (var stage in invalidInsertSet.Stages)
									{
										error += $"{invalidInsertSetIndex + 1}: ModularStageInsertSet '{invalidInsertSet.Id}' contains stage '{stage}' which could not be found in the stage calibration.{Environment.NewLine}";
									}
								}
							}
						}
					}

					// Reached only by the three validated series. All messages gathered above are
					// logged and thrown together.
					if (error != string.Empty)
					{
						Log.Error(error);
						throw new Exception(error);
					}

					break;
				case ModelSeries.QuaviDexBasic:
				case ModelSeries.Series200ClickWell:
					break;
			}
		}

		/// <summary>
		/// Logs each problem as it is found and throws one generic exception after all tools are
		/// examined, so the log holds the details.
		/// </summary>
		private void SanityCheckToolCalibrationValues()
        {
			bool error = false;
			foreach (var tool in _calibrationValues.PhysicalObjects.Tools)
			{
				// Only these heating, cooling and related tool types must carry an identifier.
				// Other tool types skip the identifier check.
				if (tool.ToolType == ToolType.Heating ||
					tool.ToolType == ToolType.HeatingCooling ||
					tool.ToolType == ToolType.HeatingRingLight365 ||
					tool.ToolType == ToolType.HeatingRingLight405 ||
					tool.ToolType == ToolType.CoolingV2 ||
					tool.ToolType == ToolType.Voltron ||
					tool.ToolType == ToolType.HeatingV2)
				{
					if (tool.Identifier == Guid.Empty)
					{
						string message = $"No Identifier found for tool {tool.ToolType}.  All tools must have an identifier.";
						Log.Error(message);
						error = true;
					}
					else
					{
						// Only the first UniqueTools entry with a matching ToolType is searched. A
						// matching identifier held under a later entry of the same type is not
						// found.
						var uniqueTool = _calibrationValues.Identification.UniqueTools.FirstOrDefault(t => t.ToolType == tool.ToolType);
						if (uniqueTool == null)
						{
							string message = $"No Unique Identification calibration values found for tool {tool.ToolType}.";
							Log.Error(message);
							error = true;
						}
						else if (uniqueTool.Ids.FirstOrDefault(i => i.Identifier == tool.Identifier) == null)
						{
							string message = $"No Unique Identification calibration value found for tool {tool.ToolType} with identifier {tool.Identifier}.  This tool's calibration is tagged to the functioning Unique Identifier found in {nameof(ToolType)}.{tool.ToolType}.";
							Log.Error(message);
							error = true;
						}
					}
				}
			}
			// For the two QuaviDexLink layouts the physical tool list must hold exactly one entry.
			// Zero or two or more entries both fail.
			if (_calibrationValues.Default.ModelSeries is ModelSeries.SeriesQuaviDexLinkLayoutA or ModelSeries.SeriesQuaviDexLinkLayoutB)
            {
				int toolPlateIndex = _calibrationValues.PhysicalObjects.Tools.Count();
				if (toolPlateIndex != 1)
                {
					string message = $"No Tool Plate calibration value found for model series {_calibrationValues.Default.ModelSeries}." +
						$"Found {toolPlateIndex} Tool Plates";
					Log.Error(message);
					error = true;
				}
            }
				
			if (error)
			{
				throw new Exception($"Tool Calibration failed Sanity Check.");
			}
		}

		/// <summary>
		/// Gathers every identification problem into a list, logs each one, then throws once. The
		/// checks cover empty identifiers, duplicates within and between unique tools, overlapping
		/// voltage bands and the QuaviDexLink layout requirements.
		/// </summary>
		private void SanityCheckToolIdentificationValues()
		{
			List<string> error = new List<string>();
			foreach (var tool in _calibrationValues.Identification.UniqueTools)
			{
				foreach (var unique in tool.Ids)
				{
					if (unique.Identifier == Guid.Empty)
					{
						error.Add($"No Unique Identifier has been set for tool {tool.ToolType}. All tools must have a unique identifier.");
					}
				}
			}

			// Inside one unique tool, a duplicated identifier is caught from both sides of the
			// pair. Two equal Ids therefore add two messages.
			foreach (var tool in _calibrationValues.Identification.UniqueTools)
			{
				foreach (var unique in tool.Ids)
				{
					foreach (var otherUnique in tool.Ids)
					{
						if (!ReferenceEquals(unique, otherUnique) && unique.Identifier == otherUnique.Identifier)
						{
							error.Add($"Ids within a Unique Tool must be unique within in Unique Tool Id value {unique.Identifier} found for Tool {tool.ToolType}");
						}
					}
				}

				foreach (var refUniqueTool in _calibrationValues.Identification.UniqueTools)
				{
					if (!ReferenceEquals(tool, refUniqueTool))
					{
						foreach (var identification in tool.Ids)
						{
							// Empty identifiers are skipped in the cross-tool comparison, since
							// the first loop has already reported them.
							if (identification.Identifier == System.Guid.Empty)
							{
								continue;
							}
							foreach (var refIdentification in refUniqueTool.Ids)
							{
								if (refIdentification.Identifier == System.Guid.Empty)
								{
									continue;
								}
								if (identification.Identifier == refIdentification.Identifier)
								{
									error.Add($"Ids must be unique between Unique Tools. Unique Tool Id value {identification.Identifier} found for Tool {tool.ToolType} and Tool {refUniqueTool.ToolType}");
								}
							}
						}
					}
				}
			}

			// Overlap of voltage bands is checked only for analog voltage identification.
			if (_calibrationValues.Identification.ToolIdentificationType == ToolIdentificationTypeEnum.AnalogVoltage0To24)
			{
				// Each tuple holds the tool type name, the unique identifier (null for legacy
				// tools), and the low and high ends of the band, Voltage minus and plus Range.
				List<Tuple<string, Guid?, float, float>> analogVoltageBands = new List<Tuple<string, Guid?, float, float>>();
				foreach (var tool in _calibrationValues.Identification.UniqueTools)
				{
					foreach (var id in tool.Ids)
					{
						// For example, Voltage 5.0 with Range 0.5 gives the band 4.5 to 5.5.
						analogVoltageBands.Add(new Tuple<string, Guid?, float, float>(tool.ToolType.ToString(), id.Identifier, id.Voltage - id.Range, id.Voltage + id.Range));
					}
				}

				foreach (var tool in _calibrationValues.Identification.Tools)
				{
					analogVoltageBands.Add(new Tuple<string, Guid?, float, float>(tool.ToolType.ToString(), null, tool.Voltage - tool.Range, tool.Voltage + tool.Range));
				}

				// All bands, from unique and legacy tools together, are compared pairwise in both
				// orders. An overlapping pair is therefore reported twice, once from each side.
				foreach (var reference in analogVoltageBands)
				{
					foreach (var test in analogVoltageBands)
					{
						// Every tuple is a separate object, so ReferenceEquals skips only the
						// comparison of a band with itself.
						if (!ReferenceEquals(reference, test))
						{
							string referenceTool = reference.Item1;
							if (reference.Item2 != null)
							{
								referenceTool += $" (Id:{reference.Item2})";
							}
							string testTool = test.Item1;
							if (test.Item2 != null)
							{
								testTool += $" (Id:{test.Item2})";
							}

							var referenceLow = reference.Item3;
							var referenceHigh = reference.Item4;
							var testLow = test.Item3;
							var testHigh = test.Item4;

							// Two ranges intersect when each low end is at or below the other's
							// high end. For example, 4.5 to 5.5 and 5.4 to 6.6 overlap because 5.4
							// <= 5.5 and 4.5 <= 6.6. Because the comparison is <=, bands that only
							// touch at an endpoint also count as overlapping.
							if ((testLow <= referenceHigh && referenceLow <= testHigh) ||
								((referenceLow <= testHigh) && (testLow <= referenceHigh)))
							{
								error.Add($"Tool identification voltage bands must not overlap.  Tool {referenceTool}'s low and high toollerances {referenceLow}v - {referenceHigh}v, overlap with tool {testTool} which has low and high toolerances of {testLow}v - {testHigh}v.");
							}
						}
					}
				}
			}

			// The QuaviDexLink layouts require no legacy tool entries and exactly one unique tool.
			// The unique-tool count is checked only when the legacy list is empty.
			if (_calibrationValues.Default.ModelSeries == ModelSeries.SeriesQuaviDexLinkLayoutA ||
				_calibrationValues.Default.ModelSeries == ModelSeries.SeriesQuaviDexLinkLayoutB)
			{
				int toolCalibratedValues = _calibrationValues.Identification.Tools.Count();
				if (toolCalibratedValues > 0)
				{
					error.Add($"Legacy Tool calibration values found for model series {_calibrationValues.Default.ModelSeries}." +
						$"Found {toolCalibratedValues} Tool calibration elements" + "Only Unqiue Tool Calibration elements are allowed.");
				}
				else
				{
					int toolUniqueCalibratedValues = _calibrationValues.Identification.UniqueTools.Count();
					if (toolUniqueCalibratedValues != 1)
					{
						error.Add($"Found {toolUniqueCalibratedValues} Unique Tool calibration elements, 1 is required." + "Only Unqiue Tool Calibration elements are allowed.");
					}
				}

				// These layouts must use presence-only digital identification and need a ToolOnArm
				// digital input channel.
				if (_calibrationValues.Identification.ToolIdentificationType != ToolIdentificationTypeEnum.DigitalBitToolPresenceOnly)
				{
					error.Add($"Incorrect {nameof(ToolIdentificationTypeEnum)} calibrated for model series {_calibrationValues.Default.ModelSeries}." + "  Expected " + nameof(ToolIdentificationTypeEnum.DigitalBitToolPresenceOnly) + "." + Environment.NewLine +
						$"Please update the tool's {nameof(_calibrationValues.Identification.ToolIdentificationType)} to {nameof(ToolIdentificationTypeEnum.DigitalBitToolPresenceOnly)} calibration to continue.");
				}

				if (_calibrationValues.Channels.InputDigital(InputDigitalEnum.ToolOnArm,true) == null)
				{
					error.Add($"No {nameof(InputDigitalEnum)} value found for {nameof(InputDigitalEnum.ToolOnArm)} found for model series {_calibrationValues.Default.ModelSeries}.");
				}
			}

			// The list is logged message by message before the single summary exception is thrown.
			if (error.IsCountValid())
			{
				foreach (var message in error)
				{
					Log.Error(message);
				}
				throw new Exception($"Tool Identification failed Sanity Check.");
			}
		}

		/// <summary>
		/// The bay tool check runs first. If it throws, the bay position check is never reached.
		/// </summary>
		private void SanityCheckStorageBayCalibrationValues()
		{
			SanityCheckStorageBayToolCalibrationValues();
			SanityCheckStorageBayIslandValues();
		}

		private void SanityCheckVisionTipDetectorCalibrationValues()
        {
			// Channel requirements apply only when the camera service is in use. Otherwise this
			// method checks nothing.
			if (_calibrationValues.ToolSensor.UseCameraService)
			{
				bool error = false;
				// Both reset outputs must resolve to a channel, while the power relay output must
				// not resolve to one. Every violation is logged before the single throw.
				if (_calibrationValues.Channels.OutputDigital(OutputDigitalEnum.VisionTipDetectDeviceReset, true) == null)
				{
					Log.Error($"Tip Detect {nameof(OutputDigitalEnum.VisionTipDetectDeviceReset)} channel should be set to a valid servo channel.");
					error = true;
				}
				if (_calibrationValues.Channels.OutputDigital(OutputDigitalEnum.VisionTipDetectCameraReset, true) == null)
				{
					Log.Error($"Tip Detect {nameof(OutputDigitalEnum.VisionTipDetectCameraReset)} channel should be set to a valid servo channel.");
					error = true;
				}
				if (_calibrationValues.Channels.OutputDigital(OutputDigitalEnum.CameraTipDetectPowerRelay, true) != null)
				{
					Log.Error($"Tip Detect {nameof(OutputDigitalEnum.CameraTipDetectPowerRelay)} channel should not be set.");
					error = true;
				}

				if (error)
				{
					throw new Exception("Calibration sanity check failed.");
				}
			}
		}

		private void SanityCheckDispenserCalibrationValues()
        {
			// The null-conditional means a missing Dispenser configuration skips the check, just
			// as any other dispenser type does.
			if (_calibrationValues.Dispenser?.Type == DispenserType.ClippardCordis)
			{
				bool error = false;
				if (_calibrationValues.Channels.OutputDigital(OutputDigitalEnum.DispenserDeviceReset, true) == null)
				{
					Log.Error($"Dispenser {nameof(OutputDigitalEnum.DispenserDeviceReset)} channel should be set to a valid servo channel.");
					error = true;
				}

				if (error)
				{
					throw new Exception("Calibration sanity check failed.");
				}
			}
        }

		private void SanityCheckStorageBayToolCalibrationValues()
		{
			// All returns true for an empty tool list, so a calibration with no tools also takes
			// this branch.
			if (CalibrationValues.PhysicalObjects.Tools.All(t => t.ToolType is ToolType.AmbientViproHead500))
			{
				if (ModelSeries == ModelSeries.Series500)
				{
					// On Series500 at least one bay must name a compatible tool. All is also true
					// for an empty bay list, so no bays at all fails here too.
					if (CalibrationValues.StorageBays.Bays.All(b => ReferenceEquals(b.CompatibleTool, null)))
					{
						throw new NotSupportedException($"The current storage bay cannot be a device, it must we for a toolple as the only tool type {ToolType.AmbientViproHead500} Is a tool.");
					}
				}
				else
				{
					// With only AmbientViproHead500 tools, any series other than Series500 is
					// rejected outright.
					throw new NotSupportedException($"Only the {ToolType.AmbientViproHead500} tool type is supported for the SanityCheckStorageBayToolCalibrationValues method and the current calibration type {ModelSeries}.");
				}
			}
			else if (CalibrationValues.PhysicalObjects.Tools.All(t => t.ToolType is ToolType.AmbientMechanicalDispense))
			{
				// With only AmbientMechanicalDispense tools, Series400 and Series500 pass,
				// Series200 needs a bay with a compatible tool, and every other series throws.
				// Mixed tool lists fall through both branches without a check.
				switch (ModelSeries)
                {
					case ModelSeries.Series400:
					case ModelSeries.Series500:
						break;
					case ModelSeries.Series200:
						if (CalibrationValues.StorageBays.Bays.All(b => ReferenceEquals(b.CompatibleTool, null)))
						{
							throw new NotSupportedException($"The current storage bay cannot be a device, it must we for a toolple as the only tool type {ToolType.AmbientMechanicalDispense} Is a tool.");
						}
						break;
					default:
						throw new NotSupportedException($"Only the {ToolType.AmbientMechanicalDispense} tool type is supported for the SanityCheckStorageBayToolCalibrationValues method and the current calibration type {ModelSeries}.");
				}
			}
		}

		private void SanityCheckStorageBayIslandValues()
		{
			// Only Series500 checks bay positions. Every listed series, and any unlisted one,
			// leaves the switch without a check.
			switch (ModelSeries)
			{
				case ModelSeries.Series200:
				case ModelSeries.Series400:
				case ModelSeries.Series200ClickWell:
				case ModelSeries.SeriesQuaviDexLinkLayoutA:
				case ModelSeries.SeriesQuaviDexLinkLayoutB:
					break;
				case ModelSeries.Series500:
					// Allowed spread between the smallest and largest coordinate across bays,
					// applied separately to X and Y.
					const float thresholdErrorInMicrometers = 6.3f;
					var xStorageBays = CalibrationValues.StorageBays.Bays.Where(b => !ReferenceEquals(b.XPositionMicrometers, null)).ToList();
					var yStorageBays = CalibrationValues.StorageBays.Bays.Where(b => !ReferenceEquals(b.YPositionMicrometers, null)).ToList();

					// The bay lists are checked with IsCountValid before Min and Max run, and a
					// failure throws before any position is compared.
					if (!xStorageBays.IsCountValid())
					{
						Log.Error($"StorageBays is completely missing the {nameof(StorageBay.XPositionMicrometers)} field.");
						throw new Exception("Storage bay X calibration failed Sanity Check.");
					}
					if (!yStorageBays.IsCountValid())
					{
						Log.Error($"StorageBays is completely missing the {nameof(StorageBay.YPositionMicrometers)} field.");
						throw new Exception("Storage bay Y calibration failed Sanity Check.");
					}

					// Check x positions
					float minValue = xStorageBays.Min(b => b.XPositionMicrometers);
					// For example, X values of 100.0 and 106.0 spread by 6.0 and pass, while 100.0
					// and 107.0 spread by 7.0 and throw.
					float maxValue = xStorageBays.Max(b => b.XPositionMicrometers);
					float distance = maxValue - minValue;
					if ((maxValue - minValue) > thresholdErrorInMicrometers)
					{
						Log.Error($"X calibration is outside of acceptable thresholds ({distance} Micrometers).  The {nameof(ModelSeries.Series500)} requires all x locations to be withing {thresholdErrorInMicrometers} Micrometers");
						throw new Exception("Storage bay X calibration failed Sanity Check.");
					}
					// Y is checked only after X has passed, so at most one axis is reported per
					// run.
					minValue = yStorageBays.Min(b => b.YPositionMicrometers);
					maxValue = yStorageBays.Max(b => b.YPositionMicrometers);
					distance = maxValue - minValue;
					if ((maxValue - minValue) > thresholdErrorInMicrometers)
					{
						Log.Error($"Y calibration is outside of acceptable thresholds ({distance} Micrometers).  The {nameof(ModelSeries.Series500)} requires all y locations to be withing {thresholdErrorInMicrometers} Micrometers");
						throw new Exception("Storage bay Y calibration failed Sanity Check.");
					}
					break;
				case ModelSeries.QuaviDexBasic:
				case ModelSeries.SeriesQuaviDexLink:
				case ModelSeries.Series200UL:
					break;
			}
		}

		private void SanityCheckSingleCellCalibrationValues()
		{
			// These checks apply only when at least one tool is AmbientMechanicalDispense.
			if (CalibrationValues.PhysicalObjects.Tools.Any(t => t.ToolType is ToolType.AmbientMechanicalDispense))
			{
				// Only a larger per-clog count fails, so equal values pass. For example, 3 against
				// a maximum of 3 passes, while 4 against 3 throws.
				if (CalibrationValues.SingleCell.NumberOfFailedMaterialExtrusionsPerClog > CalibrationValues.SingleCell.MaxAllowedMaterialExtrusionFailures)
				{
					string error = $"The {nameof(CalibrationValues.SingleCell.NumberOfFailedMaterialExtrusionsPerClog)} [{CalibrationValues.SingleCell.NumberOfFailedMaterialExtrusionsPerClog}] " +
						$"must be less than the {nameof(CalibrationValues.SingleCell.MaxAllowedMaterialExtrusionFailures)} [{CalibrationValues.SingleCell.MaxAllowedMaterialExtrusionFailures}]. " +
						$"Please update your calibration for single cell material Extrusion";
					Log.Error(error);
					throw new Exception($"Single cell calibration failed Sanity Check:{Environment.NewLine}{error}");
				}
				else if (null == CalibrationValues.SingleCellStageProvider.SamplingPoint)
				{
					string error = $"Single cell stage provider sampling point calibration value is missing.";
					Log.Error(error);
					throw new Exception($"Single cell calibration failed Sanity Check:{Environment.NewLine}{error}");
				}
			}
		}
	}
}
