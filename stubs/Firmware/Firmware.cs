// Stand-in (a device: plain stand-in) for the instrument firmware and its bench; not the real firmware.
//
//   mono Firmware.exe BENCH [--logs DIR] [--save FILE] [--answer N]... [--abort] "COMMAND" ...
//
// Serves CalTestSupport (CalTestSupport.cs) on a free port, connects to the harness's core (port 5977, retried
// for about 10 s), attaches (ConnectClient, ServiceStateChange(true)), lists the services, connects to
// "CalTest", runs the commands, then detaches (StopClients, StopServices, ServiceStateChange(false)) and saves
// the bench when --save is given. Logs go to DIR (default: the current directory); dialogs answer the next
// --answer (1 when none is left); CheckAbortCondition answers --abort.
// Commands: "list OPTYPE", "perform OPTYPE ID", "setflag NAME VALUE", "getflag NAME", "module".
// OPTYPE: 0 self test, 1 calibration, 2 functional test.
//
// Output: one line a call, the call's name first.
//   Calls the firmware makes:  NAME ARG ... -> RETURN OUT=VALUE ...
//   Calls it serves:           NAME ARG ... -> OUT=VALUE ...   (no "->" part when the call has no out value)
// Strings are in double quotes with line breaks shown as \r and \n; numbers use the invariant culture.
// Lines, in the order they come:
//   ConnectClient "CalTestSupport" 1 PORT -> True success=True clientRev=1
//   ServiceStateChange True -> True
//   GetServiceRevision -> True revision=1
//   GetServiceCount -> True count=2
//   GetServiceData 0 -> True name="Core" revision=1 commId=5977
//   GetServiceData 1 -> True name="CalTest" revision=1 commId=PORT
//   list:    GetNumOperationIds 1 -> True count=13
//            GetOperationIds 1 13 -> True numIdsReturned=13 ids=100,101,...   (capacity = count)
//            GetOperationIds 1 3 -> True numIdsReturned=3 ids=100,101,401      (capacity 3: the cut)
//            then for each id of the first GetOperationIds:
//            GetOperationName 1 100 -> True name="..."
//            GetOperationGroupName 1 100 -> True name="..."
//            GetOperationRecoverType 1 100 -> True recoverType=0
//   perform: Perform 1 100 -> True
//   setflag: SetFlag "NAME" "VALUE" -> True
//   getflag: GetFlag "NAME" -> True value="VALUE"
//   module:  GetModuleName -> True name="..."
//            GetModuleVersion -> True version="..."
//   StopClients -> True
//   StopServices -> True
//   ServiceStateChange False -> True
// Served (CalTestSupport.cs), as the harness calls them:
//   OpenLog "LogCal0100.txt" append=False -> success=True     CloseLog -> success=True   (WriteLog not shown)
//   OpenRecord 100 -> success=True                            CloseRecord 100 status=1 -> success=True
//   WriteRecord 100 "TEXT" -> success=True
//   WriteRecordWithLimits 100 "CONDITION" datum=D lower=L upper=U -> success=True
//   ReportStatus 1        SetPercentComplete 50
//   ShowDialog "MESSAGE" keys="Yes","No","","","" -> choice=1
//   DisconnectInstrument SA -> success=True                   (SA = analyzer, LF = power meter)
//   ErrorReport "Err_...", "MESSAGE"                          (a WriteSCPI of DIAG:ERR:REPORT/DIAG:ERR:REP)
// SCPI traffic and CheckAbortCondition are not shown. Errors start with "error: "; the exit code is 0 when
// the run got through, 1 when it could not attach, 2 for a bad command line or an unreadable bench.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Agilent.SS.Host.Compact.Rpc;

namespace Firmware
{
    static class Program
    {
        const int CorePort = 5977;
        const int BufSize = 4096;

        static int Main(string[] args)
        {
            string benchPath = null, logsDir = ".", savePath = null;
            List<int> answers = new List<int>();
            bool abort = false;
            List<string[]> commands = new List<string[]>();
            Bench bench;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "--logs") logsDir = args[++i];
                    else if (args[i] == "--save") savePath = args[++i];
                    else if (args[i] == "--answer") answers.Add(int.Parse(args[++i], CultureInfo.InvariantCulture));
                    else if (args[i] == "--abort") abort = true;
                    else if (benchPath == null) benchPath = args[i];
                    else commands.Add(ParseCommand(args[i]));
                }
                if (benchPath == null) throw new FormatException("no bench");
                bench = new Bench(benchPath);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("error: {0}", e.Message);
                Console.Error.WriteLine("usage: Firmware.exe BENCH [--logs DIR] [--save FILE] [--answer N]... [--abort] \"COMMAND\" ...");
                Console.Error.WriteLine("commands: \"list OPTYPE\" \"perform OPTYPE ID\" \"setflag NAME VALUE\" \"getflag NAME\" \"module\"");
                return 2;
            }

            CalTestSupport support = new CalTestSupport(bench, logsDir, answers, abort);
            RpcServer supportServer = new RpcServer("CalTestSupport", CalTestSupportRpcClient.Revision, support,
                new SharedMemoryRpcTransport(0));
            new Thread(supportServer.serviceThread).Start();
            int result = Run(supportServer.getCommId(), commands);
            supportServer.stop(true);
            support.CloseLogFile();
            if (savePath != null) bench.Save(savePath);
            return result;
        }

        static string[] ParseCommand(string command)
        {
            // Words are split at blanks; a word in double quotes may hold blanks (setflag "LF Channel" B).
            string[] words = System.Text.RegularExpressions.Regex.Matches(command, "\"([^\"]*)\"|(\\S+)")
                .Cast<System.Text.RegularExpressions.Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
            string name = words.Length > 0 ? words[0] : "";
            int count = name == "list" ? 2 : name == "perform" ? 3 : name == "getflag" ? 2 : name == "module" ? 1 : 0;
            if (name == "setflag" && words.Length >= 3)
                return new[] { name, words[1], string.Join(" ", words.Skip(2)) };
            if (count == 0 || words.Length != count)
                throw new FormatException("bad command \"" + command + "\"");
            int number;
            if ((name == "list" || name == "perform") &&
                !words.Skip(1).All(word => int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)))
                throw new FormatException("bad command \"" + command + "\"");
            return words;
        }

        static int Run(int supportPort, List<string[]> commands)
        {
            SharedMemoryRpcTransport coreTransport = new SharedMemoryRpcTransport(CorePort);
            bool open = coreTransport.ClientOpen();
            for (int tries = 0; !open && tries < 50; tries++)
            {
                Thread.Sleep(200);
                open = coreTransport.ClientOpen();
            }
            if (!open)
            {
                Console.WriteLine("error: cannot connect to the core on port {0}", CorePort);
                return 1;
            }
            RpcClient core = new RpcClient(coreTransport, CoreRpcServer.Revision);

            if (!ConnectClient(core, "CalTestSupport", CalTestSupportRpcClient.Revision, supportPort))
            {
                Console.WriteLine("error: the core refused CalTestSupport");
                core.Dispose();
                return 1;
            }
            Console.WriteLine("ServiceStateChange True -> {0}", core.Call("ServiceStateChange", new object[] { true }));

            object[] a = { 0 };
            Console.WriteLine("GetServiceRevision -> {0} revision={1}", core.Call("GetServiceRevision", a), a[0]);
            a = new object[] { 0 };
            Console.WriteLine("GetServiceCount -> {0} count={1}", core.Call("GetServiceCount", a), a[0]);
            int serviceCount = (int)a[0];
            int calTestPort = -1;
            for (int i = 0; i < serviceCount; i++)
            {
                a = new object[] { i, 64, new byte[64], 0, 0 };
                object ok = core.Call("GetServiceData", a);
                string name = CString((byte[])a[2]);
                Console.WriteLine("GetServiceData {0} -> {1} name={2} revision={3} commId={4}", i, ok, Quote(name), a[3], a[4]);
                if (true.Equals(ok) && name == "CalTest") calTestPort = (int)a[4];
            }

            int result = 0;
            SharedMemoryRpcTransport calTestTransport = new SharedMemoryRpcTransport(calTestPort);
            if (calTestPort < 0 || !calTestTransport.ClientOpen())
            {
                Console.WriteLine("error: cannot connect to CalTest");
                result = 1;
            }
            else
            {
                RpcClient calTest = new RpcClient(calTestTransport, CalTestRpcServer.Revision);
                foreach (string[] command in commands) RunCommand(calTest, command);
                calTest.Dispose();
            }

            Console.WriteLine("StopClients -> {0}", core.Call("StopClients", new object[0]));
            Console.WriteLine("StopServices -> {0}", core.Call("StopServices", new object[0]));
            Console.WriteLine("ServiceStateChange False -> {0}", core.Call("ServiceStateChange", new object[] { false }));
            core.Dispose();
            return result;
        }

        static bool ConnectClient(RpcClient core, string name, int revision, int port)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(name);
            object[] a = { bytes, bytes.Length, revision, port, false, 0 };
            object ok = core.Call("ConnectClient", a);
            Console.WriteLine("ConnectClient {0} {1} {2} -> {3} success={4} clientRev={5}", Quote(name), revision, port, ok, a[4], a[5]);
            return (bool)a[4];
        }

        static void RunCommand(RpcClient calTest, string[] command)
        {
            object ok;
            object[] a;
            switch (command[0])
            {
                case "list":
                    int opType = Int(command[1]);
                    a = new object[] { opType, 0 };
                    ok = calTest.Call("GetNumOperationIds", a);
                    Console.WriteLine("GetNumOperationIds {0} -> {1} count={2}", opType, ok, a[1]);
                    int[] ids = GetOperationIds(calTest, opType, (int)a[1]);
                    GetOperationIds(calTest, opType, 3);
                    foreach (int id in ids)
                    {
                        foreach (string call in new[] { "GetOperationName", "GetOperationGroupName" })
                        {
                            a = new object[] { opType, id, BufSize, new byte[BufSize], 0 };
                            ok = calTest.Call(call, a);
                            Console.WriteLine("{0} {1} {2} -> {3} name={4}", call, opType, id, ok, Quote(CalTestSupport.Text((byte[])a[3], (int)a[4])));
                        }
                        a = new object[] { opType, id, 0 };
                        ok = calTest.Call("GetOperationRecoverType", a);
                        Console.WriteLine("GetOperationRecoverType {0} {1} -> {2} recoverType={3}", opType, id, ok, a[2]);
                    }
                    break;
                case "perform":
                    a = new object[] { Int(command[1]), Int(command[2]) };
                    ok = calTest.Call("Perform", a);
                    Console.WriteLine("Perform {0} {1} -> {2}", a[0], a[1], ok);
                    break;
                case "setflag":
                    byte[] name = Encoding.UTF8.GetBytes(command[1]);
                    byte[] value = Encoding.UTF8.GetBytes(command[2]);
                    ok = calTest.Call("SetFlag", new object[] { name, name.Length, value, value.Length });
                    Console.WriteLine("SetFlag {0} {1} -> {2}", Quote(command[1]), Quote(command[2]), ok);
                    break;
                case "getflag":
                    byte[] flag = Encoding.UTF8.GetBytes(command[1]);
                    a = new object[] { flag, flag.Length, BufSize, new byte[BufSize], 0 };
                    ok = calTest.Call("GetFlag", a);
                    Console.WriteLine("GetFlag {0} -> {1} value={2}", Quote(command[1]), ok, Quote(CalTestSupport.Text((byte[])a[3], (int)a[4])));
                    break;
                case "module":
                    a = new object[] { BufSize, new byte[BufSize], 0 };
                    ok = calTest.Call("GetModuleName", a);
                    Console.WriteLine("GetModuleName -> {0} name={1}", ok, Quote(CalTestSupport.Text((byte[])a[1], (int)a[2])));
                    a = new object[] { BufSize, new byte[BufSize], 0 };
                    ok = calTest.Call("GetModuleVersion", a);
                    Console.WriteLine("GetModuleVersion -> {0} version={1}", ok, Quote(CalTestSupport.Text((byte[])a[1], (int)a[2])));
                    break;
            }
        }

        static int[] GetOperationIds(RpcClient calTest, int opType, int capacity)
        {
            object[] a = { opType, capacity, new int[capacity], 0 };
            object ok = calTest.Call("GetOperationIds", a);
            int[] ids = ((int[])a[2]).Take((int)a[3]).ToArray();
            Console.WriteLine("GetOperationIds {0} {1} -> {2} numIdsReturned={3} ids={4}", opType, capacity, ok, a[3],
                string.Join(",", ids));
            return ids;
        }

        static int Int(string text)
        {
            return int.Parse(text, CultureInfo.InvariantCulture);
        }

        /// <summary>The text before the first zero byte (GetServiceData does not say the name's length).</summary>
        static string CString(byte[] bytes)
        {
            int end = Array.IndexOf(bytes, (byte)0);
            return Encoding.UTF8.GetString(bytes, 0, end < 0 ? bytes.Length : end);
        }

        static string Quote(string text)
        {
            return CalTestSupport.Quote(text);
        }
    }
}
