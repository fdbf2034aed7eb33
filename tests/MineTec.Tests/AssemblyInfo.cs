// The services share one data folder (PathService.GetDataPath), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
