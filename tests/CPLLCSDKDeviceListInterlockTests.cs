/*
 * Checks that repeated calls to setMode on an interlocked device list leave the last mode set as
 * Current.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class CPLLCSDKDeviceListInterlockTests
    {
        [Fact]
        public void setMode_makesTheLastModeTheOneCurrent()
        {
            var list = new CPLLCSDKDeviceListInterlock(null, new SOLNOTECListButtonsDevice { ID = "modes", Name = "Modes" }, "mode");

            // A new list starts with an empty Current.
            Assert.Equal(string.Empty, list.Current);

            list.setMode("Heat");
            list.setMode("Cool");

            Assert.Equal("Cool", list.Current);
        }
    }
}
