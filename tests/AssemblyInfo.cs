using Xunit;

// The card, token and board tests share pcscd, its virtual readers and the stand-ins' files.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
