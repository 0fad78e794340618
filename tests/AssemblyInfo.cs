// Mono's Windows Forms keeps one driver for the whole process, and several tests share the
// preferences file: the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
