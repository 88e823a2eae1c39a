/*
 * Bridges a slot-based caller to an external download app by parsing key=value requests, launching
 * the app, and turning the app's log file into per-slot answers. The first start_app call builds
 * one queue per slot, starts a background dispatcher thread, launches the app and watches its log
 * file. OnChanged reads each newly appended chunk of that log, keeps lines that look like nested
 * JSON objects and pushes them onto one shared queue. The dispatcher routes a "start" message to
 * the first idle slot, and routes "state" and "end" messages to the slot whose stored SN matches
 * the message's dsn. Later calls for a slot (wait_for_device, read_test_item_info,
 * read_test_item_result, swdl_result) dequeue from that slot's queue and answer with
 * pipe-separated Result strings. start_app must run before any other function, because the slot
 * list is empty until then and the slot lookups throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Runtime.InteropServices;
namespace WiFiDownloadWrapper
{
    /// <summary>
    /// Each instance only remembers the slot named in its most recent call. The launched process,
    /// the log watcher, the queues and the settings are static, so every instance in the process
    /// shares them.
    /// </summary>
    public class WiFiDownloadWrapper
    {
        /// <summary>
        /// Flags passed to SetThreadExecutionState. When Continuous is combined with the other
        /// flags, the request stays in effect until the thread makes another call.
        /// </summary>
        private enum ExecutionState : uint
        {
            SystemRequired = 0x00000001,
            DisplayRequired = 0x00000002,
            [Obsolete("This value is not supported.")]
            UserPresent = 0x00000004,
            AwaymodeRequired = 0x00000040,
            Continuous = 0x80000000,
        }
        /// <summary>
        /// Win32 call that sets the calling thread's power request. The previous state it returns
        /// is ignored here.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "SetThreadExecutionState")]
        private static extern ExecutionState SetThreadExecutionState(ExecutionState esFlags);
        /// <summary>
        /// Keeps Windows from sleeping while this thread lives. When keepDisplayOn is false, the
        /// ternary adds SystemRequired a second time, so only the system, not the display, is kept
        /// awake.
        /// </summary>
        public static void PreventForCurrentThread(bool keepDisplayOn = true)
        {
            SetThreadExecutionState(ExecutionState.Continuous | ExecutionState.SystemRequired | (keepDisplayOn ? ExecutionState.DisplayRequired : ExecutionState.SystemRequired));
        }
        /// <summary>
        /// Both fields are overwritten at the start of every AME_Function call. Every helper reads
        /// mSlotIndex instead of taking the slot as a parameter.
        /// </summary>
        private string mstrSlotName = "";
        private int mSlotIndex;
        /// <summary>
        /// Single entry point. It reads keys from paramsIn with Common.GetParamterByKey and
        /// dispatches on the Function value. Every exception, including those the helpers rethrow
        /// with their own prefix, becomes "Result=FAIL|Msg=...", so nothing is thrown to the
        /// caller.
        /// </summary>
        public string AME_Function(string paramsIn)
        {
            string resultOut;
            
            try
            {
                string currFuncName = Common.GetParamterByKey(paramsIn, "Function");
                mstrSlotName = Common.GetParamterByKey(paramsIn, "SlotName");
                // The value from Common.GetSlotIndex is shifted down by one to index
                // mSlotQueueInfo, so a value of 1 selects the first slot entry.
                mSlotIndex = Common.GetSlotIndex(mstrSlotName) - 1;
                // The function name is matched after trimming and lower-casing, so "Start_App " is
                // accepted.
                switch (currFuncName.Trim().ToLower())
                {
                    case "start_app":
                         string appPathName = Common.GetParamterByKey(paramsIn, "AppPathName");
                         string appParameter = Common.GetParamterByKey(paramsIn, "AppParameter");

                        // mbAppStart is static, so only the first successful start_app in the
                        // process does the setup. Later calls from any slot just return PASS.
                        if (!mbAppStart)//start app is only running once
                        {
                            // Debug and AppHidden count as on only when the value is "on" in any
                            // letter case; any other value means off.
                            mbdebugOn = Common.GetParamterByKey(paramsIn, "Debug").ToLower() == "on" ? true : false;
                            mbAppHidden= Common.GetParamterByKey(paramsIn, "AppHidden").ToLower() == "on" ? true : false;
                            // Sets how many slot entries StartDispatcher creates. Text that is not
                            // a number makes int.Parse throw, and the call reports FAIL.
                            mSlotNumber = int.Parse(Common.GetParamterByKey(paramsIn, "SlotEnableNumber"));
                            // Fills mappFullPathName through the ref parameter and returns the log
                            // path taken from the -i argument. The next three steps need both
                            // values.
                            mstrAppLorbenorLogPathName = GetAppLorbenorLogPathName(appPathName, appParameter, ref mappFullPathName);
                            // The slot list and dispatcher must exist before the app starts and
                            // the watcher begins pushing lines. WriteLogMsg, reached through the
                            // process checks when debug is on, also indexes mSlotQueueInfo.
                            if (!StartDispatcher(mSlotNumber))
                            {
                                throw new Exception("StartDispatcher Fail, Slot number: "+ mSlotNumber);
                            }

                            if(!StartWifiDownloadApp(mappFullPathName, appParameter))
                            {
                                throw new Exception("Start " +mappFullPathName +" fail！");
                            }

                            // The watcher covers the log's directory, filtered to the log's file
                            // name. Starting it also resets the read offset to zero, which matches
                            // the fresh log the app creates after the old one was renamed.
                            if(!StartFileWatcher(Path.GetDirectoryName(mstrAppLorbenorLogPathName),Path.GetFileName(mstrAppLorbenorLogPathName)))
                            {
                                throw new Exception("Start file watcher: " + mstrAppLorbenorLogPathName + " fail！");
                            }
                            // Prevent the system from sleeping
                            PreventForCurrentThread(false);
                            WriteLogMsg("start_app", mSlotIndex);
                            // The flag is set only after all three steps succeed. If any step
                            // throws, the flag stays false and the next start_app repeats the
                            // setup.
                            mbAppStart = true;
                            // string.Format gets no placeholders here, so the concatenated text,
                            // with the assembly version and the raw request, is returned as built.
                            resultOut = string.Format("Result=PASS|Msg=" + "OK, dll version: " + Assembly.GetExecutingAssembly().GetName().Version.ToString()+" Params: " + paramsIn);
                        }
                        else
                        {
                            WriteLogMsg("start_app already running!", mSlotIndex);
                            resultOut = string.Format("Result=PASS|Msg=" + "OK, dll version: " + Assembly.GetExecutingAssembly().GetName().Version.ToString() + " App has been running : " + appPathName);
                        }
                        
                        break;
                    // Never blocks. The caller is expected to call again while the answer is
                    // Result=WAIT.
                    case "wait_for_device":
                        WriteLogMsg("wait_for_device", mSlotIndex);
                        resultOut = WaitForDevice();
                        break;
                    // Each call consumes at most one queued message for this slot: either a
                    // progress step or the final end message.
                    case "read_test_item_info":
                        WriteLogMsg("read_test_item_info", mSlotIndex);
                        resultOut = ReadTestItemInfo(paramsIn);
                        break;
                    case "read_test_item_result":
                        WriteLogMsg("read_test_item_result", mSlotIndex);
                        resultOut = ReadTestItemresult();
                        break;
                    // Reports the final pass or fail recorded by the end message, and frees the
                    // slot for the next device.
                    case "swdl_result":
                        WriteLogMsg("swdl_end", mSlotIndex);
                        resultOut = SWDL_End();
                        break;
                    // An unknown function name throws, and the catch below turns it into a FAIL
                    // answer.
                    default:
                        WriteLogMsg("Function Invalid", mSlotIndex);
                        throw new Exception("Function parameter invalid! Please check testplan.");
                }
                
            }
            catch (System.Exception ex)
            {
               // Only the outermost message is kept. Helper prefixes such as "WaitForDevice fail,
               // error:" show where the failure came from.
               resultOut = string.Format("Result=FAIL|Msg={0}", ex.Message);
            }

            return resultOut;
        }

        #region Action Function implement

        /// <summary>
        /// The dispatcher thread keeps looping while this flag is false.
        /// </summary>
        private static bool mDispatcherStop = false;
        private static bool mbAppStart = false;
        /// <summary>
        /// Log file the external app writes to. StartWifiDownloadApp renames an existing copy
        /// aside, and the watcher reads this file.
        /// </summary>
        private static string mstrAppLorbenorLogPathName = "";
        private static string mappFullPathName = "";
        /// <summary>
        /// Handle from the last launch. It is closed and replaced on each launch.
        /// </summary>
        private static Process mProcess = null;
        private static FileListener mfileListener = null;
        /// <summary>
        /// Byte offset already consumed from the log. OnChanged reads from here and moves it
        /// forward by the number of bytes read.
        /// </summary>
        private static long mReadFileIndex = 0;
        /// <summary>
        /// Guards pushes to and pops from mDispatchedQueue, which the watcher callback and the
        /// dispatcher thread both touch.
        /// </summary>
        private static object mLockObjectLogRead = new object();
        /// <summary>
        /// Holds the trailing text of the last read when that text did not match the JSON pattern.
        /// The next read may join it to its first line.
        /// </summary>
        private static string mPreSavingContent = "";
        /// <summary>
        /// Raw message lines waiting to be routed to a slot by DispatcherMsg2SlotQueue.
        /// </summary>
        private static LinkedQueue<string> mDispatchedQueue = new LinkedQueue<string>();
        /// <summary>
        /// One entry per enabled slot, indexed by the zero-based slot index. Each entry has its own
        /// lock, message queue, SN, progress counter, last result and pass flag.
        /// </summary>
        private static List<SlotQueueInfo> mSlotQueueInfo = new List<SlotQueueInfo>();

        /// <summary>
        /// Set once from the first start_app request and shared by all slots.
        /// </summary>
        private static bool mbdebugOn = false;
        private static bool mbAppHidden = false;
        private static int mSlotNumber = 0;

        /// <summary>
        /// Pops one message for the slot. With nothing queued it answers WAIT. An "end" message
        /// stores cmsg.result in mResult, sets mbPass only when that text is "pass" in any letter
        /// case, and answers SWDL_Result. Any other message type is treated as progress: it gets a
        /// numbered test name, its cmsg.progress value is stored without the percent sign, and the
        /// answer is the literal text "&lt;&lt;Slots_info.TestName&gt;&gt;".
        /// </summary>
        private string ReadTestItemInfo(string strparams)
        {
            try
            {
                string SWDL_TestName = "";
                string SWDL_USL = "";
                string SWDL_LSL = "";
                string SWDL_Unit = " ";
                string SWDL_ErrorCode = "";
                string more = "";
                string action = "";

                // The emptiness check and the dequeue take the lock separately. In this class,
                // slot queues are dequeued only by calls for that slot, so in between the
                // dispatcher can only add to the queue.
                if(IsEmptySlotQueue(mSlotIndex))
                {
                    action = "WAIT";
                }
                else
                {
                    string info;
                    lock (mSlotQueueInfo[mSlotIndex].mLock)
                    {
                        info = mSlotQueueInfo[mSlotIndex].mSlotQueue.Dqueue();
                    }
                    
                    WriteLogMsg("ReadTestItemInfo : "+info, mSlotIndex);
                    // The message is parsed dynamically, so a missing "type" or "cmsg" key throws
                    // here and comes back wrapped as a ReadTestItemInfo failure.
                    dynamic b = JsonConvert.DeserializeObject(info);
                    if (((string)b["type"]).Trim().ToLower() == "end")
                    {
                        WriteLogMsg("ReadTestItemInfo : in end", mSlotIndex);
                        SWDL_TestName = SWDL_LSL = SWDL_USL = " ";
                        SWDL_ErrorCode = " ";
                        more = info;
                        lock (mSlotQueueInfo[mSlotIndex].mLock)
                        {
                            // The final result text stays in mResult until the next start, so
                            // read_test_item_result can still return it after this call.
                            mSlotQueueInfo[mSlotIndex].mResult = b["cmsg"]["result"];
                            if (mSlotQueueInfo[mSlotIndex].mResult.Trim().ToLower() == "pass")
                            {
                                mSlotQueueInfo[mSlotIndex].mbPass = true;
                            }
                            else
                            {
                                mSlotQueueInfo[mSlotIndex].mbPass = false;
                            }
                            
                        }
                        WriteLogMsg("ReadTestItemInfo : in end out", mSlotIndex);
                        action = "SWDL_Result";
                    }
                    else
                    {
                        SWDL_USL = SWDL_LSL = " ";
                        SWDL_ErrorCode = "StateProgress_error";
                        more = info;
                        lock (mSlotQueueInfo[mSlotIndex].mLock)
                        {
                            // The counter is post-incremented. After WaitForDevice resets it to 1,
                            // the first progress message is named StateProgressPercentage_1 and
                            // the next StateProgressPercentage_2. A progress value of "45%" is
                            // stored as "45".
                            SWDL_TestName = string.Format("StateProgressPercentage_{0}", mSlotQueueInfo[mSlotIndex].mIndex++);
                            mSlotQueueInfo[mSlotIndex].mResult = ((string)b["cmsg"]["progress"]).Replace("%", "");
                        }
                        
                        action = "<<Slots_info.TestName>>";
                    }
                }

                // Every field is always emitted. With an empty queue the answer is
                // "Result=WAIT|SWDL_TestName=|SWDL_LSL=|SWDL_USL=|SWDL_ErrorCode=|SWDL_Unit=
                // |More=".
                return string.Format("Result={0}|SWDL_TestName={1}|SWDL_LSL={2}|SWDL_USL={3}|SWDL_ErrorCode={4}|SWDL_Unit={5}|More={6}", action, SWDL_TestName, SWDL_LSL, SWDL_USL, SWDL_ErrorCode, SWDL_Unit, more);
                
            }
            catch (Exception ex)
            { 
                throw new Exception("ReadTestItemInfo fail, error:" + ex.Message);
            }
        }

        /// <summary>
        /// Returns whatever ReadTestItemInfo last stored for the slot: the stripped progress number
        /// after a progress message, the final result text after an end message, or empty right
        /// after a start.
        /// </summary>
        private string ReadTestItemresult()
        {
            try
            {
                string result = "";
                lock (mSlotQueueInfo[mSlotIndex].mLock)
                {
                    result = mSlotQueueInfo[mSlotIndex].mResult;
                }

                return string.Format("Result={0}", result);
            }
            catch (Exception ex)
            {
                throw new Exception("ReadTestItemresult fail, error:" + ex.Message);
            }
        }
        
        /// <summary>
        /// Maps the stored pass flag to PASS or FAIL, then clears the slot's SN.
        /// GetFirstIdleSlotSeque treats a slot as free only when its SN is empty and its queue is
        /// empty.
        /// </summary>
        private string SWDL_End()
        {
            try
            {
                string result="";
                lock (mSlotQueueInfo[mSlotIndex].mLock)
                {
                    if (mSlotQueueInfo[mSlotIndex].mbPass)
                    {
                        result = "Result=PASS";
                    }
                    else
                    {
                        result = "Result=FAIL";
                    }

                    mSlotQueueInfo[mSlotIndex].mSN = "";
                }
                WriteLogMsg("swdl_end out", mSlotIndex);
                return result;
            }
            catch (System.Exception ex)
            {
                throw new Exception("SWDL_End fail, error:" + ex.Message);
            }
        }        
        #endregion
        #region Helper function
        /// <summary>
        /// Blocking variant of the wait: it polls the slot queue every 1.5 seconds and returns once
        /// any message is queued. It never times out.
        /// </summary>
        private void WaitDeviceThread()
        {
            try
            {
                while (true)
                {
                    if (!IsEmptySlotQueue(mSlotIndex))
                    {
                        break;
                    }
                    Thread.Sleep(1500);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("WaitDeviceThread fail, error:" + ex.Message);
            }
        }

        /// <summary>
        /// Non-blocking. It dequeues one message together with the SN the dispatcher stored under
        /// the same lock. A start message whose cmsg.state is "init" or "pass" answers PASS with
        /// the SN. Any other start state answers FAIL with cmsg.log in More. A non-start message is
        /// consumed and answered with WAIT.
        /// </summary>
        private string WaitForDevice()
        {
            try
            {
                string resultOut = "";
                if (IsEmptySlotQueue(mSlotIndex))
                {
                   resultOut = string.Format("Result=WAIT");
                }
                else
                {
                    string info;
                    string sn;
                    lock (mSlotQueueInfo[mSlotIndex].mLock)
                    {
                        info = mSlotQueueInfo[mSlotIndex].mSlotQueue.Dqueue();
                        sn = mSlotQueueInfo[mSlotIndex].mSN;
                    }

                    WriteLogMsg(info + "; SN "+sn, mSlotIndex);
                    dynamic b = JsonConvert.DeserializeObject(info);
                    if (((string)b["type"]).ToLower() == "start")
                    {
                        string state = b["cmsg"]["state"];
                        if ((state.ToLower().Trim() == "init") ||
                            (state.ToLower().Trim() == "pass"))
                        {
                            resultOut = string.Format("Result=PASS|SWDL_SN={0}", sn);
                            // Resets the per-run values so the next progress message is numbered 1
                            // and no earlier result or pass flag carries over into this device's
                            // run.
                            mSlotQueueInfo[mSlotIndex].mbPass = false;
                            mSlotQueueInfo[mSlotIndex].mIndex = 1;
                            mSlotQueueInfo[mSlotIndex].mResult = "";
                        }
                        else
                        {
                            resultOut = string.Format("Result=FAIL|SWDL_SN={0}|More={1}", sn, b["cmsg"]["log"]);
                            mSlotQueueInfo[mSlotIndex].mbPass = false;
                            mSlotQueueInfo[mSlotIndex].mIndex = 1;
                            mSlotQueueInfo[mSlotIndex].mResult = "";
                        }
                    }
                    else
                    {
                        resultOut = string.Format("Result=WAIT");
                    }
                }
                return resultOut;
            }
            catch (Exception ex)
            {
                throw new Exception("WaitForDevice fail, error:" + ex.Message);
            }
        }

        /// <summary>
        /// Throws when the index lies past the end of the list. Before start_app has built the
        /// list, Count - 1 is -1, so every slot index fails here.
        /// </summary>
        private bool IsEmptySlotQueue(int slotIdx)
        {
            try
            {
                if(slotIdx > mSlotQueueInfo.Count-1)
                {
                    throw new Exception("slot index greater than the number of mSlotQueueInfo : " + slotIdx + " > " + (mSlotQueueInfo.Count - 1) );
                }

                bool bIsEmptyQueue;
                lock (mSlotQueueInfo[slotIdx].mLock)
                {
                    bIsEmptyQueue = mSlotQueueInfo[slotIdx].mSlotQueue.GetLength() == 0;
                }

                return bIsEmptyQueue;
            }
            catch (Exception ex)
            {
                throw new Exception("IsEmptySlotQueue fail, error:" + ex.Message);
            }
        }

        /// <summary>
        /// The process name is the text before the first dot, so "ftpdmin.exe" is looked up as
        /// "ftpdmin". A name with no dot makes Substring throw, and that error is rethrown wrapped.
        /// </summary>
        private bool IsExistedProcess(string appName)
        {
            try
            {
                string prcName = appName.Substring(0, appName.IndexOf("."));
                var prc = Process.GetProcessesByName(prcName);
                if (prc.Length==0)
                {
                    WriteLogMsg("There is no process existed: " + prcName, mSlotIndex);
                    return false;
                }
                else
                {
                    WriteLogMsg("Process existed: "+ prc.Length+prcName, mSlotIndex);
                    return true;
                }

            }
            catch (Exception ex)
            {
                throw new Exception("IsExistedProcess fail, error:" + ex.Message);
            }
        }

        /// <summary>
        /// Kills every running process with that name, not only one started here. Each executable
        /// path is logged before its process is killed.
        /// </summary>
        private void KillExistedSWDLProcess(string strExeName)
        {
            try
            {
                string prcName =strExeName.Substring(0, strExeName.IndexOf("."));
                foreach (Process PC in Process.GetProcessesByName(prcName))
                {
                    WriteLogMsg("Killed Existed process name :" +PC.MainModule.FileName, mSlotIndex);
                    PC.Kill();
                }

            }
            catch (Exception ex)
            {
                throw new Exception("KillExistedSWDLProcess fail, error:" + ex.Message);
            }
        }


        /// <summary>
        /// Tries up to three times to kill ftpdmin.exe and then the target app, waiting one second
        /// after each kill. It moves on after three tries even if a process is still listed. It
        /// then moves the old log aside, starts the app and returns true, or throws.
        /// </summary>
        private bool StartWifiDownloadApp(string appFullPathName,string appParams)
        {
            try
            {
                int iOpenAppTimes = 3;
                string appName = Path.GetFileName(appFullPathName);
                // The post-decrement gives three passes (counter 3, 2, 1). The loop exits early as
                // soon as no matching process is found.
                while (iOpenAppTimes-- >0)
                {

                    if (IsExistedProcess("ftpdmin.exe"))
                    {
                        KillExistedSWDLProcess("ftpdmin.exe");
                        Thread.Sleep(1000);
                        continue;

                    }
                    else
                    {
                        break;
                    }
                }

                iOpenAppTimes = 3;
                while (iOpenAppTimes-- > 0)
                {
                    if (IsExistedProcess(appName))
                    {
                        KillExistedSWDLProcess(appName);
                        Thread.Sleep(1000);
                        continue;

                    }
                    else
                    {
                        break;
                    }
                }

                //Rename existed LOG file, set a new file , avoid event watcher not respond
                if (File.Exists(mstrAppLorbenorLogPathName))
                {
                    string logDirName = Path.GetDirectoryName(mstrAppLorbenorLogPathName);
                    string logfileName = Path.GetFileName(mstrAppLorbenorLogPathName);
                    logfileName = DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + logfileName;
                    // The old log is renamed with a timestamp prefix (format yyyyMMddHHmmssfff
                    // followed by "_") in the same directory. The app then writes a new file,
                    // which the watcher reads from offset zero.
                    File.Move(mstrAppLorbenorLogPathName, Path.Combine(logDirName, logfileName));
                }

                if(mProcess != null)
                {
                    // Close only releases this handle; it does not stop the earlier process.
                    mProcess.Close();
                    mProcess = null;
                }

                mProcess = new Process();
                mProcess.StartInfo.WorkingDirectory = Path.GetDirectoryName(appFullPathName);
                // Only the bare file name is passed. With UseShellExecute true, the working
                // directory set above is where the executable is looked for.
                mProcess.StartInfo.FileName = appName;
                mProcess.StartInfo.Arguments = appParams;
                mProcess.StartInfo.CreateNoWindow = false;
                mProcess.StartInfo.UseShellExecute = true;
                if (mbAppHidden)
                {
                    mProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                }
                else
                {
                    mProcess.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                }
                
                WriteLogMsg("Start process info:" +mProcess.StartInfo.WorkingDirectory +";"+ mProcess.StartInfo.FileName +";"+ mProcess.StartInfo.Arguments, mSlotIndex);
                // Start returns false when no new process resource was started, and that case is
                // turned into an exception.
                bool bSuccess=mProcess.Start();
          
                if (!bSuccess)
                {
                    throw new Exception("Start process failure: info:" + mProcess.StartInfo.WorkingDirectory + ";" + mProcess.StartInfo.FileName + ";" + mProcess.StartInfo.Arguments);
                }

                return true;
            }
            catch (Exception ex)
            {
                throw new Exception("StartWifiDownloadApp fail, error:" + ex.Message);
            }
        }

        //
        // Note: this function is designed for "-u 00000001 -i ".\LogFile_b68c2288_522c1d67_16127.txt" -t -l lb68.lnf"
        // Input App path name and full app parameter, then return Lorbenor Log file of App
        // if there is no App Parameter of "-i", Throw exceptions
        private string GetAppLorbenorLogPathName(string appPathName, string appParameter, ref string appFullPathName)
        {
            try
            {
                string appToolLog = "";

                // The parameter string is split on single spaces, and empty pieces are dropped,
                // before CommandArgumentParser reads the flags. For an -i token of ".\log.txt" in
                // quotes, the quotes are stripped, and the relative result is joined to the app's
                // directory, giving "<app dir>\.\log.txt".
                var args=CommandArgumentParser.Parse(
                       appParameter
                       .Trim()
                       .Split(new[]{' '})
                       .Where(s => !string.IsNullOrEmpty(s))
                       .ToArray());
                if (args.Has("-i"))
                {
                   // Next is the token that follows the -i flag.
                   appToolLog = args.Get("-i").Next;
                   appToolLog= appToolLog.Replace("\"", "");
                }

                // A missing -i flag, or an -i value that is empty, makes the whole start fail.
                if (appToolLog.Length == 0)
                {
                    throw new Exception("the APP parameter format error,there is no \"-i\" ");
                }

                if (args.Has("-u"))
                {
                    // When -u is present, its value must parse as an integer or the call fails.
                    int iIndex = int.Parse(args.Get("-u").Next);
                }

                if (Path.IsPathRooted(appPathName))
                {
                    appFullPathName = appPathName;
                }
                else
                {
                    // A relative app path is resolved against the process's current directory, not
                    // the directory of this assembly.
                    appFullPathName = Path.GetFullPath(appPathName);
                }

               string appDir = Path.GetDirectoryName(appFullPathName);
                
                if (!Path.IsPathRooted(appToolLog))
                  {
                        appToolLog = Path.Combine(appDir, appToolLog);
                  }

                    return appToolLog;
              
            }
            catch (Exception ex)
            {
                throw new Exception("GetAppLorbenorLogPathName fail, error:" + ex.Message);
            }
            
        }

        /// <summary>
        /// Creates the listener for the log directory and file name and attaches OnChanged. It also
        /// clears the read offset, the saved partial line and the shared queue, so reading starts
        /// at the beginning of the new log.
        /// </summary>
        private bool StartFileWatcher(string dir, string filter)
        {
            try
            {

                mfileListener = new FileListener(dir, filter);

                mfileListener.FileListenerSetChanged(OnChanged);
                mfileListener.FileListenerStart();

                mReadFileIndex = 0;
                mPreSavingContent = "";
                mDispatchedQueue.Clear();

                return true;
            }
            catch (Exception ex)
            {
                throw new Exception("StartFileWatcher fail, error:" + ex.Message);
            }
        }

        /// <summary>
        /// Runs on each change event. It opens the log with FileShare.ReadWrite so the app can keep
        /// writing, reads from mReadFileIndex to the end, and splits the text on '\n'. Any '\r' is
        /// removed later by Trim. Lines matching "{...{...}}", an object with a nested object, are
        /// queued. For example, a read ending in {"type":"state","cmsg":{"dsn":"A is saved as
        /// partial, and a next read starting with 1"}} is joined into a complete message.
        /// </summary>
        private static void OnChanged(object source, FileSystemEventArgs e)
        {
            string fileName = e.FullPath;
            long iReadpos = 0;
            FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The buffer is at least Common.READ_MAX_FILE_SIZE bytes and grows to fit everything
            // not yet read, so one read takes the whole new tail.
            byte[] bBuffers = new byte[Math.Max(Common.READ_MAX_FILE_SIZE, stream.Length - mReadFileIndex)];
            stream.Seek(mReadFileIndex, SeekOrigin.Begin);
            iReadpos = stream.Read(bBuffers, 0, bBuffers.Length);
            stream.Close();
            if (iReadpos > 0)
            {

                // The offset moves by the bytes actually read, so the next event starts right
                // after this chunk.
                mReadFileIndex = mReadFileIndex + iReadpos;
                // Decoded with the system default encoding. Trailing NUL characters from the
                // unfilled, zeroed part of the buffer are trimmed.
                string reallines = Encoding.Default.GetString(bBuffers).TrimEnd('\0');
                WriteFileLogMsg(reallines);
                string[] lines = reallines.Split('\n');
                lines = lines.Where(s => !string.IsNullOrEmpty(s)).ToArray();
                
                if (lines.Length > 0)
                {
                    string pattern = "\\{.*?\\{.*?\\}\\}";
                    for(int i = 0; i < lines.Length; i++)
                    {
                        if(Regex.IsMatch((lines[i].Trim()), pattern))
                        {
                            PushDispatcherQueue(lines[i].Trim());
                        }
                        else
                        {
                            // A saved partial line is tried only in front of the first line of a
                            // new read. A non-matching last line replaces the saved text; other
                            // non-matching lines are dropped.
                            if(i==0 && Regex.IsMatch((mPreSavingContent + lines[i].Trim()), pattern))
                            {
                                PushDispatcherQueue(mPreSavingContent + lines[i].Trim());
                            }
                            else if(i==(lines.Length-1))
                            {
                                mPreSavingContent = lines[i].Trim();
                            }
                        }
                    }

                }
            }
            
        }

        /// <summary>
        /// Appends to the shared queue under mLockObjectLogRead.
        /// </summary>
        private static void PushDispatcherQueue(string content)
        {
            lock (mLockObjectLogRead)
            {
                mDispatchedQueue.Enqueue(content);
            }
        }

        /// <summary>
        /// Removes the oldest entry under the same lock as PushDispatcherQueue.
        /// </summary>
        private static string PopDispatcherQueue()
        {
            lock (mLockObjectLogRead)
            {
                return mDispatchedQueue.Dqueue();
            }
        }

        
        
        /// <summary>
        /// Adds slotNum fresh entries, each with its own locks, an empty queue, an empty SN,
        /// counter 1 and no result. It then starts the routing loop on a background thread, so that
        /// thread does not keep the process alive.
        /// </summary>
        private bool StartDispatcher(int slotNum)
        {
            try
            {
                for (int i = 0; i < slotNum; i++)
                {
                    SlotQueueInfo info = new SlotQueueInfo();
                    info.mLock = new object();
                    info.mFileWriteLock = new object();
                    info.mSlotQueue = new LinkedQueue<string>();
                    info.mSN = "";
                    info.mIndex = 1;
                    info.mResult = "";
                    info.mbPass = false;
                    mSlotQueueInfo.Add(info);


                }
                Thread dispatchThread = new Thread(new ThreadStart(DispatcherMsg2SlotQueue));// like java Runnable interface
                dispatchThread.Priority = ThreadPriority.AboveNormal;
                dispatchThread.IsBackground = true;
                dispatchThread.Start();
                return true;
            }
            catch (System.Exception ex)
            {
                throw new Exception("StartDispatcher fail, error:" + ex.Message);
            }
            
        }

        /// <summary>
        /// Returns true when Json.NET parses the text without throwing. The dispatcher drops lines
        /// that fail.
        /// </summary>
        private bool isJsonString(string str)
        {
            try
            {

                dynamic b = JsonConvert.DeserializeObject(str);

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Routing loop. A "start" message goes to the first idle slot and records cmsg.dsn as that
        /// slot's SN. "state" and "end" messages go to the slot whose SN equals cmsg.dsn. When no
        /// slot fits and other messages are waiting, the message is pushed to the back and the loop
        /// pauses 50 ms, so earlier messages can be routed first. Messages of any other type are
        /// dropped.
        /// </summary>
        private void DispatcherMsg2SlotQueue()
        {
            while (!mDispatcherStop)
            {
                // When nothing is queued, the loop sleeps 100 ms before checking again.
                if (mDispatchedQueue.GetLength() > 0)
                {
                    string lineData = PopDispatcherQueue();
                    WriteDispatchLogMsg("lineData PopDispatcherQueue:" + lineData);
                    if (isJsonString(lineData))
                    {
                        dynamic b = JsonConvert.DeserializeObject(lineData);
                        string lineType = b["type"];
                        if (lineType.ToLower() == "start")
                        {
                            int iIdleSlotIndex = 0;
                            WriteDispatchLogMsg("Start Count :" + mDispatchedQueue.GetLength() + "  ;"+"DispatcherMsg2SlotQueue: " + lineData + "mq count :" + mSlotQueueInfo.Count);
                            // The index is assigned inside the condition. -1 means every slot is
                            // busy, so the start message waits at the back of the queue.
                            if ((iIdleSlotIndex = GetFirstIdleSlotSeque()) == -1)
                            {
                                PushDispatcherQueue(lineData);
                                Thread.Sleep(50);
                                continue;
                            }
                            else
                            {
                                lock (mSlotQueueInfo[iIdleSlotIndex].mLock)
                                {
                                    mSlotQueueInfo[iIdleSlotIndex].mSlotQueue.Enqueue(lineData);
                                    // The SN is set in the same lock as the enqueue, so
                                    // WaitForDevice reads the message and its SN together.
                                    mSlotQueueInfo[iIdleSlotIndex].mSN = b["cmsg"]["dsn"];
                                }
                            }
                            
                        }
                        else if (lineType.ToLower() == "state")
                        {
                            string lineDSN = b["cmsg"]["dsn"];
                            int iSlotIndex = GetSlotSequeByDSN(lineDSN);
                            WriteDispatchLogMsg("SFC/state Count :" + mDispatchedQueue.GetLength() + "  ;" + "DispatcherMsg2SlotQueue: " + lineData + string.Format("slot index {0}", iSlotIndex));
                            // No slot owns this dsn yet. If other messages are queued, this one is
                            // retried after them, for example after the matching start message is
                            // routed.
                            if ((iSlotIndex == -1) && (mDispatchedQueue.GetLength() > 0))
                            {
                                PushDispatcherQueue(lineData);
                                Thread.Sleep(50);
                                continue;
                            }
                            else if ((iSlotIndex == -1) && (mDispatchedQueue.GetLength() == 0))
                            {
                                // No slot matches and nothing else is queued, so the message is
                                // dropped without being pushed back.
                                continue;
                            }
                            else
                            {
                                lock (mSlotQueueInfo[iSlotIndex].mLock)
                                {
                                    mSlotQueueInfo[iSlotIndex].mSlotQueue.Enqueue(lineData);
                                }
                            }
                        }
                        else if (lineType.ToLower() == "end")
                        {
                            string lineDSN = b["cmsg"]["dsn"];
                            int iSlotIndex = GetSlotSequeByDSN(lineDSN);
                            WriteDispatchLogMsg("end Count :" + mDispatchedQueue.GetLength() + string.Format("slot index {0}",iSlotIndex));
                            if ((iSlotIndex == -1) && (mDispatchedQueue.GetLength() > 0))
                            {
                                PushDispatcherQueue(lineData);
                                Thread.Sleep(50);
                                continue;
                            }
                            else if((iSlotIndex ==-1) && (mDispatchedQueue.GetLength() == 0))
                            {
                                continue;
                            }
                            else
                            {
                                lock (mSlotQueueInfo[iSlotIndex].mLock)
                                {
                                    mSlotQueueInfo[iSlotIndex].mSlotQueue.Enqueue(lineData);
                                }
                            }
                        }
                        

                    }
                     
                }
                else
                {
                   Thread.Sleep(100);
                }

            
            }

        }

        /// <summary>
        /// A slot is idle when its queue is empty and its SN is empty, and the lowest such index
        /// wins. With three slots where slot 0 holds SN "X" and slot 1 is free, the result is 1.
        /// </summary>
        private int GetFirstIdleSlotSeque()
        {
            if(mSlotQueueInfo == null || mSlotQueueInfo.Count ==0)
            {
                return -1;
            }
            for (int i=0; i <mSlotQueueInfo.Count;i++)
            {
                if ((mSlotQueueInfo[i].mSlotQueue.GetLength() == 0) &&
                     (mSlotQueueInfo[i].mSN.Length == 0))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns the first slot whose SN equals strSN after trimming and lower-casing both, so
        /// "ab1 " matches "AB1". It returns -1 when no slot matches.
        /// </summary>
        private int GetSlotSequeByDSN(string strSN)
        {
            if(mSlotQueueInfo == null || mSlotQueueInfo.Count ==0)
            {
                return -1;
            }
            for (int i = 0; i < mSlotQueueInfo.Count; i++)
            {
                if ((mSlotQueueInfo[i].mSN != null) &&
                    (strSN.Trim().ToLower() == mSlotQueueInfo[i].mSN.Trim().ToLower()))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Writes only when Debug is on. Each zero-based slot gets its own daily file next to the
        /// assembly, named WiFidownload_Slot{index}_{yyyyMMdd}.txt, and the slot's file lock
        /// serializes the writes. When debug is on, mSlotQueueInfo must already hold an entry for
        /// slotIndex.
        /// </summary>
        private static void WriteLogMsg(string msg, int slotIndex)
        {
            try
            {
                
                if (mbdebugOn)
                {
                    lock (mSlotQueueInfo[slotIndex].mFileWriteLock)
                    {
                        // An existing file is opened in Append mode; otherwise the file is
                        // created. Each line is prefixed with a millisecond timestamp.
                        FileMode mode = FileMode.OpenOrCreate;
                        string filename = Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath) + "\\WiFidownload_Slot" + slotIndex.ToString() + "_" + (DateTime.Now).ToString("yyyyMMdd") + ".txt";
                        if (File.Exists(filename))
                        {
                            mode = FileMode.Append;
                        }
                        FileStream fs = new FileStream(filename, mode, FileAccess.Write, FileShare.ReadWrite);
                        StreamWriter writer = new StreamWriter(fs);
                        writer.WriteLine("[" + (DateTime.Now).ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + msg);
                        writer.Close();
                        fs.Close();
                    }

                }

            }
            catch (Exception ex)
            {
                throw new Exception("WriteLogMsg fail, error:" + ex.Message);
            }

        }

        /// <summary>
        /// Daily log of the dispatcher thread's routing decisions, written only when Debug is on.
        /// </summary>
        private static void WriteDispatchLogMsg(string msg)
        {
            try
            {

                if (mbdebugOn)
                {
                    FileMode mode = FileMode.OpenOrCreate;
                    string filename = Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath) + "\\WiFidownload_" + (DateTime.Now).ToString("yyyyMMdd") + ".txt";
                    if (File.Exists(filename))
                    {
                        mode = FileMode.Append;
                    }
                    FileStream fs = new FileStream(filename, mode, FileAccess.Write, FileShare.ReadWrite);
                    StreamWriter writer = new StreamWriter(fs);
                    writer.WriteLine("[" + (DateTime.Now).ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + msg);
                    writer.Close();
                    fs.Close();
                }

            }
            catch (Exception ex)
            {
                throw new Exception("WriteLogMsg fail, error:" + ex.Message);
            }

        }
               
        /// <summary>
        /// Daily log holding the raw text of each chunk OnChanged reads, before it is split into
        /// lines, written only when Debug is on.
        /// </summary>
        private static void WriteFileLogMsg(string msg)
        {
            try
            {

                if (mbdebugOn)
                {
                    FileMode mode = FileMode.OpenOrCreate;
                    string filename = Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath) + "\\WiFidownloadFile_" + (DateTime.Now).ToString("yyyyMMdd") + ".txt";
                    if (File.Exists(filename))
                    {
                        mode = FileMode.Append;
                    }
                    FileStream fs = new FileStream(filename, mode, FileAccess.Write, FileShare.ReadWrite);
                    StreamWriter writer = new StreamWriter(fs);
                    writer.WriteLine("[" + (DateTime.Now).ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + msg);
                    writer.Close();
                    fs.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("WriteLogMsg fail, error:" + ex.Message);
            }

        }
        #endregion
    }
    
}
