/*
 * Loads a triangle mesh in STL form from a path, a byte array or a stream. It reads the first five
 * bytes to choose between a line-based text parser and a binary parser of fixed-size records.
 * Either parser fills Triangles and the six axis bounds in one pass. Each load sets Triangles to
 * null before parsing. The private AppendTriangles overloads add more triangles to an already
 * loaded mesh and widen the bounds to cover them: one takes 3D triangles, the other flattens a 2D
 * triangulation to a fixed height.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.TriangleNet;
using log4net;
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace BioAssemblyBot.Core.FileUtil
{
    public class Stl : IPolyMesh
    {

        /// <summary>
        /// The logger is named after the declaring type, which is found by reflection when the
        /// instance is created.
        /// </summary>
        readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        public Stl(string file)
        {
            // The path is logged before loading; if the file is missing, LoadFile logs again and
            // throws FileNotFoundException.
            _log.Info(o._42d70c0aff5f4d819f520cf88d348563 + file + o._1b108f98b1c044838d42d311fdcb675f);
            LoadFile(file);
        }

        public Stl(byte[] buffer)
        {
            // The memory stream is disposed once parsing returns, because both parsers read
            // everything they need before that.
            using (var stream = new MemoryStream(buffer))
            {
                LoadFile(stream);
            }
        }

        public Stl(Stream stream)
        {
            // Both parsers wrap the stream in a reader whose disposal closes it, so the caller's
            // stream is closed after construction. A binary stream must also support Seek and
            // Length.
            LoadFile(stream); //read from stream
        }

        public Triangle[] Triangles { get; set; }

        /// <summary>
        /// This is 0 while Triangles is null, for example before any load or after a reset.
        /// </summary>
        public int TriangleCount => Triangles?.Length ?? 0;

        public string Name { get; set; }

        public double MaxZ { get; set; }

        public double MinZ { get; set; }

        public double MinX { get; set; }

        public double MaxX { get; set; }

        public double MinY { get; set; }

        public double MaxY { get; set; }

        private void AppendTriangles(IEnumerable<Triangle> appending)
        {
            // Triangles must already be set, since ToList is called on it. The bounds only ever
            // widen, with corners a, b and c checked on all three axes.
            var temp = Triangles.ToList();
            foreach(Triangle triangle in appending) 
            { 
                temp.Add(triangle);
                if (triangle.a.X < MinX) { MinX = triangle.a.X; }
                if (triangle.a.Y < MinY) { MinY = triangle.a.Y; }
                if (triangle.a.Z < MinZ) { MinZ = triangle.a.Z; }
                if (triangle.a.X > MaxX) { MaxX = triangle.a.X; }
                if (triangle.a.Y > MaxY) { MaxY = triangle.a.Y; }
                if (triangle.a.Z > MaxZ) { MaxZ = triangle.a.Z; }

                if (triangle.b.X < MinX) { MinX = triangle.b.X; }
                if (triangle.b.Y < MinY) { MinY = triangle.b.Y; }
                if (triangle.b.Z < MinZ) { MinZ = triangle.b.Z; }
                if (triangle.b.X > MaxX) { MaxX = triangle.b.X; }
                if (triangle.b.Y > MaxY) { MaxY = triangle.b.Y; }
                if (triangle.b.Z > MaxZ) { MaxZ = triangle.b.Z; }

                if (triangle.c.X < MinX) { MinX = triangle.c.X; }
                if (triangle.c.Y < MinY) { MinY = triangle.c.Y; }
                if (triangle.c.Z < MinZ) { MinZ = triangle.c.Z; }
                if (triangle.c.X > MaxX) { MaxX = triangle.c.X; }
                if (triangle.c.Y > MaxY) { MaxY = triangle.c.Y; }
                if (triangle.c.Z > MaxZ) { MaxZ = triangle.c.Z; }
            }
            Triangles = temp.ToArray();
        }

        /// <summary>
        /// Each triangle of the 2D triangulation becomes a flat 3D triangle at zHeight with a zero
        /// normal. For example, vertex (2, 5) with zHeight 3 becomes corner (2, 5, 3). The Z bounds
        /// grow to include zHeight, and the X and Y bounds grow to include every vertex.
        /// </summary>
        private void AppendTriangles(TriangleNetMesh mesh, double zHeight)
        {
            var temp = Triangles.ToList();
            foreach (var triangle in mesh.Triangles)
            {
                var points = new Point3d[3];
                for (int i = 0; i < 3; i++)
                {
                    points[i] = new Point3d(triangle.GetVertex(i).X, triangle.GetVertex(i).Y, zHeight);
                    if (triangle.GetVertex(i).X < MinX) { MinX = triangle.GetVertex(i).X; }
                    if (triangle.GetVertex(i).Y < MinY) { MinY = triangle.GetVertex(i).Y; }
                    if (zHeight < MinZ) { MinZ = zHeight; }
                    if (triangle.GetVertex(i).X > MaxX) { MaxX = triangle.GetVertex(i).X; }
                    if (triangle.GetVertex(i).Y > MaxY) { MaxY = triangle.GetVertex(i).Y; }
                    if (zHeight > MaxZ) { MaxZ = zHeight; }
                }
                temp.Add(new Triangle(new Point3d(0, 0, 0), points));
            }
            Triangles = temp.ToArray();
        }

        private int LoadFile(string file)
        {
            // Triangles is cleared before the existence check, so a missing file leaves
            // TriangleCount at 0 rather than keeping an earlier load.
            Triangles = null;
            if (!System.IO.File.Exists(file))
            {
                _log.Error(o._274ce17cb7314ee298da0a763543b8c1 + file + o._918b86126b1740c2ac0853cf99c97502);
                throw new FileNotFoundException(file);
            }

            using (var fileStream = System.IO.File.OpenRead(file))
            {
                // Returning inside the using block still disposes the file stream after parsing.
                return LoadFile(fileStream);
            }
        }

        private int LoadFile(Stream stream)
        {
            Triangles = null; //reset the triangles.

            // ReadByte returns -1 at the end of the stream, and the byte cast turns that into 255.
            // A stream shorter than five bytes therefore just fails the text match below.
            var bytes = new[]
            {
                (byte) stream.ReadByte(), (byte) stream.ReadByte(), (byte) stream.ReadByte(), (byte) stream.ReadByte(),
                (byte) stream.ReadByte()
            };

            var str = System.Text.Encoding.ASCII.GetString(bytes);
            // A case-insensitive match against the stored constant selects the text parser, which
            // carries on from byte five. Everything else goes to the binary parser, which seeks to
            // an absolute offset and so is unaffected by the five bytes already read.
            if (str.Equals(o._57914ba1203e49e1b02f07ba7d699d0e, StringComparison.CurrentCultureIgnoreCase)) ReadAsciiFile(stream);
            else ReadBinaryFile(stream);
            // The result is the number of triangles parsed.
            return TriangleCount;
        }

        /// <summary>
        /// Sets the X, Y and Z bounds from the triangles read.
        /// </summary>
        private void ReadBinaryFile(Stream stream)
        {
            using (var reader = new BinaryReader(stream))
            {
                // This skips the 80-byte header, then reads the triangle count as a little-endian
                // 32-bit integer.
                stream.Seek(80, SeekOrigin.Begin);
                var triangleCount = reader.ReadUInt32();
                // each binary triangle record is 50 bytes: 12 floats plus a 2-byte attribute count
                if (triangleCount > (stream.Length - stream.Position) / 50)
                    throw new EndOfStreamException();
                // The array is allocated only after the size check. For example, in a 184-byte
                // stream the position after the count is 84 and 100 bytes remain; 100 / 50 = 2, so
                // a count of 2 passes and a count of 3 throws.
                Triangles = new Triangle[triangleCount];
                var values = new double[12];
                // The bounds start at the opposite extremes so that the first triangle sets them.
                // With zero triangles they stay at MaxValue and MinValue, leaving each Min greater
                // than its Max.
                var minZ = Double.MaxValue;
                var maxZ = Double.MinValue;
                var minX = Double.MaxValue;
                var maxX = Double.MinValue;
                var minY = Double.MaxValue;
                var maxY = Double.MinValue;
                for (var i = 0; i < (long) triangleCount; i++)
                {
                    values[0] = reader.ReadSingle();
                    values[1] = reader.ReadSingle();
                    values[2] = reader.ReadSingle();
                    values[3] = reader.ReadSingle();
                    values[4] = reader.ReadSingle();
                    values[5] = reader.ReadSingle();
                    values[6] = reader.ReadSingle();
                    values[7] = reader.ReadSingle();
                    values[8] = reader.ReadSingle();
                    values[9] = reader.ReadSingle();
                    values[10] = reader.ReadSingle();
                    values[11] = reader.ReadSingle();
                    // The twelve floats go to Triangle in file order, and the same values array is
                    // refilled for the next record.
                    Triangles[i] = new Triangle(values);
                    // This skips the 2-byte attribute field that ends each 50-byte record.
                    reader.ReadUInt16();
                    // The Z extremes come from the triangle's own minZ and maxZ, while X and Y are
                    // taken from corners a, b and c below.
                    if (minZ > Triangles[i].minZ)
                        minZ = Triangles[i].minZ;
                    if (maxZ < Triangles[i].maxZ)
                        maxZ = Triangles[i].maxZ;
                    var t = Triangles[i];
                    minX = Math.Min(minX, Math.Min(t.a.X, Math.Min(t.b.X, t.c.X)));
                    maxX = Math.Max(maxX, Math.Max(t.a.X, Math.Max(t.b.X, t.c.X)));
                    minY = Math.Min(minY, Math.Min(t.a.Y, Math.Min(t.b.Y, t.c.Y)));
                    maxY = Math.Max(maxY, Math.Max(t.a.Y, Math.Max(t.b.Y, t.c.Y)));
                }

                // The bounds are written to the properties only after every record has been read.
                MaxZ = maxZ;
                MinZ = minZ;
                MinX = minX;
                MaxX = maxX;
                MinY = minY;
                MaxY = maxY;
            }
        }

        private void ReadAsciiFile(Stream stream)
        {
            // Zero is the value of the normal and coordinate fields until a line parses.
            const double nanError = 0.0;
            var normalX = nanError;
            var normalY = nanError;
            var normalZ = nanError;
            var y1 = nanError;
            var z1 = nanError;
            var x1 = nanError;

            var minX = Double.MaxValue;
            var minY = Double.MaxValue;
            var minZ = Double.MaxValue;
            
            var maxX = Double.MinValue;
            var maxY = Double.MinValue;
            var maxZ = Double.MinValue;

            var vertices = new Point3d[3];
            // goodline records whether the current facet's normal and all of its vertices parsed
            // so far. count is the index of the next vertex within that facet.
            var goodline = false;
            var count = 0;
            var triangles = new List<Triangle>();
            using (var reader = new StreamReader(stream))
            {
                // The reader starts after the five bytes already read, so this line is only the
                // remainder of the first line.
                Name = reader.ReadLine()
                    .Trim(); //we're going to assume the first line of an ascii file is a name. they usually are.

                while (!reader.EndOfStream)
                {
                    var line = reader.ReadLine().Trim();
                    if (line.Length == 0)
                        continue;
                    // Only lines whose first character is 'f' or 'v' are used; all other lines are
                    // skipped.
                    switch (line[0])
                    {
                        case 'f':
                            // An 'f' line starts a new triangle: the vertex index goes back to 0,
                            // and the triangle counts as good until a parse fails.
                            goodline = true;
                            count = 0;
                            // we're going to check to make sure this is infact a triangle line.
                            var facetSpace = line.LastIndexOf(' ');
                            // The normal is read from the last three space-separated numbers,
                            // right to left: normalZ, then normalY, then normalX. Each substring
                            // keeps its leading space, which NumberStyles.Float accepts. Any
                            // failure drops this facet's triangle.
                            if (facetSpace > 0 && double.TryParse(line.Substring(facetSpace), NumberStyles.Float, CultureInfo.InvariantCulture, out normalZ))
                            {
                                var facetEnd = facetSpace;
                                facetSpace = line.LastIndexOf(' ', facetEnd - 1);
                                if (facetSpace > 0 && double.TryParse(line.Substring(facetSpace, facetEnd - facetSpace), NumberStyles.Float, CultureInfo.InvariantCulture,
                                    out normalY))
                                {
                                    facetEnd = facetSpace;
                                    facetSpace = line.LastIndexOf(' ', facetEnd - 1);
                                    if (!(facetSpace > 0 && double.TryParse(line.Substring(facetSpace, facetEnd - facetSpace), NumberStyles.Float, CultureInfo.InvariantCulture,
                                        out normalX)))
                                    {
                                        goodline = false;
                                    }
                                }
                                else
                                {
                                    goodline = false;
                                }
                            }
                            else
                            {
                                goodline = false;
                            }

                            break;
                        case 'v':
                            // Vertices are parsed right to left in the same way. For "v 1 2 3", x1
                            // gets 3, z1 gets 2 and y1 gets 1, so the point is (y1, z1, x1) = (1,
                            // 2, 3). The bounds below follow the same mapping: x1 feeds Z, z1
                            // feeds Y and y1 feeds X.
                            var lastSpace = line.LastIndexOf(' ');
                            if (lastSpace > 0 && double.TryParse(line.Substring(lastSpace), NumberStyles.Float, CultureInfo.InvariantCulture, out x1))
                            {
                                var subEnd = lastSpace;
                                lastSpace = line.LastIndexOf(' ', subEnd - 1);
                                if (lastSpace > 0 && double.TryParse(line.Substring(lastSpace, subEnd - lastSpace), NumberStyles.Float, CultureInfo.InvariantCulture,
                                    out z1))
                                {
                                    subEnd = lastSpace;
                                    lastSpace = line.LastIndexOf(' ', subEnd - 1);
                                    if (lastSpace > 0 && double.TryParse(line.Substring(lastSpace, subEnd - lastSpace), NumberStyles.Float, CultureInfo.InvariantCulture,
                                        out y1))
                                    {
                                        if (x1 < minZ)
                                            minZ = x1;
                                        if (x1 > maxZ)
                                            maxZ = x1;
                                        if (z1 < minY)
                                            minY = z1;
                                        if (z1 > maxY)
                                            maxY = z1;
                                        if (y1 < minX)
                                            minX = y1;
                                        if (y1 > maxX)
                                            maxX = y1;
                                        
                                        vertices[count++] = new Point3d(y1, z1, x1);
                                        // The triangle is added when the third vertex arrives, but
                                        // only if the normal and every vertex of the facet parsed.
                                        // A vertex that fails to parse does not advance count and
                                        // clears goodline for the rest of the facet.
                                        if (count == 3 & goodline)
                                            triangles.Add(new Triangle(new Point3d(normalX, normalY, normalZ), vertices));
                                    }
                                    else
                                    {
                                        goodline = false;
                                    }
                                }   
                                else
                                {
                                    goodline = false;
                                }
                            }
                            else
                            {
                                goodline = false;
                            }

                            break;

                    }
                }
            }
            // The bounds include every parsed vertex, even vertices from facets whose triangle was
            // dropped.
            Triangles = triangles.ToArray();
            MinZ = minZ;
            MaxZ = maxZ;

            MinX = minX;
            MaxX = maxX;

            MinY = minY;
            MaxY = maxY;
        }

    }
}
