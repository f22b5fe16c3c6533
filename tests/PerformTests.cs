/*
 * Drives Perform for operation 803 through the bench harness and checks the order of its log,
 * record, status, dialog and disconnect calls. It also calls checkInstErrors directly on a DUT
 * driver whose SCPI goes to a bench file, through BenchIO, with a CapturedLog installed as the
 * static LoggingUtils.Logger. That shared logger is reset in a finally block. A last test checks
 * that the module publishes its sequence result only at EndSequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBirdCalibrationModule;
using Agilent.CalTest.TBirdCalibration.Utilities;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.DutDrivers.SS;
using Firmware;
using Xunit;

namespace Tests
{
    /// <summary>Issue 4: Perform with its log, record, status and dialogs; Power Sensor Zero; the host's calls on the module.</summary>
    public class PerformTests
    {
        [Fact]
        public void Perform803_LogsHeaderAndFooter_RecordsPassed_DisconnectsLF()
        {
            // The *IDN? and *OPT? overrides appear verbatim in the log header. The unknown id 9999
            // answers False before 803 runs.
            BenchRun run = BenchRun.Start(BenchRun.ExampleBenchWith("*IDN? = Maker,N5182B,SN1,B.01.00", "*OPT? = UNT"), null,
                "setflag LogVerbosity Normal", "perform 1 9999", "perform 1 803");

            string fw = run.FirmwareOutput;
            Assert.Contains("Perform 1 9999 -> False", fw);
            // The log is opened without appending and closed after the record. LF is disconnected
            // after the log is closed and before Perform returns True.
            BenchRun.AssertInOrder(fw, "OpenLog \"LogCal0803.txt\" append=False -> success=True", "OpenRecord 803 -> success=True",
                "ReportStatus 1", "CloseRecord 803 status=1 -> success=True", "CloseLog -> success=True",
                "DisconnectInstrument LF -> success=True", "Perform 1 803 -> True");
            BenchRun.AssertInOrder(run.Log("LogCal0803.txt"), "Start Timestamp: ", "Logfile Name:       TBirdCalibrationModuleClass0803Log.txt",
                "Module Name:        Agilent.CalTest.TBirdCalibration", "Module Description: ", "Test Name:          Power Sensor A Zero",
                "Instrument: Maker,N5182B,SN1,B.01.00", "Options: UNT",
                "Stop Timestamp: ", "Elapsed Time:", "Cal/Test Status:    PASSED");
            Assert.Equal(0, run.HarnessExitCode);
        }

        [Fact]
        public void FailedZeroOnChannelA_FlagLFChannelBZeroesChannel2_NoLogWithoutVerbosity()
        {
            // A CAL1:ZERO? answer of 1 fails the zero on channel A. After "LF Channel" is set to B
            // the same operation passes, so channel B does not read that CAL1 answer.
            BenchRun run = BenchRun.Start(BenchRun.ExampleBenchWith("[LF] CAL1:ZERO? = 1"), null,
                "perform 1 803", "setflag \"LF Channel\" B", "perform 1 803");

            string fw = run.FirmwareOutput;
            BenchRun.AssertInOrder(fw, "ReportStatus 0", "CloseRecord 803 status=0", "Perform 1 803 -> True",
                "SetFlag \"LF Channel\" \"B\" -> True", "ReportStatus 1", "CloseRecord 803 status=1", "Perform 1 803 -> True");
            // LogVerbosity is never set here, so no log is opened and no log file is written.
            Assert.DoesNotContain("OpenLog", fw);
            Assert.False(File.Exists(Path.Combine(run.WorkDir, "LogCal0803.txt")));
        }

        [Fact]
        public void StopOnFail_ErrorDialog_Answer1Aborts_Answer2Fails()
        {
            // The bench loses its zero answer line so that 803 hits an error and, with StopOnFail,
            // shows the error dialog.
            string bench = BenchRun.ExampleBench().Replace("[LF] CAL1:ZERO? = 0", "");
            BenchRun run = BenchRun.Start(bench, null, "--answer", "1", "--answer", "2",
                "setflag StopOnFail true", "perform 1 803", "perform 1 803");

            string dialog = "ShowDialog \"Operation Number 803 'Power Sensor A Zero' is reporting the following error:\\n";
            // Answer 1 ends the first run with status 2; answer 2 ends the second with status 0.
            BenchRun.AssertInOrder(run.FirmwareOutput, dialog, "keys=\"Yes\",\"No\",\"\",\"\",\"\" -> choice=1",
                "ReportStatus 2", "CloseRecord 803 status=2", dialog, "-> choice=2", "ReportStatus 0", "CloseRecord 803 status=0");
        }

        [Fact]
        public void CheckInstErrors_LogsEachQueuedErrorAndAnswersTrue_ThenFalseWhenEmpty()
        {
            string benchFile = Path.GetTempFileName();
            File.WriteAllText(benchFile, BenchRun.ExampleBench());
            BenchIO io = new BenchIO(new Bench(benchFile));
            TBirdDutDriver dut = new TBirdDutDriver(io);
            // Two undefined queries leave two errors in the bench's error queue before the check
            // runs.
            io.WriteString("NO:SUCH:ONE?");
            io.WriteString("NOR:THIS?");
            CapturedLog log = new CapturedLog();
            LoggingUtils.Logger = log;
            LoggingUtils.SetVerbosity("VerbosityDebug");
            try
            {
                // True means errors were found; each is logged with a running number, and there is
                // no third.
                Assert.True(TBirdCalUtils.checkInstErrors(dut));
                BenchRun.AssertInOrder(log.Text.ToString(), "Error  1: -113,\"Undefined header\"\n", "Error  2: -113,\"Undefined header\"\n");
                Assert.DoesNotContain("Error  3", log.Text.ToString());

                log.Text.Clear();
                // The first call has drained the queue, so the second answers False and logs that
                // none were found.
                Assert.False(TBirdCalUtils.checkInstErrors(dut));
                Assert.Contains("No Instrument Errors Found.", log.Text.ToString());
                Assert.DoesNotContain("Error  1", log.Text.ToString());
            }
            finally
            {
                // The logger is static, so it is cleared here to keep it from leaking into other
                // tests.
                LoggingUtils.Logger = null;
                File.Delete(benchFile);
            }
        }

        [Fact]
        public void StartSequenceOpensResultsUnderRootPath_EndSequencePublishesThem()
        {
            TBirdCalibrationModuleClass module = new TBirdCalibrationModuleClass();
            module.Add(new RunInfoService { CurrentFieldPath = "/Step 3" });
            module.StartSequence();
            ResultsService results = (ResultsService)module.GetService(typeof(IResultsService));
            // StartSequence alone publishes nothing.
            Assert.Empty(results.Published);

            module.EndSequence();
            ResultRecord record = Assert.Single(results.Published);
            Assert.Equal("Sequence", record.Name);
            // The record goes to the root path "/", not to the run's current field path "/Step 3".
            Assert.Equal("/", record.FieldPath);
            module.Dispose();
        }

        /// <summary>The DUT's SCPI straight to a bench.</summary>
        class BenchIO : IDirectIO
        {
            readonly Bench mBench;
            public BenchIO(Bench bench) { mBench = bench; }
            /// <summary>
            /// Every DUT command is written to the bench as the DUT instrument, and every read
            /// comes from it.
            /// </summary>
            public void WriteString(string command) { mBench.Write(Inst.Dut, command); }
            public string ReadString() { return mBench.Read(Inst.Dut); }
        }

        class CapturedLog : LoggingService
        {
            public readonly StringBuilder Text = new StringBuilder();
            /// <summary>
            /// All log text is collected in Text for the assertions instead of being written out.
            /// </summary>
            public override void WriteLog(string text) { Text.Append(text); }
        }
    }
}
