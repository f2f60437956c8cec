// The NLM data folder (NwProgramDataPaths.Root) and the settings read from the environment are
// process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
