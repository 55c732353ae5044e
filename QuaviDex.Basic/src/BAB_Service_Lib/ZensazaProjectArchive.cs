namespace BAB_Service_Lib
{
    using BioAssemblyBot.Core;
    using BioAssemblyBot.Printing;
    using CALBETOR.Core.Geometry;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;

    /// <summary>
    ///     A project sent to the device for printing: a zip archive holding "project.json" (name, id,
    ///     entities, materials, print continuity, tip detector angle) and, for each fabricated entity,
    ///     the ASCII STL mesh its FilePath names.
    /// </summary>
    public sealed class ZensazaProjectArchive
    {
        public const string MetadataEntryName = "project.json";

        public string ProjectName { get; set; }

        public Guid Id { get; set; }

        public DateTime ReceivedAt { get; set; }

        public List<FabricatedEntity> FabricatedEntities { get; set; } = new List<FabricatedEntity>();

        public List<MaterialProperty> MaterialProperties { get; set; } = new List<MaterialProperty>();

        public PrintContinuityEnum PrintContinuity { get; set; }

        /// <summary>
        ///     Angle in degrees of the tip detector around the stage center when the project was made.
        /// </summary>
        public float PolarStageRadiusTipDetectorAngle { get; set; }

        /// <summary>
        ///     One mesh per fabricated entity, named by the entity's Id; empty when only the metadata was read.
        /// </summary>
        [JsonIgnore]
        public List<BaseSolid3d> Solids { get; } = new List<BaseSolid3d>();

        public ZensazaProjectArchive()
        {
        }

        /// <summary>
        ///     Reads the metadata and every entity mesh of the archive. The device passes empty texts
        ///     and false for the owner, sharing and note fields, which nothing here reads.
        /// </summary>
        public ZensazaProjectArchive(byte[] archiveBytes, string owner, bool isShared, string note)
        {
            using (var zip = new ZipArchive(new MemoryStream(archiveBytes), ZipArchiveMode.Read))
            {
                ReadMetadata(zip, this);
                ReceivedAt = DateTime.Now;
                foreach (var entity in FabricatedEntities)
                {
                    var entry = zip.GetEntry(entity.FilePath) ?? throw new InvalidDataException("The archive holds no mesh " + entity.FilePath);
                    using (var reader = new StreamReader(entry.Open()))
                    {
                        Solids.Add(new BaseSolid3d(entity.Id) { Triangles = ReadAsciiStl(reader) });
                    }
                }
            }
        }

        /// <summary>
        ///     Reads only the metadata of the archive; returns null when the archive or its metadata is unreadable.
        /// </summary>
        public static ZensazaProjectArchive CreateProjectFromMetadata(Stream archiveStream, bool isShared, string note)
        {
            try
            {
                using (var zip = new ZipArchive(archiveStream, ZipArchiveMode.Read, true))
                {
                    var project = new ZensazaProjectArchive();
                    ReadMetadata(zip, project);
                    project.ReceivedAt = DateTime.Now;
                    return project;
                }
            }
            catch (Exception e) when (e is InvalidDataException || e is JsonException)
            {
                return null;
            }
        }

        private static void ReadMetadata(ZipArchive zip, ZensazaProjectArchive project)
        {
            var entry = zip.GetEntry(MetadataEntryName) ?? throw new InvalidDataException("The archive holds no " + MetadataEntryName);
            using (var reader = new StreamReader(entry.Open()))
            {
                JsonConvert.PopulateObject(reader.ReadToEnd(), project);
            }
        }

        /// <summary>
        ///     Reads the facets of an ASCII STL: each "facet normal" line starts a triangle and each
        ///     "vertex" line adds a corner.
        /// </summary>
        private static List<Triangle> ReadAsciiStl(TextReader reader)
        {
            var triangles = new List<Triangle>();
            Point3d normal = null;
            var corners = new List<Point3d>();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 5 && words[0] == "facet" && words[1] == "normal")
                {
                    normal = ReadPoint(words, 2);
                    corners.Clear();
                }
                else if (words.Length == 4 && words[0] == "vertex")
                {
                    corners.Add(ReadPoint(words, 1));
                    if (corners.Count == 3)
                    {
                        triangles.Add(new Triangle(normal, corners.ToArray()));
                        corners.Clear();
                    }
                }
            }

            return triangles;
        }

        private static Point3d ReadPoint(string[] words, int start) =>
            new Point3d(
                double.Parse(words[start], CultureInfo.InvariantCulture),
                double.Parse(words[start + 1], CultureInfo.InvariantCulture),
                double.Parse(words[start + 2], CultureInfo.InvariantCulture));
    }
}
