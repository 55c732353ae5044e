namespace BAB_Service_Lib
{
    using BioAssemblyBot.Core;
    using BioAssemblyBot.Printing;
    using CALBETOR.Core.Geometry;
    using CALBETOR.Core.Geometry.Polyline;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    ///     The layers one fabricated entity was cut into, with the material and tool that print it.
    /// </summary>
    public sealed class EntitySlices
    {
        public FabricatedEntity Entity;

        public MaterialProperty Material;

        /// <summary>
        ///     Index of the material in the project, which is the tool that holds it.
        /// </summary>
        public int ToolIndex;

        public List<PrintLayer> Layers = new List<PrintLayer>();
    }

    /// <summary>
    ///     Cuts the solids of a project into horizontal layers, one line height of its material apart,
    ///     in the background; each request is known by its name.
    /// </summary>
    public sealed class SliceProvider
    {
        private sealed class SliceRequest
        {
            public Task<List<EntitySlices>> Task;
            public int SlicedSolids;
            public int SolidCount;
        }

        private readonly ConcurrentDictionary<string, SliceRequest> _requests = new ConcurrentDictionary<string, SliceRequest>();

        private float _tolerance;

        /// <summary>
        ///     Gets the directory the slicer works in.
        /// </summary>
        public string WorkingDirectory { get; private set; }

        /// <summary>
        ///     Prepares the slicer; cut segments shorter than the tolerance are dropped.
        /// </summary>
        /// <returns>False when the working directory does not exist.</returns>
        public bool Initialize(float tolerance, string workingDirectory)
        {
            _tolerance = tolerance;
            WorkingDirectory = workingDirectory;
            return Directory.Exists(workingDirectory);
        }

        /// <summary>
        ///     Starts slicing each solid (matched to its entity by Id) with the line height of the
        ///     entity's material.
        /// </summary>
        /// <returns>False when an entity has no solid, no material or a material without a positive line height.</returns>
        public bool RequestSlice(string name, Guid projectId, DateTime receivedAt, List<FabricatedEntity> entities, List<MaterialProperty> materials, List<BaseSolid3d> solids,
            PrintContinuityEnum printContinuity, EventHandler<Tuple<string, float, SliceState>> slicingProgressChanged)
        {
            var jobs = new List<Tuple<EntitySlices, BaseSolid3d>>();
            foreach (var entity in entities)
            {
                var solid = solids.FirstOrDefault(s => s.Name == entity.Id);
                var toolIndex = materials.FindIndex(m => m.Id.ToString() == entity.MaterialId);
                if (solid == null || toolIndex < 0 || materials[toolIndex].LineHeight <= 0)
                {
                    return false;
                }

                jobs.Add(Tuple.Create(new EntitySlices { Entity = entity, Material = materials[toolIndex], ToolIndex = toolIndex }, solid));
            }

            var request = new SliceRequest { SolidCount = jobs.Count };
            request.Task = Task.Run(() =>
            {
                foreach (var job in jobs)
                {
                    job.Item1.Layers = Slice(job.Item2, job.Item1.Material.LineHeight);
                    request.SlicedSolids++;
                    slicingProgressChanged?.Invoke(this, Tuple.Create(name, (float)request.SlicedSolids / request.SolidCount, SliceState.NotReady));
                }

                slicingProgressChanged?.Invoke(this, Tuple.Create(name, 1f, SliceState.Ready));
                return jobs.Select(j => j.Item1).ToList();
            });
            _requests[name] = request;
            return true;
        }

        public bool IsComplete(string name) => _requests.TryGetValue(name, out var request) && request.Task.IsCompleted;

        /// <summary>
        ///     Gets the share of solids sliced (0 to 1) and the state of the request.
        /// </summary>
        public Tuple<float, SliceState> GenerationProgress(string name)
        {
            if (!_requests.TryGetValue(name, out var request))
            {
                return Tuple.Create(0f, SliceState.Invalid);
            }

            var state = !request.Task.IsCompleted ? SliceState.NotReady : request.Task.Status == TaskStatus.RanToCompletion ? SliceState.Ready : SliceState.Failed;
            return Tuple.Create(request.SolidCount == 0 ? 1f : (float)request.SlicedSolids / request.SolidCount, state);
        }

        /// <summary>
        ///     Gets the sliced entities of a request, waiting for the slicing to end; a slicing failure is thrown here.
        /// </summary>
        public List<EntitySlices> GetSlices(string name)
        {
            if (!_requests.TryGetValue(name, out var request))
            {
                throw new InvalidOperationException("Nothing was sliced for " + name + ".");
            }

            return request.Task.GetAwaiter().GetResult();
        }

        public void DeleteSlices(string name) => _requests.TryRemove(name, out _);

        public void Shutdown() => _requests.Clear();

        /// <summary>
        ///     Cuts the solid at the middle of each layer from its lowest point up, joining the cut
        ///     segments into closed contours.
        /// </summary>
        private List<PrintLayer> Slice(BaseSolid3d solid, double layerHeight)
        {
            var layers = new List<PrintLayer>();
            var minZ = solid.Triangles.Min(t => t.minZ);
            var maxZ = solid.Triangles.Max(t => t.maxZ);
            for (var z = minZ + layerHeight / 2; z < maxZ; z += layerHeight)
            {
                var cuts = solid.Triangles
                    .Select(t => t.IntersectPlane(z))
                    .Where(c => c != null && c[0].Distance(c[1]) >= _tolerance)
                    .Select(c => new LineSegment(c[0], c[1]))
                    .ToList();
                var layer = new PrintLayer { Z = (float)z };
                foreach (var contour in Polyline.Aggregate(null, new List<Polyline>(), cuts))
                {
                    layer.Features.Add(new PrintPolyline(new[] { contour.StartPoint() }.Concat(contour.Lines.Select(l => l.b))));
                }

                layers.Add(layer);
            }

            return layers;
        }
    }
}
