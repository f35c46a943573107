using Xunit;

// Common holds process-wide state (FhirSystemTime, StringCache, Timers, ApiAccessLogger), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
