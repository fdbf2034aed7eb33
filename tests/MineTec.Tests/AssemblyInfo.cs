using System.Runtime.CompilerServices;

// The services share one data folder (PathService.GetDataPath), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MineTec.Tests;

internal static class TestAssembly
{
    // The shared log posts to the synchronization context it was made on. Made when the tests load,
    // it has none, as on a machine without a UI thread, instead of the context of whichever test
    // touched it first.
    [ModuleInitializer]
    internal static void MakeSharedLog() => _ = ViewModels.LogViewModel.Shared;
}
