using Xunit;

// Mono's Windows Forms is not safe for windows built on several threads at once, so the test
// classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
