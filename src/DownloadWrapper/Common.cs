/*
 * Holds shared helpers and constants for the download wrapper: a lookup in pipe-separated
 * key=value text, a parser for a slot index taken from the tail of a slot string, fixed limits and
 * two executable names. SlotQueueInfo is a plain bundle of public per-slot fields with no logic of
 * its own.
 */
using System;
using Newtonsoft.Json;

namespace WiFiDownloadWrapper
{
    class SlotQueueInfo
    {
        public object mFileWriteLock;
        public object mLock;
        public int mIndex;
        public string mResult;
        public bool mbPass;
        public string mSN;
		public LinkedQueue<string> mSlotQueue;
		
    }
    class Common
    {
        public static string GetParamterByKey(string strParams, string key)
        {
            string strRet = "";

            // Pairs are separated by '|', and each key is separated from its value by '='. Keys
            // match after trimming and upper-casing both sides, so " Port = 21 | x=1" with key
            // "port" gives "21". Only the text between the first and second '=' is returned, and a
            // missing key yields an empty string.
            string[] arrStr = strParams.Split('|');
            if (arrStr.Length == 0)
                return "";

            foreach (var item in arrStr)
            {
                string[] arrY = item.Trim().Split('=');
                if (arrY.Length > 1)
                {
                    if (arrY[0].Trim().ToUpper() == key.Trim().ToUpper())
                    {
                        strRet = arrY[1].Trim();
                        return strRet;
                    }
                }
            }

            return strRet;
        }

        public const string log_time_flag = "atime"; // time
        public const string log_type_flag = "type";
        public const string log_msg_flag = "cmsg";
        public const string log_dsn_flag = "dsn";
        public const string log_log_flag = "log";
        public const string log_process_flag = "process";
        public const string log_progress_flag = "progress";
        public const string log_id_flag = "id";
        public const string log_state_flag = "state";
        public const string log_flashTime_flag = "flashTime";
        public const string log_level_flag = "level";
        public const string log_errorstate_flag = "errorState";
        public const string log_errorcode_flag = "errorCode";
        public const string log_pid_flag = "pid";
        public const string log_version_flag = "version";
        public const string log_start_flag = "start";
        public const string log_end_flag = "end";
        public const string log_sfc_flag = "sfc";
        public const string log_status_flag = "status"; // running, finish
        public const string log_result_flag = "result"; // ok, fail

        public const int READ_MAX_FILE_SIZE = 5120; // describe the max file size: 5M

        public const int MAX_SLOT_NUM = 32;

        public const string WIFI_SWDL_FTP_SERVER_NAME = "ftpdmin.exe";
        public const string WIFI_SWDL_ARCHER_NAME = "Archer.exe";

        public static int GetSlotIndex(string strSlotInfo)
        {
            try
            {

                int nRet = 0;


                if (strSlotInfo.Length < 5)
                {
                    throw new Exception("slot info string wrong: " + strSlotInfo);
                }

                // Everything from index 4 onward is parsed, so a seven-character input ending in
                // "032" gives 32; inputs shorter than five characters are rejected first, so this
                // substring always has at least one character.
                string strIndex = strSlotInfo.Substring(4); // 032 --> 32

                if (!int.TryParse(strIndex, out nRet))
                {
                    throw new Exception("slot index string wrong!" + strIndex);
                }

                return nRet;

            }
            catch (Exception e)
            {
                // Both validation failures above also land here, so their messages arrive prefixed
                // with "GetSlotIndex fail, error:".
                throw new Exception("GetSlotIndex fail, error:" + e.Message);
            }
        }
    }
}
