using Xunit;

// The engine's state is static (VisEngine, Parser, ErrorLog and the working folder, which opening a
// map moves): test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
