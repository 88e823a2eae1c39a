/*
 * Drives the wrapper the way a station does: one start_app with the command-line settings, then a
 * thread per enabled slot. Each thread loops wait_for_device, paired item info and result reads,
 * and swdl_result. Each slot thread owns its own wrapper, and every call and answer is printed.
 * The threads share a finished-device counter, and the process exits when it reaches the count
 * given as the second argument.
 */
using System;
using System.Threading;

namespace WiFiDownloadWrapper
{
    // Does the test executive's part, as on the station: start_app once, then one thread per
    // enabled slot, each with its own wrapper instance, running the download steps device by device.
    // Usage: ConsoleApp1 "AppPathName=…|AppParameter=…|SlotEnableNumber=N[|Debug=on][|AppHidden=on]" DEVICES
    class Program
    {
        private static int mDeviceNumber = 0;
        private static int mDoneNumber = 0;

        static int Main(string[] args)
        {
            mDeviceNumber = int.Parse(args[1]);
            string result = Call(new WiFiDownloadWrapper(), "Function=start_app|SlotName=Slot001|" + args[0]);
            // Any answer other than PASS ends the process with exit code 1 before a slot thread
            // starts; the error path test checks this code.
            if (!result.StartsWith("Result=PASS"))
            {
                return 1;
            }

            int slotNumber = int.Parse(Common.GetParamterByKey(args[0], "SlotEnableNumber"));
            for (int i = 1; i <= slotNumber; i++)
            {
                // Slot names are zero-padded to three digits, so slot 1 is Slot001 and slot 12 is
                // Slot012.
                string slotName = "Slot" + i.ToString("000");
                // slotName is declared inside the loop, so each lambda captures its own name
                // rather than the changing counter.
                new Thread(() => RunSlot(slotName)).Start();
            }
            // Returning does not end the process, because new threads are foreground threads by
            // default.
            return 0;
        }

        private static void RunSlot(string slotName)
        {
            WiFiDownloadWrapper wrapper = new WiFiDownloadWrapper();
            while (true)
            {
                if (CallWhileWait(wrapper, "Function=wait_for_device|SlotName=" + slotName).StartsWith("Result=PASS"))
                {
                    string info;
                    // Reads go in pairs until an info answer starts with SWDL_Result; the result
                    // read for that last info still happens.
                    do
                    {
                        info = CallWhileWait(wrapper, "Function=read_test_item_info|SlotName=" + slotName);
                        Call(wrapper, "Function=read_test_item_result|SlotName=" + slotName);
                    } while (!info.StartsWith("Result=SWDL_Result"));
                }
                // This runs even when wait_for_device did not pass, so a device that failed to
                // connect still counts as done.
                Call(wrapper, "Function=swdl_result|SlotName=" + slotName);

                // the slot threads wait for devices until the process ends
                if (Interlocked.Increment(ref mDoneNumber) == mDeviceNumber)
                {
                    Environment.Exit(0);
                }
            }
        }

        private static string CallWhileWait(WiFiDownloadWrapper wrapper, string paramsIn)
        {
            string result;
            // Polls every 200 ms while the answer is WAIT, with no time limit.
            while ((result = wrapper.AME_Function(paramsIn)).StartsWith("Result=WAIT"))
            {
                Thread.Sleep(200);
            }
            Console.WriteLine(paramsIn + " => " + result);
            return result;
        }

        private static string Call(WiFiDownloadWrapper wrapper, string paramsIn)
        {
            string result = wrapper.AME_Function(paramsIn);
            Console.WriteLine(paramsIn + " => " + result);
            return result;
        }
    }
}
