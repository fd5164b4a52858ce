using Xunit;

// The engine keeps its state in process-wide singletons (config, item lists, job store), so tests
// run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
