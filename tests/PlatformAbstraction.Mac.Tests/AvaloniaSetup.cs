using Avalonia;
using Avalonia.Headless;
using System.Runtime.CompilerServices;
using Xunit;

// The conductor's device tables and the overlay are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlatformAbstraction.Mac.Tests
{
    internal static class AvaloniaSetup
    {
        /// <summary>
        /// The host app's part: Avalonia's platform, headless, once for the test run.
        /// </summary>
        [ModuleInitializer]
        internal static void Setup()
        {
            AppBuilder.Configure<Application>()
                .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true })
                .SetupWithoutStarting();
        }
    }
}
