/*
 * Builds a test fixture in a fresh temp folder: a fake drive holding a settings file and a
 * firmware config of stage points, a StubBoard over that drive, and a QuaviDexBasic over the board
 * whose status changes are queued in Statuses. MakeArchive writes zipped projects into the same
 * folder, WaitIdle polls until the hardware is no longer busy, and Dispose deletes the folder with
 * everything in it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using BAB_Service_Lib;
using BioAssemblyBot.Core;
using BioAssemblyBot.Printing;
using Newtonsoft.Json;
using QuaviDex.Basic;
using QuaviDexBoard;

namespace QuaviDex.Basic.Tests
{
    /// <summary>A device on the board stand-in, its drive in a temp folder with 8 stage points (Z 0).</summary>
    public sealed class Rig : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "qdx-" + Guid.NewGuid().ToString("N"));
        public readonly StubBoard Board;
        public readonly QuaviDexBasic Basic;
        public readonly ConcurrentQueue<Tuple<QuaviDexBasicOperation, int, string>> Statuses = new ConcurrentQueue<Tuple<QuaviDexBasicOperation, int, string>>();

        public Rig()
        {
            var drive = Path.Combine(Dir, "drive");
            Directory.CreateDirectory(drive);
            File.WriteAllText(Path.Combine(drive, "configuration.mrlnc"), "# settings\nDefaultX :0;\nDefaultY :0;\n");
            // Points lie on a 40 mm radius circle, 45 degrees apart: i = 0 gives (40, 0, 0) and i
            // = 2 gives roughly (0, 40, 0).
            var points = Enumerable.Range(0, 8).Select(i => new[] { 40 * Math.Cos(i * Math.PI / 4), 40 * Math.Sin(i * Math.PI / 4), 0 });
            File.WriteAllText(Path.Combine(drive, "firmware.config"), JsonConvert.SerializeObject(new { M186 = new { XYZ = points } }));
            Board = new StubBoard(drive);
            Basic = new QuaviDexBasic(Board);
            Basic.StatusChanged += (o, p, m) => Statuses.Enqueue(Tuple.Create(o, p, m));
        }

        public string Sent => string.Join("\n", Board.Received);

        public void WaitIdle()
        {
            Thread.Sleep(100);
            // After a first 100 ms sleep this polls at most 300 times, so it waits about 30
            // seconds at most and returns silently if the hardware is still busy.
            for (var i = 0; i < 300 && Basic.IsHardwareBusy; i++) Thread.Sleep(100);
        }

        /// <summary>Writes a project archive: a 4 x 4 x 2 mm box printed with one material, 0.5 mm layers.</summary>
        public string MakeArchive(string name)
        {
            var material = new MaterialProperty(Guid.NewGuid()) { LineHeight = 0.5, LineWidth = 1, Speed = 10, Pressure = 20 };
            var project = new ZensazaProjectArchive
            {
                ProjectName = name,
                Id = Guid.NewGuid(),
                MaterialProperties = { material },
                FabricatedEntities = { new FabricatedEntity { Id = "box", Name = "Box", MaterialId = material.Id.ToString(), FilePath = "box.stl" } },
            };
            var path = Path.Combine(Dir, name + ".zip");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                Write(zip, ZensazaProjectArchive.MetadataEntryName, JsonConvert.SerializeObject(project));
                // The entry name must match the FilePath given to the fabricated entity above.
                Write(zip, "box.stl", Box(2, 2));
            }

            return path;
        }

        private static void Write(ZipArchive zip, string name, string text)
        {
            using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
        }

        private static string Box(double half, double height)
        {
            var v = new List<double[]>();
            // Bits of the index choose the corner: bit 0 picks X, bit 1 picks Y, bit 2 picks Z, so
            // i = 5 (binary 101) gives (half, -half, height).
            for (var i = 0; i < 8; i++) v.Add(new[] { (i & 1) == 0 ? -half : half, (i & 2) == 0 ? -half : half, (i & 4) == 0 ? 0 : height });
            // Each face is a quad of four corner indices, split below into two triangles sharing
            // its first corner, giving 12 facets in total.
            int[][] faces = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            var stl = new StringBuilder("solid box\n");
            foreach (var f in faces)
                foreach (var t in new[] { new[] { f[0], f[1], f[2] }, new[] { f[0], f[2], f[3] } })
                {
                    stl.Append("facet normal 0 0 0\nouter loop\n");
                    // Invariant culture keeps a dot as the decimal separator whatever the
                    // machine's locale.
                    foreach (var k in t) stl.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "vertex {0} {1} {2}\n", v[k][0], v[k][1], v[k][2]);
                    stl.Append("endloop\nendfacet\n");
                }

            return stl.Append("endsolid box\n").ToString();
        }

        /// <summary>
        /// Recursive delete also removes every archive MakeArchive wrote.
        /// </summary>
        public void Dispose() => Directory.Delete(Dir, true);
    }
}
