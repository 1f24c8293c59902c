// The app keeps static state (preferences, lists, the stand-in device), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
