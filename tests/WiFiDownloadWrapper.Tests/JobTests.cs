using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// the wrapper's state is static, as on the station: no test runs beside another
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WiFiDownloadWrapper.Tests
{
    // start_app works once per process, so the jobs run in one test, in a station's order
    public class JobTests
    {
        // calls again while the answer is WAIT, for 30 seconds at the most
        private static string Call(WiFiDownloadWrapper wrapper, string function, string slotName)
        {
            string paramsIn = "Function=" + function + "|SlotName=" + slotName;
            // After the deadline the last WAIT answer is returned as is, so the caller's assertion
            // fails instead of the run hanging.
            DateTime deadline = DateTime.Now.AddSeconds(30);
            string answer;
            while ((answer = wrapper.AME_Function(paramsIn)).StartsWith("Result=WAIT") && DateTime.Now < deadline)
                Thread.Sleep(50);
            return answer;
        }

        // read_test_item_info and read_test_item_result for each item until the device's end
        private static void AssertItems(WiFiDownloadWrapper wrapper, string slotName, string log, string sn, string endResult)
        {
            List<string> infos = new List<string>();
            List<string> results = new List<string>();
            do
            {
                infos.Add(Call(wrapper, "read_test_item_info", slotName));
                results.Add(Call(wrapper, "read_test_item_result", slotName));
            } while (infos.Last().StartsWith("Result=<<Slots_info.TestName>>|"));

            // Log lines are picked by the quoted serial, and the start line is left out because no
            // info answer corresponds to it.
            string[] lines = File.ReadAllLines(log).Where(l => l.Contains("\"" + sn + "\"") && !l.Contains("\"start\"")).ToArray();
            // Three progress items at 30, 60 and 100 percent, then the device's outcome, for
            // example pass for SN1.
            Assert.Equal(new[] { "Result=30", "Result=60", "Result=100", "Result=" + endResult }, results);
            Assert.Equal(lines.Length, infos.Count);
            for (int i = 0; i < lines.Length; i++)
            {
                // Entry i carries progress name i+1, so the first is StateProgressPercentage_1,
                // and the last entry must be the SWDL_Result answer.
                Assert.StartsWith(i < lines.Length - 1 ? "Result=<<Slots_info.TestName>>|SWDL_TestName=StateProgressPercentage_" + (i + 1) + "|" : "Result=SWDL_Result|", infos[i]);
                Assert.EndsWith("|More=" + lines[i], infos[i]);
            }
        }

        [Fact]
        public void JobsRunOnTheToolStandIn()
        {
            // A fresh folder per run keeps the log and device list apart from any earlier run.
            string toolDir = Path.Combine(Path.GetTempPath(), "WiFiDownloadWrapper.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(toolDir);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Archer.sh"), Path.Combine(toolDir, "Archer.sh"));
            File.WriteAllText(Path.Combine(toolDir, "devices.txt"), "SN1 pass\nSN2 fail\nSN3 disconnected\n");
            string log = Path.Combine(toolDir, "LogFile.txt");
            string startApp = "Function=start_app|SlotEnableNumber=2|AppPathName=" + Path.Combine(toolDir, "Archer.sh");
            string appParameter = "|AppParameter=-u 00000001 -i \"" + log + "\" -t -l lb68.lnf";
            string dllDir = Path.GetDirectoryName(typeof(WiFiDownloadWrapper).Assembly.Location);
            // The date in the names matches files written today; deleting them first means the
            // final existence check proves this run created them.
            string[] debugLogs = new[] { "\\WiFidownload_Slot0_", "\\WiFidownload_", "\\WiFidownloadFile_" }
                .Select(name => dllDir + name + DateTime.Now.ToString("yyyyMMdd") + ".txt").ToArray();
            foreach (string debugLog in debugLogs)
                File.Delete(debugLog);
            WiFiDownloadWrapper slot1 = new WiFiDownloadWrapper();
            WiFiDownloadWrapper slot2 = new WiFiDownloadWrapper();

            // start_app
            Assert.Equal("Result=FAIL|Msg=GetAppLorbenorLogPathName fail, error:the APP parameter format error,there is no \"-i\" ",
                slot1.AME_Function(startApp + "|SlotName=Slot001|AppParameter=-u 00000001 -t -l lb68.lnf"));
            // The rejected call without -i does not use up the single start: the retry on the same
            // wrapper passes.
            Assert.StartsWith("Result=PASS|Msg=OK, dll version: 1.0.0.4 Params: ", slot1.AME_Function(startApp + "|SlotName=Slot001|Debug=on" + appParameter));
            // A second start_app in the same process does not start the tool again; it reports
            // that the app is already running.
            Assert.Contains(" App has been running : ", slot2.AME_Function(startApp + "|SlotName=Slot002" + appParameter));

            // wait_for_device: each slot its own device
            Assert.Equal("Result=PASS|SWDL_SN=SN1", Call(slot1, "wait_for_device", "Slot001"));
            Assert.Equal("Result=PASS|SWDL_SN=SN2", Call(slot2, "wait_for_device", "Slot002"));

            // read_test_item_info / read_test_item_result, then swdl_result frees the slot
            AssertItems(slot1, "Slot001", log, "SN1", "pass");
            Assert.Equal("Result=PASS", Call(slot1, "swdl_result", "Slot001"));
            AssertItems(slot2, "Slot002", log, "SN2", "fail");
            Assert.Equal("Result=FAIL", Call(slot2, "swdl_result", "Slot002"));

            // the device that failed to connect goes to the first free slot
            Assert.Equal("Result=FAIL|SWDL_SN=SN3|More=disconnected", Call(slot1, "wait_for_device", "Slot001"));
            // The disconnected device still needs swdl_result before Slot001 can take another
            // device.
            Assert.Equal("Result=FAIL", Call(slot1, "swdl_result", "Slot001"));

            // a line that reaches the log in two writes is joined
            File.AppendAllText(log, "{\"type\":\"start\",\"cmsg\":{\"dsn\":\"SN4\",");
            // The pause lets the two writes reach the file separately, so the first half can be
            // seen on its own.
            Thread.Sleep(500);
            File.AppendAllText(log, "\"state\":\"init\"}}\n");
            Assert.Equal("Result=PASS|SWDL_SN=SN4", Call(slot1, "wait_for_device", "Slot001"));

            // Debug=on: per-slot, dispatcher and file logs beside the DLL
            Assert.All(debugLogs, debugLog => Assert.True(File.Exists(debugLog), debugLog));
            // The folder is removed only when every assertion passed; a failing run leaves it
            // behind.
            Directory.Delete(toolDir, true);
        }
    }
}
