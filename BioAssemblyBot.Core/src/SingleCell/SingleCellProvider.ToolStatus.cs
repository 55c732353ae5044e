/*
 * Queries a remote single-cell dispense service over HTTP for log-message metrics and tool status,
 * waits for the tool to stop being busy, keeps sending scope images in an endless loop, and runs a
 * Y-axis autofocus by moving the robot and scoring camera frames. The status and idle calls first
 * await WaitForServerReady. When _IsSimulated is set, they answer with a fixed status or the mock
 * instead of HTTP. HTTP failures are logged and turned into null or false rather than rethrown.
 * The autofocus scores three heights, then keeps probing the midpoint between the two best-scoring
 * heights until a probe scores below both, the step gets small, or the score gap gets small.
 */
using CALBETOR.Core.Geometry;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;
using CALBETOR.SingleCellDispense.Core;
using CALBETOR.SingleCellDispense.Core.Models;
using CALBETOR.SingleCellDispense.Core.Models.Requests;
using CALBETOR.SingleCellDispense.Core.Models.Responses;
using Newtonsoft.Json;
using log4net;
using CALBETOR.Core;
using System.Threading;
using BioAssemblyBot.Core.SingleCellStageProvider;
using System.Linq;

namespace BioAssemblyBot.Core.SingleCell
{
	public sealed partial class SingleCellProvider : ISingleCellProvider
	{
		/// <summary>
		/// Returns the deserialized body only on a success status. A non-success status or any
		/// exception is logged and yields null, so callers must handle null.
		/// </summary>
		public async Task<LogMessageMetricResponse> GetLogMessageMetricAsync()
		{
			try
			{
				HttpResponseMessage response = await _httpClient.GetAsync(ApiEndPoints.LogMessageMetric);
				_log.Info($"{ApiEndPoints.LogMessageMetric}: Success: {response.IsSuccessStatusCode}, Status: {response.StatusCode}");
				if (response.IsSuccessStatusCode)
				{
					string jsonString = await response.Content.ReadAsStringAsync();

					return JsonConvert.DeserializeObject<LogMessageMetricResponse>(jsonString);
				}
				else
				{
					_log.Error($"Server Response: {response.Content}");
					return null;
				}
			}
			catch (Exception e)
			{
				_log.Error($"{e.Message}\r\n{e.InnerException}\r\n{e.StackTrace}");
			}
			return null;
		}

		/// <summary>
		/// Yields null when the server never becomes ready, on a non-success status, or on any
		/// exception. In simulation, a fixed ToolStatus is returned without any HTTP call.
		/// </summary>
		public async Task<ToolStatusResponse> GetToolStatus(CancellationToken cancellationToken)
		{
			ToolStatusResponse toolStatusResponse = null;

			bool okToProceed = await WaitForServerReady(cancellationToken);

			if (!okToProceed)
				return toolStatusResponse;

			if (_IsSimulated)
			{
				toolStatusResponse = new ToolStatusResponse(new ToolStatus(true, true, false));

				return toolStatusResponse;
			}

			else
			{
				try
				{
					HttpResponseMessage response = await _httpClient.GetAsync(ApiEndPoints.GetToolStatus());

					if (response.IsSuccessStatusCode)
					{
						string jsonString = await response.Content.ReadAsStringAsync();

						toolStatusResponse = JsonConvert.DeserializeObject<ToolStatusResponse>(jsonString);
					}
				}
				catch (Exception ex)
				{
					_log.Error(($"{ex.Message}\r\n{ex.InnerException}\r\n{ex.StackTrace}"));
				}
			}
			return toolStatusResponse;
		}

		public async Task<bool> TryWaitForIdleAsync(CancellationToken cancellationToken)
		{
			bool okToProceed = await WaitForServerReady(cancellationToken);

			if (!okToProceed)
				return false;

			if (_IsSimulated)
			{
				return await _mock.WaitForIdle();
			}

			// Polls IsBusyAsync every 100 ms while it reports true. The result is true only when
			// the final reading is false; a null reading ends the loop and gives false.
			try
			{
				bool? status;
				do
				{
					status = await IsBusyAsync(cancellationToken);
					if (status == true)
					{
						await Task.Delay(100);
					}

					// Cancellation is checked after each poll, not during the delay. The
					// TaskCanceledException thrown here is caught below and becomes a false
					// return, not a propagated cancellation.
					if (cancellationToken.IsCancellationRequested)
					{
						string message = $"Cancellation requested.";
						_log.Info(message);
						throw new TaskCanceledException(message);
					}
				} while (status == true);

				return status == false;
			}
			catch (Exception ex)
			{
				_log.Error($"{ex.Message}\r\n{ex.InnerException}\r\n{ex.StackTrace}");
				return false;
			}
		}

		/// <summary>
		/// Never returns. Each SendScopeImage failure is logged and the loop carries on, so a
		/// single error does not stop later sends.
		/// </summary>
		private async Task<bool> RunLoop()
		{
			while (true)
			{
				try
				{
					SendScopeImage();
				}
				catch (Exception ex)
				{
					_log.Error($"{ex.Message} Inner: {ex.InnerException}, Src: {ex.Source}, {scopeImageInterval.TotalSeconds}");
				}

				await Task.Delay(scopeImageInterval);
			}
		}

		/// <summary>
		/// Move failures and missing scores return a failed AutoFocusResult. Capture exceptions,
		/// camera-buffer timeouts and oversized steps throw instead.
		/// </summary>
		private async Task<AutoFocusResult> AutoFocusYAsync(CancellationToken cancellationToken, SixAxisPoint startPoint)
		{
			FocusYScore centerScore;
			try
			{
				_log.Info("AutoFocus Y: capturing focus score at start position.");
				centerScore = await _singleCellStageProvider.CaptureFocusYScoreFilteredAsync(cancellationToken, focusScoreFilter);
			}
			catch (Exception ex)
			{
				_log.Error(ex);
				throw new Exception("AutoFocus Y: failed to capture focus score at start position.");
			}

			if (centerScore == null)
			{
				_log.Error("AutoFocus Y: no focus score at start position.");
				return new AutoFocusResult(false);
			}

			var center = new SingleCellAutoFocusYPosition(new SixAxisPoint(startPoint), centerScore);

			// Probes are taken 0.5 above and 0.5 below the start Y. The robot must stop and the
			// camera buffer must refresh before each capture, or the score would come from a stale
			// frame.
			var upPoint = new SixAxisPoint(startPoint);
			upPoint.XYZ.Y += 0.5f;
			if (!_robotProvider.MoveToPoint(upPoint, 1, default(RobotPartArm)))
			{
				_log.Error($"AutoFocus Y: failed to move to {upPoint}");
				return new AutoFocusResult(false);
			}
			_robotProvider.WaitForStop();
			if (!await _singleCellStageProvider.WaitForCameraBufferToUpdate(cancellationToken))
			{
				string message = "AutoFocus Y: camera buffer did not update.";
				_log.Error(message);
				throw new Exception(message);
			}

			FocusYScore upScore;
			try
			{
				_log.Info("AutoFocus Y: capturing focus score above start position.");
				upScore = await _singleCellStageProvider.CaptureFocusYScoreFilteredAsync(cancellationToken, focusScoreFilter);
			}
			catch (Exception ex)
			{
				_log.Error(ex);
				throw new Exception("AutoFocus Y: failed to capture focus score above start position.");
			}

			var up = new SingleCellAutoFocusYPosition(upPoint, upScore);
			if (up.Score == null)
			{
				_log.Error("AutoFocus Y: no focus score above start position.");
				return new AutoFocusResult(false);
			}

			var downPoint = new SixAxisPoint(startPoint);
			downPoint.XYZ.Y -= 0.5f;
			if (!_robotProvider.MoveToPoint(downPoint, 1, default(RobotPartArm)))
			{
				_log.Error($"AutoFocus Y: failed to move to {downPoint}");
				return new AutoFocusResult(false);
			}
			_robotProvider.WaitForStop();
			if (!await _singleCellStageProvider.WaitForCameraBufferToUpdate(cancellationToken))
			{
				string message = "AutoFocus Y: camera buffer did not update.";
				_log.Error(message);
				throw new Exception(message);
			}

			FocusYScore downScore;
			try
			{
				_log.Info("AutoFocus Y: capturing focus score below start position.");
				downScore = await _singleCellStageProvider.CaptureFocusYScoreFilteredAsync(cancellationToken, focusScoreFilter);
			}
			catch (Exception ex)
			{
				_log.Error(ex);
				throw new Exception("AutoFocus Y: failed to capture focus score.");
			}

			var down = new SingleCellAutoFocusYPosition(downPoint, downScore);
			if (downScore == null)
			{
				_log.Error("AutoFocus Y: no focus score below start position.");
				return new AutoFocusResult(false);
			}

			_log.Info("AutoFocus Y: initial positions");
			_log.Info($"Up: {up.Position}");
			_log.Info($"Center: {center.Position}");
			_log.Info($"Down: {down.Position}");

			var positions = new List<SingleCellAutoFocusYPosition> { up, center, down };
			// Sorting by YFocus, highest first, picks the two best of the three samples. For
			// example, up 3, center 5, down 4 gives center as best and down as second.
			positions = positions.OrderByDescending(position => position.Score.YFocus).ToList();

			SingleCellAutoFocusYPosition best = positions[0];
			SingleCellAutoFocusYPosition second = positions[1];

			_log.Info("Best: " + $"Score: {best.Score}, Position: {best.Position}");
			_log.Info("Second: " + $"Score: {second.Score}, Position: {second.Position}");

			while (true)
			{
				// The next probe is second's Y plus half the gap toward best, which is their
				// midpoint. For example, best Y 10 and second Y 9.5 give a step of 0.25 and a
				// probe at 9.75. The step grows only if best and second drift apart, and a step
				// above 1 aborts.
				float step = (best.Position.XYZ.Y - second.Position.XYZ.Y) / 2f;
				float maxStep = 1f;
				if (Math.Abs(step) > maxStep)
				{
					throw new Exception($"AutoFocus Y: step {Math.Abs(step)}" + $" exceeds the maximum of {maxStep}" + ", aborting.");
				}

				// The difference is taken before the new probe, so the stop test below uses the
				// gap between the old best and old second.
				double scoreDifference = Math.Abs((double)best.Score.YFocus - second.Score.YFocus);
				_log.Info($"AutoFocus Y: step {step}, score difference {scoreDifference}");

				var nextPoint = new SixAxisPoint(second.Position);
				nextPoint.XYZ.Y += step;
				_log.Info($"AutoFocus Y: moving to {nextPoint}");

				if (!_robotProvider.MoveToPoint(nextPoint, 1, default(RobotPartArm)))
				{
					_log.Error($"AutoFocus Y: failed to move to {nextPoint}");
					return new AutoFocusResult(false);
				}
				_robotProvider.WaitForStop();
				if (!await _singleCellStageProvider.WaitForCameraBufferToUpdate(cancellationToken))
				{
					string message = "AutoFocus Y: camera buffer did not update.";
					_log.Error(message);
					throw new Exception(message);
				}

				FocusYScore nextScore;
				try
				{
					_log.Info($"AutoFocus Y: capturing focus score at {nextPoint}");
					nextScore = await _singleCellStageProvider.CaptureFocusYScoreFilteredAsync(cancellationToken, focusScoreFilter);
				}
				catch (Exception ex)
				{
					_log.Error(ex);
					throw new Exception("AutoFocus Y: failed to capture focus score.");
				}

				var next = new SingleCellAutoFocusYPosition(nextPoint, nextScore);
				if (next.Score == null)
				{
					_log.Error($"AutoFocus Y: no focus score at {next.Position}" + ", aborting.");
					return new AutoFocusResult(false);
				}

				// A midpoint scoring strictly below both means the peak lies between them, so the
				// search ends with best unchanged.
				if (best.Score.YFocus > next.Score.YFocus && second.Score.YFocus > next.Score.YFocus)
				{
					_log.Info($"AutoFocus Y: score {next.Score} is lower" + $" than best {best.Score} and second {second.Score}");
					break;
				}

				// Ties favour the new point. A new best demotes the old best to second; otherwise
				// the new point replaces second.
				if (next.Score.YFocus >= best.Score.YFocus)
				{
					second = best;
					best = next;
				}
				else if (next.Score.YFocus >= second.Score.YFocus)
				{
					second = next;
				}

				// The search continues only while the step exceeds 0.05 and the score difference
				// exceeds 0.4. For example, a step of 0.25 with a difference of 0.3 stops after
				// this probe.
				if (!(Math.Abs(step) > 0.05f && scoreDifference > 0.4))
					break;
			}

			if (best != null)
			{
				// A fixed 0.445 is added to best's Y in place before the final move, so
				// best.Position no longer matches the point where its score was captured.
				best.Position.XYZ.Y += 0.445f;
				if (!_robotProvider.MoveToPoint(best.Position, 1, default(RobotPartArm)))
				{
					_log.Error($"AutoFocus Y: failed to move to {best.Position}");
					return new AutoFocusResult(false);
				}
				_log.Info($"AutoFocus Y: focused at {best.Position} with score {best.Score}");
			}
			else
			{
				if (!_robotProvider.MoveToPoint(startPoint, 1, default(RobotPartArm)))
				{
					_log.Error($"AutoFocus Y: failed to move back to {startPoint}");
					return new AutoFocusResult(false);
				}
				_log.Info($"AutoFocus Y: returned to start position {startPoint}");
			}

			// Success means only that the final move was accepted, since no WaitForStop or camera
			// refresh follows it.
			return new AutoFocusResult(true);
		}
	}
}
