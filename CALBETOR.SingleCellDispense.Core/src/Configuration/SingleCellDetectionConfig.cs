using static CALBETOR.SingleCellDispense.Core.Models.DispenseJournal;

namespace CALBETOR.SingleCellDispense.Core.Configuration
{
    // JSON deserialization creates/sets the properties
    #pragma warning disable CS8618
    public class SingleCellDetectionConfig
    {
        /// <summary>
        /// Numeric values matter if the mode is stored as a number. Disabled is zero, so an omitted
        /// setting turns debug video off.
        /// </summary>
        public enum DebugVideoModeOptions
        {
            /// <summary>
            /// The default when the setting is absent.
            /// </summary>
            Disabled = 0,
            /// <summary>
            /// The most verbose overlay, used with the colour coding described on DebugVideoMode.
            /// </summary>
            Full = 1,
            /// <summary>
            /// A reduced output compared with Full.
            /// </summary>
            SummaryOnly = 2
        }
        
        /// <summary>
        /// Version of the current configuration
        /// </summary>
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// Shifts all x and y by a pixel value. This is used when the tip in the inner aperture doesn't align perfectly 
        /// to the ML trained model reference points and needs to be centered, so that the opening and closing of the tip is shifted 
        /// and ends up overlapping somewhere in the middle for each.
        /// In addition to shifting the images for the left and right offsets that are used to determine if the tip is expanding or contracting for highspeed movement
        /// </summary>
        public int ImageShiftMaxPixels { get; set; } = 20;

        /// <summary>
        /// Rotation correction on images. Currently this can only be done at 90 degree increments. A value of 1 will 
        /// rotate clockwise 90 degrees, a value of -2 will rotate conter clockwise 180 degrees.
        /// </summary>
        public int RotateCameraFrame { get; set; }
        
        /// <summary>
        /// The number of frames to process/skip every time we get back a video frame.
        /// </summary>
        public int CameraStreamBufferOffset { get; set; }

        /// <summary>
        /// In debug mode, the tool tracked object tips can be color coded to help visibility. When set to an aggressive setting like 'Full'- 
        /// Tool tracked objects will be color coded as follows:
        /// | -- Normal Objects
        /// - Printed with centroid, red tip center, and green gabor bounding rect
        /// Before Failover Repräsentierung (When Debug Only Video Mode is less than 'Full')
        /// - Printed with centroid, red tip center, white gabor bounding rect, and yellow center cell distance
        /// New Detection (Failover Detection)
        /// - Printed with white ML detection tip center, and green ML detection
        /// Transitioned
        /// - Printed with yellow/green total tip, centerline ring, ML estimated position
        /// </summary>
        public SingleCellDetectionConfig.DebugVideoModeOptions DebugVideoMode { get; set; }
        
        /// <summary>
        /// The number of frames to process per debug video based on dispense activity. Starts with the first activtivy, resets to 0 and stops
        /// after the number of frames to process is complete or the tool is initialized.
        /// </summary>
        public int DebugVideoFrameLength { get; set; }
        
        /// <summary>
        /// This setting determines if video should be saved from processing images continuously or just for dispense activity
        /// </summary>
        public bool SaveVideoFromDispense { get; set; }
        
        /// <summary>
        /// Directory to save low accuracy debug video in. Will store a best effort 
        /// saved off file in target location. Defaults to application execution path if it is not a proper, writable, directory.
        /// </summary>
        public string DebugVideoPath { get; set; }
        
        /// <summary>
        /// In debug mode, processed frames are able to include detections that are highlighted and store as
        /// analysis frames. This setting determines if the detections are visible or not. Typically it
        /// is dependable to turn this to false if using SaveVideoFromDispense setting as it can drastically improve the time to save images due to overly weighted Impedance detections added to
        /// each frame, making them considerably slow to write after          
        /// processing.
        /// </summary>
        public bool IncludeDetectionsInSavedDebugVideo { get; set; }

        /// <summary>
        /// Determines if a detection report should be created
        /// </summary>
        public bool CreateDetectionReport { get; set; }
        
        /// <summary>
        /// Desired integer number of images to capture when dispensing. This number will fill a capture buffer, 
        /// at a defined rate of a multiplier of the cell tracking max travel distance, via using a massive camera 
        /// focus stack 
        /// </summary>
        public int CaptureBufferSize { get; set; }
        
        /// <summary>
        /// IP address of the dispense/valve tool service for Ventus
        /// </summary>
        public string StageManagerServiceAddress { get; set; } = "10.253.0.201";

        /// <summary>
        /// Port of the dispense/valve tool service for Ventus
        /// </summary>
        public int StageManagerServicePort { get; set; } = 5000;

        /// <summary>
        /// Port for UDP streaming for the Tip FOV Camera
        /// </summary>
        public int StageManagerVideoStreamPort { get; set; } = 8888;

        /// <summary>
        /// A DispenseJournal Mode indicating whether or not to attempt to persist journals to filesystem.
        /// </summary>
        public JournalMode JournalMode { get; set; }
        
        /// <summary>
        /// IP address of the single cell detection service for Ventus
        /// </summary>
        public string SCDServiceAddress { get; set; } =  "10.253.0.200";
        
        /// <summary>
        /// Port of the single cell detection service for Ventus
        /// </summary>
        public int SCDServicePort { get; set; } = 5000;
        
        /// <summary>
        /// Target save location for analysis videos / analysis images. Defaults
        /// to logging execution path + ./Analysis if value is invalid, empty, or not writable.
        /// </summary>
        public string ImageSaveLocation { get; set; } = string.Empty;

        /// <summary>
        /// Number of days to keep saved analysis videos / analysis images. Defaults to 7.
        /// </summary>
        public int ImageRetentionDays { get; set; } = 7;

        /// <summary>
        /// Determines if video should be processed at startup when tool is starting up
        /// versus waiting for manual triggers
        /// </summary>
        public bool StartVideoProcessingImmediately { get; set; }

        /// <summary>
        /// Enable a new way of detecting object bounding regions which could
        /// aid in better detection of special objects in our samples to improve
        /// the number of objects dispensed with atleast one in the aperture
        /// </summary>
        public bool RawDetectionMode { get; set; }
        
        /// <summary>
        ///Determines if the cell tracker should use the ML model only
        /// when tracking objects, ML + visual detection, or visual detection
        /// </summary>
        public CellTrackerConfig CellTracker { get; set; } = new CellTrackerConfig();
        
        /// <summary>
        /// When objects are dispensed as consumated as good objects, the tool will
        /// optionally send a new event notification to the waitress for downstream consumption. This flag
        /// determines if that should be allowed or suppressed.
        /// </summary>
        public bool SuppressToolDispensedCellNotifications { get; set; }

        /// <summary>
        /// When objects are dispensed as consumated as good objects, the tool will
        /// optionally send a new event notification to the waitress for downstream consumption. This flag
        /// determins if the configurated test message will be sent during tool initialization. This is primarily for
        /// testing of downstream services who are interested in these events for meta data or additional processing.
        /// </summary>
        public bool SendTestToolDispensedCellNotifications { get; set; }

        /// <summary>
        /// Fallback Y position of the tip extension aperture
        /// </summary>
        public int TipExtenstionAperatureFallBackY { get; set; }

        /// <summary>
        /// Show when running with the debugger, a window that shows
        /// analysis behind the scenes for debugging purposes
        /// </summary>
        public bool ShowDebugWindow { get; set; }
        
        /// <summary>
        /// Scales for efficiency in larger frame sizes due to deep learning inference 
        /// scaling/memory restrictions. Backdrounds will usually create rectangles too large to process on an Intel NUC when inferencing, so the capture
        /// is scaled with image sizes usually over 2000x2000ish pixels
        /// </summary>
        public double CameraOutputScaleFactor { get; set; }

        /// <summary>
        /// Used to only send images to the inference server but not process them. This can be helpful if you are testing / debugging just the image alignment process
        /// and mostly if you're viewing debug video
        /// </summary>
        public bool DoNotProcessVideo { get; set; }

        /// <summary>
        /// For debugging. If true, saves images from inference to the debug folder
        /// </summary>
        public bool SaveImages { get; set; }
        
        /// <summary>
        /// For debugging. If true, saves tip alignment data (tip region figures, localization visualization, etc)
        /// </summary>
        public bool SaveTipAlignmentDebugData { get; set; }
        
        /// <summary>
        /// The number of frames to allow in the processing queue from the camera capture before skipping
        /// </summary>
        public int StartUpFramesAllowed { get; set; }

        /// <summary>
        /// Contains configuration parameters for doing tip alignment
        /// </summary>
        public TipAlignmentConfig TipAlignment { get; set; }
    }
#pragma warning restore CS8618
}
