using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using BioAssemblyBot.ComputerVision.OpenCV;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Calibration.ToolSensor;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;
using MathNet.Numerics;
using MathNet.Spatial.Euclidean;

namespace BioAssemblyBot.Core.ToolSensor
{
    public sealed class DualCameraToolSensor : IDualCameraToolSensor
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DualCameraToolSensor));

        private readonly IDualCameraToolSensorCaptureDevice cameraDevice;
        private readonly IRobotProvider robot;
        private readonly ToolSensorCalibration toolSensorCalibration;
        private readonly GpioBaseCalibration gpioChannelCalibration;

        private readonly Stopwatch stopwatch = new Stopwatch();

        private readonly int[] maskdata;

        private readonly Mat imageA = new Mat();
        private readonly Mat imageB = new Mat();
        private readonly Mat imageAEncoded = new Mat();
        private readonly Mat imageAResized = new Mat();
        private readonly Mat imageBResized = new Mat();
        private readonly Mat backBuffer = new Mat();

        private readonly BackgroundSubtractor inputBackGroundFilterA;
        private readonly BackgroundSubtractor inputBackGroundFilterB;
        private readonly Mat imageAEroded = new Mat();
        private readonly Mat imageADilated = new Mat();
        private readonly byte[] imageABlurredBytes;
        private string imageANamePositive = "XAxis_Positive";
        private string imageANameNegative = "XAxis_Negative";
        private bool imageAIsMatchForProbeType = false;
        private readonly CameraImageOrientation XYOrientation;
        private readonly CameraImageOrientation YYOrientation;
        private readonly DctsDiagnosticImageStore diagnosticImageStore;

        // State
        private DualCameraToolSensorStatus state = DualCameraToolSensorStatus.Ready;

        #region Events

        public DualCameraToolSensorStatus Status => state;

        private void OnStateChanged(DualCameraToolSensorStatus status) => state = status;

        public BacklightControlEnum BackLightControl => toolSensorCalibration?.BacklightControl ?? BacklightControlEnum.Unknown;

        public event EventHandler<string> StatusChanged;

        #endregion

        public DualCameraToolSensor(
            IDualCameraToolSensorCaptureDevice captureDevice,
            IRobotProvider robot,
            ToolSensorCalibration calibration,
            GpioBaseCalibration gpioChannelCalibration,
            DctsDiagnosticImageStore diagnosticImageStore)
        {
            this.cameraDevice = captureDevice ?? throw new ArgumentNullException(nameof(captureDevice));
            this.robot = robot ?? throw new ArgumentNullException(nameof(robot));
            this.toolSensorCalibration = calibration ?? throw new ArgumentNullException(nameof(calibration));
            this.gpioChannelCalibration = gpioChannelCalibration ?? throw new ArgumentNullException(nameof(gpioChannelCalibration));

            // All working buffers are sized once from calibration. Calibration changes after
            // construction do not resize them.
            maskdata = new int[this.toolSensorCalibration.FrameWidth * this.toolSensorCalibration.FrameHeight];
            this.inputBackGroundFilterA = new BackgroundSubtractor(this.toolSensorCalibration.HistoryLength, this.toolSensorCalibration.BackgroundSensitivity);
            this.inputBackGroundFilterB = new BackgroundSubtractor(this.toolSensorCalibration.HistoryLength, this.toolSensorCalibration.BackgroundSensitivity);
            this.imageABlurredBytes = new byte[this.toolSensorCalibration.ROIWidth * this.toolSensorCalibration.ROIHeight];

            // Image A's orientation lives in YYOrientation and image B's in XYOrientation. Both
            // capture paths pass them in that pairing.
            this.YYOrientation = calibration.CameraImageAOrientation;
            this.XYOrientation = calibration.CameraImageBOrientation;
            this.diagnosticImageStore = diagnosticImageStore ?? throw new ArgumentNullException(nameof(diagnosticImageStore));

            // These handlers are never unsubscribed, so the robot keeps this sensor alive.
            this.robot.ConnectionStateChanged += OnCameraConnectionStateChanged;
            this.robot.OnError += Robot_OnError;
        }

        #region Camera Health

        /// <summary>
        /// Recovering from an e-stop typically does so by disconnecting and reconnecting the host.
        /// This powers off the camera device.
        /// </summary>
        private void OnCameraConnectionStateChanged(object sender, EventArgs e)
        {
            // Powers the camera off only once the host is connected and not e-stopped.
            // CameraPowerOffAsync would ignore the call in any other state.
            if (!robot.IsConnected || robot.IsEmergencyStopped) return;

            // Power off the camera
            Task.Run(CameraConnectionStateChangedAsync);
        }

        /// <summary>
        /// Recovering from an e-stop typically does so by disconnecting and reconnecting the host.
        /// This powers off the camera device once the e-stop is cleared.
        /// </summary>
        private void Robot_OnError(object sender, EventArgs e)
        {
            if (!robot.IsEmergencyStopped) return;

            // Power off the camera
            Task.Run(Robot_OnErrorAsync);
        }

        private async Task CameraConnectionStateChangedAsync()
        {
            try
            {
                // Power off the camera, in case we're dealing with a device that crashed
                await CameraPowerOffAsync();
            }
            catch (Exception ex)
            {
                Logger.Error($"CameraConnectionStateChang Failed: {ex.Message}", ex);
            }
        }

        private async Task Robot_OnErrorAsync()
        {
            try
            {
                // Wait for the e-stop to be cleared
                while (robot.IsEmergencyStopped) await Task.Delay(100);

                // Power off the camera, in case we're dealing with a device that crashed
                await CameraPowerOffAsync();
            }
            catch (Exception ex)
            {
                Logger.Error($"CameraConnectionStateChang Failed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// State changes at once on the calling thread, but listeners are invoked on the thread
        /// pool with a null sender. Messages can therefore arrive out of order.
        /// </summary>
        private void SendMessage(DualCameraToolSensorStatus status, string message)
        {
            OnStateChanged(status);
            Task.Run(() => this.StatusChanged?.Invoke(null, message));
        }

        /// <summary>
        /// Returns true when the longest of the three marker-to-marker vectors, the diagonal, runs
        /// closer to the image X axis than to the Y axis. Example: a diagonal of (10, 3) normalises
        /// to about (0.96, 0.29), which gives true. Any blob count other than three throws.
        /// </summary>
        private bool IsOrientationXYOrientation(Mat m)
        {
            // Find the points for the three markers out
            Point2D[] blobs = OpenCVFunctions.findBlobs(m, 1500f, 50000f);
            if (blobs.Length != 3)
            {
                throw new InvalidOperationException("Need 3 blue markers to detect orientation.");
            }

            // There are 3 vectors, one for each direction between the three points
            Vector2D diagAC = blobs[0] - blobs[1];
            Vector2D diagBC = blobs[0] - blobs[2];
            Vector2D diagAB = blobs[1] - blobs[2];

            // Determine which of the vectors represents the diagonal.
            if (diagBC.Length > diagAC.Length) diagAC = diagBC;
            if (diagAB.Length > diagAC.Length) diagAC = diagAB;
            diagAC = diagAC.Normalize();

            // Figure and return if the diagonal is more Y or X
            Vector2D xAxis = new Vector2D(1, 0);
            Vector2D yAxis = new Vector2D(0, 1);
            return Math.Abs(diagAC.DotProduct(xAxis)) > Math.Abs(diagAC.DotProduct(yAxis));
        }

        public Task LearnBackgroundAsync()
        {
            return Task.Run(LearnBackgroundWorker);
        }

        /// <summary>
        /// Process an image file to match the orientation of the 3 Blue Markers.
        /// </summary>
        private void ProcessImageToMatchOrientation(CameraImageOrientation orientation, string filename, Mat inputImage, Mat bufferImage, Mat outputImage)
        {
            switch (orientation)
            {
                case CameraImageOrientation.Normal:  // Noramlly, do nothing
                    {
                        // Crop the Image                        
                        var croppedImage = inputImage;
                        OpenCVFunctions.centeredCrop(
                            croppedImage, 
                            toolSensorCalibration.ROIWidth, 
                            toolSensorCalibration.ROIHeight, 
                            outputImage);

                        // Save
                        diagnosticImageStore.SaveDiagnosticImage(outputImage, $"{filename}_{orientation}");
                    }
                    break;
                case CameraImageOrientation.XFlipped:   // X-Axis flip
                    {
                        // Flip
                        OpenCVFunctions.flip(inputImage, bufferImage, 1);

                        // Save
                        diagnosticImageStore.SaveDiagnosticImage(bufferImage, $"{filename}_{orientation}");

                        // Crop the Image
                        var croppedImage = bufferImage;
                        OpenCVFunctions.centeredCrop(
                            croppedImage, 
                            toolSensorCalibration.ROIWidth, 
                            toolSensorCalibration.ROIHeight, 
                            outputImage);
                        
                        // Save
                        diagnosticImageStore.SaveDiagnosticImage(outputImage, $"{filename}_{orientation}");
                        break;
                    }

                default:
                    throw new NotImplementedException($"{orientation} transformation not implemented ({filename})");
            }
        }

        /// <summary>
        /// Decides which camera image shows the X axis. Exactly one of the two images must have an
        /// X-leaning marker diagonal; otherwise this throws ExternalException. The result also sets
        /// which capture name goes with which image for later captures.
        /// </summary>
        private void IdentifyPositiveAndNegativeAxii()
        {
            // Process the Images to match Orrientation. Image can either be Image "Y" or Image "X". 
            // All the methods work on the defintion that Image "Y" is the default.
            // "X" images need to be transformed so it looks like "Y"
            try
            {
                // This works on whatever images were last captured and oriented, so a capture must
                // come before it.
                imageAIsMatchForProbeType = IsOrientationXYOrientation(imageAEncoded);
            }
            catch (Exception ex)
            {
                Logger.Error($"ROI orientation is Atypical", ex);
                throw new ExternalException($"ROI orientation is Atypical");
            }

            // Now check the other axis, because it should be the opposite.
            bool isOppositeOrientation = false;
            try
            {
                isOppositeOrientation = IsOrientationXYOrientation(imageBResized);
            }
            catch (Exception ex)
            {
                Logger.Error($"Other orientation is Atypical", ex);
                throw new ExternalException($"Other orientation is Atypical");
            }

            // We need a positive, negative configuration.
            if (imageAIsMatchForProbeType && isOppositeOrientation)
            {
                Logger.Error("Problem with axes");
                throw new ExternalException("Problem with axes");
            }

            if (imageAIsMatchForProbeType == false && isOppositeOrientation == false)
            {
                Logger.Error("Both orientation == false. bad lighting?");
                throw new ExternalException("Both orientation == false. bad lighting?");
            }

            // Now if imageAIsMatchForProbeType is correct, imageAEncoded will be XAxis
            // otherwiae now we now X is imageB
            if (imageAIsMatchForProbeType == true)
            {
                this.imageANamePositive = "XAxis_Positive";
                this.imageANameNegative = "XAxis_Negative";
                Logger.Info($"Typical Config imageANameEncoded is Positive X, imageNameRaw is Negative X");
            }
            else
            {
                // When image A is not the X view, the two capture names are swapped. The next
                // CaptureAsync then fills the buffers under the other names.
                this.imageANameNegative = "XAxis_Positive";
                this.imageANamePositive = "XAxis_Negative";
                Logger.Info($"Atypical Config imageANameEncoded is Positive Y, imageNameRaw is Negative Y");
            }
        }

        /// <summary>
        /// Returns false without throwing whenever no usable tip is found. The caller treats that
        /// as "not visible" rather than as a capture failure.
        /// </summary>
        private bool ComputeToolTipCoord(
            ToolType toolType,
            string fileName,
            Mat imageANegativeRaw,
            Mat imageADifference,
            out Point2D coord)
        {
            coord = new Point2D();

            // Remove any stray pixels. 
            {
                // Erosion followed by dilation removes specks smaller than the kernel and leaves
                // larger shapes roughly the same size.
                OpenCVFunctions.erode(imageADifference, imageAEroded);
                diagnosticImageStore.SaveDiagnosticImage(imageAEroded, fileName + "_ae");
            }

            // Make the contour surface nice and smooth.
            {
                OpenCVFunctions.dilate(imageAEroded, imageADilated);
                // The dilated mask is copied before blurring. The triangle search tests these
                // unblurred bytes for foreground. The buffer is ROI-sized, so the images must
                // already be cropped.
                imageADilated.CopyTo(this.imageABlurredBytes);
                diagnosticImageStore.SaveDiagnosticImage(imageADilated, fileName + "_ad");

                OpenCVFunctions.blur(imageADilated, imageAEroded);
                diagnosticImageStore.SaveDiagnosticImage(imageAEroded, fileName + "_ab");
            }

            // Extract the contours from the image
            Point2D[][] contours = OpenCVFunctions.findContours(imageAEroded);

            // Filter out bad contours.
            if (contours.Length == 0) return false;
            contours = contours.Where(a => IsValidContour(a)).ToArray();
            if (contours.Length == 0) return false;

            // Choose a contour
            IContourToolType contourToolType;

            // Ambient-light heads use the lowest contour, and every other tool uses the largest
            // area.
            if (toolType == ToolType.AmbientLightHead278 ||
                toolType == ToolType.AmbientLightHead365 ||
                toolType == ToolType.AmbientLightHead385 ||
                toolType == ToolType.AmbientLightHead400 ||
                toolType == ToolType.AmbientDualDispense)
            {
                contourToolType = new ContourToolTypes.ContourChooseLowest();
            }
            else
            {
                contourToolType = new ContourToolTypes.ContourChooseLargestArea();
            }

            Point2D[] contour = contourToolType.DetermineSuitableContour(contours, this.toolSensorCalibration);
            if (contour == null) return false;

            // We may get some giant contours over the left-hand-side because of lighting.
            // Let us argue that the area should be appropriately large to consider it real.
            if (OpenCVFunctions.contourArea(contour) < toolSensorCalibration.MinimumToolArea) return false;

            // We may run into issues on on the right-hand-side of the FOV, with the syringe tool, where the 
            // contour around the syringe tool is incorrect.
            //
            // The lowest point is then determine to be the bottom of the syringe tool. 
            // To remedy this issue, we can impose a minimum tool height so that we're not deciding
            // the point of the tool in the middle of the tool.
            Point2D bottom = contour.Aggregate((a, b) => a.Y > b.Y ? a : b);
            // Requiring at least ToolLength rows above the bottom keeps the upward search and its
            // windows inside the image.
            if (bottom.Y < this.toolSensorCalibration.ToolLength) return false;

            // Write out the countour found.
            {
                // imageAEroded is reused here only for the diagnostic drawing. Nothing after this
                // reads it.
                OpenCVFunctions.fill(imageAEroded, 0);
                OpenCVFunctions.drawContours(imageAEroded, new Point2D[][] { contour });
                diagnosticImageStore.SaveDiagnosticImage(imageAEroded, fileName + "_ct");
            }

            // Perform the road algorithim if we're using probe.
            if (toolType == ToolType.Probe)
            {
                return ComputeToolTipCoordRoad(fileName, imageANegativeRaw, bottom, contour, out coord);
            }

            // Otherwise perform the trownd algorithim
            return ComputeToolTipCoordTriangle(fileName, imageANegativeRaw, bottom, contour, out coord);
        }

        /// <summary>
        /// Finds the centre of the round probe tip. Each interior pixel of the contour is scored by
        /// how evenly far it sits from nearby contour points, and the most even one is taken as the
        /// circle centre.
        /// </summary>
        private bool ComputeToolTipCoordRoad(
            string fileName,
            Mat imageNegativeRaw,
            Point2D bottom,
            Point2D[] contour,
            out Point2D coord)
        {
            coord = new Point2D(-1, -1);

            if (contour == null)
            {
                Logger.Warn("No contour passed to ComputeToolTipCoordRoad.");
                return false;
            }

            if (contour.Length == 0)
            {
                Logger.Warn("Empty contour passed to ComputeToolTipCoordRoad.");
                return false;
            }

            // Find all the horizontal lines for each given Y coordinate.
            //
            double minimum = contour.Min(a => a.Y);
            double maximum = contour.Max(a => a.Y);

            if (minimum >= maximum)
            {
                Logger.Warn("Minimum>=Maximum detected in ComputeToolTipCoordRoad");
                return false;
            }

            Dictionary<Point2D, List<Vector2D>> vectors = new Dictionary<Point2D, List<Vector2D>>();
            // Rows step by one from the top of the contour to its bottom. Only rows where the
            // contour has at least two points with different X contribute candidate pixels, so a
            // single-column row adds nothing.
            for (double y = minimum; y <= maximum; y += 1)
            {
                // Find the contour for that Y
                var entries = contour.Where(a => a.Y == y).ToArray();
                if (entries.Length >= 2)
                {
                    // Compute the terminating left and right co-ordinate
                    double minimumX = entries.Min(a => a.X);
                    double maximumX = entries.Max(a => a.X);

                    if (minimumX < maximumX)
                    {
                        // Change X to double
                        for (double x = minimumX; x <= maximumX; ++x)
                        {
                            // Compute the vector to the white area
                            bool isRejected = false;
                            Point2D position = new Point2D(x, y);
                            List<Vector2D> points = new List<Vector2D>();
                            foreach (var point in contour)
                            {
                                Vector2D direction = point - position;
                                // Any contour point closer than MinimumOvalRadius rejects the
                                // candidate outright. This keeps only pixels at least that far
                                // from every edge.
                                if (direction.Length < toolSensorCalibration.MinimumOvalRadius)
                                {
                                    isRejected = true;
                                    break;
                                }

                                // Only contour points within MaximumOvalRadius enter the score, so
                                // distant parts of the tool shaft don't skew the spread. A
                                // candidate with no such points is dropped.
                                if (direction.Length <= toolSensorCalibration.MaximumOvalRadius)
                                {
                                    points.Add(point - position);
                                }
                            }

                            if (!isRejected && points.Count > 0)
                            {
                                // Each (x, y) pair is visited once, so Add never meets a duplicate
                                // key.
                                vectors.Add(position, points);
                            }
                        }
                    }
                }
            }

            if (vectors.Count == 0)
            {
                return false;
            }

            // Compute the cost set for each point with the minimum difference in vectors.
            double minimumDeviation = double.MaxValue;

            // The smallest sample standard deviation of distances wins. Points at equal distance
            // from the candidate mean it sits at the centre of a circular outline. On a tie the
            // first key reached is kept.
            foreach (var key in vectors.Keys)
            {
                var standardDeviation = StandardDeviation(vectors[key].Select(a => a.Length));

                if (standardDeviation < minimumDeviation)
                {
                    coord = key;
                    minimumDeviation = standardDeviation;
                }
            }

            double tipX = coord.X;
            double tipY = coord.Y;
            Logger.Info($"Global Minimum/Maximum {tipX},{tipY}");

            // Move the x coordinate horizontally to centre it of the contour
            double left = contour
                .Where(a => (int)a.Y == (int)tipY)
                .Min(a => a.X);
            double right = contour
                .Where(a => (int)a.Y == (int)tipY)
                .Max(a => a.X);
            // This is half the row width, reused below as a radius. Example: left 100 and right
            // 120 give cx 10 and tipX 110.
            double cx = (right - left) / 2;
            Logger.Info($"BEFORE  {left}-->{right} (Delta:{cx})");
            tipX = left + cx;

            // Move the y coordinate up from the bottom of the contour by the same distance
            double lowest = contour
               .Where(a => (int)a.X == (int)tipX)
               .Max(a => a.Y);
            tipY = lowest - cx;
            Logger.Info($"AFTER {tipX},{tipY}");

            coord = new Point2D(tipX, tipY);
            OpenCVFunctions.circle(imageNegativeRaw, coord, 1, -1, 255, 0, 255);
            OpenCVFunctions.circle(imageNegativeRaw, coord, 5, 1, 255, 0, 255);
            return true;
        }

        /// <summary>
        /// This is the running (Welford) sample standard deviation, computed in one pass without
        /// keeping the values. Example: values 2 and 4 give mean 3, m2 2, and result sqrt(2 / 1) ≈
        /// 1.414. Fewer than two values return 0.
        /// </summary>
        private static double StandardDeviation(IEnumerable<double> values)
        {
            int n = 0;          // Holds the number of Elements so far.
            double mean = 0.0;  // Holds the current Arithmetic mean.
            double m2 = 0.0;    // Helper used to calcuate the Variance.
            double result = 0.0;   // Holds the result.

            foreach (double value in values)
            {
                n++;
                double delta = value - mean;
                mean += delta / n;
                m2 += delta * (value - mean);
            }

            if (1 < n)
            {
                result = Math.Sqrt(m2 / (n - 1));
            }
            return result;
        }

        /// <summary>
        /// Use a triangle to describe the tip.
        /// </summary>
        private bool ComputeToolTipCoordTriangle(
            string fileName,
            Mat imageNegativeRaw,
            Point2D bottom,
            Point2D[] contour,
            out Point2D coord)
        {
            Tuple<double, double> bestFit;
            int yMinimum;
            int yMaximum;

            coord = new Point2D();

            // The window skips ExcludeToolBottomHeight rows at the bottom and spans ToolLength
            // rows above that. Example: bottom.Y 300, exclude 10 and length 50 give rows 240 to
            // 290.
            yMaximum = ((int)(bottom.Y)) - toolSensorCalibration.ExcludeToolBottomHeight;
            yMinimum = ((int)(bottom.Y)) - toolSensorCalibration.ToolLength - toolSensorCalibration.ExcludeToolBottomHeight;

            // Sort by descending Y, then ascending X
            Point2D[] tipCoords = contour
                .Where(a => a.Y >= yMinimum && a.Y <= yMaximum)
                .OrderByDescending(a => a.Y)
                .ThenBy(a => a.X)
                .ToArray();
            if (tipCoords.Length == 0) return false;

            // Scan the tip coordinates and generate the average X for each tip line  
            // Determine the centre line from those lines
            List<Point2D> lines = new List<Point2D>();
            {
                int j;
                double label = tipCoords[0].Y;
                double minimum = tipCoords[0].X;
                double maximum = minimum;     // Edge of tool

                for (int i = 0; i < tipCoords.Length; i++)
                {
                    // A change of Y closes the previous row, and its midpoint is recorded.
                    if (Math.Abs(tipCoords[i].Y - label) > 0)
                    {
                        // Construct the middle with the new x
                        if (toolSensorCalibration.MaximumDistanceFromCenter > 0 && lines.Count > 0)
                        {
                            // BEWARE
                            // Breaks if the last X co-ordinate is within range. In cases where the tool is never realiable.
                            var lastPoint = lines.Last();
                            Point2D pt = new Point2D((minimum + (maximum - minimum) / 2), label);
                            if (pt.DistanceTo(lastPoint) <= toolSensorCalibration.MaximumDistanceFromCenter)
                            {
                                lines.Add(new Point2D((minimum + (maximum - minimum) / 2), label));
                            }
                        }
                        else
                        {
                            lines.Add(new Point2D((minimum + (maximum - minimum) / 2), label));
                        }

                        // Update for next y
                        label = tipCoords[i].Y;
                        minimum = tipCoords[i].X;
                        maximum = minimum;
                    }
                    else
                    {
                        maximum = tipCoords[i].X;
                    }
                }

                // Draw the centre-line in image
                for (j = 1; j < lines.Count; j++)
                {
                    OpenCVFunctions.line(
                        imageNegativeRaw, lines[j - 1], lines[j], 2,
                        255, 0, 255);
                }
                diagnosticImageStore.SaveDiagnosticImage(imageNegativeRaw, fileName + "_pl");
            }

            // Determine the linear-line for the regression
            var xValues = lines.Select(a => a.Y).ToArray();
            var yValues = lines.Select(a => a.X).ToArray();
            bestFit = Fit.Line(xValues, yValues);

            // We need a R2 value here..
            var function = Fit.LineFunc(xValues, yValues);
            GoodnessOfFit.RSquared(xValues.Select(a => function(a)), yValues);

            // Now scan up the tool until we reach the negative 
            int py, px, pv;
            // The scan runs from the contour bottom upward, over at most ToolLength rows.
            for (py = (int)bottom.Y; py > bottom.Y - toolSensorCalibration.ToolLength; py--)
            {
                // Check the gradient to see if we have a zero slope
                if (double.IsNaN(bestFit.Item1) || double.IsNaN(bestFit.Item2))
                {
                    // Use the first tip point we computed as an approximation for the start of the line.
                    px = (int)lines[0].X;
                }
                else
                {
                    px = (int)function(py);
                }

                // Negatives may have scalpel blade in the way. Then we need to move deeper in.
                pv = px + py * ((int)this.toolSensorCalibration.ROIWidth);

                if (pv < 0 || pv >= imageABlurredBytes.Length) continue;
                // A zero byte is background in the dilated mask, so the scan keeps climbing. The
                // first non-zero pixel on the line is the tip.
                if (imageABlurredBytes[pv] <= 0) continue;

                // Success:Return the point
                coord = new Point2D(px, py);

                // Annotate the blob
                OpenCVFunctions.circle(imageNegativeRaw, coord, 1, -1, 255, 0, 255);
                OpenCVFunctions.circle(imageNegativeRaw, coord, 5, 1, 255, 0, 255);
                return true;
            }

            // Failed
            return false;
        }

        /// <summary>
        /// Retries up to MaxCaptureRetries. Any exception inside an attempt powers the lights on,
        /// resets the device, re-identifies the axes and tries again. When every attempt fails this
        /// throws, and with zero retries it throws at once.
        /// </summary>
        public async Task<DualCameraToolTipPosition> GetPositionAsync(bool archiveDiagnostics=false)
        {
            // Retry attempts, then report failure
            int pollOuterCount;
            for (pollOuterCount = 0; pollOuterCount < toolSensorCalibration.MaxCaptureRetries; ++pollOuterCount)
            {
                try
                {
                    // Clear out the previous diagnostic images
                    diagnosticImageStore.DeleteExistingDiagnosticImages();

                    // Capture the images
                    await cameraDevice.CaptureAsync(imageANamePositive, imageA, imageANameNegative, imageB);

                    // Process the Images to match Orrientation. Image can either be Image "Y" or Image "X". 
                    // All the methods work on the defintion that Image "Y" is the default.
                    // "X" images need to be transformed so it looks like "Y"
                    ProcessImageToMatchOrientation(YYOrientation, this.imageANamePositive, imageA, imageAResized, imageAEncoded);
                    // imageAResized is only scratch space for the flip. Each output goes to its
                    // own Mat, so both calls can share it.
                    ProcessImageToMatchOrientation(XYOrientation, this.imageANameNegative, imageB, imageAResized, imageBResized);

                    // Remove static. Save having to build a background based on context
                    inputBackGroundFilterA.Apply(imageAEncoded, backBuffer, 0);
                    diagnosticImageStore.SaveDiagnosticImage(backBuffer, $"{this.imageANamePositive}_bg", archiveDiagnostics);

                    // Compute the tooltip for image Positive
                    ToolType toolType = (robot.Robot.CurrentTool(true) ?? throw new InvalidOperationException("No tool is currently attached.")).ToolType;
                    bool imageAFound = ComputeToolTipCoord(toolType, this.imageANamePositive, imageAEncoded, backBuffer, out var coordA);
                    // A tip that is not found is not an exception. It is reported through the
                    // IsVisible flags and does not trigger a retry.
                    if (imageAFound)
                    {
                        diagnosticImageStore.SaveDiagnosticImage(imageAEncoded, $"{this.imageANamePositive}_done", archiveDiagnostics);
                    }

                    // Remove static. Save having to build a background based on context
                    inputBackGroundFilterB.Apply(imageBResized, backBuffer, 0);
                    diagnosticImageStore.SaveDiagnosticImage(backBuffer, $"{this.imageANameNegative}_bg", archiveDiagnostics);

                    // Compute the tooltip for image Negative
                    bool imageBFound = ComputeToolTipCoord(toolType, this.imageANameNegative, imageBResized, backBuffer, out var coordB);
                    if (imageBFound)
                    {
                        diagnosticImageStore.SaveDiagnosticImage(imageBResized, $"{this.imageANameNegative}_done", archiveDiagnostics);
                    }

                    var result = new DualCameraToolTipPosition()
                    {
                        IsVisibleOnXAxis = this.imageAIsMatchForProbeType ? imageAFound : imageBFound,
                        IsVisibleOnYAxis = this.imageAIsMatchForProbeType ? imageBFound : imageAFound,
                        XAxis = this.imageAIsMatchForProbeType ? coordA : coordB,
                        YAxis = this.imageAIsMatchForProbeType ? coordB : coordA,
                    };

                    return result;
                }
                catch (Exception ex)
                {
                    Logger.Warn($"Failed to compute CompteTToolTip", ex);

                    // Run a power cycle through the device, incase we're working with a device that crashed
                    LightsPowerOn();
                    SendMessage(DualCameraToolSensorStatus.Disconnected, "Power Cycle Tool Sensor Device");
                    try
                    {
                        await cameraDevice.ResetForCaptureFailureAsync(pollOuterCount);
                    }
                    finally
                    {
                        SendMessage(DualCameraToolSensorStatus.Ready, "Identify Backlight changed.");
                    }

                    // Identify the Positive and Negative Axii again.
                    for (int identifyCount = 0; identifyCount < toolSensorCalibration.MaxIdentifyRetries; ++identifyCount)
                    {
                        try
                        {
                            Logger.Info("Identifying the positive and negative axii.");
                            this.IdentifyPositiveAndNegativeAxii();
                            Logger.Info("Identified the positive and negative axii.");
                            break;
                        }
                        catch (Exception)
                        {
                            Logger.Warn($"Failed to identify the positive and negative axii (attempt {identifyCount + 1} of {toolSensorCalibration.MaxIdentifyRetries}).");
                        }

                        await Task.Delay(toolSensorCalibration.WaitForIdentifyCameraFeedsPeriodLength);
                    }

                    // Try again
                    continue;
                }
                finally
                {
                    // Backup if required.
                    diagnosticImageStore.BackupDiagnosticImages();
                }
            }

            // Something went very wrong
            throw new Exception($"{nameof(this.GetPositionAsync)} failed to complete - retry count exceeded:{pollOuterCount}");
        }

        /// <summary>
        /// Captures both oriented ROI images and returns them as X and Y. When every capture
        /// attempt fails, it still returns whatever the image buffers last held.
        /// </summary>
        public async Task<DualCameraToolSensorSnapshot> CaptureSnapshotAsync(OrientationMarkerRequirement markerRequirement)
        {
            bool isMarkerRequired = markerRequirement == OrientationMarkerRequirement.Required;

            // Orientation problems throw only when markers are required. Otherwise they are logged
            // and the snapshot is still built.
            void ReportOrientationProblem(string message, Exception exception = null)
            {
                if (isMarkerRequired)
                {
                    Logger.Error(message, exception);
                    throw new ExternalException(message);
                }

                Logger.Warn(message, exception);
            }

            // Retry attempts, then carry on with the last captured images
            for (int pollOuterCount = 0; pollOuterCount < toolSensorCalibration.MaxCaptureRetries; ++pollOuterCount)
            {
                try
                {
                    // Capture the images
                    await cameraDevice.CaptureAsync(imageANamePositive, imageA, imageANameNegative, imageB);

                    // Process the Images to match Orrientation.
                    ProcessImageToMatchOrientation(YYOrientation, this.imageANamePositive, imageA, imageAResized, imageAEncoded);
                    ProcessImageToMatchOrientation(XYOrientation, this.imageANameNegative, imageB, imageAResized, imageBResized);
                    break;
                }
                catch (Exception ex)
                {
                    Logger.Warn("Failed to capture the snapshot images", ex);

                    // Run a power cycle through the device, incase we're working with a device that crashed
                    SendMessage(DualCameraToolSensorStatus.Disconnected, "Power Cycle Tool Sensor Device");
                    try
                    {
                        await cameraDevice.ResetForCaptureFailureAsync(pollOuterCount);
                    }
                    finally
                    {
                        SendMessage(DualCameraToolSensorStatus.Ready, "Identify Backlight changed.");
                    }

                    // Re-identifying axes needs the markers, so it is skipped when they are
                    // optional.
                    if (!isMarkerRequired) continue;

                    // Identify the Positive and Negative Axii again.
                    for (int identifyCount = 0; identifyCount < toolSensorCalibration.MaxIdentifyRetries; ++identifyCount)
                    {
                        try
                        {
                            Logger.Info("Identifying the positive and negative axii.");
                            this.IdentifyPositiveAndNegativeAxii();
                            Logger.Info("Identified the positive and negative axii.");
                            break;
                        }
                        catch (Exception)
                        {
                            Logger.Warn($"Failed to identify the positive and negative axii (attempt {identifyCount + 1} of {toolSensorCalibration.MaxIdentifyRetries}).");
                        }

                        await Task.Delay(toolSensorCalibration.WaitForIdentifyCameraFeedsPeriodLength);
                    }
                }
            }

            // There are three bytes per ROI pixel, which assumes three-channel images.
            byte[] xAxisImage = new byte[toolSensorCalibration.ROIWidth * toolSensorCalibration.ROIHeight * 3];
            byte[] yAxisImage = new byte[toolSensorCalibration.ROIWidth * toolSensorCalibration.ROIHeight * 3];

            // Determine which of the images shows the X axis
            bool isImageAXAxis = false;
            bool isImageBXAxis = false;
            try
            {
                isImageAXAxis = IsOrientationXYOrientation(imageAEncoded);
            }
            catch (Exception ex)
            {
                ReportOrientationProblem("ROI orientation is Atypical", ex);
            }

            try
            {
                isImageBXAxis = IsOrientationXYOrientation(imageBResized);
            }
            catch (Exception ex)
            {
                ReportOrientationProblem("Other orientation is Atypical", ex);
            }

            if (isImageAXAxis & isImageBXAxis)
            {
                ReportOrientationProblem("Problem with axes");
            }

            if (!isImageAXAxis && !isImageBXAxis)
            {
                ReportOrientationProblem("Both orientation == false. bad lighting?");
            }

            // When orientation could not be decided without markers, isImageAXAxis stays false and
            // image B is returned as the X axis.
            if (isImageAXAxis)
            {
                imageAEncoded.CopyTo(xAxisImage);
                imageBResized.CopyTo(yAxisImage);
            }
            else
            {
                imageBResized.CopyTo(xAxisImage);
                imageAEncoded.CopyTo(yAxisImage);
            }

            return new DualCameraToolSensorSnapshot()
            {
                Width = toolSensorCalibration.ROIWidth,
                Height = toolSensorCalibration.ROIHeight,
                XAxis = xAxisImage,
                YAxis = yAxisImage,
            };
        }

        /// <summary>
        /// A contour touching the bottom ROI row is rejected, and so is an empty contour. A tool
        /// reaching the frame edge has its real tip outside the image.
        /// </summary>
        private bool IsValidContour(Point2D[] contour)
        {
            bool IsAnyContourTouchingTheBottomEdge =
                !contour.All(a => !(a.Y == toolSensorCalibration.ROIHeight - 1));

            return contour.Any() && !IsAnyContourTouchingTheBottomEdge;
        }

        #endregion

        #region Backlight Control

        /// <summary>
        /// Turn the lights on, no matter what the configuration is
        /// </summary>
        public void LightsPowerOn()
        {
            // The power relay channel is used when configured; otherwise the backlight channel is
            // used. With neither configured the call does nothing.
            var pinIO =
                this.gpioChannelCalibration.OutputDigital(OutputDigitalEnum.CameraTipDetectPowerRelay, true) ??
                this.gpioChannelCalibration.OutputDigital(OutputDigitalEnum.VisionTipDetectBacklightPower, true);

            if (pinIO == null) return;

            if (this.robot.IsConnected)
            {
                Logger.Info($"Turn lights ON.");
                this.robot.SetDigitalOutput(pinIO.Value, true);
            }
            else
            {
                Logger.Warn($"Cannot turn lights ON. Robot not connected.");
            }
        }

        /// <summary>
        /// Turn the lights off, no matter what the configuration is
        /// </summary>
        public void LightsPowerOff()
        {
            var pinIO =
                this.gpioChannelCalibration.OutputDigital(OutputDigitalEnum.CameraTipDetectPowerRelay, true) ??
                this.gpioChannelCalibration.OutputDigital(OutputDigitalEnum.VisionTipDetectBacklightPower, true);

            if (pinIO == null) return;

            if (this.robot.IsConnected)
            {
                Logger.Info($"Turn lights OFF.");
                this.robot.SetDigitalOutput(pinIO.Value, false);
            }
            else
            {
                Logger.Warn($"Cannot turn lights OFF. Robot not connected.");
            }
        }

        #endregion

        #region Camera power

        /// <summary>
        /// The blocking wrappers wait on the async versions, so failures surface wrapped in
        /// AggregateException.
        /// </summary>
        public void CameraPowerOn() => CameraPowerOnAsync().Wait();

        public async Task CameraPowerOnAsync()
        {
            // Shortcut. The off-line camera hanlder will take care of reconnect
            if (this.robot.IsEmergencyStopped)
            {
                Logger.Error("Cannot power on camera. E-STOP has been applied.");
                return;
            }
            if (!this.robot.IsConnected)
            {
                Logger.Error("Cannot power on camera. Host not connected.");
                return;
            }

            // Retry attempts, then report failure
            for (int pollOuterCount = 0; pollOuterCount < toolSensorCalibration.MaxCaptureRetries; ++pollOuterCount)
            {
                try
                {
                    await cameraDevice.CameraPowerOnAsync();
                    break;
                }
                catch (Exception ex)
                {
                    Logger.Warn($"Failed to power on the camera", ex);

                    // Run a power cycle through the device, incase we're working with a device that crashed
                    SendMessage(DualCameraToolSensorStatus.Disconnected, "Power Cycle Tool Sensor Device");
                    try
                    {
                        await cameraDevice.ResetForCaptureFailureAsync(pollOuterCount);
                    }
                    finally
                    {
                        SendMessage(DualCameraToolSensorStatus.Ready, "Identify Backlight changed.");
                    }

                    // Try again
                    continue;
                }
            }
        }

        public void CameraPowerOff() => CameraPowerOffAsync().Wait();

        public async Task CameraPowerOffAsync()
        {
            // Shortcut. The off-line camera hanlder will take care of reconnect
            if (this.robot.IsEmergencyStopped)
            {
                Logger.Error("Cannot power off camera. E-STOP has been applied.");
                return;
            }
            if (!this.robot.IsConnected)
            {
                Logger.Error("Cannot power off camera. Host not connected.");
                return;
            }

            try
            {
                await cameraDevice.CameraPowerOffAsync();
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to power off the camera: {ex.Message}", ex);
            }
        }

        #endregion


        #region Reset

        public void ResetToolSensor(int attemptCount) => ResetToolSensorAsync(attemptCount).Wait();

        public async Task ResetToolSensorAsync(int attemptCount)
        {
            // Execute the Reset command
            Logger.Warn($"Resetting the tool sensor device (attempt {attemptCount}).");
            await cameraDevice.ResetForCaptureFailureAsync(attemptCount);
        }

        public void FullResetToolSensor() => FullResetToolSensorAsync().Wait();

        public async Task FullResetToolSensorAsync()
        {
            Logger.Warn($"Full camera reset not supported. Attempt power-cycle only.");
            await cameraDevice.FullResetAsync();
        }

        #endregion

        #region Work

        /// <summary>
        /// Retries up to MaxCaptureRetries and stops at the first success. If every attempt fails,
        /// it throws, so LearnBackgroundAsync faults; with zero retries it throws at once.
        /// </summary>
        private void LearnBackgroundWorker()
        {
            int pollCount;
            for (pollCount = 0; pollCount < toolSensorCalibration.MaxCaptureRetries; ++pollCount)
            {
                // Retry attempts, then report failure
                try
                {
                    // Learn the background - first step is to reset it.
                    stopwatch.Restart();

                    // Reset, then apply and learn a static background
                    inputBackGroundFilterA.Reset();
                    inputBackGroundFilterB.Reset();
                    // Feeds HistoryLength frames, matching the history given to the subtractors at
                    // construction.
                    for (var index = 0; index < toolSensorCalibration.HistoryLength; ++index)
                    {
                        // Capture the images
                        cameraDevice.CaptureAsync(imageANamePositive, imageA, imageANameNegative, imageB).Wait();

                        // Process the Images to match Orrientation. Image can either be Image "Y" or Image "X". 
                        // All the methods work on the defintion that Image "Y" is the default.
                        // "X" images need to be transformed so it looks like "Y" - only do this for the input back subtractor to learn the background
                        this.ProcessImageToMatchOrientation(YYOrientation, imageANamePositive, imageA, imageAResized, imageAEncoded);
                        this.ProcessImageToMatchOrientation(XYOrientation, imageANameNegative, imageB, imageAResized, imageBResized);

                        // Apply to the input back ground subtractor
                        inputBackGroundFilterA.Apply(imageAEncoded, backBuffer, -1);
                        inputBackGroundFilterB.Apply(imageBResized, backBuffer, -1);
                    }

                    // Save the learned background
                    if (toolSensorCalibration.SaveTrainingDataEnabled == true)
                    {
                        diagnosticImageStore.BackupDiagnosticImages();
                    }
                    else
                    {
                        diagnosticImageStore.DeleteExistingDiagnosticImages();
                    }

                    // Identify the Positive and Negative Axii.
                    this.IdentifyPositiveAndNegativeAxii();

                    Logger.Info($"Done learning background. TIME={stopwatch.ElapsedMilliseconds}ms");
                }
                catch (Exception ex)
                {
                    Logger.Warn($"Failed to learn the background. Resetting the device and retrying.", ex);

                    // Signal the sensor as busy
                    LightsPowerOn();
                    SendMessage(DualCameraToolSensorStatus.Disconnected, "Power Cycle Tool Sensor Device");

                    // Attempt a reset of the device
                    try
                    {
                        cameraDevice.ResetForCaptureFailureAsync(pollCount).Wait();
                    }
                    finally
                    {
                        SendMessage(DualCameraToolSensorStatus.Ready, "Identify Backlight changed.");
                    }

                    // Try again
                    continue;
                }

                break;
            }

            // Every attempt failed
            if (pollCount >= toolSensorCalibration.MaxCaptureRetries)
            {
                throw new Exception($"{nameof(this.LearnBackgroundAsync)} failed to complete - retry count exceeded:{pollCount}");
            }
        }

        #endregion
    }
}
