// The uninstaller's test stops every process named ETS2-Box, and agents share the machine:
// the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
