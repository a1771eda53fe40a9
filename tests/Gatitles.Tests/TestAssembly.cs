using Xunit;

// WinForms under Mono shares one X connection for the whole process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
