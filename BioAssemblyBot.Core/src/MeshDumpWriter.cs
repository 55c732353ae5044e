using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using BioAssemblyBot.Core.TriangleNet;
using BioAssemblyBot.Core.TriangleNet.Data;
using BioAssemblyBot.Core.TriangleNet.Geometry;

/// <summary>
/// Debug class that is used to dump flat file triangle meshes that can then be played back through the 
/// LynxGraphingStudy application.  
/// </summary>
internal sealed class MeshDumpWriter
{
    private static NumberFormatInfo numberFormat;
    private int eventCount;
    private string outputFileName;
    private StreamWriter writer;
    private string tempFileName;
    private int[] vertexSnapshot;
    private int lastTriangleCount;
    private static readonly MeshDumpWriter instance;

    //*********************************************************************
    //
    // Constructor Functions
    //
    //*********************************************************************
    #region Constructor

    static MeshDumpWriter()
    {
        // Invariant culture keeps '.' as the decimal separator in coordinates, whatever the
        // machine's culture.
        numberFormat = CultureInfo.InvariantCulture.NumberFormat;
        instance = new MeshDumpWriter();
    }

    private MeshDumpWriter()
    {
        // Left empty...
    }
    #endregion  // Constructor

    //*********************************************************************
    //
    // Public Static Functions
    //
    //*********************************************************************
    #region Public Static Functions

    public static MeshDumpWriter GetInstance()
    {
        return instance;
    }

    #endregion // Public Static Functions


    //*********************************************************************
    //
    // Public Functions
    //
    //*********************************************************************
    #region Public Interface

    public void Begin(string filename)
    {
        eventCount = 0;
        outputFileName = filename;
        if (writer != null)
        {
            // Only one recording may be open at a time. Save closes it so the next Begin can
            // start.
            throw new Exception("GEOMETRY_DEBUG_ALREADY_IN_USE");
        }

        // Events go uncompressed to a temporary file, which WriteCompressed deletes after copying.
        tempFileName = Path.GetTempFileName();
        writer = new StreamWriter(tempFileName);
    }

    /// <summary>
    /// Routine to write a new mesh for visualization.
    /// </summary>
    /// <param name="mesh"></param>
    public void WriteMesh(TriangleNetMesh mesh, bool dedupe)
    {
        WriteMeshCore(mesh, dedupe);
        lastTriangleCount = mesh.Triangles.Count;
    }

    /// <summary>
    /// Flush the mesh results to disk
    /// </summary>
    public void Save()
    {
        WriteCompressed(outputFileName + ".gz");
    }
    #endregion // Public Interface


    #region Private Functions

    private void WriteCompressed(string path)
    {
        // Without an open recording this does nothing, so a second Save after the first is a
        // no-op.
        if (writer != null)
        {
            // The writer must be flushed and closed before the temporary file is read back, or
            // buffered events would be missing from the copy.
            writer.Flush();
            writer.Dispose();
            writer = null;

            // The event total is only known once recording stops. So the header goes into the
            // compressed stream first, and the temporary file is copied after it.
            string header = "EVENTS " + eventCount.ToString() + Environment.NewLine;
            using (FileStream file = new FileStream(path, FileMode.Create))
            using (GZipStream zip = new GZipStream(file, CompressionMode.Compress, false))
            {
                byte[] data = Encoding.UTF8.GetBytes(header);
                zip.Write(data, 0, data.Length);
                data = File.ReadAllBytes(tempFileName);
                zip.Write(data, 0, data.Length);
            }
            File.Delete(tempFileName);
        }
    }

    /// <summary>
    /// Write the input geometry to the dump file.
    /// </summary>
    /// <param name="input"></param>
    private void WriteInput(InputGeometry input)
    {
        // Write geometry header...
        writer.WriteLine("INPUT {0}", eventCount++);  // Input event header;
    }

    private void WriteMeshCore(TriangleNetMesh mesh, bool dedupe)
    {
        // Skip the event when deduplicating and nothing changed
        if (lastTriangleCount == mesh.Triangles.Count && dedupe)
        {
            return;
        }

        // Write header...
        writer.WriteLine("NGON {0}", eventCount++);

        if (HasMeshChangedSinceLastVertexInterrogation(mesh))
        {
            // We store a snapshot of the original mesh vertices for playback purposes
            StoreVerticesForPlayback(mesh);
            writer.WriteLine(mesh.Vertices.Count);
            foreach (TriangleNetVertex vertex in mesh.Vertices)
            {
                writer.WriteLine("{0} {1} {2} {3}", vertex.kxn, vertex.X.ToString(numberFormat), vertex.Y.ToString(numberFormat), vertex.kys);
            }
        }
        else
        {
            // Tells playback to reuse the vertex list written in an earlier event.
            writer.WriteLine("Same");
        }

        //  Segments...
        writer.WriteLine(mesh.Segments.Count);
        {
            TriangleNetVertex origin, destination;
            OrientedSegment walker = new OrientedSegment();
            walker.Orientation = 0;
            foreach (TriangleNetSegment s in mesh.Segments)
            {
                if (s.kxi > 0 /*This also skips over half edges since they share the hull key */)
                {
                    walker.Segment = s;
                    origin = walker.Org();
                    destination = walker.Dest();
                    writer.WriteLine("{0} {1} {2} {3}", walker.Segment.kxi, origin.kxn, destination.kxn, walker.Segment.Boundary);
                }
            }
        }

        // Triangles...
        {
            int n0, n1, n2;

            OrientedTriangle facer = new OrientedTriangle();
            OrientedTriangle temp = new OrientedTriangle();
            facer.Orientation = 0;

            writer.WriteLine(mesh.Triangles.Count);
            foreach (TTriangle tri in mesh.Triangles)
            {
                facer.Triangle = tri;
                var v0 = facer.Org();
                var v1 = facer.Dest();
                var v2 = facer.Apex();

                // A missing vertex is written as -1.
                int kv0 = v0 == null ? -1 : v0.kxn;
                int kv1 = v1 == null ? -1 : v1.kxn;
                int kv2 = v2 == null ? -1 : v2.kxn;

                writer.Write("{0} {1} {2} {3}", facer.Triangle.kxa, kv0, kv1, kv2);


                // Neighbours are read at orientations 1, 2, then 0. Ending at 0 leaves facer at
                // the orientation used to read the next triangle's vertices.
                facer.Orientation = 1;
                facer.Sym(ref temp);
                n0 = temp.Triangle.kxa;
                facer.Orientation = 2;
                facer.Sym(ref temp);
                n1 = temp.Triangle.kxa;
                facer.Orientation = 0;
                facer.Sym(ref temp);
                n2 = temp.Triangle.kxa;

                writer.WriteLine(" {0} {1} {2}", n0, n1, n2);
            }
        }
    }

    private bool HasMeshChangedSinceLastVertexInterrogation(TriangleNetMesh mesh)
    {
        if (vertexSnapshot == null ||
            mesh.Vertices.Count != vertexSnapshot.Length)
        {
            return true;
        }
        int i = 0;
        // Compared in the enumeration order of mesh.Vertices. A different order or a changed kyp
        // forces the full vertex list to be written again.
        foreach (TriangleNetVertex vertex in mesh.Vertices)
        {
            if (vertex.kyp != vertexSnapshot[i++])
            {
                return true;
            }
        }
        return false;
    }

    private void StoreVerticesForPlayback(TriangleNetMesh mesh)
    {
        if (vertexSnapshot == null ||
            mesh.Vertices.Count != vertexSnapshot.Length)
        {
            vertexSnapshot = new int[mesh.Vertices.Count];
        }

        int i = 0;
        foreach (TriangleNetVertex vertex in mesh.Vertices)
        {
            vertexSnapshot[i++] = vertex.kyp;
        }
    }

    #endregion // Private Functions
}

/// <summary>
/// Priority Queue to hold and prioritize bad triangles for refinement.
/// </summary>
/// <remarks>
/// This priority queue is an array of stacks of triangles with the same priority (e.g. 
/// triangle area).  The array is logarithmically scaled from -2048 down to 2048.  A
/// trie structure is used to locate the stack with the worst bad traingle.
/// </remarks>
internal sealed class EventQueue
{
    private static readonly double Sqrt2 = Math.Sqrt(2.0);

    private QueueItem[] queueFront;
    private QueueItem[] queueTail;
    private int[] nextNonEmpty;
    private int firstNonEmpty;
    private int count;

    public EventQueue()
    {
        // There are 4096 buckets. Indices from 2047 down hold akp of 1 or more, and indices from
        // 2048 up hold akp below 1.
        queueFront = new QueueItem[4096];
        queueTail = new QueueItem[4096];
        nextNonEmpty = new int[4096];
        firstNonEmpty = -1;
        count = 0;
    }

    public int GetCount()
    {
        return count;
    }

    /// <summary> 
    /// Add a badtriang record to the end of a queue. 
    /// </summary> 
    /// <param name="newBad"> Return a new badtriang record. </param> 
    public void Enqueue(QueueItem newBad)
    {
        // Allocate space for the bad triangle.
        int exponent;
        int expsign;
        double precision, mtissa;
        int i, j, tail;

        // Don't add triangles with tiny or negative areas
        if (newBad.akp < 0.000001)
        {
            return;
        }

        count++;

        if (newBad.akp >= 1.0)
        {
            mtissa = newBad.akp;
            expsign = 1;
        }
        else
        {
            mtissa = 1.0 / newBad.akp;
            expsign = 0;
        }

        exponent = 0;
        // Divides out 2^j, where j is the largest doubling that keeps mtissa above 1. It repeats
        // until mtissa lies in (1, 2], adding each j to exponent.
        while (mtissa > 2.0)
        {
            j = 1;
            precision = 0.5;
            while ((mtissa * precision * precision) > 1.0)
            {
                j *= 2;
                precision *= precision;
            }

            exponent += j;
            mtissa *= precision;
        }

        // Map the exponent onto a bucket index; larger values get lower indices.
        exponent = 2 * exponent + ((mtissa > Sqrt2) ? 1 : 0);
        if (expsign > 0)
        {
            i = 2047 - exponent;
        }
        else
        {
            i = 2048 + exponent;
        }

        // If this bucket is empty, link it into the chain of non-empty buckets.
        if (queueFront[i] == null)
        {
            // if it's not the largest in the array...
            if (i > firstNonEmpty)
            {
                nextNonEmpty[i] = firstNonEmpty;
                firstNonEmpty = i;
            }
            else
            {
                // Here i is below firstNonEmpty, which is non-empty, so this upward scan always
                // stops. i is spliced into the chain right after the nearest higher non-empty
                // bucket.
                tail = i + 1;
                while (queueFront[tail] == null)
                {
                    tail = tail + 1;
                }

                nextNonEmpty[i] = nextNonEmpty[tail];
                nextNonEmpty[tail] = i;
            }
            queueFront[i] = newBad;
        }
        else
        {
            queueTail[i].akt = newBad;
        }

        // Either way, put the triangle at the end of the queue list for that element
        queueTail[i] = newBad;
        // Clears any stale link so a bucket's list always ends at its tail.
        newBad.akt = null;
    }

    /// <summary> 
    /// Add a badtriang record to the end of a queue. 
    /// </summary> 
    /// <param name="testtri"></param> 
    /// <param name="minedge"></param> 
    /// <param name="triorg"></param> 
    /// <param name="tridest"></param> 
    /// <param name="triapex"></param> 
    public void EnqueueEvent(ref OrientedTriangle testtri, double minedge, TriangleNetVertex triorg, TriangleNetVertex tridest, TriangleNetVertex triapex)
    {
        // Add the badtriang to the queue.
        QueueItem newBad = new QueueItem();
        newBad.ako = testtri;
        newBad.akp = minedge;
        newBad.aks = triorg;
        newBad.akq = tridest;
        newBad.akr = triapex;
        Enqueue(newBad);
    }

    /// <summary>
    /// Pop the worst (largest) triangle from the front of its queue 
    /// </summary>
    /// <returns>Return the badtriang at the front of a queue, or null if the queue is empty.</returns>
    public QueueItem Dequeue()
    {
        // If the queue is empty, return null.
        if (firstNonEmpty < 0)
        {
            return null;
        }

        count--;
        // Items within one bucket come out in the order they were enqueued.
        QueueItem result = queueFront[firstNonEmpty];
        queueFront[firstNonEmpty] = result.akt;

        // Check if this item was the last item in the queue and set the list to be empty if so.
        if (result == queueTail[firstNonEmpty])
        {
            firstNonEmpty = nextNonEmpty[firstNonEmpty];
        }

        return result;
    }
}
