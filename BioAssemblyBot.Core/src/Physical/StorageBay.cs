using CALBETOR.Core.Geometry;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using System.Runtime.Serialization;
using BioAssemblyBot.Core.Temperature;

namespace BioAssemblyBot.Core.Physical
{
    [Serializable]
    [DataContract]
    [KnownType(typeof(PhysicalProvider))]
    [KnownType(typeof(TemperatureStorageBay))]
    [KnownType(typeof(TemperatureToolHolder))]
    [KnownType(typeof(SingleToolHolder))]
    [XmlInclude(typeof(TemperatureStorageBay))]
    public class StorageBay : PhysicalObject
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        [XmlAttribute]
        [DataMember]
        public Boolean IsCalibrated { get; set; }

        [XmlAttribute]
        [DataMember]
        public Guid Id { get; set; }

        [XmlAttribute]
        [DataMember]
        public int Number { get; set; } // zero-based

        [XmlAttribute]
        [DataMember]
        public StorageBayType Type { get; set; }

        /// <summary>
        /// Number is zero-based, so descriptions show it plus one. Bay 0 is shown as "Bay #1".
        /// </summary>
        [XmlIgnore]
        public string Description => $"Bay #{Number + 1} ({Type})";

        [XmlIgnore]
        public string ShortDescription => $"Bay #{Number + 1}";

        [XmlIgnore]
        [DataMember]
        public SingleToolHolder ToolHolder;

        [DataMember]
        public Point3d DistanceOutsideVector;

        [DataMember]
        [XmlIgnore]
        public Point3d DistanceOutsidePoint;

        private const float LaneOverlapDepth = 5f;
        private const float LaneDepth = 92.5f;
        private const float LaneOverlapWidth = 5f;

        [DataMember]
        [XmlIgnore]
        public BoundingBox StorageBayLane;

        [DataMember]
        public List<ToolType> DisallowedToolTypes = new List<ToolType>();

        /// <summary>
        /// The parameterless constructor is needed for XML serialization. It passes no provider and
        /// still gives the bay a unique Id.
        /// </summary>
        public StorageBay()
            : base(null)
        {
            this.Id = Guid.NewGuid();
        }

        public StorageBay(IPhysicalProvider physical, Guid id, int number, StorageBayType storageBayType, SixAxisPoint position, bool isCalibrated, Point3d distanceOutsideVector, CalibrationValues calibrationValues, int calibrationOrder = -1)
            : base(physical)
        {
            // An empty Guid means none was stored, so a new one is issued.
            if (id == Guid.Empty)
            {
                this.Id = Guid.NewGuid();
            }
            else
            {
                this.Id = id;
            }
            this.Number = number;
            this.Type = storageBayType;
            this.Position = position;
            this.IsCalibrated = isCalibrated;
            this.DistanceOutsideVector = distanceOutsideVector;

            // Order matters here. The sanity check runs first so that a wiring mismatch throws
            // before any geometry is built. The outside vector must be set before the point and
            // the lane, because both read it. The lane must exist before the disallowed types are
            // worked out, because that step tests ring light positions against StorageBayLane.
            this.SanityCheckCalibrationValues(calibrationOrder, calibrationValues);
            this.SetDistanceOutsideVector(physical, number);
            this.CalculateDistanceOutsidePoint(calibrationValues);
            this.CalculateStorageBayLanes(calibrationValues);
            CalculateDisallowedToolTypesInBays(calibrationValues);
            this.Minimums = calibrationValues.StorageBays.Bays.First(b => b.Number == number).Minimums;

            // Only Ambient bays with an order from 1 to 10 get a ToolHolder. Every other bay keeps
            // a null holder, so AddTool and RemoveTool do nothing, CurrentTool returns null, and
            // HasTool returns false.
            if (this.Type == StorageBayType.Ambient)
            {
                if (calibrationOrder == 1)
                {
                    ToolHolder = new SingleToolHolder(this, InputAnalogEnum.AmbientBayToolIdentification1, physical);
                }
                else if (calibrationOrder == 2)
                {
                    ToolHolder = new SingleToolHolder(this, InputAnalogEnum.AmbientBayToolIdentification2, physical);
                }
                else if (calibrationOrder == 3)
                {
                    ToolHolder = new SingleToolHolder(this, InputAnalogEnum.AmbientBayToolIdentification3, physical);
                }
                else if (calibrationOrder == 4)
                {
                    ToolHolder = new SingleToolHolder(this, InputAnalogEnum.AmbientBayToolIdentification4, physical);
                }
                else if (calibrationOrder == 5)
                {
                    ToolHolder = new SingleToolHolder(this, InputAnalogEnum.AmbientBayToolIdentification5, physical);
                }
                else if (calibrationOrder == 6)
                {
                    ToolHolder = new SingleToolHolder(this, InputAnalogEnum.AmbientBayToolIdentification6, physical);
                }
                else if (calibrationOrder == 7)
                {
                    ToolHolder = new SingleToolHolder(this, InputAnalogEnum.AmbientBayToolIdentification7, physical);
                }
                else if (calibrationOrder == 8)
                {
                    ToolHolder = new SingleToolHolder(this, InputAnalogEnum.AmbientBayToolIdentification8, physical);
                }
                else if (calibrationOrder == 9)
                {
                    ToolHolder = new SingleToolHolder(this, InputAnalogEnum.AmbientBayToolIdentification9, physical);
                }
                else if (calibrationOrder == 10)
                {
                    ToolHolder = new SingleToolHolder(this, InputAnalogEnum.AmbientBayToolIdentification10, physical);
                }
            }

            // The identifier starts as Unknown until a tool has been seen in the bay.
            HadToolIdentifier = new ToolIdentifier(ToolType.Unknown, null);
        }

        /// <summary>
        /// This will return a new StorageBay that is not Calibrated, so it can be used in a "smarter" fashion. DistanceOutsideVector is copied, and therefore this representation
        /// will still know about the desired orientation of the bay (for example in which direction should tools be pulled out or put in). Therefore the Uncalibrated Bay can still be used for measurements.
        /// </summary>
        public StorageBay CopyUncalibrated()
        {
            // The copy gets a fresh Id and no Position. ToolHolder and the DisallowedToolTypes
            // list are the same instances as the source, so a change through either bay shows in
            // both.
            return new StorageBay {

                IsCalibrated = false,
                Number = this.Number,
                ToolHolder = this.ToolHolder,
                Type = this.Type,
                DistanceOutsideVector = this.DistanceOutsideVector,
                DisallowedToolTypes = this.DisallowedToolTypes,
            };
        }

        public void CalculateDistanceOutsidePoint(CalibrationValues calibrationValues)
        {
            // This console only has 2 storage bays. Therefore the DistanceOutside Vector is null and the distanceOutsidePoint is null
            if (this.DistanceOutsideVector == null) { return; }
            // The point lies DistanceOutside units from the bay position along the vector. For
            // example, vector (-1,0,0), distance 50 and position (100,20,30) give (50,20,30).
            this.DistanceOutsidePoint = this.DistanceOutsideVector * calibrationValues.StorageBays.DistanceOutside;
            this.DistanceOutsidePoint += Position.XYZ;
        }

        /// <summary>
        /// This is the area where the plate handler is running to pick the plates.
        /// </summary>
        public void CalculateStorageBayLanes(CalibrationValues calibrationValues)
        {
            // This console only has 2 storage bays. Therefore the DistanceOutside Vector is null and the distanceOutsidePoint is null
            if (this.DistanceOutsideVector == null) { return; }

            // The lane is a box reaching from the bay centre outward along the pull-out direction,
            // across the lane width, and through the full cage height. For example, take direction
            // (-1,0,0), a cage 400 wide in X and a bay at (100,20,z). The cross product with
            // (0,0,1) gives (0,1,0). The across vector becomes (0,92.5,0) and the half offset
            // (0,46.25,0). The outward vector is (-200,0,0). The component-wise min is (-200,0,0)
            // and the max is (0,92.5,0). Shifting both by the position and the half offset gives X
            // from -100 to 100 and Y from -26.25 to 66.25. X is then widened by 5 on each side.
            Vector distanceOutsideVectorNormalized = Vector.Normalize(new Vector(this.DistanceOutsideVector.X, this.DistanceOutsideVector.Y, this.DistanceOutsideVector.Z));

            //https://en.wikipedia.org/wiki/Cross_product
            //Cross product of a normalized vector with (0,0,1) vector will create an orthoganal vector with the coordinates (a,b,0) xy.
            Vector normalizedVectorXYOnly = new Vector(0, 0, 1);
            // For a purely vertical direction this cross product is zero, so the normalized lane
            // axis would not be a usable direction. Bays here always get a horizontal vector from
            // SetDistanceOutsideVector when none is given.
            Vector normalizedAXisXY = distanceOutsideVectorNormalized.Cross(normalizedVectorXYOnly);
            normalizedAXisXY = Vector.Normalize(normalizedAXisXY);

            Vector laneOrigin, laneMax;

            Vector offset2;
            offset2 = new Vector(normalizedAXisXY.Values.X, normalizedAXisXY.Values.Y, normalizedAXisXY.Values.Z);

            float depth = LaneDepth;
            float distanceFromCenter = (calibrationValues.RestrictionBoundaries.BABCageRestrictionBoundary.CalibrationBoundingBox.MaxPoint.X - calibrationValues.RestrictionBoundaries.BABCageRestrictionBoundary.CalibrationBoundingBox.MinPoint.X) / 2;
            Vector distanceFromCenterVector = distanceOutsideVectorNormalized.Scale(distanceFromCenter);

            normalizedAXisXY = normalizedAXisXY.Scale(depth);
            offset2 = offset2.Scale(depth / 2);

            // Min and Max are taken per component, so the box comes out correctly ordered whether
            // the bay faces +X or -X.
            laneOrigin = Vector.Min(distanceFromCenterVector, normalizedAXisXY);
            laneOrigin -= offset2;
            laneOrigin += new Vector(this.Position.XYZ);

            laneMax = Vector.Max(distanceFromCenterVector, normalizedAXisXY);
            laneMax += new Vector(this.Position.XYZ);
            laneMax -= offset2;

            // Only X is widened by LaneOverlapWidth. Z always spans the whole cage restriction
            // boundary, so the lane covers every height the head can reach inside the cage.
            this.StorageBayLane = new BoundingBox(laneOrigin.Values.X - LaneOverlapWidth, laneOrigin.Values.Y, calibrationValues.RestrictionBoundaries.BABCageRestrictionBoundary.CalibrationBoundingBox.MinPoint.Z,
                                                  laneMax.Values.X + LaneOverlapWidth, laneMax.Values.Y, calibrationValues.RestrictionBoundaries.BABCageRestrictionBoundary.CalibrationBoundingBox.MaxPoint.Z);
        }

        public void CalculateDisallowedToolTypesInBays(CalibrationValues calibrationValues)
        {
            // First throws if the calibration lists no bay with this Number, so every constructed
            // bay needs a matching calibration entry.
            var currentthis = calibrationValues.StorageBays.Bays.First(b => b.Number == this.Number);

            //We only need to do this for single dispense pipette heads as we can move the center a bit closer to the center to fit. The ultrapipette challenge uses this function.
            if (calibrationValues.RingLightMeasurement.RingLightPositions != null)
            {
                foreach (var ringLightPosition in calibrationValues.RingLightMeasurement.RingLightPositions)
                {
                    // A ring light reading position inside this bay's lane bans the 8-channel
                    // pipette here. The ban is recorded on the calibration's own bay entry and
                    // then merged into this instance below.
                    if (this.StorageBayLane.Contains2D(ringLightPosition.SensorReadingPosition))
                    {
                        // The calibration entry may come from deserialization with a null list, so
                        // it is created on demand.
                        currentthis.DisallowedToolTypes ??= new System.Collections.Generic.List<ToolType>();
                        currentthis.DisallowedToolTypes.Add(ToolType.AmbientPipette8Channel);
                    }
                }
            }

            if (currentthis.DisallowedToolTypes != null)
            {
                foreach (var toolType in currentthis.DisallowedToolTypes)
                {
                    // The Contains checks keep the list free of duplicates when the same type
                    // comes from several sources.
                    if (!this.DisallowedToolTypes.Contains(toolType))
                    {
                        this.DisallowedToolTypes.Add(toolType);
                    }
                }
            }

            foreach (var tool in calibrationValues.PhysicalObjects.Tools)
            {
                if (!String.IsNullOrEmpty(tool.DisallowedStorageBayNumbers))
                {
                    // The tool setting is a comma list of zero-based bay numbers with spaces
                    // removed before splitting. For example, "0, 3" bans that tool type from bays
                    // 0 and 3. Entries compare as strings against Number.ToString().
                    var banned = tool.DisallowedStorageBayNumbers.Replace(" ", String.Empty).Split(',');

                    //PlateBarcodeReader has in its settings this property not filled at all
                    if (banned.Length == 0)
                    {
                        continue;
                    }

                    if (banned.ToList().Contains(this.Number.ToString()))
                    {
                        if (!this.DisallowedToolTypes.Contains(tool.ToolType))
                        {
                            this.DisallowedToolTypes.Add(tool.ToolType);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the number of bays of the given type whose identification channel is not wired.
        /// Zero means consistent. An identification type with no handler throws instead of
        /// returning a count.
        /// </summary>
        private int SanityCheckInputChannelIdMatch(StorageBayType storageBayType, CalibrationValues calibrationValues)
        {
            switch (calibrationValues.Identification.ToolIdentificationType)
            {
                case ToolIdentificationTypeEnum.AnalogVoltage0To24:
                    return SanityCheckInputChannelIdMatch_AnalogVoltage0To24(storageBayType, calibrationValues);
                case ToolIdentificationTypeEnum.DigitalBitToolPresenceOnly:
                    return SanityCheckInputChannelIdMatch_DigitalPresenceOnly(storageBayType, calibrationValues);
                default:
                    throw new NotImplementedException($"SanityCheckInputChannelIdMatch not implemented for tool identification type {calibrationValues.Identification.ToolIdentificationType}");
            }
        }

        private int SanityCheckInputChannelIdMatch_AnalogVoltage0To24(StorageBayType storageBayType, CalibrationValues calibrationValues)
        {
            // A type with no bays in the calibration has nothing to check and counts as zero
            // mismatches.
            var storageBaysInBayTypes = calibrationValues.StorageBays.Bays.Where(bay => bay.Type == storageBayType).ToList();
            if (!storageBaysInBayTypes.Any())
            {
                return 0;
            }

            var storageBaysWithCorrespondingInputChannel = new List<StorageBay>();
            var mismatchCount = 0;
            string unlabeledInputChannel;
            switch (storageBayType)
            {
                case StorageBayType.Ambient:
                    unlabeledInputChannel = "AmbientBayToolIdentification";
                    break;
                case StorageBayType.Cooling:
                    unlabeledInputChannel = "CoolingBayToolIdentification";
                    break;
                case StorageBayType.Heating:
                    unlabeledInputChannel = "HeatingBayToolIdentification";
                    break;
                case StorageBayType.Universal:
                    unlabeledInputChannel = "UniversalBayToolIdentification";
                    break;
                case StorageBayType.Voltron:
                    unlabeledInputChannel = "VoltronBayToolIdentification";
                    break;
                default:
                    throw new NotImplementedException($"SanityCheckInputChannelIdMatch not implemented for storage bay type {storageBayType}");
            }

            foreach (var storageBay in storageBaysInBayTypes)
            {
                // A bay counts as wired if a channel carries either the numbered name, which uses
                // the one-based bay number, or the bare unnumbered name. For example, Number 2
                // matches "AmbientBayToolIdentification3" or "AmbientBayToolIdentification".
                var labeledInputChannel = unlabeledInputChannel + (storageBay.Number + 1);
                var expectedInputChannel = unlabeledInputChannel;
                if (calibrationValues.Channels.InputAnalogChannels.Any(ic => ic.InputAnalogEnum.ToString() == labeledInputChannel || ic.InputAnalogEnum.ToString() == expectedInputChannel))
                {
                    storageBaysWithCorrespondingInputChannel.Add(storageBay);
                }
            }

            // Equal counts mean every bay of this type found a channel, so no error details are
            // needed.
            if (storageBaysInBayTypes.Count == storageBaysWithCorrespondingInputChannel.Count)
            {
                return 0;
            }

            var storageBaysWithoutInputChannels = storageBaysInBayTypes.Except(storageBaysWithCorrespondingInputChannel);
            foreach (var storageBay in storageBaysWithoutInputChannels)
            {
                var expectedId = (storageBay.Number + 1).ToString();
                var expectedChannel = "NA";

                foreach (var channel in calibrationValues.Channels.InputAnalogChannels.ToList())
                {
                    // Only the first run of digits in the channel name is compared with the
                    // one-based bay number, and that number is then used for the error message.
                    var match = Regex.Match(channel.InputAnalogEnum.ToString(), @"\d+");
                    if (match.Success && match.Value == expectedId && channel.InputAnalogEnum.ToString().Contains("AmbientBayToolIdentification"))
                    {
                        expectedChannel = channel.InputAnalogEnum.ToString();
                        break;
                    }
                }

                var whichBoard = "N/A";
                // These prefixes are seven characters long, so Substring(0, 7) takes just the
                // board part of the channel name. If nothing matched, expectedChannel stays "NA"
                // and the board is reported as "N/A".
                if (expectedChannel.StartsWith("INPUT_A", StringComparison.Ordinal) || expectedChannel.StartsWith("INPUT_B", StringComparison.Ordinal) || expectedChannel.StartsWith("Input_C", StringComparison.Ordinal) || expectedChannel.StartsWith("Input_D", StringComparison.Ordinal))
                {
                    whichBoard = expectedChannel.Substring(0, 7);
                }
                else if (expectedChannel.StartsWith("INPUT_BDB", StringComparison.Ordinal))
                {
                    whichBoard = expectedChannel.Substring(0, 9);
                }

                var r = "Sanity check failure: board " + whichBoard + ", channel " + expectedChannel + " doesn't have a corresponding analog loopback input pin. " +
                    string.Format("Make sure there's a pin called {0}BayToolIdentification{1}", storageBayType, (storageBay.Number + 1)) + " " +
                    string.Format("in field ToolDetection{0} in your \"gpio\" section of the calibration", (storageBay.Number + 1));
                // Each missing channel is logged on its own line, and the caller gets only the
                // total.
                Log.Error(r);
                mismatchCount++;
            }

            return mismatchCount;
        }

        /// <summary>
        /// The digital presence-only variant looks at InputDigitalChannels instead of analog ones.
        /// Every bay type other than Ambient throws here, and the caller checks all bay types.
        /// </summary>
        private int SanityCheckInputChannelIdMatch_DigitalPresenceOnly(StorageBayType storageBayType, CalibrationValues calibrationValues)
        {
            var storageBaysInBayTypes = calibrationValues.StorageBays.Bays.Where(bay => bay.Type == storageBayType).ToList();
            if (!storageBaysInBayTypes.Any())
            {
                return 0;
            }

            var storageBaysWithCorrespondingInputChannel = new List<StorageBay>();
            var mismatchCount = 0;
            string unlabeledInputChannel;
            switch (storageBayType)
            {
                case StorageBayType.Ambient:
                    unlabeledInputChannel = "UniversalBayToolIdentification";
                    break;
                default:
                    throw new NotImplementedException($"SanityCheckInputChannelIdMatch not implemented for storage bay type {storageBayType}");
            }

            foreach (var storageBay in storageBaysInBayTypes)
            {
                var labeledInputChannel = unlabeledInputChannel + (storageBay.Number + 1);
                var expectedInputChannel = unlabeledInputChannel;
                // The same rule applies here: a numbered or a bare channel name counts as a match.
                if (calibrationValues.Channels.InputDigitalChannels.Any(ic => ic.InputDigitalEnum.ToString() == labeledInputChannel || ic.InputDigitalEnum.ToString() == expectedInputChannel))
                {
                    storageBaysWithCorrespondingInputChannel.Add(storageBay);
                }
            }

            if (storageBaysInBayTypes.Count == storageBaysWithCorrespondingInputChannel.Count)
            {
                return 0;
            }

            var storageBaysWithoutInputChannels = storageBaysInBayTypes.Except(storageBaysWithCorrespondingInputChannel);
            foreach (var storageBay in storageBaysWithoutInputChannels)
            {
                var expectedId = (storageBay.Number + 1).ToString();
                var expectedChannel = "NA";

                foreach (var channel in calibrationValues.Channels.InputDigitalChannels.ToList())
                {
                    var match = Regex.Match(channel.InputDigitalEnum.ToString(), @"\d+");
                    if (match.Success && match.Value == expectedId && channel.InputDigitalEnum.ToString().Contains("UniversalBayToolIdentification"))
                    {
                        expectedChannel = channel.InputDigitalEnum.ToString();
                        break;
                    }
                }

                var whichBoard = "N/A";
                if (expectedChannel.StartsWith("INPUT_A", StringComparison.Ordinal))
                {
                    whichBoard = expectedChannel.Substring(0, 7);
                }

                var r = "Sanity check failure: board " + whichBoard + ", channel " + expectedChannel + " doesn't have a corresponding digital loopback input pin. " +
                    string.Format("Make sure there's a pin called {0}BayToolIdentification{1}", storageBayType, (storageBay.Number + 1)) + " " +
                    string.Format("in the settings for bay #{0} in \"InputDigitalChannels\" in your \"Channels\" section of the calibration", (storageBay.Number + 1));
                Log.Error(r);
                mismatchCount++;
            }

            return mismatchCount;
        }

        /// <summary>
        /// Every bay construction checks the wiring of all bay types in the calibration, not only
        /// its own. A single mismatch anywhere stops any bay from being created.
        /// </summary>
        private void SanityCheckCalibrationValues(int calibrationOrder, CalibrationValues calibrationValues)
        {
            if (this.Number < 0)
            {
                throw new ArgumentException($"Number [{Number}] cannot be less than 0.", nameof(Number));
            }
            if (this.Position == null)
            {
                throw new ArgumentNullException(nameof(Position));
            }
            // These bay types need an explicit order. The default of -1 is rejected so that the
            // tool holder channel can be chosen.
            if (this.Type == StorageBayType.Ambient || this.Type == StorageBayType.Universal || this.Type == StorageBayType.Voltron)
            {
                if (calibrationOrder == -1)
                {
                    throw new InvalidOperationException($"For now, also pass in the order of the bay being created for bays of type {this.Type}");
                }
            }

            // The loop goes through every enum value. Any value the identification check does not
            // handle throws NotImplementedException.
            var allPossibleValues = Enum.GetValues(typeof(StorageBayType)).Cast<StorageBayType>();
            var sanityMismatchCount = 0;
            foreach (var storageBayType in allPossibleValues)
            {
                sanityMismatchCount += this.SanityCheckInputChannelIdMatch(storageBayType, calibrationValues);
            }

            // Details were logged per bay above, so this log line only gives the total before
            // throwing.
            if (sanityMismatchCount != 0)
            {
                Log.Error($"Sanity check encountered {sanityMismatchCount} mismatch(es) between storage bay input channel id and storage bay number.");
                throw new Exception($"Sanity check failure: cannot set storage bay order");
            }
        }

        /// <summary>
        /// Returns the unit X direction the bay's T-slot faces. The ranges are zero-based per
        /// model, and numbers outside them throw.
        /// </summary>
        public Point3d GetTSlotFacing(IPhysicalProvider physical)
        {
            switch (physical.ModelSeries)
            {
                case ModelSeries.Series400:
                    {
                        if (this.Number >= 0 && this.Number <= 4)
                        {
                            return new Point3d(-1, 0, 0);
                        }
                        else if (this.Number >= 5 && this.Number <= 8)
                        {
                            return new Point3d(1, 0, 0);
                        }
                        else
                        {
                            throw new Exception($"{this.Number} not in the valid range for {physical.ModelSeries} model series.");
                        }
                    }
                case ModelSeries.Series500:
                    {
                        if (this.Number >= 0 && this.Number <= 4)
                        {
                            return new Point3d(-1, 0, 0);
                        }
                        else if (this.Number >= 5 && this.Number <= 9)
                        {
                            return new Point3d(1, 0, 0);
                        }
                        else
                        {
                            throw new Exception($"{this.Number} not in the valid range for {physical.ModelSeries} model series.");
                        }
                    }
                case ModelSeries.Series200:
                    {
                        if (this.Number >= 0 && this.Number <= 4)
                        {
                            return new Point3d(-1, 0, 0);
                        }
                        else
                        {
                            throw new Exception($"{this.Number} not in the valid range for {physical.ModelSeries} model series.");
                        }
                    }
                case ModelSeries.Series200ClickWell:
                    {
                        if (this.Number >= 0 && this.Number <= 1)
                        {
                            return new Point3d(1, 0, 0);
                        }
                        else
                        {
                            throw new Exception($"{this.Number} not in the valid range for {physical.ModelSeries} model series.");
                        }
                    }
                case ModelSeries.SeriesQuaviDexLinkLayoutB:
                    {
                        if (Number == 0)
                        {
                            return new Point3d(-1, 0, 0);
                        }
                        else
                        {
                            throw new Exception($"{Number} not in the valid range for {physical.ModelSeries} model series.");
                        }
                    }
                default:
                    {
                        throw new NotSupportedException($"Unknown model series {physical.ModelSeries}");
                    }
            }
        }

        public void SetDistanceOutsideVector(IPhysicalProvider physical, int number)
        {
            // A vector from the calibration is kept. Only a null or all-zero vector is replaced
            // with the model's default pull-out direction.
            if (this.DistanceOutsideVector == null || (this.DistanceOutsideVector != null && this.DistanceOutsideVector.X == 0f && this.DistanceOutsideVector.Y == 0f && this.DistanceOutsideVector.Z == 0f))
            {
                // Bay numbers outside a model's range throw, so this also rejects bay numbers the
                // model cannot have.
                switch (physical.ModelSeries)
                {
                    case ModelSeries.Series400:
                        {
                            if (number >= 0 && number <= 4)
                            {
                                this.DistanceOutsideVector = new Point3d(-1, 0, 0);
                            }
                            else if (number >= 5 && number <= 8)
                            {
                                this.DistanceOutsideVector = new Point3d(1, 0, 0);
                            }
                            else
                            {
                                throw new Exception($"{number} not in the valid range for {physical.ModelSeries} model series.");
                            }
                            break;
                        }
                    case ModelSeries.Series500:
                        {
                            if (number >= 0 && number <= 4)
                            {
                                this.DistanceOutsideVector = new Point3d(-1, 0, 0);
                            }
                            else if (number >= 5 && number <= 9)
                            {
                                this.DistanceOutsideVector = new Point3d(1, 0, 0);
                            }
                            else
                            {
                                throw new Exception($"{number} not in the valid range for {physical.ModelSeries} model series.");
                            }
                            break;
                        }
                    case ModelSeries.Series200:
                        {
                            if (number >= 0 && number <= 4)
                            {
                                this.DistanceOutsideVector = new Point3d(-1, 0, 0);
                            }
                            else
                            {
                                throw new Exception($"{number} not in the valid range for {physical.ModelSeries} model series.");
                            }
                            break;
                        }
                    case ModelSeries.Series200ClickWell:
                        {
                            if (number >= 0 && number <= 1)
                            {
                                this.DistanceOutsideVector = new Point3d(1, 0, 0);
                            }
                            else
                            {
                                throw new Exception($"{number} not in the valid range for {physical.ModelSeries} model series.");
                            }
                            break;
                        }
                    case ModelSeries.SeriesQuaviDexLinkLayoutB:
                        {
                            if (Number == 0)
                            {
                                this.DistanceOutsideVector = new Point3d(-1, 0, 0);
                            }
                            else
                            {
                                throw new Exception($"{Number} not in the valid range for {physical.ModelSeries} model series.");
                            }
                            break;
                        }
                    default:
                        {
                            throw new NotSupportedException($"Unknown model series {physical.ModelSeries}");
                        }
                }
            }
        }

        public void AddTool(Tool tool)
        {
            ToolHolder?.AddTool(tool);
        }

        public void RemoveTool(Tool tool)
        {
            ToolHolder?.RemoveTool(tool);
        }

        public void RemoveTool()
        {
            ToolHolder?.RemoveTool();
        }

        public Tool CurrentTool(bool delay = true)
        {
            return ToolHolder?.CurrentTool(delay);
        }

        public bool HasTool(bool delay = true)
        {
            // This blocks the calling thread on the holder's task until presence is known.
            return ToolHolder != null && ToolHolder.HasTool(delay).Result;
        }

        /// <summary>
        /// The bay's zero-based index, the same value as Number.
        /// </summary>
        [XmlIgnore]
        public int Index => Number;

        public bool IsEmpty()
        {
            return !HasTool();
        }

        /// <summary>
        /// What the calibration says this bay stores; Undefined when the entry names nothing.
        /// </summary>
        [XmlAttribute]
        public StorageContainerType ContainerType { get; set; }

        /// <summary>
        /// The bay's minimum points (calibration, optional): the series-400 moves take the bay
        /// whose points lie nearest the robot in total.
        /// </summary>
        public StorageBayMinimums Minimums { get; set; }

        [XmlIgnore]
        public bool MinimumsArePointsSet => Minimums?.Points != null && Minimums.Points.Any();

        /// <summary>
        /// The bay's centre in the plane, from its calibrated position.
        /// </summary>
        [XmlIgnore]
        public (float CenterX, float CenterY) BayPosition => (Position.XYZ.X, Position.XYZ.Y);

        /// <summary>
        /// The plate stored in this bay; null when it holds none (nothing in this program stores one yet).
        /// </summary>
        [XmlIgnore]
        public Containers.Microplate StoredLabWarePlate { get; set; }

        private ToolIdentifier _hadToolIdentifier;

        [DataMember]
        [XmlIgnore]
        public ToolIdentifier HadToolIdentifier
        {
            get { return _hadToolIdentifier; }
            set { _hadToolIdentifier = value; }
        }

        public ToolIdentifier IdentifyTool(ushort signal)
        {
            // With no holder, the result is an Unknown identifier with no further data, never
            // null.
            return ToolHolder?.IdentifyToolType(signal) ?? new ToolIdentifier(ToolType.Unknown, null);
        }

        private static bool IsAppropriateToolType(StorageBayType storageBayType, ToolType toolType)
        {
            // Universal and Voltron bays accept any identified tool. Types not listed here accept
            // nothing.
            switch (storageBayType)
            {
                case StorageBayType.Ambient:
                    return toolType == ToolType.Ambient ||
                           toolType == ToolType.AmbientLargeCapacity ||
                           toolType == ToolType.AmbientLightHead365 ||
                           toolType == ToolType.AmbientLightHead278 ||
                           toolType == ToolType.AmbientLightHead385 ||
                           toolType == ToolType.AmbientLightHead400 ||
                           toolType == ToolType.AmbientDualDispense ||
                           toolType == ToolType.AmbientMechanicalDispense ||
                           toolType == ToolType.AmbientMechanicalDispenseCustom ||
                           toolType == ToolType.AmbientPipette ||
                           toolType == ToolType.AmbientPipette8Channel ||
                           toolType == ToolType.AmbientSingleCell ||
                           toolType == ToolType.AmbientViproHead500 ||
                           toolType == ToolType.AmbientPuredyneKitB ||
                           toolType == ToolType.AmbientRingLight365 ||
                           toolType == ToolType.AmbientRingLight405 ||
                           toolType == ToolType.AmbientDualTip ||
                           toolType == ToolType.DisplacementSensor ||
                           toolType == ToolType.MechanicalPickAndPlace ||
                           toolType == ToolType.Probe;
                case StorageBayType.Cooling:
                    return toolType == ToolType.Cooling ||
                           toolType == ToolType.CoolingV2 ||
                           toolType == ToolType.HeatingCooling ||
                           toolType == ToolType.AmbientPipette ||
                           toolType == ToolType.AmbientPipette8Channel;
                case StorageBayType.Heating:
                    return toolType == ToolType.Heating ||
                           toolType == ToolType.HeatingV2 ||
                           toolType == ToolType.HeatingRingLight365 ||
                           toolType == ToolType.HeatingRingLight405 ||
                           toolType == ToolType.HeatingCooling;
                case StorageBayType.Voltron:
                case StorageBayType.Universal:
                    return toolType != ToolType.Unknown;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The bay type rule is checked first. Then come per-tool, per-model position rules. Only
        /// if those fall through does DisallowedToolTypes apply. Branches that return true directly
        /// skip the DisallowedToolTypes check.
        /// </summary>
        public bool IsAppropriateToolType(ModelSeries modelSeries, ToolType toolType, out string humanReadableResult)
        {
            humanReadableResult = String.Empty;
            if (!IsAppropriateToolType(Type, toolType))
            {
                humanReadableResult = $"{toolType} does not belong in a {Type} bay #{Number+1}";
                return false;
            }
            switch (toolType)
            {
                case ToolType.AmbientPipette8Channel:
                    switch (modelSeries)
                    {
                        case ModelSeries.Series200:
                            return false;
                        case ModelSeries.Series400:
                            // On the 400 series the 8-channel pipette is allowed in bays 7 and 8.
                            // In bay 2 it is allowed only if that bay has not banned it, for
                            // example through the ring light lane test.
                            if (Number == 7 || Number == 8)
                            {
                                return true;
                            }
                            else if (Number == 2)
                            {
                                // Disallow the 8 channel in column 2 when it is explicitly disallowed, which can happen if it might collide with uploaded column puck measurement areas
                                return !DisallowedToolTypes.Any(t => t == ToolType.AmbientPipette8Channel);
                            }
                            return false;
                        case ModelSeries.Series500:
                            if (Number == 3 || Number == 4)
                            {
                                return true;
                            }
                            return false;
                        default:
                            humanReadableResult = $"Not supporting {toolType} on {modelSeries} yet";
                            return false;
                    }
                case ToolType.AmbientViproHead500:
                    if (Number != 1)
                    {
                        humanReadableResult = $"{toolType} doesn't belong in a {Type} bay #{Number + 1}";
                        return false;
                    }
                    break;
                case ToolType.AmbientMechanicalDispense:
                    switch (modelSeries)
                    {
                        case ModelSeries.Series200:
                            if (Number == 4)
                            {
                                humanReadableResult = $"{toolType} doesn't belong in a {Type} bay #{Number + 1}";
                                return false;
                            }
                            break;
                        case ModelSeries.Series200ClickWell:
                            humanReadableResult = $"{toolType} not allowed on Series200ClickWell";
                            return false;
                    }
                    break;
                case ToolType.AmbientPuredyneKitB:
                    switch (modelSeries)
                    {
                        case ModelSeries.Series200:
                        case ModelSeries.Series200ClickWell:
                            humanReadableResult = $"{toolType} is not allowed on a 200 series assembler";
                            return false;
                    }
                    break;
                case ToolType.AmbientLargeCapacity:
                    // On the 400 series, large capacity heads are refused in bays 5 to 8.
                    if (modelSeries == ModelSeries.Series400 && Number >= 5 && Number <= 8)
                    {
                        return false;
                    }
                    break;
                case ToolType.AmbientSingleCell:
                    switch (modelSeries)
                    {
                        case ModelSeries.Series200:
                            if (Number == 1 || Number == 4)
                            {
                                return false;
                            }
                            return true;
                        case ModelSeries.Series400:
                            if (Number == 2)
                            {
                                return true;
                            }
                            return false;
                        case ModelSeries.Series500:
                            // On the 500 series, single cell heads are refused in bay 1 and in
                            // bays 5 to 9.
                            if (Number == 1 || (Number >= 5 && Number <= 9))
                            {
                                return false;
                            }
                            return true;
                        default:
                            humanReadableResult = $"Not supporting {toolType} on {modelSeries} yet";
                            return false;
                    }
                case ToolType.AmbientTissueGripper:
                    humanReadableResult = $"{toolType} does not belong in a storage bay";
                    return false;
            }

            // This is reached only when no earlier rule returned. Bans from calibration and ring
            // lights apply here.
            if (DisallowedToolTypes.Any(t => t == toolType))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// This overload uses the model series of this bay's PhysicalProvider.
        /// </summary>
        public bool IsAppropriateToolType(ToolType toolType, out string humanReadableResult)
        {
            return IsAppropriateToolType(PhysicalProvider.ModelSeries, toolType, out humanReadableResult);
        }

        /// <summary>
        /// This is the default tool for each bay type. Universal and Voltron bays default to the
        /// ambient head, and unknown types return Unknown.
        /// </summary>
        public ToolType ExpectedToolType()
        {
            switch (Type)
            {
                case StorageBayType.Ambient:
                    return ToolType.Ambient;
                case StorageBayType.Cooling:
                    return ToolType.CoolingV2;
                case StorageBayType.Heating:
                    return ToolType.Heating;
                case StorageBayType.Universal:
                case StorageBayType.Voltron:
                    return ToolType.Ambient;
                default:
                    return ToolType.Unknown;
            }
        }

        public override string ToString()
        {
            return $"Bay #{Number} ({Type})";
        }

        /// <summary>
        /// Calibrated bay position in micrometres (Series500 bay island check).
        /// </summary>
        [DataMember]
        public float XPositionMicrometers { get; set; }

        [DataMember]
        public float YPositionMicrometers { get; set; }

        /// <summary>
        /// The one tool type this bay is set up for, where the calibration names one.
        /// </summary>
        [DataMember]
        public ToolType? CompatibleTool { get; set; }

        public bool IsAmbientBay() => Type == StorageBayType.Ambient;

        public bool IsVoltron => Type == StorageBayType.Voltron;

        public bool IsTemperatureControlled => Type == StorageBayType.Heating || Type == StorageBayType.Cooling || Type == StorageBayType.Universal || Type == StorageBayType.Voltron;

        /// <summary>
        /// Where a tool is loaded from: an ambient bay, a temperature-controlled bay, or another
        /// kind of bay (displacement sensor, common, Delrin holder).
        /// </summary>
        public StorageBayLoadLocationDirection LoadLocationDirection => Type == StorageBayType.Ambient
            ? StorageBayLoadLocationDirection.Ambient
            : IsTemperatureControlled ? StorageBayLoadLocationDirection.TemperatureControlled : StorageBayLoadLocationDirection.Other;

        /// <summary>
        /// True once the holder has reported a known tool in this bay.
        /// </summary>
        public bool ToolIdentified => HadToolIdentifier != null && HadToolIdentifier.Type != ToolType.Unknown;
    }
}
