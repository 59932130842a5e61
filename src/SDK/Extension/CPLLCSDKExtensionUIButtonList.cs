#region Using
using SOLNOTEC.BaseClass;
using System;
using System.Collections.Generic;
#endregion

namespace SOLNOTEC.SDK.Extension {
    /// <summary>
    /// UI list component: a number of items named from one identifier, each on a join of its own
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="owner">SDK controller that shows the items</param>
        /// <param name="coverType">How the items cover the panel</param>
        /// <param name="join">Join number of the first item</param>
        /// <param name="item">Base identifier for the item names</param>
        /// <param name="number">Number of items</param>
        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner,String coverType,uint join,string item,int number) {
            this.owner = owner;
            this.coverType = coverType;
            this.join = join;
            // The items are numbered from 1: item1, item2, ...
            for (int i = 1;i <= number;i++) {
                items.Add(item + i);
            }
        }

        /// <summary>
        /// SDK controller that shows the items
        /// </summary>
        protected ICPLLCOwner owner { get; private set; }
        /// <summary>
        /// How the items cover the panel
        /// </summary>
        protected String coverType { get; private set; }
        /// <summary>
        /// Join number of the first item
        /// </summary>
        protected uint join { get; private set; }
        /// <summary>
        /// Item names, in join order
        /// </summary>
        public List<string> items { get; } = new List<string>();
    }
}
