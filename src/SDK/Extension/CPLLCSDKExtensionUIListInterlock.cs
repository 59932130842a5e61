#region Using
using SOLNOTEC.BaseClass;
using System;
#endregion

namespace SOLNOTEC.SDK.Extension {
    /// <summary>
    /// UI list component of which one item at most is shown at a time
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock: CPLLCSDKExtensionUIButtonList {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="owner">SDK controller that shows the items</param>
        /// <param name="coverType">How the items cover the panel</param>
        /// <param name="join">Join number of the first item</param>
        /// <param name="item">Base identifier for the item names</param>
        /// <param name="number">Number of items</param>
        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner,String coverType,uint join,string item,int number):base (owner,coverType,join,item,number) {
        }

        /// <summary>
        /// Name of the item shown, empty while none is
        /// </summary>
        public string Current { get; private set; } = string.Empty;

        /// <summary>
        /// Shows the item named mode and hides every other
        /// </summary>
        /// <param name="mode">Name of the item to show</param>
        public void setMode(String mode) {
            Current = items.Contains(mode) ? mode : string.Empty;
            for (int i = 0;i < items.Count;i++) {
                owner?.setVisible(coverType,join + (uint)i,items[i],items[i] == Current);
            }
        }
    }
}
