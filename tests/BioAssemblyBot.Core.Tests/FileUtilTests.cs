using System.IO;
using System.Linq;
using BioAssemblyBot.Core.FileUtil;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>
    /// Binary STL read and sliced with a horizontal plane. (The ASCII branch is chosen by comparing the first bytes
    /// with a hidden string, so it cannot be reached here.)
    /// </summary>
    public sealed class FileUtilTests
    {
        // A tetrahedron, base on Z=0 and apex at Z=10: normal, then three vertices, per facet.
        private static readonly float[][] Facets =
        {
            new float[] { 0, 0, -1, 0, 0, 0, 0, 10, 0, 10, 0, 0 },
            new float[] { 0, -1, 0, 0, 0, 0, 10, 0, 0, 0, 0, 10 },
            new float[] { -1, 0, 0, 0, 0, 0, 0, 0, 10, 0, 10, 0 },
            new float[] { 1, 1, 1, 10, 0, 0, 0, 10, 0, 0, 0, 10 },
        };

        private static MemoryStream Binary(int declaredCount)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(new byte[80]);
            writer.Write((uint)declaredCount);
            foreach (var facet in Facets)
            {
                foreach (var value in facet)
                    writer.Write(value);
                writer.Write((ushort)0);
            }
            stream.Position = 0;
            return stream;
        }

        [Fact]
        public void BinaryStlReadsAndSlicesAtHalfHeight()
        {
            var stl = new Stl(Binary(Facets.Length));
            Assert.Equal(4, stl.TriangleCount);
            Assert.Equal(0, stl.MinZ);
            Assert.Equal(10, stl.MaxZ);
            var cuts = stl.Triangles.Select(t => t.IntersectPlane(5)).Where(c => c != null).ToList();
            Assert.Equal(3, cuts.Count);
            Assert.All(cuts.SelectMany(c => c), p => Assert.Equal(5, p.Z, 6));
        }

        [Fact]
        public void TruncatedBinaryStlIsRefused()
        {
            Assert.Throws<EndOfStreamException>(() => new Stl(Binary(Facets.Length + 1)));
        }
    }
}
