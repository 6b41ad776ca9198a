using Xunit;

// The programs under test share the process's console and current folder, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
