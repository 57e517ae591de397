using Avalonia;
using Avalonia.Headless;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

// The conductor's device tables and the overlay are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlatformAbstraction.Mac.Tests
{
    internal static class AvaloniaSetup
    {
        /// <summary>
        /// The host app's part: Avalonia's platform, headless, once for the test run.
        /// The dispatcher is never run here, so awaits must not be posted to it.
        /// </summary>
        [ModuleInitializer]
        internal static void Setup()
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            AppBuilder.Configure<Application>()
                .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true })
                .SetupWithoutStarting();
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }
}
