// The tests share static state (L10n's language, the diagnostics journal) and local servers, so
// they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
