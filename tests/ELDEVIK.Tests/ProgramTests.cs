/*
 * Runs the built ELDEVIK.exe as a child mono process with MONO_REGISTRY_PATH pointing into a
 * temporary folder of the test's own, so each test's scanner registration, stats file and logs
 * stay apart. Install runs the opos-install script first; Run or StartELDEVIK then starts the
 * program with quoted arguments, and the tests check its exit code, what it printed and the files
 * it leaves. Exit codes are read as Linux gives them, the low byte of the return value, so -2
 * shows as 254 and 2201 as 153. Dispose removes the folder after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ELDEVIK.Tests
{
    /// <summary>
    /// Starts the built ELDEVIK.exe under mono as a user does, on a scanner "usbscanner" that
    /// stubs/opos-install registers in a registry and stats folder of the test's own.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// ELDEVIK.exe is expected beside the test assembly, and the install script is found by a
        /// relative path from this folder.
        /// </summary>
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a new Guid folder ("N"
        /// gives 32 hex digits, no dashes); the folder is also the child processes' working
        /// directory.
        /// </summary>
        private readonly string Dir = Path.Combine(Path.GetTempPath(), "eldevik-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds the standard output of the last Run only.
        /// </summary>
        private string Output;

        private string Registry { get { return Path.Combine(Dir, "reg"); } }
        private string StatsFile { get { return Path.Combine(Dir, "stats", "usbscanner.PRF"); } }
        /// <summary>
        /// The tests read and write this values file directly to see what the program stores under
        /// the scanner's key during and after a run.
        /// </summary>
        private string DriverValues { get { return Path.Combine(Registry, "LocalMachine/software/oleforretail/serviceopos/scanner/usbscanner/values.xml"); } }

        /// <summary>
        /// Installs the scanner, with a stats file of the given model at EC level 0400 in place of
        /// the sample one where a model is given.
        /// </summary>
        private void Install(string model = null, string ports = "")
        {
            // CreateDirectory also makes Dir itself, so it has to come before the stats file is
            // written and before the script is given the folder.
            Directory.CreateDirectory(Path.GetDirectoryName(StatsFile));
            if (model != null)
                File.WriteAllLines(StatsFile, new[] { "TopModelNumber = " + model, "ApplicationRevisionLevel = 0400", "ConfigurationFileID = CFG0001" });
            // Ports are appended unquoted, so "3" becomes a separate argument and the default ""
            // adds none.
            Process p = Start("bash", Quote(Path.GetFullPath(Path.Combine(Bin, "../../../../../stubs/opos-install")), "usbscanner", Path.GetDirectoryName(StatsFile)) + " " + ports);
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }

        private static string Quote(params string[] args)
        {
            // Every argument is wrapped in double quotes, so an empty one survives as "" (the -l
            // "" case) and a value with a space such as 8500 SO stays one argument.
            return string.Join(" ", args.Select(a => "\"" + a + "\""));
        }

        private Process Start(string program, string arguments)
        {
            // Redirecting output needs UseShellExecute off; the working directory makes relative
            // names such as missing.bin and the log files resolve inside Dir.
            ProcessStartInfo info = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Dir
            };
            // Mono reads its registry from this folder, so the program and the scanner stub see
            // the registration made by Install.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            return Process.Start(info);
        }

        private Process StartELDEVIK(params string[] args)
        {
            return Start("mono", Quote(new[] { Path.Combine(Bin, "ELDEVIK.exe") }.Concat(args).ToArray()));
        }

        /// <summary>
        /// Runs ELDEVIK to its end, keeps what it printed in Output and returns the exit code as
        /// Linux shows it.
        /// </summary>
        private int Run(params string[] args)
        {
            Process p = StartELDEVIK(args);
            // Output is read to its end before waiting, because a child that fills the pipe would
            // otherwise block while the test waits for it.
            Output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }

        private string NewFile(string name, string text)
        {
            string path = Path.Combine(Dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Each case either carries an option the parser refuses or lacks -a, and all end with 255
        /// and the usage text.
        /// </summary>
        [Theory]
        [InlineData("-O", "-a", "usbscanner")]
        [InlineData("-a", "usbscanner", "-x")]
        [InlineData("-v", "10")]
        public void UsagePrintsHelpShortModelsAndScannerNames(params string[] args)
        {
            Install();
            Assert.Equal(255, Run(args));
            Assert.Contains("-a, --scanner", Output);
            Assert.Contains("\"8500 SO\"", Output);
            Assert.Contains("The following Scanner Names are valid:", Output);
            Assert.Contains("\tusbscanner", Output);
        }

        [Theory]
        [InlineData("-v", "9", "Timeout Delay must be at least 10s: 9")]
        [InlineData("-b", "1200", "Invalid Baud Rate Specified: 1200")]
        [InlineData("-p", "X", "Invalid Parity Specification: X")]
        [InlineData("-d", "9", "Invalid Databits Specified: 9")]
        [InlineData("-s", "3", "Invalid Stopbits Specified: 3")]
        [InlineData("-f", "missing.bin", "Unable to locate Host Download File: missing.bin")]
        [InlineData("-c", "4", "Unable to validate comport : 4")]
        [InlineData("-a", "other", "Unable to locate scanner name: other")]
        public void RefusedValueEndsWithItsMessageAndUsage(string option, string value, string message)
        {
            // The install script is given port 3, so the -c 4 case names a different port.
            Install(ports: "3");
            Assert.Equal(255, Run("-a", "usbscanner", option, value));
            Assert.Contains(message, Output);
            Assert.Contains("-a, --scanner", Output);
            if (option == "-a")
                Assert.Contains("Use one of the following scanner names:\nusbscanner", Output);
        }

        [Fact]
        public void DetailsRunPrintsTheStatsFile()
        {
            Install();
            // Without -f only the details are printed, from the sample stats file.
            Assert.Equal(0, Run("-a", "usbscanner"));
            Assert.Contains("TopModelNumber : 9520-0001", Output);
            Assert.Contains("ConfigurationFileID : CFG0001", Output);
            Assert.DoesNotContain("Begining Firmware Update.", Output);
        }

        [Fact]
        public void MissingStatsFileEndsWithConnectFailure()
        {
            Install();
            File.Delete(StatsFile);
            Assert.Equal(252, Run("-a", "usbscanner"));
        }

        /// <summary>
        /// The options string is split at spaces and the value and -a usbscanner follow, so "-r -F"
        /// with "8500 SO" runs as -r -F "8500 SO" -a usbscanner.
        /// </summary>
        [Theory]
        [InlineData("9520-0001", "-F", "951", 253)]
        [InlineData("9520-0001", "-F", "952", 0)]
        [InlineData("9520-0001", "-F 952 -e", "0300", 253)]
        [InlineData("9520-0001", "-e", "0400", 253)]
        [InlineData("8510-0001", "-r -F", "8500 SO", 0)]
        [InlineData("8520-0001", "-r -F", "8500 SO", 253)]
        public void ModelChecksDecideTheRun(string model, string options, string value, int exitCode)
        {
            Install(model);
            Assert.Equal(exitCode, Run(options.Split(' ').Concat(new[] { value, "-a", "usbscanner" }).ToArray()));
            // The model message must appear exactly in the cases that end with 253.
            Assert.Equal(exitCode == 253, Output.Contains("Scanner Model Is Incorrect for Firmware Update."));
        }

        [Fact]
        public void UpdateDownloadsWaitsAndReconnects()
        {
            Install();
            // 10 is the smallest timeout accepted (9 is refused above), which keeps the wait
            // short.
            Assert.Equal(0, Run("-a", "usbscanner", "-v", "10", "-f", NewFile("new.cfg", "data")));
            Assert.Contains("Update Status: 1", Output);
            Assert.Contains("Waiting for scanners to reset and come back online. (10 seconds)", Output);
            // The scanner stub writes the downloaded file's name as ConfigurationFileID, so the
            // stats read after reconnecting show new.cfg.
            Assert.Contains("ConfigurationFileID : new.cfg", Output);
            // Only the text before the first "\nFinish" is checked, and it must end with these
            // three lines, so nothing is printed between the success message and the state
            // changes.
            Assert.EndsWith("SCANNER UPDATED SUCCESSFULLY.\nScanner Model State Change: Uninitialized\nChange State: Uninitialized", Output.Split(new[] { "\nFinish" }, StringSplitOptions.None)[0].Trim());
        }

        [Fact]
        public void UpdateThatChangesNothingEndsMinusTwo()
        {
            Install();
            // A file named CFG0001 leaves the ID as it was, so the stats before and after match.
            Assert.Equal(254, Run("-a", "usbscanner", "-v", "10", "-f", NewFile("CFG0001", "data")));
            Assert.Contains("PRE AND POST ARE IDENTICAL", Output);
        }

        [Fact]
        public void FailedUpdateEndsWithItsStatusCode()
        {
            Install();
            // The stub reports 2201 for an empty file; 2201 & 0xFF = 153 is the code expected.
            Assert.Equal(2201 & 0xFF, Run("-a", "usbscanner", "-v", "10", "-f", NewFile("empty.cfg", "")));
            Assert.Contains("Status Update Event Failed Firmware Results", Output);
            Assert.DoesNotContain("SCANNER UPDATED", Output);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SerialSettingsAreWrittenForTheRunAndRestored(bool leaveEnabled)
        {
            Install(ports: "3");
            // A Flags value of 5 is seeded beforehand so the test can see that the run keeps it.
            File.WriteAllText(DriverValues, "<values><value name=\"Flags\" type=\"int\">5</value></values>");
            string[] args = { "-a", "usbscanner", "-v", "10", "-f", NewFile("new.cfg", "data"), "-c", "3", "-b", "38400", "-t", "19200", "-p", "E", "-d", "8", "-s", "2" };
            Process p = StartELDEVIK(leaveEnabled ? args.Concat(new[] { "-E" }).ToArray() : args);
            while (!p.StandardOutput.ReadLine().StartsWith("Waiting for scanners"))
            {
            }

            string during = "";
            // Polls up to 40 times at 200 ms, about 8 seconds, until the -t value 19200 shows up
            // in the values file.
            for (int i = 0; i < 40 && !during.Contains("19200"); i++)
            {
                Thread.Sleep(200);
                during = File.ReadAllText(DriverValues);
            }
            foreach (string value in new[] { ">COM3<", ">19200<", ">Even<", ">8<", ">2<" })
                Assert.Contains(value, during);
            // DisableOnReleaseAndClose is written only when -E is passed.
            Assert.Equal(leaveEnabled, during.Contains("DisableOnReleaseAndClose"));

            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            // After exit the port and the flag are gone again while the seeded Flags value
            // remains.
            Assert.DoesNotContain("COM3", File.ReadAllText(DriverValues));
            Assert.DoesNotContain("DisableOnReleaseAndClose", File.ReadAllText(DriverValues));
            Assert.Contains("type=\"int\">5<", File.ReadAllText(DriverValues));
        }

        [Theory]
        [InlineData("dlslog.txt")]
        [InlineData("ELDEVIK.log", "-l", "")]
        [InlineData("run.log", "-l", "run.log")]
        public void EveryLineIsAppendedToTheLog(string logFile, params string[] args)
        {
            // Two runs must leave a log equal to both outputs joined, so every printed line is
            // appended; the log is dlslog.txt without -l, ELDEVIK.log for -l "" and the named file
            // otherwise, all inside Dir.
            Install();
            Run(args.Concat(new[] { "-a", "usbscanner" }).ToArray());
            string first = Output;
            Run(args.Concat(new[] { "-a", "usbscanner" }).ToArray());
            Assert.Equal(first + Output, File.ReadAllText(Path.Combine(Dir, logFile)));
        }
    }
}
