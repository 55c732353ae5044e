/*
 * Implements the tool-facing requests of the single-cell provider: camera capture, busy checks,
 * dispensing, metric reads, stage color and transform, and the tip-centering search. Most requests
 * first await WaitForServerReady and check IsCommLinkReady, then exchange JSON with the tool's
 * HTTP API through the shared _httpClient. On failure they return null, false or an empty response
 * instead of throwing. FindTipCenter instead drives the robot and the stage camera in a loop,
 * halving its step on each axis whose sign flips, and throws when it cannot converge.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceModel;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using BioAssemblyBot.Core.SingleCellStageProvider;
using CALBETOR.SingleCellDispense.Core.Models;
using GraphQL;
using GraphQL.Client.Http;
using System.IO;
using CALBETOR.SingleCellDispense.Core.Models.Responses;
using CALBETOR.SingleCellDispense.Core.Models.Requests;
using BioAssemblyBot.Tools.Pipette;
using CALBETOR.Core.Geometry;
using Calbetor.Data.SingleCell.ToolPath;
using Color = System.Drawing.Color;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.ComputerVision;

#nullable enable
namespace BioAssemblyBot.Core.SingleCell;

public sealed partial class SingleCellProvider : ISingleCellProvider
{

	#region Tip alignment
	/// <summary>
	/// Fetches one camera frame and wraps its bytes with the calibrated image size. Only exceptions
	/// count as failed attempts. A non-success status leaves the loop at once, so the snapshot then
	/// carries the empty stream created beforehand. If CameraNumberRetries is 0 the loop never
	/// runs, tryCount equals numRetries and the method throws immediately.
	/// </summary>
	public async Task<CameraSnapshot?> TakePictureAsync()
	{
		CalibrationValues calibrationValues = CalibrationValues.GetReadOnly();
		int numRetries = calibrationValues.SingleCell.CameraNumberRetries;
		int tryCount = 0;
		System.IO.MemoryStream? mem = new();
		while (tryCount < numRetries)
		{
			try
			{
				Task<HttpResponseMessage> httpResponse = _httpClient.GetAsync("api/camera/image");
				if (!httpResponse.Result.IsSuccessStatusCode)
					break;
				byte[] imageBytes = await httpResponse.Result.Content.ReadAsByteArrayAsync();
				mem = new MemoryStream(imageBytes);
				break;
			}
			catch (Exception ex)
			{
				_log.Error($"{nameof(TakePictureAsync)} attempt #{tryCount}/{numRetries} FAILED",ex);
				tryCount++;
			}
		}
		// This check is only true after every attempt threw. With 3 retries, three exceptions take
		// tryCount from 0 to 3.
		if (tryCount == numRetries)
		{
			string msg = $"Unable to take a picture after {numRetries} attempts";
			_log.Error(msg);
			throw new Exception(msg);
		}
		CameraSnapshot camSnapshot = new()
		{
			Width = calibrationValues.SingleCell.CameraImageWidth,
			Height = calibrationValues.SingleCell.CameraImageHeight,
			MemoryStream = mem
		};
		return camSnapshot;
	}
	#endregion Tip alignment
	#region State checks
	/// <summary>
	/// Three-way result: null when the server never became ready, the request failed or an
	/// exception was caught; false when there is no comm link; otherwise the IsBusy flag from the
	/// tool's JSON reply.
	/// </summary>
	public async Task<bool?> IsBusyAsync(CancellationToken cancellationToken)
	{
		if (!await WaitForServerReady(cancellationToken)) return null;
		if (!IsCommLinkReady) return false;
		try
		{
			HttpResponseMessage response = await _httpClient.GetAsync("api/isBusy");
			if (response.IsSuccessStatusCode)
			{
				string responseJsonString = await response.Content.ReadAsStringAsync();
				return JsonConvert.DeserializeObject<IsBusyResponse>(responseJsonString).IsBusy;
			}
		}
		catch (Exception e)
		{
			_log.Error($"IsBusy failed: {e.Message} - {e.InnerException}\n{e.StackTrace}");
			return null;
		}
		return null;
	}
	#endregion State checks
	#region Pipette
	/// <summary>
	/// Reports success only when the tool accepts the dispense request with a success status. Every
	/// failure path is logged and returns false, so callers never see an exception from the request
	/// itself.
	/// </summary>
	public async Task<bool> TryDispenseAsync(CancellationToken cancellationToken, double seconds, float pressure)
	{
		// if we don't have a comm link, then don't even bother sending the dispense
		if (!await WaitForServerReady(cancellationToken)) return false;
		if (IsCommLinkReady)
		{
			try
			{
				StringContent stringContent = new(JsonConvert.SerializeObject(new DispenseRequest
				{
					Seconds = seconds,
					Pressure = pressure
				}), Encoding.UTF8, "application/json");
				HttpResponseMessage results = await _httpClient.PostAsync("api/dispense", stringContent, cancellationToken);
				return results.IsSuccessStatusCode;

			}
			catch (HttpRequestException ex)
			{
				_log.Error($"Error in api/dispense: seconds={seconds}, pressure={pressure}, exception={ex.Message} - {ex.InnerException}\n{ex.StackTrace}");
				return false;
			}
			catch (TaskCanceledException taskCanceledEx) when (taskCanceledEx.InnerException is TimeoutException)
			{
				_log.Error($"Could not contact the API api/dispense, exception={taskCanceledEx.Message} - {taskCanceledEx.InnerException}\n{taskCanceledEx.StackTrace}");
				return false;
			}
			catch (TaskCanceledException taskCanceledEx)
			{
				_log.Error($"Request for the API api/dispense could not be completed possibly because the tool couldn't load - {taskCanceledEx.Message} - {taskCanceledEx.InnerException}\n{taskCanceledEx.StackTrace}");
				return false;
			}
			catch (Exception ex)
			{
				_log.Error($"Error in api/dispense: seconds={seconds}, pressure={pressure}, exception={ex.Message} - {ex.InnerException}\n{ex.StackTrace}");
				return false;
			}
		}
		return false;
	}

	/// <summary>
	/// Routes to the token-first overload when the comm link is up. Otherwise the same call goes to
	/// _mock, so callers still get impedance data without a link. The result is null only when the
	/// server is not ready or the chosen source returns null.
	/// </summary>
	public async Task<ImpedanceMetricResponse?> GetImpedanceDataAsync(DateTime firstImpedanceTime, List<DispenseEvent> dispenseEvents, bool isSurfaceApproach, CancellationToken cancellationToken)
	{
		if (!await WaitForServerReady(cancellationToken)) return null;
		ImpedanceMetricResponse? resp;
		if (IsCommLinkReady)
		{
			resp = await GetImpedanceDataAsync(cancellationToken, firstImpedanceTime, dispenseEvents, isSurfaceApproach);
		}
		else
		{
			resp = await _mock.GetImpedanceDataAsync(cancellationToken, firstImpedanceTime, dispenseEvents, isSurfaceApproach);
		}
		return resp;
	}

	/// <summary>
	/// Never returns null: a missing server, a missing link or a null reply all yield an empty
	/// PumpPressureMetricResponse. The fixed 3-second token bounds both the readiness wait and the
	/// request.
	/// </summary>
	public async Task<PumpPressureMetricResponse> GetPumpPressureDataAsync(long timeoffset, DateTime firstImpedanceTime, DateTime impedanceReadTime)
	{
		CALBETOR.SingleCellDispense.Core.Models.Responses.PumpPressureMetricResponse? result;
		CancellationToken cancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(3)).Token;
		if (!await WaitForServerReady(cancellationToken) || !IsCommLinkReady) return new PumpPressureMetricResponse();
		result = await GetPumpPressureDataAsync(cancellationToken, firstImpedanceTime);
		
		if(result == null)
		{
			_log.Error($"Null response when calling {nameof(GetPumpPressureDataAsync)}");
			return new PumpPressureMetricResponse();
		}

		// backwards compatible changes to API
		if (result.Entries == null)
		{
			result.Entries = new List<CALBETOR.SingleCellDispense.Core.Models.Metrics.PumpPressureEntry>();
		}
		return result;
	}

	#endregion Pipette
	#region Logging

	/// <summary>
	/// Returns null without calling the API when the server is not ready or there is no comm link.
	/// Otherwise it forwards the protocol log reply as received.
	/// </summary>
	public async Task<LogMessageMetricResponse?> GetLogMessagesAsync(DateTime firstImpedanceTime, DateTime impedanceReadTime, CancellationToken cancellationToken)
	{
		if (!await WaitForServerReady(cancellationToken) || IsCommLinkReady == false) return null;
		LogMessageMetricResponse results = await GetProtocolLogDataAsync(cancellationToken, firstImpedanceTime);
		return results;
	}

	#endregion Logging


	#region Stage
	/// <summary>
	/// Posts the three channel values as given, including nulls, to the tool's color endpoint. The
	/// 3-second token covers both the readiness wait and the POST.
	/// </summary>
	public async Task<bool> SetColor(float? red, float? green, float? blue)
	{
		CancellationToken cancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(3)).Token;
		if (!await WaitForServerReady(cancellationToken))
			return false;
		StringContent stringContent = new(JsonConvert.SerializeObject(new SetColorRequest
		{
			Red = red,
			Green = green,
			Blue = blue
		}), Encoding.UTF8, "application/json");
		HttpResponseMessage results = await _httpClient.PostAsync("api/color", stringContent, cancellationToken);
		return results.IsSuccessStatusCode;
	}

	/// <summary>
	/// Iteratively moves the pipette tip until the camera's XZ pixel offsets center it. Each pass
	/// steps opposite to the sign of XPixel and ZPixel, moves robot 1 with the Lefty arm, waits for
	/// a fresh frame and rescores. A sign flip between passes means the center was crossed, so that
	/// axis's step is halved. For example, a horizDist of 0.4 becomes 0.2 and then 0.1. The search
	/// throws once a step falls below the robot's repeatability precision. It ends when confidence
	/// leaves LOW/HIGH, and throws when 20 passes or the 1.3 X / 4 Z travel limits are exceeded.
	/// </summary>
	public async Task<(FocusXZScore, SixAxisPoint)> FindTipCenter(FocusXZScore seed, float horizDist, float vertDist, CancellationToken cancellationToken)
	{
		// The search is only defined as starting from a low-confidence reading.
		if (seed.Confidence != TipAlignmentConfidence.LOW)
			throw new NotSupportedException("Seed confidence level must be TipAlignmentConfidence.LOW");

		// The starting pose is kept apart from candidate so that total drift can be measured
		// against it on each pass.
		SixAxisPoint originalPos = new(_robotProvider.GetFullPositionAsSixAxisPoint(1));

		_log.Info($"original horiz={horizDist} vert={vertDist}");
		FocusXZScore? last = null;
		SixAxisPoint candidate = new(originalPos);
		int itCount = 1;
		FocusXZScore? focusXZ = seed;
		do
		{
			if (focusXZ.XPixel > 0)
			{
				candidate.XYZ.X -= horizDist; // move LEFT
				_log.Info("Tip-center scan: " + $"move left dx={horizDist}");
			}
			else if (focusXZ.XPixel == 0)
			{
				_log.Info("focus-x = 0 - not moving x");
				// keep x the same
			}
			else
			{
				candidate.XYZ.X += horizDist; // move RIGHT
				_log.Info("Tip-center scan: " + $"move right dx={horizDist}");
			}

			if (focusXZ.ZPixel > 0)
			{
				candidate.XYZ.Z -= vertDist; // move DOWN
				_log.Info("Tip-center scan: " + $"move down dz={vertDist}");
			}
			else if (focusXZ.ZPixel == 0)
			{
				_log.Info("focus-z = 0 - not moving z");
				// keep z the same
			}
			else
			{
				candidate.XYZ.Z += vertDist; // move UP
				_log.Info("Tip-center scan: " + $"move up dz={vertDist}");
			}

			if (!_robotProvider.MoveToPoint(candidate, 1, RobotPartArm.Lefty))
			{
				string msg = $"Unable to move to the selected compressed tip XZ scan point={candidate}" + $", iteration {itCount} out of 20";
				_log.Error(msg);
				throw new Exception(msg);
			}
			// The scan must wait until motion has stopped and the camera buffer holds a frame
			// taken after the move, or the score would reflect the old position.
			_robotProvider.WaitForStop();
			if (!await _singleCellStageProvider.WaitForCameraBufferToUpdate(cancellationToken))
			{
				string msg = "Unable to get reasonably fresh camera image for performing XZ scan";
				_log.Error(msg);
				throw new Exception(msg);
			}
			try
			{
				// perform an xz scan
				last = focusXZ;
				focusXZ = await _singleCellStageProvider.CaptureFocusXZScoreFilteredAsync(cancellationToken, focusScoreFilter);
			}
			catch (Exception ex)
			{
				_log.Error(ex);
				throw new Exception("Could not perform XZ scan on tip - " + $"iteration {itCount} out of 20");
			}
			// A zero pixel on either side is not counted as a flip, so the step keeps its size in
			// that case.
			if ((last.XPixel > 0 && focusXZ.XPixel < 0) || (last.XPixel < 0 && focusXZ.XPixel > 0))
			{
				_log.Info($"x-axis switched from pixel {last.XPixel} to {focusXZ.XPixel}"); ;
				horizDist /= 2.0f; // split the difference between scans and try again
				_log.Info($"Setting x-axis distance={horizDist}");
				if (horizDist < _robotProvider.Robot.RepeatabilityPrecision)
				{
					throw new Exception($"Unable to converge on tip-center, horizontal distance was split below " + $"the robot's repeatability precision of {horizDist}, but repeatability is " + $"given as {_robotProvider.Robot.RepeatabilityPrecision}");
				}
			}
			if ((last.ZPixel > 0 && focusXZ.ZPixel < 0) || (last.ZPixel < 0 && focusXZ.ZPixel > 0))
			{
				_log.Info($"z-axis switched from pixel {last.ZPixel} to {focusXZ.ZPixel}"); ;
				vertDist /= 2.0f; // split the difference between scans and try again
				_log.Info($"Setting z-axis distance={vertDist}");
				if (vertDist < _robotProvider.Robot.RepeatabilityPrecision)
				{
					throw new Exception($"Unable to converge on tip-center, vertical distance was split below " + $"the robot's repeatability precision of {vertDist}, but repeatability is " + $"given as {_robotProvider.Robot.RepeatabilityPrecision}");
				}
			}
			// Besides confidence, the loop condition bounds iterations to 20 and drift to 1.3 in X
			// and 4 in Z from originalPos. The checks after the loop tell which bound ended it.
			itCount++;
		} while (((focusXZ.Confidence == TipAlignmentConfidence.LOW) || (focusXZ.Confidence == TipAlignmentConfidence.HIGH)) && itCount <= 20 && (Math.Abs(candidate.XYZ.X-originalPos.XYZ.X)<= 1.3f && Math.Abs(candidate.XYZ.Z - originalPos.XYZ.Z) <= 4f));
		// These throws run in order, so the iteration limit is reported ahead of a travel limit.
		if (itCount > 20)
		{
			throw new Exception($"Unable to translate tip to the center of the compression point even " + $"after {20} attempts");
		}
		if (Math.Abs(candidate.XYZ.X - originalPos.XYZ.X) > 1.3f)
		{
			throw new Exception($"Unable to translate tip to the center of the compression point in {itCount} of 20 iterations, " + $"deltaX={Math.Abs(candidate.XYZ.X - originalPos.XYZ.X)}, maxDeltaX=1.3");
		}
		if (Math.Abs(candidate.XYZ.Z - originalPos.XYZ.Z) > 4f)
		{
			throw new Exception($"Unable to translate tip to the center of the compression point in {itCount} of 20 iterations, " + $"deltaX={Math.Abs(candidate.XYZ.Z - originalPos.XYZ.Z)}, maxDeltaZ=4");
		}
		_log.Info("Setting tip-center: " + $"score={focusXZ.XPixel}, focusZ={focusXZ.ZPixel}, confidence={focusXZ.Confidence}, tip={candidate}");
		return (focusXZ, candidate);
	}

	#endregion Stage
	#region Advanced Requests


	/// <summary>
	/// Sends the stage transform stored in the read-only calibration values. It returns false only
	/// if the server is not ready or the POST fails; it does not check IsCommLinkReady.
	/// </summary>
	public async Task<bool> SetTransform()
	{
		CancellationToken cancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(3)).Token;
		if (!await WaitForServerReady(cancellationToken)) return false;
		StringContent stringContent = new(JsonConvert.SerializeObject(new SetTransformRequest
		{
			Transform = CalibrationValues.GetReadOnly().SingleCell.StageTransform
		}), Encoding.UTF8, "application/json");
		HttpResponseMessage results = await _httpClient.PostAsync("api/transform", stringContent, cancellationToken);
		return results.IsSuccessStatusCode;
	}


	#endregion Advanced Requests
}
