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
            Assert.Equal("Result=FAIL|Msg=GetSlotIndex fail, error:slot index string wrong!A01",
                wrapper.AME_Function("Function=wait_for_device|SlotName=SlotA01"));
        }
    }
}
