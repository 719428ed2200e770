using Xunit;

// The settings cache is static and the tests share one throwaway profile (test.runsettings): run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
