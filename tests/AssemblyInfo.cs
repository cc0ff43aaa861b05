// The card terminal list, NcmState and the data folder are process-wide, and the lab's
// namespaces are shared, so the tests run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
