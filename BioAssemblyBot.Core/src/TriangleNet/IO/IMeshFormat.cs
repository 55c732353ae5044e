/*
 * Imports a mesh from a named file and writes a mesh to one.
 */
namespace BioAssemblyBot.Core.TriangleNet.IO
{
    public interface IMeshFormat
    {
        TriangleNetMesh Import(string filename);

        void Write(TriangleNetMesh triangleNetMesh, string filename);
    }
}
