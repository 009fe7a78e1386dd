using Xunit;

// The tests set process-wide environment variables (ZALDENO_ENABLE_H264, ZALDENO_PUBLIC_URL) that
// the library reads, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
