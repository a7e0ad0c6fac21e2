using System.Runtime.CompilerServices;
using Drarerio.BBus.Core;
using Xunit;

// Each BBusComunication binds the library's fixed UDP and TCP ports when it can, so the tests
// run one at a time, and the shared instance is made first: it is the one that owns the UDP port.
// The UDP tools send to 127.0.0.1 instead of the broadcast address.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class AssemblySetup
{
    [ModuleInitializer]
    internal static void MakeSharedInstanceFirst()
    {
        Environment.SetEnvironmentVariable("BBUS_BROADCAST_ADDRESS", "127.0.0.1");
        _ = BBusComunication.Instance;
    }
}
