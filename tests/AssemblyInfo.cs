using Xunit;

// The tests share the registry and the outbox folder setting, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
