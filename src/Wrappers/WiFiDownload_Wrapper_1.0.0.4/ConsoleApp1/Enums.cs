/*
 * Names eight function codes, numbered 0x0 through 0x7 with no gaps.
 */
namespace WiFiDownloadWrapper
{
    internal enum FunctionType
    {
        Start_App = 0x0,
        Wait_For_Device = 0x1,
        Read_Test_Item_Info = 0x2,
        Read_Test_Item_Result = 0x3,
        SWDL_End = 0x4,
        Check_Device_Exist = 0x5,
        Wait_For_Data = 0x6,
        /// <summary>
        /// Invalid holds the highest value, so the seven other codes all lie below it.
        /// </summary>
        Invalid = 0x7
    }
}
