using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

// The harness listens on the fixed core port, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs the harness program and the firmware stand-in as a user does (README), in a fresh
    /// working directory, and keeps what each printed.
    /// </summary>
    public class BenchRun
    {
        public string WorkDir;
        public string HarnessOutput;
        public string FirmwareOutput;
        public int HarnessExitCode;
        public string BenchFile;

        // The test runner may shadow-copy this assembly, so the files are found beside its original.
        static string BinDir { get { return Path.GetDirectoryName(new Uri(typeof(BenchRun).Assembly.CodeBase).LocalPath); } }

        /// <summary>The example bench, stubs/Firmware/bench.txt.</summary>
        public static string ExampleBench()
        {
            return File.ReadAllText(Path.Combine(BinDir, "bench.txt"));
        }

        /// <summary>A bench: the example bench with the given lines after it (a later line wins).</summary>
        public static string ExampleBenchWith(params string[] lines)
        {
            return ExampleBench() + "\n" + string.Join("\n", lines) + "\n";
        }

        /// <summary>Starts the harness, runs the firmware with the bench and the arguments, waits for both.</summary>
        public static BenchRun Start(string bench, string diagFlags, params string[] firmwareArgs)
        {
            BenchRun run = new BenchRun();
            run.WorkDir = Path.Combine(Path.GetTempPath(), "benchrun-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(run.WorkDir);
            if (diagFlags != null) File.WriteAllText(Path.Combine(run.WorkDir, "SYSTEM\\DIAG_FLAGS.TXT"), diagFlags);
            run.BenchFile = Path.Combine(run.WorkDir, "bench.txt");
            File.WriteAllText(run.BenchFile, bench ?? ExampleBenchWith());

            StringBuilder harnessOut = new StringBuilder();
            Process harness = Mono(Path.Combine(BinDir, "RpcCalTestHarness.exe"), new string[0], run.WorkDir, harnessOut);
            string[] args = new string[firmwareArgs.Length + 1];
            args[0] = run.BenchFile;
            Array.Copy(firmwareArgs, 0, args, 1, firmwareArgs.Length);
            StringBuilder firmwareOut = new StringBuilder();
            Process firmware = Mono(Path.Combine(BinDir, "Firmware.exe"), args, run.WorkDir, firmwareOut);
            bool firmwareDone = firmware.WaitForExit(120000);
            bool harnessDone = harness.WaitForExit(20000);
            if (!firmwareDone) firmware.Kill();
            if (!harnessDone) harness.Kill();
            firmware.WaitForExit();
            harness.WaitForExit();
            run.HarnessExitCode = harnessDone ? harness.ExitCode : -1;
            run.HarnessOutput = harnessOut.ToString();
            run.FirmwareOutput = firmwareOut.ToString();
            return run;
        }

        /// <summary>Each text found after the one before it.</summary>
        public static void AssertInOrder(string text, params string[] parts)
        {
            int at = 0;
            foreach (string part in parts)
            {
                int found = text.IndexOf(part, at, StringComparison.Ordinal);
                Assert.True(found >= 0, "\"" + part + "\" not found after position " + at + " in:\n" + text);
                at = found + part.Length;
            }
        }

        public string Log(string name)
        {
            return File.ReadAllText(Path.Combine(WorkDir, name));
        }

        static Process Mono(string exe, string[] args, string workDir, StringBuilder output)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono");
            StringBuilder line = new StringBuilder("--debug \"" + exe + "\"");
            foreach (string arg in args) line.Append(" \"" + arg.Replace("\"", "\\\"") + "\"");
            info.Arguments = line.ToString();
            info.WorkingDirectory = workDir;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            Process process = new Process();
            process.StartInfo = info;
            DataReceivedEventHandler collect = (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.OutputDataReceived += collect;
            process.ErrorDataReceived += collect;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }
    }
}
