// Calls each operation of the library that runs off macOS once, through the stand-ins in stubs/.
// Usage: dotnet run --project example [-- <port of the login-window agent stand-in>]
using Avalonia;
using Avalonia.Headless;
using BusinessLogic.Platform;
using CommonRemoteControl;
using NativeRTCBridge;
using PlatformAbstraction;
using PlatformAbstraction.Mac;
using System;
using System.Threading;

// The host app's part: Avalonia's platform, headless. Its dispatcher is never run here, so awaits
// must not be posted to it.
SynchronizationContext previous = SynchronizationContext.Current;
AppBuilder.Configure<Application>()
    .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true })
    .SetupWithoutStarting();
SynchronizationContext.SetSynchronizationContext(previous);

// What the native WebRTC engine would report on this machine.
ManagedConductor.Screens[1] = "Built-in Display";
ManagedConductor.Screens[2] = "";
ManagedConductor.Applications[10] = "Terminal";
ManagedConductor.Microphones[0] = "Built-in Microphone";
ManagedConductor.Microphones[1] = "USB Microphone";
ManagedConductor.Speakers[0] = "Built-in Speakers";

var appWindow = new MacAppWindow();
foreach (var screen in appWindow.GetScreenWindows())
    Console.WriteLine($"screen {screen.Id}: {screen.Title}");
foreach (var app in appWindow.GetAppWindows(0))
    Console.WriteLine($"application {app.Id}: {app.Title}");
var thumbnail = appWindow.GetThumbnail(0, 1);
Console.WriteLine($"thumbnail of screen 1: {thumbnail.PixelSize.Width}x{thumbnail.PixelSize.Height}");
Console.WriteLine("microphones: " + string.Join(", ", appWindow.GetMicrophoneNames()));
Console.WriteLine("speakers: " + string.Join(", ", appWindow.GetSpeakerNames()));

var first = new WebRTCModel();
var second = new WebRTCModel();
appWindow.OpenSecureDisplay("", "token-1", 101, 0, first);
appWindow.OpenSecureDisplay("", "token-1", 102, 1, second);
Console.WriteLine($"secure display 0: window {first.DisplaysInfo}, token {first.TokenID}, hwnd {first.Hwnd}");
Console.WriteLine($"secure display 1: window {second.DisplaysInfo}, token {second.TokenID}, hwnd {second.Hwnd}");
appWindow.CloseSecureDisplay();

appWindow.LockOSScreen();
Console.WriteLine($"screen locks: {NativeCocoaLib.GetInstance().LockCount}");

var bridge = XPCBridge.GetInstance();
bridge.StartService();
Console.WriteLine($"user logged in: {bridge.IsUserLoggedIn()}");
Console.WriteLine($"display wake: {await bridge.DisplayWake(30)}");

appWindow.OpenMicrophone();

var filesIcon = new MacFilesIcon();
string profile = filesIcon.GetWindowsUserProfile();
Console.WriteLine($"user profile: {profile}, readable: {filesIcon.HasDirectoryAccess(profile)}");

if (args.Length > 0)
{
    var mouse = new PersistentMouseClient { Port = int.Parse(args[0]) };
    await mouse.SendMouseEventAsync(1, 100, 200, 0);
    await mouse.SendMouseEventAsync(2, 100, 200, 0);
    Console.WriteLine($"sent 2 mouse events to 127.0.0.1:{mouse.Port}");
}
