/*
 * Holds a layer's print features and the height Z, and turns them into lists of EntityLayerSegment
 * in one of two ways. GenerateTubeSegments keeps each feature's own points. GenerateSegments
 * resamples each feature to evenly spaced points at a given z and drops points that barely move
 * the nozzle. ReadXml and WriteXml round-trip the layer. Each feature is wrapped in an element
 * named by its type's full name, and ReadXml matches that name against the IPrintFeature types of
 * the assembly that holds this class.
 */
using System;
using System.Collections.Generic;
using CALBETOR.Core.Geometry;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Linq;
using System.Reflection;
using log4net;

namespace BioAssemblyBot.Printing
{
    [Serializable()]
    public class PrintLayer : IXmlSerializable
    {
        private readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public List<IPrintFeature> Features { get; set; } = new List<IPrintFeature>();

        public PrintLayer()
        {
        }

        public float Z { get; set; }

        /// <summary>
        /// Generates one segment per feature from the feature's own path points.
        /// </summary>
        /// <param name="segments"></param>
        public void GenerateTubeSegments(out List<EntityLayerSegment> segments)
        {
            segments = new List<EntityLayerSegment>();
            foreach (var feature in Features)
            {
                // A feature that passes more than one type test gets only the first matching
                // branch. A feature that passes none adds no segment, so the result can hold fewer
                // entries than Features.
                if (feature is PrintLine line)
                {
                    segments.Add(new EntityLayerSegment(feature.Id, feature.TopLevelParentId, new Point3d[] { line.StartPoint, line.EndPoint }));
                }
                else if (feature is PrintPressurePolyline pressurePolyline)
                {
                    // Each path point is split into a position and its pressure percentage, giving
                    // two arrays of equal length. Normals are passed as null.
                    var pts = new List<Point3d>(pressurePolyline.Path.Count);
                    var pressures = new List<double>(pressurePolyline.Path.Count);
                    foreach (var p in pressurePolyline.Path)
                    {
                        pts.Add(p.ToPoint());
                        pressures.Add(p.PressurePercentage);
                    }
                    segments.Add(new EntityLayerSegment(feature.Id, feature.TopLevelParentId, pts.ToArray(), null, pressures.ToArray()));
                }
                else if (feature is PrintPolylineNormals polylineNormals)
                {
                    var path = polylineNormals.Path;
                    segments.Add(new EntityLayerSegment(feature.Id, feature.TopLevelParentId, path.ToArray(), polylineNormals.Normals.ToArray()));
                }
                else if (feature is PrintPolyline polyline)
                {
                    var path = polyline.Path;
                    segments.Add(new EntityLayerSegment(feature.Id, feature.TopLevelParentId, path.ToArray()));
                }
            }
        }

        /// <summary>
        /// Generates the print paths of each tube from evenly spaced points at the given height, dropping points that lie
        /// closer than the minimum distance to the following point.
        /// </summary>
        /// <param name="z"></param>
        /// <param name="pointSpacing"></param>
        /// <param name="minimumDistanceMm"></param>
        /// <param name="segments"></param>
        public void GenerateSegments(double z, double pointSpacing, double minimumDistanceMm, out List<EntityLayerSegment> segments)
        {
            segments = new List<EntityLayerSegment>();

            //generate the tube paths as points with spacing between them matching the point spacing
            var orderedTubePaths = Features.Select(l => new Pair<IPrintFeature, Point3d[]>(l, l.BuildEvenlySpacedPaths(pointSpacing, z))).ToList();
            // Squared distances are compared, which avoids a square root per point; for example
            // 0.5 mm gives a threshold of 0.25.
            var minDistSqr = minimumDistanceMm * minimumDistanceMm;
            for (var tubeIndex = 0; tubeIndex < orderedTubePaths.Count; tubeIndex++)
            {
                var tubePath = orderedTubePaths[tubeIndex];
                var gcodeCoords = new List<Point3d>();
                for (var pIndex = 0; pIndex < tubePath.Second().Length; pIndex++)
                {
                    var p = tubePath.Second()[pIndex];
                    // The last point of a tube is checked against the first point of the next
                    // tube. The last point of the final tube is never checked, so it is always
                    // kept.
                    if (pIndex == tubePath.Second().Length - 1)
                    {
                        //last point of the tube, since we have evenly spaced points on the tube we only need to check the first point in the next tube segment
                        if (tubeIndex != orderedTubePaths.Count - 1)
                        {
                            var nextP = orderedTubePaths[tubeIndex + 1].Second()[0];
                            // A point is dropped only when both its XY distance and its Z
                            // difference to the next point are below the minimum. For example,
                            // p=(0,0,1) and next=(0.3,0,1) with a 0.5 minimum give 0.09<0.25 and
                            // 0<0.25, so p is dropped. The later point survives, so the path still
                            // reaches its end.
                            if (nextP.DistanceSqr2d(p) < minDistSqr && Math.Pow((nextP.Z - p.Z), 2) < minDistSqr)
                                continue;
                        }
                    }
                    else
                    {
                        var nextP = tubePath.Second()[pIndex + 1];
                        //check the current point against the next one in the path, the movement is unnecessarily small
                        //so we can just remove these points
                        if (nextP.DistanceSqr2d(p) < minDistSqr && Math.Pow((nextP.Z - p.Z), 2) < minDistSqr)
                            continue;
                    }

                    gcodeCoords.Add(p);
                }

                // A tube with no points left adds no segment.
                if (gcodeCoords.Count > 0)
                    segments.Add(new EntityLayerSegment(tubePath.First().Id, tubePath.First().TopLevelParentId, gcodeCoords.ToArray()));
            }
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // The Z attribute has to be read before ReadStartElement moves past the PrintLayer
            // start tag. If the attribute is missing or does not parse, Z keeps its current value.
            // Both this parse and the ToString in WriteXml use the current culture.
            if (reader.HasAttributes && double.TryParse(reader.GetAttribute("Z"), out var attrZ))
                Z = (float)attrZ;

            reader.ReadStartElement("PrintLayer");
            // An empty Features element is stepped over, and Features keeps its previous contents.
            if (reader.IsEmptyElement)
            {
                reader.Read();
            }
            else
            {
                reader.ReadStartElement("Features");
                Features = new List<IPrintFeature>();
                // The candidate feature types are collected once, before the loop, and reused for
                // every child element.
                var printFeatures = Assembly.GetExecutingAssembly().GetTypes().Where((p) => typeof(IPrintFeature).IsAssignableFrom(p)).ToArray();
                while (reader.IsStartElement())
                {
                    Type printFeatureType = printFeatures.FirstOrDefault((p) => p.FullName == reader.Name);
                    if (printFeatureType == null)
                    {
                        // Elements whose name matches no known feature type are skipped whole, and
                        // reading goes on with the next sibling.
                        reader.Skip();
                        continue;
                    }
                    XmlSerializer serializer = new XmlSerializer(printFeatureType);
                    // This reads past the wrapper element that WriteXml writes, so the serializer
                    // starts on the feature's own element. ReadEndElement then closes the wrapper.
                    reader.ReadStartElement();
                    IPrintFeature feature = (IPrintFeature)serializer.Deserialize(reader);
                    reader.ReadEndElement();
                    Features.Add(feature);
                }
                reader.ReadEndElement();
            }

            // Closes PrintLayer, which leaves the reader after this layer for the caller.
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            // An empty prefix-to-namespace mapping keeps the serializer from adding xsi and xsd
            // declarations to each feature element.
            ns.Add("", "");

            // The attribute goes first because attributes can only be written before the first
            // child element.
            writer.WriteAttributeString("Z", Z.ToString());
            writer.WriteStartElement("Features");
            foreach(var feature in Features)
            {
                writer.WriteStartElement(feature.GetType().FullName);
                XmlSerializer xmlSerializer = new XmlSerializer(feature.GetType());
                xmlSerializer.Serialize(writer, feature, ns);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
    }
}
