using Xunit;

// Hosts apply the mod's process-wide Harmony patches, so tests that start one never run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
