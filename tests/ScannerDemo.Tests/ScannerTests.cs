/*
 * Checks the scanner end to end and in process against a bus description written to a temporary
 * file. WriteBus writes that text, and RunProgram runs the built ScannerDemo.dll under dotnet with
 * the file path in DEVICESCANNER_BUS, then collects its standard output as trimmed, non-empty
 * lines. The in-process test sets the same variable through libc's setenv and calls Scanner.Scan
 * directly. The failure cases point the variable at a random path that does not exist.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace ScannerDemo.Tests
{
    public class ScannerTests
    {
        /// <summary>
        /// Each controller line holds a name and then five numbers, decimal or 0x hex, which the
        /// tests expect as major, minor, build, control period and max PPC, so 0x1F becomes build
        /// 31 and 0xFFFF becomes 65535. Each slave line holds a vendor ID and then a product ID.
        /// </summary>
        const string Bus =
            "controller ServoA 2 5 17 125 4096\n" +
            "controller Servo-B12 3 0 0x1F 250 0xFFFF\n" +
            "slave 0x66F 0x60380004\n" +
            "slave 0x66F 0x60380005\n" +
            "slave 0x539 0x2200001\n";

        // Environment.SetEnvironmentVariable stays in .NET on Linux; the stand-in reads libc's environment.
        [DllImport("libc", EntryPoint = "setenv")]
        static extern int SetNativeEnvironmentVariable(string name, string value, int overwrite);

        static string WriteBus()
        {
            // GetTempFileName creates the empty file that gets filled, and no test deletes it.
            var path = Path.GetTempFileName();
            File.WriteAllText(path, Bus);
            return path;
        }

        static (int ExitCode, string[] Lines) RunProgram(string busPath)
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ScannerDemo.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.Environment["DEVICESCANNER_BUS"] = busPath;
            using var process = Process.Start(start)!;
            // Closing stdin at once means any read of input by the program sees end of stream
            // instead of blocking.
            process.StandardInput.Close();
            // Reading all output before WaitForExit keeps a full pipe from stalling the child
            // process.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        [Fact]
        public void Program_PrintsControllersAndSlavesOfTheBus()
        {
            var (exitCode, lines) = RunProgram(WriteBus());

            Assert.Equal(0, exitCode);
            Assert.Equal(
                new[]
                {
                    "controller name: ServoA",
                    "controller name: Servo-B12",
                    "slaveInfo: 1614282756,1647",
                    "slaveInfo: 1614282757,1647",
                    "slaveInfo: 35651585,1337",
                },
                lines.SkipWhile(line => !line.StartsWith("# print")).Skip(1));
        }

        [Fact]
        public void Program_FailedScan_PrintsResultAndListsNothing()
        {
            // A fresh GUID name makes the scan fail, and the program is still expected to exit
            // with code 0.
            var (exitCode, lines) = RunProgram(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));

            Assert.Equal(0, exitCode);
            Assert.Contains(lines, line => line.EndsWith(": InitializeDeviceError"));
            Assert.DoesNotContain(lines, line => line.Contains("controller", StringComparison.OrdinalIgnoreCase) || line.Contains("slaveInfo"));
        }

        [Fact]
        public void Scan_ReturnsWhatTheNativeSideWrote_OrEmptyArraysOnFailure()
        {
            // Overwrite set to 1 lets the later call in this test replace this value before the
            // next Scan.
            SetNativeEnvironmentVariable("DEVICESCANNER_BUS", WriteBus(), 1);

            Assert.True(Scanner.Scan(out var controllers, out var slaves));
            Assert.Equal(
                new[]
                {
                    new ControllerInfo { BusNo = 0, Name = "ServoA", FirmwareMajorVersion = 2, FirmwareMinorVersion = 5, FirmwareBuildNo = 17, ControlPeriod = 125, MaxPPC = 4096 },
                    new ControllerInfo { BusNo = 0, Name = "Servo-B12", FirmwareMajorVersion = 3, FirmwareMinorVersion = 0, FirmwareBuildNo = 31, ControlPeriod = 250, MaxPPC = 65535 },
                },
                controllers);
            Assert.Equal(
                new[]
                {
                    new SlaveInfo { VendorID = 0x66F, ProductID = 0x60380004 },
                    new SlaveInfo { VendorID = 0x66F, ProductID = 0x60380005 },
                    new SlaveInfo { VendorID = 0x539, ProductID = 0x2200001 },
                },
                slaves);

            SetNativeEnvironmentVariable("DEVICESCANNER_BUS", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), 1);

            // On failure Scan returns false but still sets both out arrays, as empty arrays rather
            // than null.
            Assert.False(Scanner.Scan(out controllers, out slaves));
            Assert.Empty(controllers);
            Assert.Empty(slaves);
        }
    }
}
