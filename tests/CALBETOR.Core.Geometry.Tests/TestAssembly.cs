// Mono can fail to load MathNet.Numerics (MathNet.Spatial asks for an older version) when two
// test classes first reach it at the same moment, so the test classes of this assembly run one
// after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
