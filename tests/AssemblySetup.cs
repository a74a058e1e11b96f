using Xunit;

// The driver wrapper, the application instance and the server thread are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
