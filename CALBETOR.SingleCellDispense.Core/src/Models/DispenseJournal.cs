using System;
using System.Collections.Generic;

namespace CALBETOR.SingleCellDispense.Core.Models
{
    /// <summary>
    /// Per-dispense record of video frames and impedance readings, used for analysis and replay.
    /// </summary>
    public class DispenseJournal
    {
        /// <summary>
        /// Location details are fixed at construction because their setters are private.
        /// </summary>
        public DispenseJournal(Guid? dispenseGuid = null, string dispenseLocation = null, int? dispenseLocationWellColumn = null, int? dispenseLocationWellRow = null)
        {
            DispenseGuid = dispenseGuid;
            DispenseLocation = dispenseLocation;
            DispenseLocationWellColumn = dispenseLocationWellColumn;
            DispenseLocationWellRow = dispenseLocationWellRow;
        }

        /// <summary>
        /// The region of interest for the tracked impedance tip (called aperture because of a legacy bug).
        /// </summary>
        public ROI ImpedanceTipAperatureROI { get; set; }

        /// <summary>
        /// The ROI for the tip extension.
        /// </summary>
        public ROI TipExtensionAperatureROI { get; set; }

        /// <summary>
        /// The raw tracking info.
        /// </summary>
        public string TrackedDetectionData { get; set; }

        /// <summary>
        /// Null means analysis could not be completed; IsInvalid depends on this.
        /// </summary>
        public string FinalTrackedDetectionData { get; set; }

        /// <summary>
        /// Starts empty rather than null, so callers can add entries without checking.
        /// </summary>
        public List<VideoFrameEntry> VideoFrameEntries { get; set; } = new List<VideoFrameEntry>();

        /// <summary>
        /// List of impedance events.
        /// </summary>
        public List<ImpedanceEntry> ImpedanceEntries { get; set; } = new List<ImpedanceEntry>();

        /// <summary>
        /// The unique identifier for the dispense event.
        /// </summary>
        public Guid? DispenseGuid { get; private set; }

        /// <summary>
        /// The destination where this dispense event is dispensed to.
        /// </summary>
        public string DispenseLocation { get; private set; }

        /// <summary>
        /// If the location is a well, this is the well column.
        /// </summary>
        public int? DispenseLocationWellColumn { get; private set; }

        /// <summary>
        /// If the location is a well, this is the well row.
        /// </summary>
        public int? DispenseLocationWellRow { get; private set; }


        /// <summary>
        /// The Dispense Result.
        /// </summary>
        public ResultType DispenseResultType { get; set; }

        /// <summary>
        /// If a dispense result is a waste or a buffer, store the human readable message here.
        /// </summary>
        public string DispenseResultMessage { get; set; }

        /// <summary>
        /// Check if we are in an invalid state (means we were unable to do analysis) for this journal.
        /// </summary>
        public bool IsInvalid => FinalTrackedDetectionData == null;

        // clears the journal, for re-processing
        public void Clear()
        {
            // New lists are created rather than cleared, so any list taken out earlier keeps its
            // old entries.
            VideoFrameEntries = new List<VideoFrameEntry>();
            // Only the entry lists are reset. The ROIs, detection data and result fields keep
            // their values.
            ImpedanceEntries = new List<ImpedanceEntry>();
        }

        /// <summary>
        /// The numeric values are explicit. Changing them would alter any mode that was stored or
        /// sent as a number.
        /// </summary>
        public enum JournalMode
        {
            WRITE = 0,
            GENERATE = 1,
            REPLAY = 2,

            /// <summary>
            /// This is equal to the live serivce version, for now, just here for ease
            /// of programmability.
            /// </summary>
            DISABLED = 3,
            REPLAY_GENERATE_TRACKED_DETECTIONS = 4,
        }

        public enum ResultType
        {
            WASTE,
            WELL,
            BUFFER,
            NONE
        }

        /// <summary>
        /// Links a video frame number to its capture time.
        /// </summary>
        public class VideoFrameEntry
        {
            public long TimeStamp {get;set;}
            public int FrameNumber { get; set; }
        }

        /// <summary>
        /// One raw impedance reading as captured in the journal.
        /// </summary>
        public class ImpedanceEntry
        {
            public long Timestamp { get; set; }
            public int ImpedanceValue { get; set; }

            /// <summary>
            /// When "DiscoveryOrderIndex" is at a different value than "index" that means that we have to re-align
            /// the entries list with the (ordered) Tracking Detections. During dispense event tracking, we find
            /// multiple Impedance events per frame. Our original approach was to parallelize video processing and
            /// impedance processing independently. This resulted in no need for a Discovery index.
            /// However, imagine a scenario:
            /// 
            /// T2 = 10.1
            /// T3 = 20.2
            /// --- actual dispense tracking video frame event
            /// T4 = 30.3
            /// T5 = 40.4
            /// 
            /// Previously, the entries would be processed in order, giving us a list like so, with an index
            /// [0] = 10.1
            /// [1] = 20.2
            /// [2] = 30.3
            /// [3] = 40.4
            /// 
            /// If I parallelize impedance event data collection (IoT Loop threads reading impedance events off serial
            /// buffer) AND the video tracking, since I don't want to lock each time an impedance input comes in from IoT
            /// Hub OR video tracking, here is the sequence of events
            /// 
            /// [IoT Loop]
            /// Enter: 10.1
            /// *AND* Enter 20.2
            ///       LOCK
            ///       Trigger) Video Tracking Processes
            ///       * do analysis (lots of time consuming processing)
            ///         | this is also parallelized, so we get random load times
            /// [Video Tracking]
            /// .         Enter: 30.3;
            ///           Enter: 40.4;
            ///      Wait...;           
            /// 
            /// If someone decided to analyse the journal BEFORE Video Tracking processed impedance events (which happens
            /// half way through the journal generation), we'd have their behavior in effect, which means our list of 
            /// impedance events would be in this order
            /// [3] = 10.1
            /// [2] = 20.2
            /// [0] = 30.3
            /// etc.
            /// </summary>
            public int DiscoveryOrderIndex { get; set; } = -1;
        }
    }
}
