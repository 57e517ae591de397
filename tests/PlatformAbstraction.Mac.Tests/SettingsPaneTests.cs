using System;
using System.IO;
using System.Threading;
using Xunit;

namespace PlatformAbstraction.Mac.Tests
{
    public class SettingsPaneTests
    {
        [Fact]
        public void OpenMicrophone_StartsOpenFromThePathWithTheMicrophonePane()
        {
            string bin = Directory.CreateTempSubdirectory().FullName;
            string record = Path.Combine(bin, "opened.txt");
            string open = Path.Combine(bin, "open");
            // The fake writes to a temporary file and then renames it, so the poll below never
            // reads a half-written record.
            File.WriteAllText(open, $"#!/bin/sh\necho \"$*\" > {record}.tmp && mv {record}.tmp {record}\n");
            File.SetUnixFileMode(open, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            string path = Environment.GetEnvironmentVariable("PATH");
            // Putting bin first on PATH makes the fake take the place of the system open.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                new MacAppWindow().OpenMicrophone();

                // open is started without waiting, so poll for up to 250 × 20 ms = 5 s.
                for (int i = 0; i < 250 && !File.Exists(record); i++)
                    Thread.Sleep(20);
                Assert.Equal("x-apple.systempreferences:com.apple.preference.security?Privacy_Microphone\n", File.ReadAllText(record));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(bin, true);
            }
        }
    }
}
