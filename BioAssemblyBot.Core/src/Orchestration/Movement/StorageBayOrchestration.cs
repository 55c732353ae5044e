/*
 * Provides the shared storage-bay moves for orchestrations, all driven through the robot provider
 * and chosen by the physical provider's model series. MoveAboveStorageBay brings the tool in over
 * a bay, and MoveOutsideStorageBay takes it back out. On Series500 both pick a route from the bay
 * number. Those routes run along the storage island's center X and, for bays 5 and 6, step through
 * heights derived from the island top and the tallest tool. The outside-position helpers add the
 * calibrated outside distance along the bay's outside vector, then the approach height. Failed
 * robot moves throw RobotException, and the bay 5 and 6 routes raise PowerHigh and restore it in a
 * finally block.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;
using System;
using System.Linq;

namespace BioAssemblyBot.Core.Orchestration.Movement
{
	/// <summary>
	/// Orchestration to move the scara stage above the specified Cal Station.
	/// </summary>
	public abstract class StorageBayOrchestration : Components.Orchestration
	{
		/// <summary>
		/// Robot provider that performs every move; its GetSafety(1) supplies the safe height and
		/// orientation used by the Series500 routes.
		/// </summary>
		protected readonly IRobotProvider Robot;
		/// <summary>
		/// Supplies the model series that selects each route, the bay list searched for neighbour
		/// bays, and the storage island's center and top.
		/// </summary>
		protected readonly IPhysicalProvider PhysicalProvider;
		private readonly float toolVerticalDisplacementAfterLowering;

		private readonly ILog log = LogManager.GetLogger(typeof(StorageBayOrchestration));

		/// <summary>
		/// The name is handed to the base orchestration; both providers are kept for the lifetime
		/// of the instance.
		/// </summary>
		protected StorageBayOrchestration(IRobotProvider robot, IPhysicalProvider physicalProvider, string name) : base(name)
		{
			this.Robot = robot;
			this.PhysicalProvider = physicalProvider;
			// Sum of the tallest tool's height above and below the electrical connector, fixed
			// from calibration at construction.
			toolVerticalDisplacementAfterLowering = ReadOnlyCalibration.StorageBays.TallestToolHeightAboveElectricalConnector + ReadOnlyCalibration.StorageBays.TallestToolHeightBelowElectricalConnector;
		}
		/// <summary>
		/// The path depends on the model series. Series400 and the Series200 variants take one move
		/// to a point raised by the approach distance. Series500 routes by bay number, and
		/// QuaviDexBasic and unlisted models do not move at all.
		/// </summary>
		protected void MoveAboveStorageBay(StorageBay bay, RobotPartArm arm)
		{
			// Target for the simple path: the bay's own X and Y, lifted by the calibrated approach
			// distance in Z.
			Point3d raised = new Point3d(bay.Position.XYZ.X, bay.Position.XYZ.Y,
				bay.Position.XYZ.Z + ReadOnlyCalibration.StorageBays.AmbientToolApproachDepartVerticalDistance);
			// The bay's U, V, W orientation carried in a Point3d and passed to MoveInLocal beside
			// the target.
			var centerPoint = new Point3d(bay.Position.UVW.U, bay.Position.UVW.V, bay.Position.UVW.W);

			switch (this.PhysicalProvider.ModelSeries)
			{
				default:
					break;

				case ModelSeries.Series400:
                case ModelSeries.Series200:
                case ModelSeries.Series200ClickWell:
					// These series pass the arm; the Series500 calls below omit it.
					if (!this.Robot.MoveInLocal(raised, centerPoint, 1, default, default, default, default, arm))
						throw new RobotException("Failed To Move to Storage Bay Position");
					break;

				case ModelSeries.Series500:

					// Bays 0 and 1 need no detour and take the same single raised move.
					if (bay.Number >= 0 && bay.Number <= 1)
					{
						if (!this.Robot.MoveInLocal(raised, centerPoint, 1))
							throw new RobotException("Failed To Move to Storage Bay Position");
					}
					else if (bay.Number >= 2 && bay.Number <= 4 || bay.Number >= 7 && bay.Number <= 9)
					{
						// The first bay 5 or 6 in the list gives the Y at which the detour joins
						// the island centerline; if neither exists the move aborts.
						StorageBay nearBay = this.PhysicalProvider.StorageBays.FirstOrDefault(x => x.Number == 5 || x.Number == 6);
						if (nearBay == null)
						{
							throw new RobotException("Unable to calculate layout");
						}

						// Safety height is read once so both centerline moves stay at the same Z.
						SixAxisPoint raisedSafety = Robot.GetSafety(1);

						// Example: with island center X 300, near-bay Y 50, safety Z 400 and
						// target bay Y 200, the robot goes to (300, 50, 400) in the bay's
						// orientation, then along the centerline to (300, 200, 400).
						Point3d firstMove = new Point3d(this.PhysicalProvider.StorageBayIsland.Center.X, nearBay.Position.XYZ.Y, raisedSafety.XYZ.Z);
						//Move to correct X Position
						if (!this.Robot.LinearMoveInLocal(new SixAxisPoint(firstMove, bay.Position.UVW), 1))
						{
							throw new RobotException(string.Format("Failed To Move to X Center of Storage Island for Storage Bay {0}", bay.Number));
						}

						Point3d secondMove = new Point3d(this.PhysicalProvider.StorageBayIsland.Center.X, bay.Position.XYZ.Y, raisedSafety.XYZ.Z);
						//Move to correct Y Position
						if (!this.Robot.LinearMoveInLocal(secondMove, 1))
						{
							throw new RobotException(string.Format("Failed To Move to Y Position for Storage Bay {0}", bay.Number));
						}

						// A null current tool leaves this comparison false, so such runs fall
						// through to the standard raised move.
						if (
							Robot.Robot.CurrentTool(false)?.ToolType == ToolType.AmbientPipette8Channel
						)
						{
							if (bay.Number == 3 || bay.Number == 4)
							{
								// For bay 3 the offsets are X -70 and Z -160. From the second
								// centerline point the tool shifts 70 down in X, drops 160 in Z,
								// then moves to the bay's X. It ends at the bay's X and Y, 160
								// below safety height, not at the raised point.
								var pipetteOffsets = this.GetPipetteOffset(ToolType.AmbientPipette8Channel, bay.Number);
								var pipettePositionXoffsetCommandValue = pipetteOffsets.Item1;
								var pipettePositionzOffsetCommandValue = pipetteOffsets.Item2;

								#region Pipette adjustment
								SixAxisPoint pipetteAdjustmentMove1 = new SixAxisPoint(secondMove.X, secondMove.Y, secondMove.Z, bay.Position.UVW.U, bay.Position.UVW.V, bay.Position.UVW.W);
								pipetteAdjustmentMove1.XYZ.X += pipettePositionXoffsetCommandValue;

								if (!Robot.MoveToPointContinuousPath(pipetteAdjustmentMove1, 1))
								{
									throw new RobotException("Failed to move the first position to adjust the pipette position for 200, 300, 400(1)");
								}

								SixAxisPoint pipetteAdjustmentMove2 = new SixAxisPoint(pipetteAdjustmentMove1);
								pipetteAdjustmentMove2.XYZ.Z += pipettePositionzOffsetCommandValue;

								if (!Robot.MoveToPointContinuousPath(pipetteAdjustmentMove2, 1))
								{
									throw new RobotException("Failed to move the second position to adjust the pipette position for 200, 300, 400");
								}

								SixAxisPoint pipetteAdjustmentMove3 = new SixAxisPoint(pipetteAdjustmentMove2);
								pipetteAdjustmentMove3.XYZ.X = bay.Position.XYZ.X;

								if (!Robot.MoveToPointContinuousPath(pipetteAdjustmentMove3, 1))
								{
									throw new RobotException("Failed to move the third position to adjust the pipette position for 200, 300, 400(2)");
								}
								// Returning here skips the raised MoveInLocal below, so the
								// pipette stays at the adjusted height.
								return;
							}
								#endregion
						}

						// Other bays in these rows, and bays 3 and 4 without the 8-channel
						// pipette, end with the standard raised move.
						if (!this.Robot.MoveInLocal(raised, centerPoint, 1))
							throw new RobotException("Failed To Move to Storage Bay Position");
					}
					else if(bay.Number == 5 || bay.Number == 6)
					{
						//Temporarily increase PowerHigh to its maximum when executing this orchestration
						bool originalPowerHigh = Robot.PowerHigh;
						// The finally block restores the saved PowerHigh even when a move in this
						// route throws.
						try
						{
							Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
							//Pull away From Bays
							var safety = Robot.GetSafety(1);
							// Bay 2 or 9, whichever the list holds first, gives the Y of the row
							// the route starts above; neither present aborts.
							StorageBay targetBay = this.PhysicalProvider.StorageBays.FirstOrDefault(x => x.Number == 2 || x.Number == 9);

							if (targetBay == null)
							{
								throw new RobotException("Unable to calculate layout");
							}

							Point3d firstMove = new Point3d(this.PhysicalProvider.StorageBayIsland.Center.X, targetBay.Position.XYZ.Y, safety.XYZ.Z);
							//Move above third row of storage bay
							if (!this.Robot.LinearMoveInLocal(firstMove, 1))
							{
								throw new RobotException(string.Format("Failed To Move to X Center of Storage Island for Storage Bay {0}", bay.Number));
							}
							Point3d secondMove = new Point3d(this.PhysicalProvider.StorageBayIsland.Center.X, bay.Position.XYZ.Y, safety.XYZ.Z);

							//Move to correct Y Position
							if (!this.Robot.LinearMoveInLocal(secondMove, 1))
							{
								throw new RobotException(string.Format("Failed To Move to Y Position for Storage Bay {0}", bay.Number));
							}

							// Clearance level over the island top: tallest tool height below the
							// connector plus 2. The route then descends through 0.85, 0.7 and 0.5
							// of that margin. Example: island top Z 100 and tallest-below 38 give
							// a margin of 40. The Z levels are then 140, 134, 128 and 120, while
							// the X offset from the bay shrinks 60, 60, 25, 25, 1, 1 and then 0.
							float minimumSafetyForStorageRack = this.PhysicalProvider.StorageBayIsland.Max.Z + ReadOnlyCalibration.StorageBays.TallestToolHeightBelowElectricalConnector + 2;

							//Move to Z safety level above the storage rack
							Point3d thirdMove = new Point3d(this.PhysicalProvider.StorageBayIsland.Center.X, bay.Position.XYZ.Y, minimumSafetyForStorageRack);
							// First move at clearance height on the bay's row, and the first in
							// this route to take the bay's orientation.
							if (!this.Robot.LinearMoveInLocal(new SixAxisPoint(thirdMove, bay.Position.UVW), 1))
							{
								throw new RobotException(string.Format("Failed To Move away from Bioshelf for Storage Bay {0}", bay.Number));
							}

							float distAway;
							distAway = 60f;
							// Only the X component of the outside vector is used, scaled by the
							// step distance; Y stays on the bay's row. The vector is read directly
							// here, without the null check in getBayOutsideVector.
							Point3d fourthMove = new Point3d(bay.Position.XYZ.X + bay.DistanceOutsideVector.X * distAway, bay.Position.XYZ.Y, minimumSafetyForStorageRack);

							//Move away from bays
							if (!this.Robot.LinearMoveInLocal(fourthMove, 1))
							{
								throw new RobotException(string.Format("Failed To Move away from First bay for Storage Bay {0}", bay.Number));
							}

							float MaxBayZ = this.PhysicalProvider.StorageBayIsland.Max.Z + (ReadOnlyCalibration.StorageBays.TallestToolHeightBelowElectricalConnector + 2) * .85f;
							//Move Down toward row 2
							Point3d fifthMove = new Point3d(bay.Position.XYZ.X + bay.DistanceOutsideVector.X * distAway, bay.Position.XYZ.Y, MaxBayZ);
							if (!Robot.LinearMoveInLocal(fifthMove, 1))
							{
								throw new RobotException(string.Format("Failed To Move towards second bay for Storage Bay {0}", bay.Number));
							}
							//Move towards bays from upper row
							distAway = 25f;
							// Closes in to offset 25 at the same height before dropping to the
							// next level.
							fifthMove = new Point3d(bay.Position.XYZ.X + bay.DistanceOutsideVector.X * distAway, bay.Position.XYZ.Y, MaxBayZ);
							if (!Robot.LinearMoveInLocal(fifthMove, 1))
							{
								throw new RobotException(string.Format("Failed To Move towards second bay for Storage Bay {0}", bay.Number));
							}

							//Move down to row 3
							var bayRowZ = this.PhysicalProvider.StorageBayIsland.Max.Z + (ReadOnlyCalibration.StorageBays.TallestToolHeightBelowElectricalConnector + 2) * .7f;
							Point3d sixthMove = new Point3d(bay.Position.XYZ.X + bay.DistanceOutsideVector.X * distAway, bay.Position.XYZ.Y, bayRowZ);
							if (!this.Robot.LinearMoveInLocal(sixthMove, 1))
							{
								throw new RobotException(string.Format("Failed To Move towards lower bays for Storage Bay {0}", bay.Number));
							}

							//Move towards bays from 3rd row
							distAway = 1f;

							Point3d securityDetachPointMove = new Point3d(bay.Position.XYZ.X + bay.DistanceOutsideVector.X * distAway, bay.Position.XYZ.Y, bayRowZ);
							if (!Robot.LinearMoveInLocal(securityDetachPointMove, 1))
							{
								throw new RobotException(string.Format("Failed To Move towards second bay for Storage Bay {0}", bay.Number));
							}

							//Move Down
							var lastSafetyPoint = this.PhysicalProvider.StorageBayIsland.Max.Z + (ReadOnlyCalibration.StorageBays.TallestToolHeightBelowElectricalConnector + 2) * .5f;
							Point3d seventhMove = new Point3d(bay.Position.XYZ.X + bay.DistanceOutsideVector.X * distAway, bay.Position.XYZ.Y, lastSafetyPoint);
							if (!this.Robot.LinearMoveInLocal(seventhMove, 1))
							{
								throw new RobotException(string.Format("Failed To Move down towards Storage Bay {0}", bay.Number));
							}

							//Move to point above rack
							Point3d eigthMove = new Point3d(bay.Position.XYZ) { Z = lastSafetyPoint };

							if (!this.Robot.LinearMoveInLocal(eigthMove, 1))
							{
								throw new RobotException(string.Format("Failed To Move above Storage Bay {0}", bay.Number));
							}


						}
						finally
						{
							// Restored before the final six-axis move into bay.Position, so that
							// last step runs at the saved setting.
							Robot.PowerHigh = originalPowerHigh;
						}

						//Move directly to bay
						if (!this.Robot.LinearMoveInLocal(bay.Position, 1))
						{
							throw new RobotException(string.Format("Failed To Move above Storage Bay {0}", bay.Number));
						}

					}
					else
					{
						//bay selected is not supported in storage rack mapping
						throw new RobotException(string.Format("Invalid Storage Bay selected {0}", bay.Number));
					}
					break;

				case ModelSeries.QuaviDexBasic:
					break;
			}
		}

		/// <summary>
		/// Returns the (X, Z) offsets for the 8-channel pipette at bays 3 and 4; any other bay
		/// throws NotSupportedException. The tool argument appears only in that message.
		/// </summary>
		private (float, float) GetPipetteOffset(ToolType toolSelected, int bayNumber)
		{
			float toolPositionXOffset;
			float toolPositionZOffset;

			if (bayNumber == 3)
			{
				toolPositionXOffset = -70f;
				toolPositionZOffset = -160f;
			}
			else if (bayNumber == 4)
			{
				toolPositionXOffset = -50f;
				toolPositionZOffset = -160f;
			}
			else
			{
				throw new NotSupportedException($"Invalid ToolSelected/BayNumber selected when trying to move above the storage bay, toolSelected: {toolSelected}" + $", bayNumber: {bayNumber}");
			}

			return (toolPositionXOffset, toolPositionZOffset);
		}

		/// <summary>
		/// Scales the bay's outside vector by the calibrated outside distance; a bay with no vector
		/// throws ArgumentNullException.
		/// </summary>
		private Point3d getBayOutsideVector(StorageBay bay)
		{
			if (bay.DistanceOutsideVector == null)
			{
				throw new ArgumentNullException($"Storage bay [{bay.Number}] has null outside vector.");
			}
			return bay.DistanceOutsideVector * ReadOnlyCalibration.StorageBays.DistanceOutside;
		}

		/// <summary>
		/// Gets the position to which the robot needs to move before moving into a storage bay.
		/// </summary>
		protected Point3d GetOutsideStorageBayPosition(StorageBay bay, RobotPartArm arm)
		{
			var outside = getBayOutsideVector(bay);

			// Example: bay at (100, 50, 20), vector (1, 0, 0), outside distance 30 and approach
			// distance 15 give (130, 50, 35).
			Point3d position = bay.Position.XYZ + outside;
			position.Z += (float)ReadOnlyCalibration.StorageBays.AmbientToolApproachDepartVerticalDistance;
			return position;
		}

		/// <summary>
		/// Takes the tool out of a bay to a point clear of the rack, choosing the route by model
		/// series as MoveAboveStorageBay does. Here unlisted series, QuaviDexBasic included, throw
		/// NotSupportedException instead of doing nothing.
		/// </summary>
		protected void MoveOutsideStorageBay(StorageBay bay, RobotPartArm arm)
		{
			Point3d OutsidePosition = this.GetOutsideStorageBayPosition(bay, arm);
			float DistAway, minimumSafetyForStorageRack;
			Point3d fifthMove;
			// Safety point captured once at entry; its Z and orientation are reused by every
			// Series500 branch and the shared closing moves.
			SixAxisPoint safety = this.Robot.GetSafety(1);

			switch (this.PhysicalProvider.ModelSeries)
			{
				case ModelSeries.Series200:
                case ModelSeries.Series200ClickWell:
					// Series200 variants keep the bay orientation, while Series400 moves to the
					// outside point by position only.
					if (!this.Robot.LinearMoveInLocal(new SixAxisPoint(OutsidePosition, bay.Position.UVW), 1, arm))
						throw new RobotException(string.Format("Failed To Move Outside Storage Bay {0}", bay.Number));
					break;

				case ModelSeries.Series400:
					if (!this.Robot.LinearMoveInLocal(OutsidePosition, 1, arm))
						throw new RobotException(string.Format("Failed To Move Outside Storage Bay {0}", bay.Number));
					break;

				case ModelSeries.Series500:
					if (bay.Number >= 0 && bay.Number <= 1)
					{
						// Bays 0 and 1 leave at safety height with the safety orientation instead
						// of the raised approach height.
						OutsidePosition.Z = safety.XYZ.Z;
						if (!this.Robot.LinearMoveInLocal(new SixAxisPoint(OutsidePosition, safety.UVW), 1, arm))
							throw new RobotException(string.Format("Failed To Move Outside Storage Bay {0}", bay.Number));
					}
					else if (bay.Number >= 2 && bay.Number <= 4 || bay.Number >= 7 && bay.Number <= 9)
					{
						// Target of the last move in this branch: island center X on the bay's own
						// row, at safety Z.
						Point3d firstMove = new Point3d(this.PhysicalProvider.StorageBayIsland.Center.X, bay.Position.XYZ.Y, safety.XYZ.Z);
						if ((bay.Number == 3 || bay.Number == 4))
						{
							var tool = Robot.Robot.CurrentTool(false);
							var position = Robot.GetFullPositionAsSixAxisPoint(1);
							if (tool?.ToolType == ToolType.AmbientPipette8Channel)
							{
								// For bay 3: drop to safety Z -160 at the bay's X and Y, shift to
								// center X -70, then rise to safety Z with MoveToPoint rather than
								// a continuous-path move.
								var pipetteOffsets = this.GetPipetteOffset(ToolType.AmbientPipette8Channel, bay.Number);
								var pipettePositionXoffsetCommandValue = pipetteOffsets.Item1;
								var pipettePositionzOffsetCommandValue = pipetteOffsets.Item2;

								#region Pipette adjustment
								SixAxisPoint pipetteAdjustmentMove1 = new SixAxisPoint(bay.Position);
								pipetteAdjustmentMove1.XYZ.Z = safety.XYZ.Z + pipettePositionzOffsetCommandValue;

								if (!Robot.MoveToPointContinuousPath(pipetteAdjustmentMove1, 1))
								{
									throw new RobotException("Failed to move the first position to adjust the pipette position");
								}

								SixAxisPoint pipetteAdjustmentMove2 = new SixAxisPoint(pipetteAdjustmentMove1);
								pipetteAdjustmentMove2.XYZ.X = firstMove.X + pipettePositionXoffsetCommandValue;

								if (!Robot.MoveToPointContinuousPath(pipetteAdjustmentMove2, 1))
								{
									throw new RobotException("Failed to move the second position to adjust the pipette position for 200, 300, 400");
								}

								SixAxisPoint pipetteAdjustmentMove3 = new SixAxisPoint(pipetteAdjustmentMove2);
								pipetteAdjustmentMove3.XYZ.Z = safety.XYZ.Z;

								if (!Robot.MoveToPoint(pipetteAdjustmentMove3, 1))
								{
									throw new RobotException("Failed to move the first position to adjust the pipette position for 200, 300, 400(1)");
								}
							}
							#endregion
						}

						// Full clearance margin above the island top. The climb below runs only
						// when the current Z is under it, and goes straight up over the bay's X
						// and Y.
						minimumSafetyForStorageRack = this.PhysicalProvider.StorageBayIsland.Max.Z + ReadOnlyCalibration.StorageBays.TallestToolHeightBelowElectricalConnector + 2;

						//Prevent collision regardless of current position
						if (Robot.Position.Z < minimumSafetyForStorageRack)
						{
							Point3d thirdMove = new Point3d(bay.Position.XYZ.X, bay.Position.XYZ.Y, minimumSafetyForStorageRack);
							if (!this.Robot.LinearMoveInLocal(thirdMove, 1, arm))
							{
								throw new RobotException(string.Format("Failed To Move to Z Safety Level for Storage Bay {0}", bay.Number));
							}
						}
						//Move to correct X Position
						if (!this.Robot.LinearMoveInLocal(firstMove, 1))
						{
							throw new RobotException(string.Format("Failed To Move to X Center of Storage Island for Storage Bay {0}", bay.Number));
						}
					}
					else if (bay.Number == 5 || bay.Number == 6)
					{

						//Temporarily increase PowerHigh to its maximum when executing this orchestration
						bool originalPowerHigh = Robot.PowerHigh;
						// PowerHigh is raised for the steps below, and the saved value is restored
						// in finally, also when a move throws.
						try
						{
							Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();

							// Mirrors the approach in reverse: 0.5 margin at offset 1, 0.7 out to
							// 25, 0.85 out to 60, then the full margin and over to the island
							// center X. Each climb runs only when the current Z is below its
							// level, while the outward steps always use that level's Z. With the
							// earlier margin of 40 over top Z 100, the levels are 120, 128, 134
							// and 140.
							minimumSafetyForStorageRack = this.PhysicalProvider.StorageBayIsland.Max.Z + (ReadOnlyCalibration.StorageBays.TallestToolHeightBelowElectricalConnector + 2) * .5f;

							//Prevent collision regardless of current position
							if (Robot.Position.Z < minimumSafetyForStorageRack)
							{
								Point3d firstMove = new Point3d(bay.Position.XYZ.X, bay.Position.XYZ.Y, minimumSafetyForStorageRack);
								if (!this.Robot.LinearMoveInLocal(firstMove, 1, arm))
								{
									throw new RobotException(string.Format("Failed To Move to Z Safety Level for Storage Bay {0}", bay.Number));
								}
							}

							//Move away from bays
							DistAway = 1;
							Point3d secondMove = new Point3d(bay.Position.XYZ.X + bay.DistanceOutsideVector.X * DistAway, bay.Position.XYZ.Y, minimumSafetyForStorageRack);
							if (!this.Robot.LinearMoveInLocal(secondMove, 1, arm))
							{
								throw new RobotException(string.Format("Failed To Move away from First bay for Storage Bay {0}", bay.Number));
							}

							//Move towards bays
							var MaxBayZ = this.PhysicalProvider.StorageBayIsland.Max.Z + (ReadOnlyCalibration.StorageBays.TallestToolHeightBelowElectricalConnector + 2) * .7f;
							Point3d thirdMove = new Point3d(bay.Position.XYZ.X + bay.DistanceOutsideVector.X * DistAway, bay.Position.XYZ.Y, MaxBayZ);

							if (Robot.Position.Z < MaxBayZ)
							{
								if (!this.Robot.LinearMoveInLocal(thirdMove, 1, arm))
								{
									throw new RobotException(string.Format("Failed To Move Towards second bay for Storage Bay {0}", bay.Number));
								}
							}

							//Move towards beneath bioshelf
							DistAway = 25;
							Point3d fourthMove = new Point3d(bay.Position.XYZ.X + bay.DistanceOutsideVector.X * DistAway, bay.Position.XYZ.Y, MaxBayZ);

							if (!this.Robot.LinearMoveInLocal(fourthMove, 1, arm))
							{
								throw new RobotException(string.Format("Failed To Move towards second bay for Storage Bay {0}", bay.Number));
							}

							var minimumBayZ = this.PhysicalProvider.StorageBayIsland.Max.Z + (ReadOnlyCalibration.StorageBays.TallestToolHeightBelowElectricalConnector + 2) * .85f;

							//Prevent collision from below
							if (Robot.Position.Z < minimumBayZ)
							{
								fifthMove = new Point3d(bay.Position.XYZ.X + bay.DistanceOutsideVector.X * DistAway, bay.Position.XYZ.Y, minimumBayZ);
								if (!this.Robot.LinearMoveInLocal(fifthMove, 1, arm))
								{
									throw new RobotException(string.Format("Failed To Move above Storage Bay {0}", bay.Number));
								}
							}

							//Move away from bays
							DistAway = 60;
							Point3d sixthMove = new Point3d(bay.Position.XYZ.X + bay.DistanceOutsideVector.X * DistAway, bay.Position.XYZ.Y, minimumBayZ);

							if (!this.Robot.LinearMoveInLocal(sixthMove, 1, arm))
							{
								throw new RobotException(string.Format("Failed To Move Towards second bay for Storage Bay {0}", bay.Number));
							}

							var minimumSafetyForBayFive = this.PhysicalProvider.StorageBayIsland.Max.Z + ReadOnlyCalibration.StorageBays.TallestToolHeightBelowElectricalConnector + 2;
							if (Robot.Position.Z < minimumSafetyForBayFive)
							{
								fifthMove = new Point3d(bay.Position.XYZ.X + bay.DistanceOutsideVector.X * DistAway, bay.Position.XYZ.Y, minimumSafetyForBayFive);
								if (!this.Robot.LinearMoveInLocal(fifthMove, 1, arm))
								{
									throw new RobotException(string.Format("Failed To Move to Z Safety Level for Storage Bay {0}", bay.Number));
								}

							}

							Point3d finalPosition = new Point3d(PhysicalProvider.StorageBayIsland.Center.X, bay.Position.XYZ.Y, minimumSafetyForBayFive);
							//Move to correct X Position
							if (!this.Robot.LinearMoveInLocal(finalPosition, 1, arm))
							{
								throw new RobotException(string.Format("Failed To Move to X Center of Storage Island for Storage Bay {0}", bay.Number));
							}
						}
						finally
						{
							Robot.PowerHigh = originalPowerHigh;
						}
					}
					else
					{
						//bay selected is not supported in storage rack mapping
						throw new RobotException(string.Format("Invalid Storage Bay selected {0}", bay.Number));
					}

					// Bays 2 to 9 reaching here, from both the centerline and the 5/6 routes, end
					// the same way. They run along the centerline to the row of bay 5 or 6 at
					// safety Z, then out to that bay's outside position at safety Z with the
					// safety orientation.
					if (bay.Number >= 2 && bay.Number <= 9)
					{
						StorageBay nearBay = this.PhysicalProvider.StorageBays.FirstOrDefault(x => x.Number == 5 || x.Number == 6);
						if (nearBay == null)
						{
							throw new RobotException("Unable to calculate layout");
						}

						Point3d finalYCenterMove = new Point3d(PhysicalProvider.StorageBayIsland.Center.X, nearBay.Position.XYZ.Y, safety.XYZ.Z);

						if (!this.Robot.LinearMoveInLocal(finalYCenterMove, 1, arm))
						{
							throw new RobotException(string.Format("Failed To Move to X Center of Storage Island for Storage Bay {0}", bay.Number));
						}

						var nearBayOutside = this.getBayOutsideVector(nearBay);
						var nearBayOutsidePosition = nearBay.Position.XYZ + nearBayOutside;
						// Outside point of the neighbour bay, flattened to safety height; it goes
						// through getBayOutsideVector and its null check.
						nearBayOutsidePosition.Z = safety.XYZ.Z;
						//Move to correct X Position
						if (!this.Robot.LinearMoveInLocal(new SixAxisPoint(nearBayOutsidePosition, safety.UVW), 1))
						{
							throw new RobotException(string.Format("Failed To Move to X Center of Storage Island for Storage Bay {0}", bay.Number));
						}
					}

					break;

				default:
					throw new NotSupportedException(string.Format("Ungestured Model Series [{0}]", this.PhysicalProvider.ModelSeries));
			}
		}

		/// <summary>
		/// Same outside point as GetOutsideStorageBayPosition, returned with the bay's orientation
		/// as a Point3d for callers that pass both to the robot.
		/// </summary>
		protected (Point3d outsideStorageBayWithZHeightPoint, Point3d orientation) GetOutsideStorageBayWithOrientationPoint(StorageBay bay)
		{
			var outside = this.getBayOutsideVector(bay);
			Point3d position = bay.Position.XYZ + outside;
			position.Z += (float)ReadOnlyCalibration.StorageBays.AmbientToolApproachDepartVerticalDistance;

			Point3d orientation = new Point3d(bay.Position.UVW.U, bay.Position.UVW.V, bay.Position.UVW.W);
			return (position, orientation);
		}

		/// <summary>
		/// Sends the robot to that position and orientation through GoInLocal with the given arm,
		/// throwing RobotException on failure.
		/// </summary>
		protected void GoOutsideStorageBayWithOrientation(StorageBay bay, RobotPartArm arm)
		{
			var (po, most) = this.GetOutsideStorageBayWithOrientationPoint(bay);
			if (!this.Robot.GoInLocal(po, most, 1, default, default, default, default, arm))
			{
				throw new RobotException("Failed to go outside bays with Orientation");
			}
		}

		/// <summary>
		/// Reaches the same outside point and orientation through MoveInLocal, with no arm
		/// argument.
		/// </summary>
		protected void MoveOutsideStorageBayWithOrientation(StorageBay bay)
		{
			var outside = this.getBayOutsideVector(bay);
			Point3d position = bay.Position.XYZ + outside;
			position.Z += (float)ReadOnlyCalibration.StorageBays.AmbientToolApproachDepartVerticalDistance;

			Point3d centerPoint = new Point3d(bay.Position.UVW.U, bay.Position.UVW.V, bay.Position.UVW.W);

			if (!this.Robot.MoveInLocal(position, centerPoint, 1))
				throw new RobotException("Failed To Move Outside Storage Bay");
		}

		/// <summary>
		/// The model series here comes from the default calibration rather than the physical
		/// provider, and any series other than 400 answers true. On Series400, the current tool,
		/// queried with true, answers false for the four listed types. Any other tool, or none,
		/// answers true.
		/// </summary>
		protected bool ShouldRunMoveToSafetyInStorageBayRollback(int bayNumber)
		{
			if (ReadOnlyCalibration.Default.ModelSeries != ModelSeries.Series400)
			{
				return true;
			}

			var tool = PhysicalProvider.Robot.CurrentTool(true);
			var toolType = tool?.ToolType;
			if (toolType == ToolType.AmbientLargeCapacity ||
				toolType == ToolType.AmbientMechanicalDispense ||
				toolType == ToolType.AmbientViproHead500 ||
				toolType == ToolType.MechanicalPickAndPlace)
			{
				Log.Info($"Skipping moving to safety in the rollback to storage bay #{bayNumber}");
				// The step description shows the bay number plus one, so bay 3 appears as #4,
				// while the log line shows 3.
				this.Robot.StepDescription = $"Skipping moving to safety in the rollback to storage bay #{bayNumber + 1}";
				return false;
			}
			return true;
		}
	}
}
