/*
 * Tests CPLLCSDKDeviceListInterlock by letting the test class act as its ICPLLCOwner, recording
 * each setVisible call as a string. Selecting a page must update Current and send a visibility
 * call for every page in the list.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Xunit;

namespace SOLNOTEC.Tests
{
    // An interlocked page list shows one page through its owner and hides the others.
    public class PageListTests : ICPLLCOwner
    {
        readonly List<string> calls = new List<string>();

        void ICPLLCOwner.setVisible(string coverType, uint join, string name, bool visible) => calls.Add($"{coverType} {join} {name} {visible}");

        [Fact]
        public void setModeShowsOnePageAndHidesTheRest()
        {
            // Prefix "Page" and count 3 yield Page1 to Page3 on joins 100 to 102.
            var pages = new CPLLCSDKDeviceListInterlock(this, new SOLNOTECListButtonsDevice("pages", "subpage"), "Page", 3);
            Assert.Equal("", pages.Current);

            pages.setMode("Page2");
            Assert.Equal("Page2", pages.Current);
            Assert.Equal(new[] { "subpage 100 Page1 False", "subpage 101 Page2 True", "subpage 102 Page3 False" }, calls);

            calls.Clear();
            pages.setMode("Page3");
            Assert.Equal("Page3", pages.Current);
            // Page2 is sent False again, so every page is updated, not only those that changed.
            Assert.Equal(new[] { "subpage 100 Page1 False", "subpage 101 Page2 False", "subpage 102 Page3 True" }, calls);
        }
    }
}
