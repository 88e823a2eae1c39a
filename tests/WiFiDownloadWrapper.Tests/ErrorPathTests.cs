/*
 * Checks answers that fail before any download runs. These are an unknown function name and slot
 * names whose number cannot be read. The last case is the console host ending with exit code 1
 * when start_app cannot launch its tool.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace WiFiDownloadWrapper.Tests
{
    public class ErrorPathTests
    {
        [Fact]
        public void UnknownFunctionFails()
        {
            Assert.Equal("Result=FAIL|Msg=Function parameter invalid! Please check testplan.",
                new WiFiDownloadWrapper().AME_Function("Function=check_device|SlotName=Slot001"));
        }

        [Fact]
        public void UnreadableSlotNameFails()
        {
            WiFiDownloadWrapper wrapper = new WiFiDownloadWrapper();
            Assert.Equal("Result=FAIL|Msg=GetSlotIndex fail, error:slot info string wrong: Slot",
                wrapper.AME_Function("Function=wait_for_device|SlotName=Slot"));
            // A name with nothing after Slot reports the whole name, while a non-numeric suffix
            // reports only the part after Slot, here A01.
            Assert.Equal("Result=FAIL|Msg=GetSlotIndex fail, error:slot index string wrong!A01",
                wrapper.AME_Function("Function=wait_for_device|SlotName=SlotA01"));
        }

        // the README's command, with a tool that is not there: start_app fails after the dispatcher starts
        [Fact]
        public void HostEndsWhenTheToolFailsToStart()
        {
            Process host = Process.Start("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "ConsoleApp1.dll"),
                "AppPathName=" + Path.Combine(AppContext.BaseDirectory, "Missing.sh") + "|AppParameter=-i LogFile.txt|SlotEnableNumber=1", "1" });
            // The 30-second limit keeps a hung host from stalling the suite; it is killed and the
            // assertion then fails.
            bool ended = host.WaitForExit(30000);
            if (!ended)
                host.Kill();
            Assert.True(ended);
            Assert.Equal(1, host.ExitCode);
        }
    }
}
