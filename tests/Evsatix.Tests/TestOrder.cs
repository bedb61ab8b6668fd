// The client verb runs once per machine (its named mutex "Evsatix"): test classes that start
// clients must not run at the same time, so the tests of this assembly run one class after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
