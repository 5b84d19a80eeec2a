using Xunit;

// The engine stand-in is one process-wide world: tests take turns in it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
