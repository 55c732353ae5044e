/*
 * Turns input triangles and segments into a linked mesh. It allocates one mesh triangle per input
 * triangle and, for polygon input, one subsegment per input segment, then fills them in by
 * position. A per-vertex list of oriented triangles, each list starting with a DummyTriangle
 * stopper, lets every new triangle find and bond to earlier triangles that share an edge at that
 * vertex. Segments are then bonded to the triangles that carry them. A last pass over every vertex
 * list inserts boundary segments on edges that still have no neighbor, and each such insertion is
 * counted in the returned hull size.
 */
using System;
using System.Collections.Generic;
using BioAssemblyBot.Core.TriangleNet;
using BioAssemblyBot.Core.TriangleNet.Data;
using BioAssemblyBot.Core.TriangleNet.Geometry;
using BioAssemblyBot.Core.TriangleNet.Log;

/// <summary>
/// Builds the topology of a mesh from a list of input triangles and segments.
/// </summary>
internal static class TriangleMeshBuilder
{
    /// <summary>
    /// Bonds the input triangles to their neighbors, attaches the input segments
    /// and inserts boundary segments on all unbonded edges.
    /// </summary>
    /// <param name="mesh"></param>
    /// <param name="geometry"></param>
    /// <param name="triangles"></param>
    /// <returns>The number of hull edges.</returns>
    public static int BuildMesh(TriangleNetMesh mesh, InputGeometry geometry, ITriangle[] triangles)
    {
        // These cursors are reused: tri is overwritten for each input triangle, and checkleft and
        // checkneighbor receive the results of Lprev and Sym.
        OrientedTriangle tri = default(OrientedTriangle);
        OrientedTriangle checktri;
        OrientedTriangle nexttri;
        OrientedTriangle checkleft = default(OrientedTriangle);
        OrientedTriangle checkneighbor = default(OrientedTriangle);
        OrientedSegment subseg = default(OrientedSegment);
        int[] corner = new int[3];
        int[] end = new int[2];
        int hullsize = 0;
        int aroundvertex;
        int index;
        int i;

        // A null triangle array counts as zero, so no triangles are made here.
        int elementCount = triangles == null ? 0 : triangles.Length;
        int segmentCount = geometry.Segments.Count;

        mesh.InputTriangleCount = elementCount;
        mesh.Regions.AddRange(geometry.Regions);

        // Create the triangles.
        for (i = 0; i < mesh.InputTriangleCount; i++)
        {
            // This only allocates; corners, region and area are filled in by the bonding loop
            // below, which pairs mesh triangles with the input array by position.
            mesh.MakeTriangle(ref tri);
        }

        if (mesh.Behavior.Poly)
        {
            // Create the subsegments.
            mesh.InputSegmentCount = segmentCount;
            // Subsegments are made only for polygon input; otherwise the segment pass is skipped
            // and the final pass alone decides which edges get segments.
            for (i = 0; i < mesh.InputSegmentCount; i++)
            {
                mesh.MakeSegment(ref subseg);
            }
        }

        // Every vertex gets a list of the triangles around it; the first
        // entry is a dummy triangle that ends the search.
        var vertexarray = new List<OrientedTriangle>[mesh.Vertices.Count];
        for (i = 0; i < mesh.Vertices.Count; i++)
        {
            var stopper = default(OrientedTriangle);
            stopper.Triangle = TriangleNetMesh.DummyTriangle;
            vertexarray[i] = new List<OrientedTriangle>(3);
            // Index 0 holds the stopper, so every backward walk over a vertex list ends there
            // instead of running past the start.
            vertexarray[i].Add(stopper);
        }

        // Read the triangles and bond each one to its already known neighbors.
        i = 0;
        // i advances with the enumeration, so the i-th triangle enumerated takes its corners,
        // region and area from triangles[i].
        foreach (TTriangle item in mesh.Triangles)
        {
            tri.Triangle = item;

            corner[0] = triangles[i].P0;
            corner[1] = triangles[i].P1;
            corner[2] = triangles[i].P2;

            for (int j = 0; j < 3; j++)
            {
                // A corner outside 0 to InputVertexCount - 1 is logged and aborts the whole build
                // with a plain Exception.
                if (corner[j] < 0 || corner[j] >= mesh.InputVertexCount)
                {
                    SimpleLog.Instance.Error("Invalid triangle vertex index", "TriangleNetMesh");
                    throw new Exception("Invalid triangle vertex index");
                }
            }

            tri.Triangle.Region = triangles[i].Region;

            if (mesh.Behavior.VarArea)
            {
                // Area is copied only when variable-area behavior is on; otherwise the input value
                // is ignored.
                tri.Triangle.Area = triangles[i].Area;
            }

            tri.Orientation = 0;
            tri.SetOrg(mesh.Vertices[corner[0]]);
            tri.SetDest(mesh.Vertices[corner[1]]);
            tri.SetApex(mesh.Vertices[corner[2]]);

            // Each orientation is filed under corner[Orientation], so a triangle appears in the
            // lists of all three of its vertices.
            for (tri.Orientation = 0; tri.Orientation < 3; tri.Orientation++)
            {
                aroundvertex = corner[tri.Orientation];
                index = vertexarray[aroundvertex].Count - 1;
                // nexttri is the latest entry for this vertex before tri is appended; the walk
                // starts there and steps back to the stopper, comparing tri with every earlier
                // triangle at the vertex.
                nexttri = vertexarray[aroundvertex][index];
                vertexarray[aroundvertex].Add(tri);
                checktri = nexttri;

                if (checktri.Triangle != TriangleNetMesh.DummyTriangle)
                {
                    TriangleNetVertex tdest = tri.Dest();
                    TriangleNetVertex tapex = tri.Apex();

                    do
                    {
                        TriangleNetVertex checkdest = checktri.Dest();
                        TriangleNetVertex checkapex = checktri.Apex();

                        if (tapex == checkdest)
                        {
                            // The edge opposite the destination is shared.
                            tri.Lprev(ref checkleft);
                            checkleft.Bond(ref checktri);
                        }

                        // Example: A = (0,1,2) is filed under vertex 0 with dest 1 and apex 2, and
                        // later B = (0,2,3) has dest 2 and apex 3. B's dest equals A's apex, so
                        // A's Lprev is bonded to B across edge 0-2.
                        if (tdest == checkapex)
                        {
                            // The edge opposite the apex is shared.
                            checktri.Lprev(ref checkleft);
                            tri.Bond(ref checkleft);
                        }

                        index--;
                        checktri = vertexarray[aroundvertex][index];
                    }
                    while (checktri.Triangle != TriangleNetMesh.DummyTriangle);
                }
            }

            i++;
        }

        // hullsize counts every InsertSegment call made on an edge whose Sym is the dummy
        // triangle, in both the segment pass and the final pass.
        hullsize = 0;

        if (mesh.Behavior.Poly)
        {
            int boundmarker;

            // Read the segments and bond them to the triangles.
            i = 0;
            foreach (TriangleNetSegment item in mesh.Segments)
            {
                subseg.Segment = item;

                // Segments also match the input by position, with i moving in step with the
                // enumeration of mesh.Segments.
                end[0] = geometry.Segments[i].P0;
                end[1] = geometry.Segments[i].P1;
                boundmarker = geometry.Segments[i].Boundary;

                for (int j = 0; j < 2; j++)
                {
                    if (end[j] < 0 || end[j] >= mesh.InputVertexCount)
                    {
                        SimpleLog.Instance.Error("Invalid segment vertex index", "TriangleNetMesh");
                        throw new Exception("Invalid segment vertex index");
                    }
                }

                subseg.Orientation = 0;
                TriangleNetVertex segmentorg = mesh.Vertices[end[0]];
                TriangleNetVertex segmentdest = mesh.Vertices[end[1]];
                subseg.SetOrg(segmentorg);
                subseg.SetDest(segmentdest);
                subseg.SetSegOrg(segmentorg);
                subseg.SetSegDest(segmentdest);
                subseg.Segment.Boundary = boundmarker;

                // Orientation 0 searches the list of end[1] and orientation 1 the list of end[0],
                // each time for a triangle whose dest is the subsegment's current org. The segment
                // is thus looked for from each endpoint's side.
                for (subseg.Orientation = 0; subseg.Orientation < 2; subseg.Orientation++)
                {
                    aroundvertex = end[1 - subseg.Orientation];
                    index = vertexarray[aroundvertex].Count - 1;
                    OrientedTriangle prevlink = vertexarray[aroundvertex][index];
                    checktri = vertexarray[aroundvertex][index];
                    TriangleNetVertex shorg = subseg.Org();
                    bool notfound = true;

                    // The walk stops at the first match or at the stopper; a segment with no
                    // matching triangle edge stays unbonded and raises no error.
                    while (notfound && checktri.Triangle != TriangleNetMesh.DummyTriangle)
                    {
                        TriangleNetVertex checkdest = checktri.Dest();

                        if (shorg == checkdest)
                        {
                            // Found the triangle that carries this segment.
                            vertexarray[aroundvertex].Remove(prevlink);
                            // The matched entry has just been removed from this vertex's list, so
                            // the final pass neither dissolves this bond nor inserts another
                            // segment on the edge.
                            checktri.SegBond(ref subseg);
                            checktri.Sym(ref checkneighbor);

                            if (checkneighbor.Triangle == TriangleNetMesh.DummyTriangle)
                            {
                                // An edge with no neighboring triangle gets InsertSegment with
                                // marker 1 and is counted toward hullsize.
                                mesh.InsertSegment(ref checktri, 1);
                                hullsize++;
                            }

                            notfound = false;
                        }

                        index--;
                        // This read never goes below index 0, because reaching the stopper at
                        // index 0 ends the loop first.
                        prevlink = vertexarray[aroundvertex][index];
                        checktri = vertexarray[aroundvertex][index];
                    }
                }

                i++;
            }
        }

        // Mark the remaining edges that have no neighbor as boundary segments.
        for (i = 0; i < mesh.Vertices.Count; i++)
        {
            // For each entry left in the list, the segment bond is cleared, then a marker-1
            // segment is inserted if the edge has no neighbor. nexttri is read before these
            // changes so the walk continues down to the stopper.
            index = vertexarray[i].Count - 1;
            checktri = vertexarray[i][index];

            while (checktri.Triangle != TriangleNetMesh.DummyTriangle)
            {
                index--;
                nexttri = vertexarray[i][index];
                checktri.SegDissolve();
                checktri.Sym(ref checkneighbor);

                if (checkneighbor.Triangle == TriangleNetMesh.DummyTriangle)
                {
                    mesh.InsertSegment(ref checktri, 1);
                    hullsize++;
                }

                checktri = nexttri;
            }
        }

        // Zero when every remaining edge found a neighboring triangle.
        return hullsize;
    }
}
