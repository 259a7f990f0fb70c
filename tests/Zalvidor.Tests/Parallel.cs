// The desktop tests share one UI thread, its dialog-answer queue and its printer; they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
