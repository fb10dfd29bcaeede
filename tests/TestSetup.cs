using Xunit;

// The tests share the registry, the handheld folder and the display, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
