// Stand-in (a device: plain stand-in). The firmware's CalTestSupport service: the calls the harness makes
// through CalTestSupportRpcClient, served by the firmware stand-in. Logs are files in the logs directory; the
// SCPI goes to the bench; records, status, progress, dialogs, disconnects and error reports are printed, one
// line a call, in the form described in Firmware.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Firmware
{
    class CalTestSupport
    {
        private readonly Bench mBench;
        private readonly string mLogsDir;
        private readonly Queue<int> mAnswers;
        private readonly bool mAbort;
        private FileStream mLog;

        public CalTestSupport(Bench bench, string logsDir, IEnumerable<int> answers, bool abort)
        {
            mBench = bench;
            mLogsDir = logsDir;
            mAnswers = new Queue<int>(answers);
            mAbort = abort;
        }

        public void ReportStatus(int status)
        {
            Console.WriteLine("ReportStatus {0}", status);
        }

        public void OpenLog(byte[] fileName, int fileNameLength, bool append, out bool success)
        {
            string name = Text(fileName, fileNameLength);
            CloseLogFile();
            try
            {
                mLog = new FileStream(Path.Combine(mLogsDir, name), append ? FileMode.Append : FileMode.Create, FileAccess.Write);
                success = true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                success = false;
            }
            Console.WriteLine("OpenLog {0} append={1} -> success={2}", Quote(name), append, success);
        }

        public void WriteLog(byte[] text, int textLength, out bool success)
        {
            success = mLog != null;
            if (success) mLog.Write(text, 0, textLength);
        }

        public void CloseLog(out bool success)
        {
            success = CloseLogFile();
            Console.WriteLine("CloseLog -> success={0}", success);
        }

        public void OpenRecord(int operationId, out bool success)
        {
            success = true;
            Console.WriteLine("OpenRecord {0} -> success={1}", operationId, success);
        }

        public void WriteRecord(int operationId, byte[] text, int textLength, out bool success)
        {
            success = true;
            Console.WriteLine("WriteRecord {0} {1} -> success={2}", operationId, Quote(Text(text, textLength)), success);
        }

        public void WriteRecordWithLimits(int operationId, byte[] condition, int conditionLength, double datum,
            double lowerLimit, double upperLimit, out bool success)
        {
            success = true;
            Console.WriteLine("WriteRecordWithLimits {0} {1} datum={2} lower={3} upper={4} -> success={5}", operationId,
                Quote(Text(condition, conditionLength)), Bench.Format(datum), Bench.Format(lowerLimit), Bench.Format(upperLimit), success);
        }

        public void CloseRecord(int operationId, int status, out bool success)
        {
            success = true;
            Console.WriteLine("CloseRecord {0} status={1} -> success={2}", operationId, status, success);
        }

        /// <summary>To the DUT. An error report (DIAG:ERR:REPORT or DIAG:ERR:REP) is printed too.</summary>
        public void WriteSCPI(byte[] command, int commandLength, out bool success)
        {
            string text = Text(command, commandLength);
            string trimmed = text.Trim();
            foreach (string header in new[] { "DIAG:ERR:REPORT ", "DIAG:ERR:REP " })
            {
                if (trimmed.StartsWith(header, StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("ErrorReport {0}", Escape(trimmed.Substring(header.Length).Trim()));
                    break;
                }
            }
            mBench.Write(Inst.Dut, text);
            success = true;
        }

        public void ReadSCPI(int bufSize, byte[] buf, out int numReturned, out bool success)
        {
            numReturned = Answer(mBench.Read(Inst.Dut), bufSize, buf);
            success = true;
        }

        public void WriteInstrumentSCPI(int instType, byte[] command, int commandLength, out bool success)
        {
            success = IsInstrument(instType);
            if (success) mBench.Write(Instrument(instType), Text(command, commandLength));
        }

        public void ReadInstrumentSCPI(int instType, int bufSize, byte[] buf, out int numReturned, out bool success)
        {
            numReturned = 0;
            success = IsInstrument(instType);
            if (success) numReturned = Answer(mBench.Read(Instrument(instType)), bufSize, buf);
        }

        public void DisconnectInstrument(int instType, out bool success)
        {
            success = IsInstrument(instType);
            string name = instType == 0 ? "SA" : instType == 1 ? "LF" : instType.ToString(CultureInfo.InvariantCulture);
            Console.WriteLine("DisconnectInstrument {0} -> success={1}", name, success);
        }

        public void CheckAbortCondition(out bool abortRequested)
        {
            abortRequested = mAbort;
        }

        public void SetPercentComplete(int percent)
        {
            Console.WriteLine("SetPercentComplete {0}", percent);
        }

        /// <summary>Answers the next --answer, 1 when none is left.</summary>
        public void ShowDialog(byte[] message, int messageLength, byte[] sk1, int sk1Length, byte[] sk2, int sk2Length,
            byte[] sk3, int sk3Length, byte[] sk4, int sk4Length, byte[] sk5, int sk5Length, out int choice)
        {
            choice = 1;
            lock (mAnswers)
            {
                if (mAnswers.Count > 0) choice = mAnswers.Dequeue();
            }
            Console.WriteLine("ShowDialog {0} keys={1},{2},{3},{4},{5} -> choice={6}", Quote(Text(message, messageLength)),
                Quote(Text(sk1, sk1Length)), Quote(Text(sk2, sk2Length)), Quote(Text(sk3, sk3Length)),
                Quote(Text(sk4, sk4Length)), Quote(Text(sk5, sk5Length)), choice);
        }

        /// <summary>Closes an open log; false when none was open.</summary>
        internal bool CloseLogFile()
        {
            if (mLog == null) return false;
            mLog.Close();
            mLog = null;
            return true;
        }

        private static bool IsInstrument(int instType)
        {
            return instType == 0 || instType == 1;
        }

        private static Inst Instrument(int instType)
        {
            return instType == 0 ? Inst.Analyzer : Inst.Source;
        }

        /// <summary>Copies the answer into buf, cut at bufSize; returns the number of bytes.</summary>
        private static int Answer(string answer, int bufSize, byte[] buf)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            int count = Math.Min(bytes.Length, Math.Min(bufSize, buf.Length));
            Buffer.BlockCopy(bytes, 0, buf, 0, count);
            return count;
        }

        internal static string Text(byte[] bytes, int length)
        {
            if (bytes == null) return "";
            return Encoding.UTF8.GetString(bytes, 0, Math.Min(length, bytes.Length));
        }

        /// <summary>Line breaks shown as \r and \n so that each call stays on one line.</summary>
        internal static string Escape(string text)
        {
            return text.Replace("\r", "\\r").Replace("\n", "\\n");
        }

        internal static string Quote(string text)
        {
            return "\"" + Escape(text) + "\"";
        }
    }
}
