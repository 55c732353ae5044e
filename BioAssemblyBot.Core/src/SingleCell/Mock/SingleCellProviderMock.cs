/*
 * Simulates a single-cell dispensing instrument without hardware. Each public operation marks the
 * provider busy through `_idle`, waits for a fixed, configured or cancellable delay, and returns a
 * synthesized response. `SetInitializationRequest` stores the event count and impedance
 * thresholds, and `TryDispenseWithEventsAsync` reads them to build good or failing dispense
 * events; per-well results and attempt numbers can come from the calibration values. Those events
 * can then be passed to the impedance and protocol-log generators, which place the fake samples
 * and messages around their timestamps. When a tip extension is present, fake stage-camera JPEGs
 * are written to disk and their URLs are attached to the result.
 */
using BioAssemblyBot.Core.Calibration;
using CALBETOR.SingleCellDispense.Core.Models;
using CALBETOR.SingleCellDispense.Core.Models.Metrics;
using CALBETOR.SingleCellDispense.Core.Models.Responses;
using BioAssemblyBot.Core.Calibration.SingleCell;
using log4net;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.SingleCell.Mock
{
  /// <summary>
  /// The instance is stateful. The attempt counter, last well and thresholds persist between calls,
  /// so one instance has to serve a whole sequence of operations for the attempt scripting to work.
  /// </summary>
  public sealed class SingleCellProviderMock
  {
    /// <summary>
    /// Set to true while a simulated operation runs and back to false when it finishes.
    /// `WaitForIdle` polls it until it reads false, and `_lock` guards every read and write of it.
    /// </summary>
    private bool _idle;
    private bool _isBusy;
    /// <summary>
    /// Never read or written in the shown code.
    /// </summary>
    private int _index;
    /// <summary>
    /// Guards only `_idle`. The thresholds, attempt counters and other fields are read and written
    /// without it.
    /// </summary>
    private readonly object _lock = new object();
    /// <summary>
    /// Defaults to one event. If it is set to null, the good-path loop in
    /// `TryDispenseWithEventsAsync` runs zero times, because a lifted comparison with null is
    /// false. The failure paths use `.Value` instead and throw.
    /// </summary>
    private int? _numberOfEvents = new int?(1);
    /// <summary>
    /// Despite the file name at its end, this path is used as a directory:
    /// `CreateFakeDispenseCompletedEvents` creates it and writes its JPEGs into it.
    /// </summary>
    public string MockedSingleCellStageCameraFilePath = Path.Combine(BioAssemblyBot.Properties.Settings.Default.SingleCellMockCellImagesFilePath, "my_stage_camera.png");
    private static readonly ILog _logger = LogManager.GetLogger(typeof (SingleCellProviderMock));
    /// <summary>
    /// The impedance thresholds stay null until `SetInitializationRequest` runs.
    /// `TryDispenseWithEventsAsync` reads `.Value` from both, so calling it first throws
    /// `InvalidOperationException`.
    /// </summary>
    private int? _lowerEventThreshold;
    private int? _upperEventThreshold;
    /// <summary>
    /// Seven days. The same span decides which old images are deleted and how far in the future
    /// attached images expire.
    /// </summary>
    private TimeSpan _maxImageAge = new TimeSpan(7, 0, 0, 0);
    /// <summary>
    /// The last well column and row given to `TryDispenseWithEventsAsync`. -1 means no well has
    /// been seen yet.
    /// </summary>
    private int _lastCol = -1;
    private int _lastRow = -1;
    /// <summary>
    /// Calibration values loaded once at construction. The per-well scripted outcomes are read from
    /// its `SingleCell.SingleCellMockResult`.
    /// </summary>
    private CalibrationValues _values;
    /// <summary>
    /// The 1-based attempt number for the current well. It resets to 1 whenever a different column
    /// and row pair arrives.
    /// </summary>
    private int _currentAttempt;

    public SingleCellProviderMock()
    {
      lock (this._lock)
        this._idle = false;
      // The values are fetched once here, so a later change to the calibration is not seen by this
      // instance.
      this._values = CalibrationValues.GetReadOnly();
    }

    /// <summary>
    /// Plain wrappers over the backing fields. `SetInitializationRequest` assigns all three
    /// together.
    /// </summary>
    public int? NumberOfEvents
    {
      get => this._numberOfEvents;
      set => this._numberOfEvents = value;
    }

    public int? LowerEventThreshold
    {
      get => this._lowerEventThreshold;
      set => this._lowerEventThreshold = value;
    }

    public int? UpperEventThreshold
    {
      get => this._upperEventThreshold;
      set => this._upperEventThreshold = value;
    }

    /// <summary>
    /// Draws `numTrials` uniform samples, raises each to `steepness`, averages them and maps the
    /// mean linearly into the range from `minValue` to `maxValue`. A steepness above 1 pushes
    /// results toward `minValue`. When `minValue` equals `maxValue`, as in the one call below, the
    /// result is always that value: (1000 - 1000) * mean + 1000 = 1000.
    /// </summary>
    private double InverseLogCumulativeAverageProbabilityOfEvent(
      double minValue,
      double maxValue,
      int numTrials,
      double steepness)
    {
      double sum = 0.0;
      // A new `Random` is built on each call. Calls made close together can therefore get the same
      // seed and the same samples.
      Random random = new Random();
      for (int index = 1; index <= numTrials; ++index)
        sum += Math.Pow(random.NextDouble(), steepness);
      double mean = sum / numTrials;
      return (maxValue - minValue) * mean + minValue;
    }

    /// <summary>
    /// Both accessors take `_lock`, so the flag can be changed by async continuations on other
    /// threads while `WaitForIdle` polls it.
    /// </summary>
    private void SetIdle(bool b)
    {
      lock (this._lock)
        this._idle = b;
    }

    private bool Idle()
    {
      lock (this._lock)
        return this._idle;
    }

    /// <summary>
    /// Subtracts the epoch without converting time zones, so callers must pass UTC times;
    /// fractional milliseconds are truncated. For example, 1970-01-01 00:00:01.5 gives 1500.
    /// </summary>
    private long EpochMillisecondsFromDateTime(DateTime time)
    {
      return (long) time.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds;
    }

    /// <summary>
    /// Toggles the busy flag around a 1 ms delay. `WaitForIdle` sees the flag as true only briefly.
    /// </summary>
    public async Task Initialize()
    {
      this.SetIdle(true);
      await Task.Delay(new TimeSpan(0, 0, 0, 0, 1));
      this.SetIdle(false);
    }

    public async Task Shutdown()
    {
    }

    /// <summary>
    /// Always reports the device reachable.
    /// </summary>
    public async Task<bool> TryPing() => true;

    /// <summary>
    /// Waits a fixed 5 seconds whatever `numSeconds` is, and returns a constant response with
    /// default dates and empty strings.
    /// </summary>
    public async Task<AspirateEventResponse> TryAspirate(double numSeconds)
    {
      this.SetIdle(true);
      await Task.Delay(new TimeSpan(0, 0, 0, 5, 0));
      this.SetIdle(false);
      return new AspirateEventResponse(50, true, string.Empty, string.Empty, new DateTime(), string.Empty, new DateTime(), string.Empty, new DateTime());
    }

    /// <summary>
    /// Fakes a calibration dispense. It waits the requested time, then returns a random burst of
    /// impedance events for `ImpedanceRangeDiscoveryResults` to analyse.
    /// </summary>
    public async Task<(bool, DispenseCalibrateResponse CalibrateData)> TryDispenseCalibrate(
      float? dispenseTimeSeconds,
      float? dispensePressureMbar,
      CancellationToken cancellationToken)
    {
      this.SetIdle(true);
      string message;
      // A token that is already cancelled fails immediately with `TaskCanceledException`. The flag
      // is cleared before throwing so `WaitForIdle` does not hang.
      if (cancellationToken.IsCancellationRequested)
      {
        message = "Is Cancellation Requested right away.";
        SingleCellProviderMock._logger.Info(message);
        this.SetIdle(false);
        throw new TaskCanceledException(message);
      }
      // With no time given, the wait defaults to 60 seconds, that is 60000 ms after the conversion
      // below.
      if (!dispenseTimeSeconds.HasValue)
        dispenseTimeSeconds = new float?(60);
      try
      {
        // Seconds are turned into whole milliseconds; for example 2.5 s becomes 2500 ms.
        // Cancellation during the wait is rethrown after the busy flag is cleared in the catch.
        await Task.Delay(new TimeSpan(0, 0, 0, 0, (int) ((double) dispenseTimeSeconds.Value * 1000.0)), cancellationToken);
      }
      catch
      {
        this.SetIdle(false);
        throw;
      }
      this.SetIdle(false);
      DateTime utcNow = DateTime.UtcNow;
      Random random = new Random();
      List<ImpedanceEvent> impedanceEvents = new List<ImpedanceEvent>();
      // Between 15 and 64 events, each with an impedance from 0 to 999.
      int eventCount = random.Next(50) + 15;
      long epoch = this.EpochMillisecondsFromDateTime(utcNow);
      ImpedanceEvent impedanceEvent;
      for (int index = 0; index < eventCount; ++index)
      {
        impedanceEvent = new ImpedanceEvent(epoch, random.Next(1000));
        impedanceEvents.Add(impedanceEvent);
        // Consecutive event timestamps are 1 to 9 ms apart and start at the current UTC time in
        // epoch milliseconds.
        epoch += random.Next(9) + 1;
      }
      DispenseCalibrateResponse calibrateData = new DispenseCalibrateResponse(new ImpedanceRangeDiscoveryResults(impedanceEvents, 20));
      return (true, calibrateData);
    }

    /// <summary>
    /// Prepares the image directory and attaches fake stage-camera image resources to a dispense
    /// result. It is called only when the dispense used a tip extension.
    /// </summary>
    private void CreateFakeDispenseCompletedEvents(DispenseEventResponse result)
    {
      long imageEpochTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
      if (!Directory.Exists(this.MockedSingleCellStageCameraFilePath))
        Directory.CreateDirectory(this.MockedSingleCellStageCameraFilePath);
      // Files created more than `_maxImageAge` (seven days) ago are deleted before new images are
      // written, so the directory does not grow without bound.
      DateTime tooOld = DateTime.UtcNow - this._maxImageAge;
      foreach (string file in Directory.EnumerateFiles(this.MockedSingleCellStageCameraFilePath))
      {
        if (File.GetCreationTimeUtc(file) < tooOld)
          File.Delete(file);
      }
      // Writes nine images that all share one timestamp. The URL prefix uses the machine name, and
      // the files go to the directory path.
      List<string> fakeStageCameraImages = this.CreateFakeStageCameraImages("/" + Environment.MachineName + "/stage-camera/photos/", this.MockedSingleCellStageCameraFilePath ?? string.Empty, imageEpochTimestamp, 9);
      // Each attached resource expires seven days from now, in Unix milliseconds.
      long expiration = (DateTimeOffset.UtcNow + this._maxImageAge).ToUnixTimeMilliseconds();
      foreach (string image in fakeStageCameraImages)
        result.Images.Add(new SingleCellDetectionImageResource(expiration, image));
    }

    /// <summary>
    /// For each index, renders a labelled image, saves it as JPEG at `hardDrivePath` and returns a
    /// URL under `urlPath`, not the disk path. Files are named by timestamp and index, so a second
    /// call with the same timestamp overwrites them.
    /// </summary>
    public List<string> CreateFakeStageCameraImages(
      string urlPath,
      string hardDrivePath,
      long imageEpochTimestamp,
      int numImages)
    {
      List<string> fakeStageCameraImages = new List<string>();
      for (int imageIndex = 0; imageIndex < numImages; ++imageIndex)
      {
        Font font = new Font("Consolas", 18f);
        DateTime dateTime = SingleCellProvider.ConvertEpochToUTC(imageEpochTimestamp);
        // Every image shows the same timestamp; only the index line differs. The value converted
        // by `SingleCellProvider.ConvertEpochToUTC` is drawn as the upload time.
        Image toDrawImage = this.DrawText("TIMESTAMP ms (from 0): " + Environment.NewLine + string.Format("{0} ms{1}", imageEpochTimestamp, Environment.NewLine) + string.Format("image index: {0}; range is [{1},{2})", imageIndex, 0, numImages - 1), dateTime, font, Color.White, Color.Black, 2028, 480);
        string oneImageFileName = string.Format("my_stage_camera-{0}_attempt_{1}.jpg", imageEpochTimestamp, imageIndex);
        string imageFilePath = hardDrivePath + "/" + oneImageFileName;
        // The saved file is independent of the bitmap, so the bitmap is disposed right after the
        // save.
        toDrawImage.Save(imageFilePath, ImageFormat.Jpeg);
        toDrawImage.Dispose();
        string imageUrl = urlPath + "/" + oneImageFileName;
        fakeStageCameraImages.Add(imageUrl);
      }
      return fakeStageCameraImages;
    }

    /// <summary>
    /// Renders a portrait bitmap `shorterLen` wide and `longerLen` tall, 480 by 2028 by default.
    /// The upload-time header goes at the top-left and `text` starts halfway down the longer side,
    /// at y = 1014 with the defaults. The caller owns the returned image and must dispose it.
    /// </summary>
    private Image DrawText(
      string text,
      DateTime timestampUtc,
      Font font,
      Color textColor,
      Color backColor,
      int longerLen = 2028,
      int shorterLen = 480)
    {
      // The measured size is thrown away. The output size comes only from the length parameters.
      using (Bitmap image = new Bitmap(1, 1))
      {
        using (Graphics measureGraphics = Graphics.FromImage(image))
          measureGraphics.MeasureString(text, font);
      }
      Bitmap toDrawImage = new Bitmap(shorterLen, longerLen);
      using (Graphics graphics = Graphics.FromImage(toDrawImage))
      {
        graphics.Clear(backColor);
        using (SolidBrush solidBrush = new SolidBrush(textColor))
        {
          graphics.DrawString(string.Format("Uploaded at {0} utc", timestampUtc), font, solidBrush, 0.0f, 0.0f);
          int longerSide = Math.Max(longerLen, shorterLen);
          graphics.DrawString(text, font, solidBrush, 0.0f, longerSide / 2);
          graphics.Save();
        }
      }
      return toDrawImage;
    }

    /// <summary>
    /// Chooses between the two generators with `isDispense`. Both return one impedance entry per
    /// millisecond, with the supplied events written over the background noise.
    /// </summary>
    public async Task<ImpedanceMetricResponse> GetImpedanceDataAsync(
      CancellationToken cancellationToken,
      DateTime startTimeUtc,
      List<DispenseEvent> dispenseEvents = null,
      bool isDispense = true)
    {
      return isDispense ? await this.CreateFakeImpedanceSamplesDataAsync(cancellationToken, startTimeUtc, dispenseEvents) : await this.CreateFakeImpedanceSampleDataAsync(cancellationToken, startTimeUtc, dispenseEvents);
    }

    /// <summary>
    /// Builds background impedance noise from 35000 to 36000 at every millisecond, then overwrites
    /// the entries whose timestamps match the supplied events.
    /// </summary>
    private async Task<ImpedanceMetricResponse> CreateFakeImpedanceSampleDataAsync(
      CancellationToken cancellationToken,
      DateTime startTimeUtc,
      List<DispenseEvent> dispenseEvents)
    {
      if (dispenseEvents == null)
        dispenseEvents = new List<DispenseEvent>();
      Random rand = new Random();
      List<ImpedanceEntry> entries = new List<ImpedanceEntry>();
      // The base length is 80000 to 99999 ms, so a call returns at least 80000 entries.
      int durationMs = 80000 + rand.Next() % 20000;
      long impedanceStartTimestampMs = this.EpochMillisecondsFromDateTime(startTimeUtc);
      long impedanceEndTimestampMs = impedanceStartTimestampMs + durationMs;
      // The window widens to cover every event with 20 ms to spare, from the earliest event minus
      // 20 to the latest plus 20. That guarantees `First` below finds an entry for each event
      // timestamp.
      if (dispenseEvents.Any<DispenseEvent>())
      {
        long eventsStartMs = dispenseEvents.Min<DispenseEvent>(x => x.Event.ImpedanceEventTimestamp) - 20L;
        long eventsEndMs = dispenseEvents.Max<DispenseEvent>(x => x.Event.ImpedanceEventTimestamp) + 20L;
        impedanceStartTimestampMs = Math.Min(impedanceStartTimestampMs, eventsStartMs);
        impedanceEndTimestampMs = Math.Max(impedanceEndTimestampMs, eventsEndMs);
      }
      for (long index = impedanceStartTimestampMs; index < impedanceEndTimestampMs; ++index)
      {
        ImpedanceEntry impedanceEntry = new ImpedanceEntry()
        {
          TimeStamp = index,
          Impedance = 35000 + rand.Next() % 1001
        };
        entries.Add(impedanceEntry);
      }
      // When several events share a timestamp, the later one in the list overwrites the earlier.
      foreach (DispenseEvent evt in dispenseEvents)
      {
        entries.First<ImpedanceEntry>(e => e.TimeStamp == evt.Event.ImpedanceEventTimestamp).Impedance = evt.Event.ImpedanceValue;
      }
      return new ImpedanceMetricResponse()
      {
        Entries = entries
      };
    }

    /// <summary>
    /// Performs the same steps as the other impedance generator: one noisy sample from 35000 to
    /// 36000 per millisecond, a window widened to cover each event plus or minus 20 ms, and event
    /// values written in at their timestamps.
    /// </summary>
    private async Task<ImpedanceMetricResponse> CreateFakeImpedanceSamplesDataAsync(
      CancellationToken cancellationToken,
      DateTime startTimeUtc,
      List<DispenseEvent> dispenseEvents)
    {
      if (dispenseEvents == null)
        dispenseEvents = new List<DispenseEvent>();
      Random rand = new Random();
      List<ImpedanceEntry> entries = new List<ImpedanceEntry>();
      int durationMs = 80000 + rand.Next() % 20000;
      long impedanceStartTimestampMs = this.EpochMillisecondsFromDateTime(startTimeUtc);
      long impedanceEndTimestampMs = impedanceStartTimestampMs + durationMs;
      if (dispenseEvents.Any<DispenseEvent>())
      {
        long eventsStartMs = dispenseEvents.Min<DispenseEvent>(x => x.Event.ImpedanceEventTimestamp) - 20L;
        long eventsEndMs = dispenseEvents.Max<DispenseEvent>(x => x.Event.ImpedanceEventTimestamp) + 20L;
        impedanceStartTimestampMs = Math.Min(impedanceStartTimestampMs, eventsStartMs);
        impedanceEndTimestampMs = Math.Max(impedanceEndTimestampMs, eventsEndMs);
      }
      for (long x = impedanceStartTimestampMs; x < impedanceEndTimestampMs; ++x)
      {
        ImpedanceEntry impedanceEntry = new ImpedanceEntry()
        {
          TimeStamp = x,
          Impedance = 35000 + rand.Next() % 1001
        };
        entries.Add(impedanceEntry);
      }
      // The widened window guarantees a match for every event, so `First` does not throw here.
      foreach (DispenseEvent evt in dispenseEvents)
      {
        entries.First<ImpedanceEntry>(e => e.TimeStamp == evt.Event.ImpedanceEventTimestamp).Impedance = evt.Event.ImpedanceValue;
      }
      return new ImpedanceMetricResponse()
      {
        Entries = entries
      };
    }

    /// <summary>
    /// Chooses the dispense or aspirate pressure curve. Both produce about 94 seconds of samples at
    /// a nominal 17 per second, with a ramp at the start and the final sample set to 3.8.
    /// </summary>
    public async Task<PumpPressureMetricResponse> GetPumpPressureDataAsync(
      CancellationToken cancellationToken,
      DateTime startTimeUtc,
      bool isDispense = true)
    {
      return isDispense ? await this.CreatePumpPressureDispenseDataAsync(cancellationToken, startTimeUtc) : await this.CreatePumpPressureAspirateDataAsync(cancellationToken, startTimeUtc);
    }

    /// <summary>
    /// Aspirate curve: a ramp from about 3.8 down to about -120.4 over the first 177 samples, a
    /// plateau near -120, and a last sample reset to 3.8.
    /// </summary>
    private async Task<PumpPressureMetricResponse> CreatePumpPressureAspirateDataAsync(
      CancellationToken cancellationToken,
      DateTime startTimeUtc)
    {
      Random rand = new Random();
      long startMs = this.EpochMillisecondsFromDateTime(startTimeUtc);
      long endMs = startMs + 94000L;
      long windowStartMs = startMs - 20L;
      long windowEndMs = endMs + 20L;
      int samplesPerSecond = 17;
      // The window is 94000 + 40 = 94040 ms. Integer division gives 94 whole seconds, times 17
      // gives 1598 samples.
      int count = (int) ((windowEndMs - windowStartMs) / 1000L * samplesPerSecond);
      List<PumpPressureEntry> entries = new List<PumpPressureEntry>(count);
      for (int index = 0; index < count; ++index)
      {
        // The step is truncated to whole milliseconds: (long)(1000 / 17) = 58. 1598 samples
        // therefore cover 1597 * 58 = 92626 ms from `windowStartMs`, slightly less than the
        // window.
        PumpPressureEntry pumpPressureEntry = new PumpPressureEntry()
        {
          TimeStamp = windowStartMs + index * (long) ((double) (1f / samplesPerSecond) * 1000.0),
          Pressure = -120f + (rand.Next() % 100) / 1000f
        };
        entries.Add(pumpPressureEntry);
      }
      int rampStartIndex = 0;
      // 3000 / 17 is about 176.47, far below 1598, so the ramp covers indices 0 through 176.
      float rampEnd = Math.Min(entries.Count<PumpPressureEntry>(), (float) (3000 + rampStartIndex) / samplesPerSecond);
      float rampLength = rampEnd - rampStartIndex;
      for (int index = rampStartIndex; index < (double) rampEnd; ++index)
      {
        // At index 0 the pressure is 3.8 - 123.8 / 176.47, about 3.10. At index 176 it is 3.8 -
        // 123.8 * 177 / 176.47, about -120.37, before noise.
        entries[index].Pressure = 3.8f + -123.8f * (index + 1) / rampLength;
        entries[index].Pressure += (rand.Next() % 100) / 1000f;
      }
      // The guard avoids indexing an empty list. The curve always ends back at 3.8.
      if (entries.Any<PumpPressureEntry>())
        entries[entries.Count<PumpPressureEntry>() - 1].Pressure = 3.8f;
      return new PumpPressureMetricResponse()
      {
        Entries = entries
      };
    }

    /// <summary>
    /// Dispense curve: the same sample count and spacing, but the plateau is near 12 and the ramp
    /// climbs from about 3.8 toward it.
    /// </summary>
    private async Task<PumpPressureMetricResponse> CreatePumpPressureDispenseDataAsync(
      CancellationToken cancellationToken,
      DateTime startTimeUtc)
    {
      Random rand = new Random();
      long startMs = this.EpochMillisecondsFromDateTime(startTimeUtc);
      long endMs = startMs + 94000L;
      long windowStartMs = startMs - 20L;
      long windowEndMs = endMs + 20L;
      int samplesPerSecond = 17;
      int count = (int) ((windowEndMs - windowStartMs) / 1000L * samplesPerSecond);
      List<PumpPressureEntry> entries = new List<PumpPressureEntry>(count);
      for (int index = 0; index < count; ++index)
      {
        PumpPressureEntry pumpPressureEntry = new PumpPressureEntry()
        {
          TimeStamp = windowStartMs + index * (long) ((double) (1f / samplesPerSecond) * 1000.0),
          Pressure = 12f + (rand.Next() % 100) / 1000f
        };
        entries.Add(pumpPressureEntry);
      }
      int rampStartIndex = 0;
      float rampEnd = Math.Min(entries.Count<PumpPressureEntry>(), (float) (3000 + rampStartIndex) / samplesPerSecond);
      float rampLength = rampEnd - rampStartIndex;
      for (int index = rampStartIndex; index < (double) rampEnd; ++index)
      {
        // At index 0 the pressure is 3.8 + 8.2 / 176.47, about 3.85. At index 176 it is 3.8 + 8.2
        // * 177 / 176.47, about 12.02, before the 0 to 0.099 noise.
        entries[index].Pressure = 3.8f + 8.2f * (index + 1) / rampLength;
        entries[index].Pressure += (rand.Next() % 100) / 1000f;
      }
      if (entries.Any<PumpPressureEntry>())
        entries[entries.Count<PumpPressureEntry>() - 1].Pressure = 3.8f;
      return new PumpPressureMetricResponse()
      {
        Entries = entries
      };
    }

    /// <summary>
    /// A plain dispense: it waits a fixed 1 second whatever the duration and pressure arguments
    /// are, and reports success unless cancelled.
    /// </summary>
    public async Task<bool> TryDispense(
      CancellationToken cancellationToken,
      double numSeconds,
      float pressureMillibar)
    {
      this.SetIdle(true);
      string message;
      try
      {
        if (cancellationToken.IsCancellationRequested)
        {
          message = "Is Cancellation Requested right away.";
          SingleCellProviderMock._logger.Info(message);
          throw new TaskCanceledException(message);
        }
        await Task.Delay(new TimeSpan(0, 0, 0, 1), cancellationToken);
        this.SetIdle(false);
        return true;
      }
      finally
      {
        // Runs on success, on cancellation and on the early throw, so the busy flag never stays
        // set.
        this.SetIdle(false);
      }
    }

    /// <summary>
    /// Tuple wrapper over `TryDispenseWithEventsAsync` with no well name. The first item copies
    /// `DispenseIsGood` from the response.
    /// </summary>
    public async Task<(bool, DispenseEventResponse)> TryDispenseWithEvents(
      CancellationToken cancellationToken,
      Guid guid,
      bool hasTipExtension,
      AspirateOrDispenseLocation dispenseLocation,
      int column = -1,
      int row = -1)
    {
      this.SetIdle(true);
      DispenseEventResponse dispenseEventResponse = await this.TryDispenseWithEventsAsync(cancellationToken, guid, hasTipExtension, dispenseLocation, column, row, string.Empty);
      this.SetIdle(false);
      return (dispenseEventResponse.DispenseIsGood, dispenseEventResponse);
    }

    /// <summary>
    /// Stores the event count and thresholds after a 100 ms cancellable delay.
    /// `holdingPressureMbar` is accepted but not kept. The dispense paths need
    /// `upperEventThreshold` greater than `lowerEventThreshold` and `lowerEventThreshold` greater
    /// than 2, or their modulo arithmetic divides by zero.
    /// </summary>
    public async Task<bool> SetInitializationRequest(
      CancellationToken cancellationToken,
      int numEvents,
      int lowerEventThreshold,
      int upperEventThreshold,
      float holdingPressureMbar)
    {
      this.SetIdle(true);
      string message;
      if (cancellationToken.IsCancellationRequested)
      {
        message = "Is Cancellation Requested right away.";
        SingleCellProviderMock._logger.Info(message);
        this.SetIdle(false);
        throw new TaskCanceledException(message);
      }
      try
      {
        await Task.Delay(100, cancellationToken);
      }
      catch
      {
        this.SetIdle(false);
        throw;
      }
      // The values are assigned only after the delay completes, so a cancelled request leaves the
      // previous thresholds in place.
      this.LowerEventThreshold = new int?(lowerEventThreshold);
      this.UpperEventThreshold = new int?(upperEventThreshold);
      this.NumberOfEvents = new int?(numEvents);
      this.SetIdle(false);
      return true;
    }

    /// <summary>
    /// Polls every 10 ms while `_idle` is true and returns once it reads false. It has no timeout.
    /// </summary>
    public async Task<bool> WaitForIdle()
    {
      while (this.Idle())
        await Task.Delay(10);
      return true;
    }

    /// <summary>
    /// A constant noise threshold of 5.
    /// </summary>
    public async Task<int> GetNoiseLevelThreshold() => 5;

    /// <summary>
    /// Simulates a dispense that reports cell events. It tracks retries per well, picks a delay
    /// from a scripted well result or a 1000 ms default, then returns either in-range GOOD events
    /// or a failure pattern.
    /// </summary>
    public async Task<DispenseEventResponse> TryDispenseWithEventsAsync(
      CancellationToken cancellationToken,
      Guid guid,
      bool hasTipExtension,
      AspirateOrDispenseLocation dispenseLocation = AspirateOrDispenseLocation.Unknown,
      int wellColumn = -1,
      int wellRow = -1,
      string wellName = "")
    {
      // Attempt tracking runs only when both the column and the row are given. Repeated calls for
      // the same well count up, and a new well restarts at 1; for example, wells (3,2), (3,2),
      // (4,2) give attempts 1, 2 and 1.
      if (wellColumn != -1 && wellRow != -1)
      {
        if (this._lastCol == wellColumn && this._lastRow == wellRow)
        {
          this._currentAttempt = this._currentAttempt + 1;
        }
        else
        {
          this._currentAttempt = 1;
          this._lastCol = wellColumn;
          this._lastRow = wellRow;
        }
      }
      bool foundWell = false;
      float holdTimeSeconds = 0.0f;
      DispenseFailureType? overrideFailure = new DispenseFailureType?();
      // A scripted result is used only when a well is given, mock results are configured and one
      // entry matches the well and the current attempt.
      if (wellColumn != -1 && wellRow != -1)
      {
        SingleCellMockResult mockedResult = this._values.SingleCell.SingleCellMockResult;
        if ((mockedResult != null ? (mockedResult.MockedWellResults != null ? 1 : 0) : 0) != 0)
        {
          List<MockedWellResult> mockedWellResults = this._values.SingleCell.SingleCellMockResult.MockedWellResults;
          if ((mockedWellResults != null ? (mockedWellResults.Any<MockedWellResult>() ? 1 : 0) : 0) != 0)
          {
            // A configured result applies only when its Attempt value equals the current attempt
            // number for that well. This lets calibration values script a different outcome for
            // the first, second and later tries.
            MockedWellResult mockedWellResult = this._values.SingleCell.SingleCellMockResult.MockedWellResults.FirstOrDefault<MockedWellResult>(x => x.Row == wellRow && x.Column == wellColumn && x.Attempt == this._currentAttempt);
            if (mockedWellResult != null)
            {
              foundWell = true;
              holdTimeSeconds = mockedWellResult.DispenseTimeInSeconds;
              overrideFailure = mockedWellResult.Failure;
            }
          }
        }
      }
      try
      {
        this.SetIdle(true);
        if (cancellationToken.IsCancellationRequested)
        {
          string message = "Is Cancellation Requested right away.";
          SingleCellProviderMock._logger.Info(message);
          throw new TaskCanceledException(message);
        }
        // A scripted well waits its configured seconds. Anything else waits exactly 1000 ms,
        // because the helper is called with equal minimum and maximum values.
        if (foundWell)
        {
          await Task.Delay(new TimeSpan(0, 0, 0, 0, (int) ((double) holdTimeSeconds * 1000.0)), cancellationToken);
        }
        else
        {
          int delayMilliseconds = (int) this.InverseLogCumulativeAverageProbabilityOfEvent(1000.0, 1000.0, 1, 1.0);
          await Task.Delay(new TimeSpan(0, 0, 0, 0, delayMilliseconds), cancellationToken);
        }
      }
      finally
      {
        this.SetIdle(false);
      }
      List<DispenseEvent> eventsList = new List<DispenseEvent>();
      Random rand = new Random();
      // The random term is always at most 100, so this test passes whenever `_isBusy` is false and
      // no failure was scripted.
      if (!this._isBusy && 1 + rand.Next() % 100 <= 100 && !overrideFailure.HasValue)
      {
        // For each requested cell, one GOOD event plus 0 to 4 BAD_TOO_CLOSE events spaced 2 ms
        // apart. The delays give each event a distinct timestamp.
        for (int eventIndex = 0; eventIndex < this.NumberOfEvents; ++eventIndex)
        {
          long epoch = this.EpochMillisecondsFromDateTime(DateTime.UtcNow);
          // The GOOD impedance lies from Lower to Upper - 1; for example, thresholds 100 and 500
          // give 100 to 499. The third argument is set 2 ms before the event time.
          DispenseEvent eventData = new DispenseEvent(CellState.GOOD, new ImpedanceEvent(epoch, this.LowerEventThreshold.Value + rand.Next() % (this.UpperEventThreshold.Value - this.LowerEventThreshold.Value)), epoch - 2L);
          eventsList.Add(eventData);
          int desiredPopulation = rand.Next() % 5;
          for (int idx = 0; idx < desiredPopulation; ++idx)
          {
            await Task.Delay(2, cancellationToken);
            long timeStamp = this.EpochMillisecondsFromDateTime(DateTime.UtcNow);
            // BAD_TOO_CLOSE values fall from 0 to Lower - 1, below the good band.
            eventData = new DispenseEvent(CellState.BAD_TOO_CLOSE, new ImpedanceEvent(timeStamp, rand.Next() % this.LowerEventThreshold.Value), timeStamp);
            eventsList.Add(eventData);
          }
          await Task.Delay(2, cancellationToken);
        }
        DispenseEventResponse result = new DispenseEventResponse()
        {
          DispenseIsGood = true,
          LatestCellDispenses = eventsList,
          MaterialExtruded = true
        };
        // Fake camera images are added only with a tip extension. Both branches return the same
        // result.
        if (hasTipExtension)
        {
          this.CreateFakeDispenseCompletedEvents(result);
          return result;
        }
        return result;
      }
      // Precedence: a busy provider reports LowPressureResponse; otherwise a scripted failure for
      // the found well is used; otherwise a coin flip picks low or high impedance.
      DispenseFailureType? dispenseFailureType = !this._isBusy ? (!(foundWell & overrideFailure.HasValue) ? new DispenseFailureType?(rand.Next() % 2 == 0 ? DispenseFailureType.LowImpedanceResponse : DispenseFailureType.HighImpedanceResponse) : overrideFailure) : new DispenseFailureType?(DispenseFailureType.LowPressureResponse);
      if (dispenseFailureType.HasValue)
      {
        switch (dispenseFailureType.GetValueOrDefault())
        {
          // High impedance: `NumberOfEvents` BAD_UNCERTAIN events, each landing either below Lower
          // or above Upper. The events have no spacing delay, so their timestamps may repeat.
          case DispenseFailureType.HighImpedanceResponse:
            int eventsAdded = 0;
            while (eventsAdded < this.NumberOfEvents.Value)
            {
              long epoch = this.EpochMillisecondsFromDateTime(DateTime.UtcNow);
              long timestamp = epoch - 3L;
              if (rand.Next() % 2 == 0)
              {
                // The value ranges from 1 to Lower - 2; for example, Lower 100 gives 1 to 98.
                DispenseEvent eventData = new DispenseEvent(CellState.BAD_UNCERTAIN, new ImpedanceEvent(epoch, 1 + rand.Next() % (this.LowerEventThreshold.Value - 1 - 1)), timestamp);
                eventsList.Add(eventData);
              }
              else
              {
                // The value ranges from Upper + 1 to 65530.
                DispenseEvent eventData = new DispenseEvent(CellState.BAD_UNCERTAIN, new ImpedanceEvent(epoch, this.UpperEventThreshold.Value + 1 + rand.Next() % (65530 - this.UpperEventThreshold.Value)), timestamp);
                eventsList.Add(eventData);
              }
              ++eventsAdded;
            }
            DispenseEventResponse resultHiZ = new DispenseEventResponse()
            {
              DispenseIsGood = false,
              LatestCellDispenses = eventsList,
              MaterialExtruded = true
            };
            if (hasTipExtension)
              this.CreateFakeDispenseCompletedEvents(resultHiZ);
            return resultHiZ;
          case DispenseFailureType.LowImpedanceResponse:
            // Low impedance returns the wrong number of in-range GOOD events, one more or one
            // fewer than `NumberOfEvents`, and never fewer than zero.
            int eventCount = rand.Next() % 2 == 0 ? this.NumberOfEvents.Value + 1 : Math.Max(0, this.NumberOfEvents.Value - 1);
            for (int eventIndex = 0; eventIndex < eventCount; ++eventIndex)
            {
              long epoch = this.EpochMillisecondsFromDateTime(DateTime.UtcNow);
              long timeStamp = epoch - 3L;
              DispenseEvent eventData = new DispenseEvent(CellState.GOOD, new ImpedanceEvent(epoch, this.LowerEventThreshold.Value + rand.Next() % (this.UpperEventThreshold.Value - this.LowerEventThreshold.Value)), timeStamp);
              eventsList.Add(eventData);
              await Task.Delay(2, cancellationToken);
            }
            DispenseEventResponse resultLoZ = new DispenseEventResponse()
            {
              DispenseIsGood = false,
              LatestCellDispenses = eventsList,
              MaterialExtruded = true
            };
            if (hasTipExtension)
              this.CreateFakeDispenseCompletedEvents(resultLoZ);
            return resultLoZ;
        }
      }
      // Any failure type the switch does not handle ends here, including LowPressureResponse and
      // any other scripted type.
      throw new NotImplementedException(string.Format("Not implemented DispenseFailureType: {0}", dispenseFailureType));
    }

    /// <summary>
    /// Chooses the fake dispense or aspirate protocol log. Each is a fixed sequence of messages,
    /// with one message per supplied event placed between two timed blocks.
    /// </summary>
    public async Task<LogMessageMetricResponse> GetProtocolLogDataAsync(
      CancellationToken cancellationToken,
      DateTime startTimeUtc,
      List<DispenseEvent> dispenseEvents,
      bool isDispense = true)
    {
      return isDispense ? await this.CreateFakeDispenseLogMessageAsync(cancellationToken, startTimeUtc, dispenseEvents) : await this.CreateFakeAspirateLogMessageAsync(cancellationToken, startTimeUtc, dispenseEvents);
    }

    private async Task<LogMessageMetricResponse> CreateFakeDispenseLogMessageAsync(
      CancellationToken cancellationToken,
      DateTime startTimeUtc,
      List<DispenseEvent> dispenseEvents)
    {
      long epoch = this.EpochMillisecondsFromDateTime(startTimeUtc);
      // The capacity of 21 matches the fixed messages: 8 in the first block and 13 in the second.
      // Event messages grow the list beyond that.
      List<LogMessageEntry> entries = new List<LogMessageEntry>(21);
      long timestamp = epoch;
      entries.Add(new LogMessageEntry(timestamp, "Message Read Failed"));
      long pressureDataAt = timestamp + 10L;
      entries.Add(new LogMessageEntry(pressureDataAt, "Pressure Data"));
      long lastPressureSyncAt = pressureDataAt + 10L;
      entries.Add(new LogMessageEntry(lastPressureSyncAt, "Last Pressure Sync Time Stamp"));
      long lastSampleIndexAt = lastPressureSyncAt + 10L;
      entries.Add(new LogMessageEntry(lastSampleIndexAt, "Last Sample index"));
      long bufferIndexAt = lastSampleIndexAt + 10L;
      entries.Add(new LogMessageEntry(bufferIndexAt, "Buffer index"));
      long finalIndexAt = bufferIndexAt + 10L;
      entries.Add(new LogMessageEntry(finalIndexAt, "finalIndex"));
      long heartbeatAt = finalIndexAt + 10L;
      entries.Add(new LogMessageEntry(heartbeatAt, "heartbeat"));
      long syncTimestampAt = heartbeatAt + 10L;
      entries.Add(new LogMessageEntry(syncTimestampAt, "syncTimestamp"));
      // Event messages start 80 ms after the start time and follow 2 ms apart, in list order.
      long eventAt = syncTimestampAt + 10L;
      if (dispenseEvents != null && dispenseEvents.Any<DispenseEvent>())
      {
        foreach (DispenseEvent dispenseEvent in dispenseEvents)
        {
          entries.Add(new LogMessageEntry(eventAt, string.Format("Real Impedance Event, Timestamp = {0}, ", dispenseEvent.Event.ImpedanceEventTimestamp) + string.Format("Value: {0}", dispenseEvent.Event.ImpedanceValue)));
          eventAt += 2L;
        }
      }
      // The second block starts 90 s after the start time, or at the latest impedance event
      // timestamp when events exist. That can fall before the event messages above, so the entries
      // are not guaranteed to be in time order.
      long secondBlockStart = epoch + 90000L;
      if (dispenseEvents != null && dispenseEvents.Any<DispenseEvent>())
        secondBlockStart = dispenseEvents.Max<DispenseEvent>(x => x.Event.ImpedanceEventTimestamp);
      long syncedTimestampAt = secondBlockStart;
      entries.Add(new LogMessageEntry(syncedTimestampAt, "syncedTimestamp"));
      // Within the second block the gaps are 55 ms, then 10 ms steps, then 128 ms before the
      // closing "Dispensing" messages.
      long signalRawAt = syncedTimestampAt + 55L;
      entries.Add(new LogMessageEntry(signalRawAt, "Signal Raw: Rows: Impedance Magnitude,Impedance Measurement Phase, Pressure Pascal"));
      long physicalRawAt = signalRawAt + 10L;
      entries.Add(new LogMessageEntry(physicalRawAt, "Physical Raw, Count of samples:"));
      long rawValuesAt = physicalRawAt + 10L;
      entries.Add(new LogMessageEntry(rawValuesAt, "35193.7,0.0"));
      long secondPressureDataAt = rawValuesAt + 10L;
      entries.Add(new LogMessageEntry(secondPressureDataAt, "Pressure Data"));
      long secondLastSampleIndexAt = secondPressureDataAt + 10L;
      entries.Add(new LogMessageEntry(secondLastSampleIndexAt, "Last Sample index"));
      long secondBufferIndexAt = secondLastSampleIndexAt + 10L;
      entries.Add(new LogMessageEntry(secondBufferIndexAt, "Buffer index"));
      long secondFinalIndexAt = secondBufferIndexAt + 10L;
      entries.Add(new LogMessageEntry(secondFinalIndexAt, "finalIndex"));
      long secondHeartbeatAt = secondFinalIndexAt + 10L;
      entries.Add(new LogMessageEntry(secondHeartbeatAt, "heartbeat"));
      long secondSyncTimestampAt = secondHeartbeatAt + 10L;
      entries.Add(new LogMessageEntry(secondSyncTimestampAt, "syncTimestamp"));
      long noReportsAt = secondSyncTimestampAt + 128L;
      entries.Add(new LogMessageEntry(noReportsAt, "Dispensing - No Reports"));
      long extremesCheckAt = noReportsAt + 10L;
      entries.Add(new LogMessageEntry(extremesCheckAt, "dispense check extremes"));
      long noIssuesAt = extremesCheckAt + 10L;
      entries.Add(new LogMessageEntry(noIssuesAt, "Dispensing - no issues"));
      return new LogMessageMetricResponse()
      {
        Entries = entries
      };
    }

    /// <summary>
    /// Aspirate variant: the same two-block layout and spacing as the dispense log, with aspirate
    /// wording and an extra values line.
    /// </summary>
    private async Task<LogMessageMetricResponse> CreateFakeAspirateLogMessageAsync(
      CancellationToken cancellationToken,
      DateTime startTimeUtc,
      List<DispenseEvent> dispenseEvents)
    {
      long epoch = this.EpochMillisecondsFromDateTime(startTimeUtc);
      List<LogMessageEntry> entries = new List<LogMessageEntry>();
      long timestamp = epoch;
      entries.Add(new LogMessageEntry(timestamp, "Aspirate Initial Check"));
      long pressureDataAt = timestamp + 10L;
      entries.Add(new LogMessageEntry(pressureDataAt, "Pressure Data"));
      long lastPressureSyncAt = pressureDataAt + 10L;
      entries.Add(new LogMessageEntry(lastPressureSyncAt, "Last Pressure Sync Time Stamp"));
      long lastSampleIndexAt = lastPressureSyncAt + 10L;
      entries.Add(new LogMessageEntry(lastSampleIndexAt, "Last Sample index"));
      long bufferIndexAt = lastSampleIndexAt + 10L;
      entries.Add(new LogMessageEntry(bufferIndexAt, "Buffer index"));
      long finalIndexAt = bufferIndexAt + 10L;
      entries.Add(new LogMessageEntry(finalIndexAt, "Final index"));
      long heartbeatAt = finalIndexAt + 10L;
      entries.Add(new LogMessageEntry(heartbeatAt, "heartbeat"));
      long syncTimeAt = heartbeatAt + 10L;
      entries.Add(new LogMessageEntry(syncTimeAt, "syncTime"));
      // Event messages begin 80 ms after the start time, 2 ms apart.
      long eventAt = syncTimeAt + 10L;
      if (dispenseEvents != null && dispenseEvents.Any<DispenseEvent>())
      {
        foreach (DispenseEvent dispenseEvent in dispenseEvents)
        {
          entries.Add(new LogMessageEntry(eventAt, string.Format("Real Impedance Event, Timestamp = {0}, ", dispenseEvent.Event.ImpedanceEventTimestamp) + string.Format("Value: {0}", dispenseEvent.Event.ImpedanceValue)));
          eventAt += 2L;
        }
      }
      long secondBlockStart = epoch + 90000L;
      // The aspirate log anchors on the latest cell dispense timestamp, while the dispense log uses the
      // impedance timestamp.
      if (dispenseEvents != null && dispenseEvents.Any<DispenseEvent>())
        secondBlockStart = dispenseEvents.Max<DispenseEvent>(x => x.CellDispenseTimestamp);
      long secondBlockSyncAt = secondBlockStart;
      entries.Add(new LogMessageEntry(secondBlockSyncAt, "Sync Time Stamp"));
      long signalRawAt = secondBlockSyncAt + 55L;
      entries.Add(new LogMessageEntry(signalRawAt, "Signal Raw: Rows: Impedance Magnitude,Impedance Measurement Phase, Pressure Pascal"));
      long valuesAt = signalRawAt + 10L;
      entries.Add(new LogMessageEntry(valuesAt, "values=35193.7,0.0, 13232.2"));
      long rawValuesAt = valuesAt + 10L;
      entries.Add(new LogMessageEntry(rawValuesAt, "35193.7,0.0"));
      long secondPressureDataAt = rawValuesAt + 10L;
      entries.Add(new LogMessageEntry(secondPressureDataAt, "Pressure Data"));
      long secondLastSampleIndexAt = secondPressureDataAt + 10L;
      entries.Add(new LogMessageEntry(secondLastSampleIndexAt, "Last Sample index"));
      long secondBufferIndexAt = secondLastSampleIndexAt + 10L;
      entries.Add(new LogMessageEntry(secondBufferIndexAt, "Buffer index"));
      long secondFinalIndexAt = secondBufferIndexAt + 10L;
      entries.Add(new LogMessageEntry(secondFinalIndexAt, "Final index"));
      long secondHeartbeatAt = secondFinalIndexAt + 10L;
      entries.Add(new LogMessageEntry(secondHeartbeatAt, "heartbeat"));
      long secondSyncTimeAt = secondHeartbeatAt + 10L;
      entries.Add(new LogMessageEntry(secondSyncTimeAt, "syncTime"));
      // The same 128 ms gap as in the dispense log comes before the last three messages, which end
      // with "Aspirate Success".
      long pressureSamplesAt = secondSyncTimeAt + 128L;
      entries.Add(new LogMessageEntry(pressureSamplesAt, "TRY TO GET PRESSURE SAMPLES"));
      long signalSamplesAt = pressureSamplesAt + 10L;
      entries.Add(new LogMessageEntry(signalSamplesAt, "TRY TO GET Signal SAMPLES"));
      long aspirateSuccessAt = signalSamplesAt + 10L;
      entries.Add(new LogMessageEntry(aspirateSuccessAt, "Aspirate Success"));
      return new LogMessageMetricResponse()
      {
        Entries = entries
      };
    }

    /// <summary>
    /// Returns the path built from the mock images setting, which the dispense path uses as the
    /// image directory.
    /// </summary>
    public string GetMockedSingleCellDetectionCameraImagePath()
    {
      return this.MockedSingleCellStageCameraFilePath;
    }
  }
}
