/*
 * Builds orchestration tokens, which wrap chains of robot steps, for simple hardware actions and,
 * above all, for returning the robot home from wherever it is now. Most factory methods just wrap
 * one new orchestration in a token. CreateMoveHomeOrchestration switches on the model series and
 * reads the live arm, position, imager, incubator or microscope state to choose an escape path.
 * The private helpers build those paths as chains: each later step is passed to Add on the step
 * before it, and the first step is returned as the root. doFinalMoveToSafetyPosition decides
 * whether the final homing steps are included or an empty Orchestration is returned.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.BioStorageBotController;
using BioAssemblyBot.Core.GantryController;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.ImagerController;
using BioAssemblyBot.Core.IncubatorController;
using BioAssemblyBot.Core.Microcontroller;
using BioAssemblyBot.Core.MicroscopeController;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Interfaces;
using BioAssemblyBot.Core.Orchestration.Movement;
using BioAssemblyBot.Core.Orchestration.Movement.Speed;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Pipette;
using BioAssemblyBot.Core.Pressure;
using BioAssemblyBot.Core.SingleCell;
using BioAssemblyBot.Core.SingleCellStageProvider;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BioAssemblyBot.Core.Orchestration
{
	public sealed partial class OrchestrationFactory
	{
		/// <summary>
		/// Class logger; the layout B left-side path logs here before it throws on a wrong arm.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Wraps a toggle of simulated single-cell hardware for both providers in a token; the
		/// factory methods down to CreateJointBrakeOrchestration follow this same wrap-and-return
		/// pattern.
		/// </summary>
		public static OrchestratalToken CreateToggleSimulateSingleCellHardwareOrchestration(ISingleCellProvider singleCell, ISingleCellStageProvider singleCellStage)
		{
			OrchestratalToken token = new OrchestratalToken(new SingleCell.ToggleSimulateSingleCellHardwareOrchestration(singleCell, singleCellStage));
			return token;
		}

		public static OrchestratalToken CreateToggleLightOrchestration(IMicrocontroller microcontroller, IGpioManager io, IPhysicalProvider physicalProvider)
		{
			var token = new OrchestratalToken(new Lights.ToggleLightOrchestration(microcontroller, io, physicalProvider));
			return token;
		}

		public static OrchestratalToken CreateHepaFanOrchestration(IRobotProvider robotProvider)
		{
			OrchestratalToken token = new OrchestratalToken(new HepaFan.HepaFanOrchestration(robotProvider));
			return token;
		}

		/// <summary>
		/// The air line settings list is handed to the orchestration as given, with no copying or
		/// checks here.
		/// </summary>
		public static OrchestratalToken CreateSetAirPressureOrchestration(IEventSender eventSender, List<BioAssemblyBot.Core.Pressure.AirLineSetting> airLineSettings)
		{
			OrchestratalToken token = new OrchestratalToken(new Calibration.SetAirPressureOrchestration(eventSender, airLineSettings));
			return token;
		}

		public static OrchestratalToken CreateGetAirPressureOrchestration()
		{
			OrchestratalToken token = new OrchestratalToken(new Calibration.GetAirPressureOrchestration());
			return token;
		}

		public static OrchestratalToken CreateSetAirLineOrchestration(IPhysicalProvider physicalProvider, IRobotProvider robot, IEventSender eventSender, List<BioAssemblyBot.Core.Pressure.AirLineSetting> airLineSettings)
		{
			OrchestratalToken token = new OrchestratalToken(new AirLines.SetAirLineOrchestration(physicalProvider, robot, eventSender, airLineSettings));
			return token;
		}

		/// <summary>
		/// jointIndex and status are passed through unchecked; SetJointBrakeOrchestration receives
		/// them as they are.
		/// </summary>
		public static OrchestratalToken CreateJointBrakeOrchestration(IRobotProvider robot, IEventSender eventSender, int jointIndex, bool status)
		{
			OrchestratalToken token = new OrchestratalToken(new Brakes.SetJointBrakeOrchestration(robot, eventSender, jointIndex, status));
			return token;
		}

		/// <remarks>
		/// Callers also name skipInitialZHomeCheck, homeTools, isLeftExtended, canMoveToTopPosition,
		/// forceCloseGripper, forceOpenGripper, forceRetractXAxis and keepStorageBayCarrierOpen. What
		/// they should change is not known: they are accepted and have no effect.
		/// </remarks>
		public static OrchestratalToken CreateMoveHomeOrchestration(IRobotProvider robot, IEventSender eventSender, IPhysicalProvider physicalProvider, IBioStorageBotController bioStorageBotController, IGantryController gantryController, IImagerController imagerController, IIncubatorController incubatorController, IMicroscopeController microscopeController, IPipetteController pipette8ChannelController, bool pointToPointAllowed = true, bool zMovementAlwaysFirst = true, bool? leftSide = null, bool requirePrepareToMove = true, bool doFinalMoveToSafetyPosition = true,
			bool skipInitialZHomeCheck = false, bool homeTools = false, bool? isLeftExtended = null, bool canMoveToTopPosition = false, bool forceCloseGripper = false, bool forceOpenGripper = false, bool forceRetractXAxis = false, bool keepStorageBayCarrierOpen = false)
		{
			// Each series has its own homing rules; a series not listed here reaches the default
			// case and throws NotSupportedException.
			switch (physicalProvider.ModelSeries)
			{
				case ModelSeries.Series200:
					// An explicit leftSide choice overrides the position test: true homes
					// directly, false moves to the right-side safety position.
					if (leftSide != null)
					{
						if (leftSide == true)
						{
							return new OrchestratalToken(new Movement.MoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, pointToPointAllowed, zMovementAlwaysFirst));
						}
						else
						{
							return new OrchestratalToken(new Orchestration.Movement._200.MoveToSafetyRightSide200Orchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, requirePrepareToMove, doFinalMoveToSafetyPosition));
						}
					}
					else
					{
						// With no side given, the side comes from the current X. Example: with
						// LeftExteriorX at 400, a robot at X 400 or more takes the right-side path
						// and one at X 399 homes directly.
						if (robot.Position.X >= physicalProvider.VisionTipDetector.LeftExteriorX)
						{
							return new OrchestratalToken(new Orchestration.Movement._200.MoveToSafetyRightSide200Orchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, requirePrepareToMove, doFinalMoveToSafetyPosition));
						}
						else
						{
							return new OrchestratalToken(new Movement.MoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, pointToPointAllowed, zMovementAlwaysFirst));
						}
					}
				case ModelSeries.Series200ClickWell:
					// On this series the arm configuration decides the path: a Righty arm can home
					// directly, while a Lefty arm must first escape and flip.
					CALBETOR.Core.Geometry.SixAxisPoint currentPositionSixAxis = robot.GetFullPositionAsSixAxisPoint(1);

					switch (currentPositionSixAxis.Arm)
					{
						case CALBETOR.Core.Geometry.RobotPartArm.Righty:
							{
								// With no final move wanted, a Righty arm needs no escape, so an
								// empty orchestration is returned.
								if (!doFinalMoveToSafetyPosition)
								{
									return new OrchestratalToken(new Orchestration.Components.Orchestration());
								}
								return new OrchestratalToken(new Movement.MoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, pointToPointAllowed, zMovementAlwaysFirst));
							}
						case CALBETOR.Core.Geometry.RobotPartArm.Lefty:
							{
								BioAssemblyBot.Core.Physical.StorageBay bayToWithdrawRobotFrontNozzle = null;

								// Only empty bays qualify, and the robot X must be at least
								// RightSafety minus the bay centre X. Example: RightSafety 500 and
								// bay centre 200 need robot X at least 300.
								var baysWithinTheMovementRangeOfTheRight = physicalProvider.StorageBays.Where(b => robot.Position.X >= (float)GantryCalibrationHelper.Microscope200ClickWell.RobotArm.RightSafety - b.BayPosition.CenterX && b.StoredLabWarePlate == null
								).ToList();

								if (baysWithinTheMovementRangeOfTheRight.Any())
								{
									// Of several qualifying bays, the one with the lowest Index is
									// used, so the choice is the same for the same bay layout.
									bayToWithdrawRobotFrontNozzle = baysWithinTheMovementRangeOfTheRight.OrderBy(b => b.Index).FirstOrDefault();
								}

								OrchestratalToken escapeOrchestration = null;
								if (bayToWithdrawRobotFrontNozzle != null)
								{
									var moveAwayOrchestration = new MoveAwayStorageBayOrchestration(robot, eventSender, physicalProvider, bayToWithdrawRobotFrontNozzle, RobotPartArm.Lefty);
									// Then builds the chain so the move to that bay's escape point
									// follows the withdrawal; the flip is added after it, and
									// homing is added after the flip.
									var orc = moveAwayOrchestration.Then(new Movement._200Clickwell.MoveToBaysEscapePointOrchestration(robot, eventSender, physicalProvider, bayToWithdrawRobotFrontNozzle));
									var switchOrc = CreateMoveToAndFlipArmOrchestration(robot, eventSender, physicalProvider, currentPositionSixAxis.Arm);
									// The flip is attached before the doFinalMoveToSafetyPosition
									// check, so even the early return below still includes the
									// withdrawal, the escape and the arm flip.
									orc.Add(switchOrc.Orchestration);
									if (!doFinalMoveToSafetyPosition)
									{
										// The token wraps the head of the chain, not its last
										// step, so it runs the whole chain from the withdrawal on.
										return new OrchestratalToken(moveAwayOrchestration);
									}
									var moveHomeOrchestration = new Movement.MoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, pointToPointAllowed, zMovementAlwaysFirst);
									switchOrc.Orchestration.Add(moveHomeOrchestration);
									escapeOrchestration = new OrchestratalToken(moveAwayOrchestration);
								}
								else
								{
									// With no usable bay, the robot flips its arm from where it
									// stands, with no withdrawal first.
									var switchOrc = CreateMoveToAndFlipArmOrchestration(robot, eventSender, physicalProvider, currentPositionSixAxis.Arm);
									if (!doFinalMoveToSafetyPosition)
									{
										return switchOrc;
									}
									var moveHomeOrchestration = new Movement.MoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, pointToPointAllowed, zMovementAlwaysFirst);
									switchOrc.Orchestration.Add(moveHomeOrchestration);
									escapeOrchestration = new OrchestratalToken(switchOrc.Orchestration);
								}

								return escapeOrchestration;
							}
					}

					// An arm that is neither Righty nor Lefty has no escape path on this series.
					throw new NotSupportedException($"The arm '{currentPositionSixAxis.Arm}' is not supported");
				case ModelSeries.SeriesQuaviDexLinkLayoutA:
					{
						// A null imager controller gives null here, so the imager branch is
						// skipped and only the crossover tests apply.
						var imagerRobotIsIn = imagerController?.GetImagerRobotIsIn();
						var currentPosition = robot.GetFullPositionAsSixAxisPoint(1);
						if (!string.IsNullOrEmpty(imagerRobotIsIn))
						{
							// Only a robot whose X is less than the imager cage entry point X is
							// taken to be inside the imager; otherwise the crossover tests below
							// decide.
							if (currentPosition.XYZ.X < imagerController.EntryPoint(imagerRobotIsIn, ToolType.MechanicalPickAndPlace, EntryPointType.Cage).XYZ.X)
							{
								var orchestration = CreateQuaviDexLinkLayoutMoveHomeFromImagerSpace(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, Compartment.Small, imagerRobotIsIn, pointToPointAllowed, zMovementAlwaysFirst);
								if (!doFinalMoveToSafetyPosition)
								{
									return new OrchestratalToken(new Orchestration.Components.Orchestration());
								}
								return new OrchestratalToken(orchestration);
							}
						}
						// The crossovers are tested in order, left then right. X below the left
						// crossover goes through both, X between them goes through the right one
						// only, and X past both homes directly.
						if (currentPosition.XYZ.X < gantryController.CrossoverPoint(Compartment.Small, ToolType.MechanicalPickAndPlace, CrossoverPointType.Left).XYZ.X)
						{
							var orchestration = CreateQuaviDexLinkLayoutMoveHomeOnLeftSide(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, Compartment.Small, pointToPointAllowed, zMovementAlwaysFirst);
							if (!doFinalMoveToSafetyPosition)
							{
								return new OrchestratalToken(new Orchestration.Components.Orchestration());
							}
							return new OrchestratalToken(orchestration);
						}
						if (currentPosition.XYZ.X < gantryController.CrossoverPoint(Compartment.Small, ToolType.MechanicalPickAndPlace, CrossoverPointType.Right).XYZ.X)
						{
							var orchestration = CreateQuaviDexLinkLayoutMoveHomeOnRightSide(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, Compartment.Small, pointToPointAllowed, zMovementAlwaysFirst);
							if (!doFinalMoveToSafetyPosition)
							{
								return new OrchestratalToken(new Orchestration.Components.Orchestration());
							}
							return new OrchestratalToken(orchestration);
						}
						if (!doFinalMoveToSafetyPosition)
						{
							return new OrchestratalToken(new Orchestration.Components.Orchestration());
						}
						return new OrchestratalToken(new Movement.MoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, pointToPointAllowed, zMovementAlwaysFirst));
					}
				case ModelSeries.SeriesQuaviDexLinkLayoutB:
					// PrepareToMove is called before the position is read, so the arm used below
					// comes from the prepared robot.
					robot.PrepareToMove();
					var layoutBPosition = robot.GetFullPositionAsSixAxisPoint(1);
					var arm = layoutBPosition.Arm;
					if (arm == CALBETOR.Core.Geometry.RobotPartArm.Lefty)
					{
						// A null incubator controller gives null here, which skips the incubator
						// branch.
						var incubatorRobotIsIn = incubatorController?.GetIncubatorRobotIsIn();
						// Assume Robot is in Incubator
						if (!string.IsNullOrEmpty(incubatorRobotIsIn))
						{
							var orchestration = CreateQuaviDexLinkLayoutBMoveHomeFromIncubatorSpace(robot, eventSender, incubatorController, incubatorRobotIsIn);
							if (!doFinalMoveToSafetyPosition)
							{
								return new OrchestratalToken(new Orchestration.Components.Orchestration());
							}
							return new OrchestratalToken(orchestration);
						}
						// Outside an incubator, a Lefty robot takes the same left-then-right chain
						// that the incubator path builds.
						var leftMoveHome = CreateQuaviDexLinkLayoutBMoveHomeOnLeftSide(robot, eventSender);
						var rightMoveHome = CreateQuaviDexLinkLayoutBMoveHomeOnRightSide(robot, eventSender);
						// The right-side steps are added after the left-side ones, so the robot
						// flips to Righty before it returns to safety.
						leftMoveHome.Add(rightMoveHome);
						if (!doFinalMoveToSafetyPosition)
						{
							return new OrchestratalToken(new Orchestration.Components.Orchestration());
						}
						return new OrchestratalToken(leftMoveHome);
					}
					else if (arm == CALBETOR.Core.Geometry.RobotPartArm.Righty)
					{
						var imagerRobotIsIn = imagerController?.GetImagerRobotIsIn();
						var microscopeRobotIsIn = microscopeController?.GetMicroscopeRobotIsIn();
						// Assume Robot is in Imager Space
						if (!string.IsNullOrEmpty(imagerRobotIsIn))
						{
							var orchestration = CreateQuaviDexLinkLayoutBMoveHomeFromImagerSpace(robot, eventSender, imagerController, imagerRobotIsIn);
							if (!doFinalMoveToSafetyPosition)
							{
								return new OrchestratalToken(new Orchestration.Components.Orchestration());
							}
							return new OrchestratalToken(orchestration);
						}
						// Assume Robot is in Microscope Space
						if (!string.IsNullOrEmpty(microscopeRobotIsIn))
						{
							var orchestration = CreateQuaviDexLinkLayoutBMoveHomeFromMicroscopeSpace(robot, eventSender, microscopeController, microscopeRobotIsIn);
							if (!doFinalMoveToSafetyPosition)
							{
								return new OrchestratalToken(new Orchestration.Components.Orchestration());
							}
							return new OrchestratalToken(orchestration);
						}
						// A Righty robot that is in neither the imager nor the microscope only
						// needs the right-side return to safety.
						var moveHome = CreateQuaviDexLinkLayoutBMoveHomeOnRightSideInAShelflessGantryArea(robot, eventSender);
						if (!doFinalMoveToSafetyPosition)
						{
							return new OrchestratalToken(new Orchestration.Components.Orchestration());
						}
						return new OrchestratalToken(moveHome);
					}
					// The message reads the arm from robot.Robot.Position, not from the
					// layoutBPosition read above.
					throw new NotSupportedException($"The arm '{robot.Robot.Position.Arm}' is not supported");
				case ModelSeries.Series400:
                    {
						// A null result means there is nothing to move away from; this is checked
						// below before it is used.
						var moveAwayFromNonPrimaryOrchestration = CreateReturnFromNonPrimaryStageSpaceOrchestration(robot, eventSender, physicalProvider);
						OrchestratalToken homeRobotToken = null;
						if (leftSide != null)
						{
							if (leftSide == true)
							{
								homeRobotToken = new OrchestratalToken(
									new Movement.MoveHomeOrchestration(
										robot,
										eventSender,
										physicalProvider,
										bioStorageBotController,
										gantryController,
										imagerController,
										pointToPointAllowed,
										zMovementAlwaysFirst
									)
								);
							}
							else
							{
								// The right-side 400 orchestration gets
								// doFinalMoveToSafetyPosition as well as the choice made below.
								homeRobotToken = new OrchestratalToken(
									new Orchestration.Movement._400.MoveToSafetyRightSide400Orchestration(
										robot,
										eventSender,
										physicalProvider,
										bioStorageBotController,
										gantryController,
										imagerController,
										requirePrepareToMove,
										doFinalMoveToSafetyPosition,
										pointToPointAllowed,
										zMovementAlwaysFirst
									)
								);
							}
						}
						else
						{
							// The safety point is used as the dividing line for the side when
							// leftSide is not given.
							var currentPosition = robot.GetSafety(1);
							// A 10 unit margin counts points just right of safety as the left
							// side. Example: safety X 300 homes directly from X 309 and takes the
							// right-side path from X 310.
							if (robot.Position.X < currentPosition.XYZ.X + 10)
							{
								homeRobotToken = new OrchestratalToken(
									new Movement.MoveHomeOrchestration(
										robot,
										eventSender,
										physicalProvider,
										bioStorageBotController,
										gantryController,
										imagerController,
										pointToPointAllowed,
										zMovementAlwaysFirst
									)
								);
							}
							else
							{
								homeRobotToken = new OrchestratalToken(
									new Orchestration.Movement._400.MoveToSafetyRightSide400Orchestration(
										robot,
										eventSender,
										physicalProvider,
										bioStorageBotController,
										gantryController,
										imagerController,
										requirePrepareToMove,
										doFinalMoveToSafetyPosition,
										pointToPointAllowed,
										zMovementAlwaysFirst
									)
								);
							}
						}
						// With no final move wanted, the homing token built above is dropped and
						// an empty orchestration takes its place, so only a move-away, if any,
						// runs.
						IOrchestration orc = doFinalMoveToSafetyPosition ? homeRobotToken.Orchestration : new Orchestration.Components.Orchestration();

						if (moveAwayFromNonPrimaryOrchestration != null)
						{
							moveAwayFromNonPrimaryOrchestration.Orchestration.Add(orc);
							return moveAwayFromNonPrimaryOrchestration;
						}

						return new OrchestratalToken(orc);
					}
				case BioAssemblyBot.Core.Physical.ModelSeries.Series500:
					// Series 500 has no escape logic: it either homes directly or returns an empty
					// orchestration.
					if (!doFinalMoveToSafetyPosition)
					{
						return new OrchestratalToken(new Orchestration.Components.Orchestration());
					}
					return new OrchestratalToken(new Movement.MoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, pointToPointAllowed, zMovementAlwaysFirst));

				default:
					throw new NotSupportedException($"The series {physicalProvider.ModelSeries} is not yet supported");
			}
		}

		/// <summary>
		/// The chain is set speed, then, only if the robot is below the cage entry point, a
		/// vertical rise to that entry Z, then a move to the entry point, then the left-side homing
		/// path.
		/// </summary>
		private static Orchestration.Components.Orchestration CreateQuaviDexLinkLayoutMoveHomeFromImagerSpace(IRobotProvider robot, IEventSender eventSender, IPhysicalProvider physicalProvider, IBioStorageBotController bioStorageBotController, IGantryController gantryController, IImagerController imagerController, string smallChamber, string imagerSpace, bool pointToPointAllowed, bool zMovementAlwaysFirst)
		{
			var speedOrchestration = new SpeedOrchestration(robot, eventSender, SpeedType.Default, SpeedSetting.Default);
			var entryPoint = imagerController.EntryPoint(imagerSpace, ToolType.MechanicalPickAndPlace, EntryPointType.Cage);
			var currentCoords = new SixAxisPoint(robot.GetFullPositionAsSixAxisPoint(1));
			// A Z equal to the entry Z counts as above it, so no rise is added.
			var isAboveEntryPoint = currentCoords.XYZ.Z >= entryPoint.XYZ.Z;
			Orchestration.Components.Orchestration previousOrchestration = speedOrchestration;
			if (!isAboveEntryPoint)
			{
				// Only Z is changed, so the rise keeps the current X and Y and lifts straight up
				// before any sideways move.
				var elevatedEntryPointPoint = currentCoords;
				elevatedEntryPointPoint.XYZ.Z = entryPoint.XYZ.Z;
				var elevatorOrchestration = new MoveOrchestration(robot, eventSender, elevatedEntryPointPoint, 1, RobotPartArm.Righty);
				speedOrchestration.Add(elevatorOrchestration);
				// previousOrchestration follows the last step added, so the move to the entry
				// point goes after the rise when there is one and right after the speed step when
				// there is not.
				previousOrchestration = elevatorOrchestration;
			}
			var moveTo200SeriesEntryToLeftSide = new MoveOrchestration(robot, eventSender, entryPoint, 1, RobotPartArm.Righty);
			previousOrchestration.Add(moveTo200SeriesEntryToLeftSide);
			var thisOrchestration = CreateQuaviDexLinkLayoutMoveHomeOnLeftSide(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, smallChamber, pointToPointAllowed, zMovementAlwaysFirst);
			moveTo200SeriesEntryToLeftSide.Add(thisOrchestration);
			return speedOrchestration;
		}

		/// <summary>
		/// Sets speed, moves to the left crossover, then continues with the whole right-side path,
		/// so a robot left of both crossovers passes through each in turn.
		/// </summary>
		private static Orchestration.Components.Orchestration CreateQuaviDexLinkLayoutMoveHomeOnLeftSide(IRobotProvider robot, IEventSender eventSender, IPhysicalProvider physicalProvider, IBioStorageBotController bioStorageBotController, IGantryController gantryController, IImagerController imagerController, string smallChamber, bool pointToPointAllowed, bool zMovementAlwaysFirst)
		{
			var speedOrchestration = new SpeedOrchestration(robot, eventSender, SpeedType.Default, SpeedSetting.Default);
			// Move to crossover
			var crossOverPoint = gantryController.CrossoverPoint(smallChamber, ToolType.MechanicalPickAndPlace, CrossoverPointType.Left);
			var moveCrossOverOrchestration = new MoveOrchestration(robot, eventSender, crossOverPoint, 1, RobotPartArm.Righty);
			speedOrchestration.Add(moveCrossOverOrchestration);
			var moveHomeOn = CreateQuaviDexLinkLayoutMoveHomeOnRightSide(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, smallChamber, pointToPointAllowed, zMovementAlwaysFirst);
			moveCrossOverOrchestration.Add(moveHomeOn);
			return speedOrchestration;
		}

		/// <summary>
		/// Order matters: speed, then wait for the gantry to stop, then rise to safety Z if lower,
		/// then move to the right crossover, then home. Moving sideways while the gantry runs or
		/// while low is never done in this chain.
		/// </summary>
		private static Orchestration.Components.Orchestration CreateQuaviDexLinkLayoutMoveHomeOnRightSide(IRobotProvider robot, IEventSender eventSender, IPhysicalProvider physicalProvider, IBioStorageBotController bioStorageBotController, IGantryController gantryController, IImagerController imagerController, string smallChamber, bool pointToPointAllowed, bool zMovementAlwaysFirst)
		{
			var speedOrchestration = new SpeedOrchestration(robot, eventSender, SpeedType.Default, SpeedSetting.Default);
			// Move to crossover
			var crossOverPoint = gantryController.CrossoverPoint(smallChamber, ToolType.MechanicalPickAndPlace, CrossoverPointType.Right);
			var waitForGantryToStopMoving = new Orchestration.HepaFan.WaitForGantryToStopMovingOrchestration(gantryController, smallChamber);
			speedOrchestration.Add(waitForGantryToStopMoving);

			var moveToSafetyZHeightIfLowerOrchestration = new MoveToSafetyZHeightIfLowerOrchestration(robot, physicalProvider);
			waitForGantryToStopMoving.Add(moveToSafetyZHeightIfLowerOrchestration);
			var moveCrossOverOrchestration = new MoveOrchestration(robot, eventSender, crossOverPoint, 1, RobotPartArm.Righty);
			moveToSafetyZHeightIfLowerOrchestration.Add(moveCrossOverOrchestration);
			var moveHomeOn = new Movement.MoveHomeOrchestration(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, pointToPointAllowed, zMovementAlwaysFirst);
			moveCrossOverOrchestration.Add(moveHomeOn);
			return speedOrchestration;
		}

		/// <summary>
		/// Builds the same left-then-right chain as the non-incubator Lefty path; the controller
		/// and space name are not used in building it.
		/// </summary>
		private static Orchestration.Components.Orchestration CreateQuaviDexLinkLayoutBMoveHomeFromIncubatorSpace(IRobotProvider robot, IEventSender eventSender, IIncubatorController incubatorController, string incubatorspace)
		{
			var orchestration = CreateQuaviDexLinkLayoutBMoveHomeOnLeftSide(robot, eventSender);
			var moveHomeOn = CreateQuaviDexLinkLayoutBMoveHomeOnRightSide(robot, eventSender);
			orchestration.Add(moveHomeOn);
			return orchestration;
		}

		private static Orchestration.Components.Orchestration CreateQuaviDexLinkLayoutBMoveHomeOnLeftSide(IRobotProvider robot, IEventSender eventSender)
		{
			var currentPosition = robot.GetFullPositionAsSixAxisPoint(1);
			// The left-side steps assume a Lefty arm; any other arm is logged and throws a plain
			// Exception.
			if (currentPosition.Arm != CALBETOR.Core.Geometry.RobotPartArm.Lefty)
			{
				var message = $"Expected to be arm Left but front is on {currentPosition.Arm} arm";
				log.Error(message);
				throw new Exception(message);
			}
			// Both escape points come from the flip arm position and differ only in arm: Lefty to
			// reach it, Righty to leave it flipped.
			var escapeSix = new SixAxisPoint(robot.Robot.Flip.Arm.Position);
			escapeSix.Arm = CALBETOR.Core.Geometry.RobotPartArm.Lefty;
			var rearEscapeSix = new SixAxisPoint(robot.Robot.Flip.Arm.Position);
			rearEscapeSix.Arm = CALBETOR.Core.Geometry.RobotPartArm.Righty;
			var rearZTravel = new SixAxisPoint(currentPosition);
			// The first move keeps the current X and Y and only changes Z to the flip position
			// height, so the robot leaves vertically.
			rearZTravel.XYZ.Z = escapeSix.XYZ.Z;
			var moveRearNozzleToTravelHeight = new MoveOrchestration(robot, eventSender, rearZTravel, 1, CALBETOR.Core.Geometry.RobotPartArm.Lefty);
			var moveRearNozzleToEscape = new MoveOrchestration(robot, eventSender, escapeSix, 1, CALBETOR.Core.Geometry.RobotPartArm.Lefty);
			moveRearNozzleToTravelHeight.Add(moveRearNozzleToEscape);
			// The flip is a GoOrchestration to the same point with the Righty arm and
			// overrideRelativeZ set, unlike the MoveOrchestration steps around it.
			var flipRobotOrchestration = new GoOrchestration(robot, eventSender, rearEscapeSix, 1, RobotPartArm.Righty, overrideRelativeZ: true);
			moveRearNozzleToEscape.Add(flipRobotOrchestration);
			// The first step is returned, so the chain runs rise, move to the flip position, flip.
			return moveRearNozzleToTravelHeight;
		}

		/// <summary>
		/// Starts at the flip position as a Righty arm and leaves in three moves: up to safety Z,
		/// across to safety Y at the flip X, then to the full safety point.
		/// </summary>
		private static Orchestration.Components.Orchestration CreateQuaviDexLinkLayoutBMoveHomeOnRightSide(IRobotProvider robot, IEventSender eventSender)
		{
			var escapeSix = new SixAxisPoint(robot.Robot.Flip.Arm.Position) { Arm = CALBETOR.Core.Geometry.RobotPartArm.Righty };
			var safe = new SixAxisPoint(robot.GetSafety(1));
			var rearZTravel = new SixAxisPoint(escapeSix);
			// The rise keeps the flip X and Y and takes only the safety Z, so the first move is
			// vertical.
			rearZTravel.XYZ.Z = safe.XYZ.Z;
			var moveRearNozzleToTravelHeight = new MoveOrchestration(robot, eventSender, rearZTravel, 1, RobotPartArm.Righty);
			var moveXYEscapeVertex = new SixAxisPoint(escapeSix);
			// Y and Z are taken from safety and X stays at the flip X, so the last move to safety
			// only changes X and the arm, assuming safety is given as Righty.
			moveXYEscapeVertex.XYZ.Y = safe.XYZ.Y;
			moveXYEscapeVertex.XYZ.Z = safe.XYZ.Z;
			var moveRearNozzleToEscape = new MoveOrchestration(robot, eventSender, moveXYEscapeVertex, 1, RobotPartArm.Righty);
			moveRearNozzleToTravelHeight.Add(moveRearNozzleToEscape);
			var moveBackInHome = new MoveOrchestration(robot, eventSender, safe, 1, RobotPartArm.Righty);
			moveRearNozzleToEscape.Add(moveBackInHome);
			return moveRearNozzleToTravelHeight;
		}
	}
}
