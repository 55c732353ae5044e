// The 011 classes keep process-wide state (the calibration file and its cache, the GPIO client),
// so the test classes of this assembly run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
