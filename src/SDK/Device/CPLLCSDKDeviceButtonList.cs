#region Using
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using System;
#endregion

namespace SOLNOTEC.SDK.Device {
    /// <summary>
    /// List device showing a row of buttons through its owner
    /// </summary>
    public class CPLLCSDKDeviceButtonList {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="owner">SDK controller that owns this device</param>
        /// <param name="device">SIMPL device containing button arrays</param>
        /// <param name="item">Identifier for button array type</param>
        /// <param name="number">Number of items to manage</param>
        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner,SOLNOTECListButtonsDevice device,string item,int number) {
            this.owner = owner;
            join = device;
            Name = device.Name;
            list = newList(item,number);
        }

        /// <summary>
        /// SDK controller that owns this device
        /// </summary>
        protected ICPLLCOwner owner { get; private set; }
        /// <summary>
        /// Join description of the SIMPL device
        /// </summary>
        protected SOLNOTECListButtonsDevice join { get; private set; }
        /// <summary>
        /// Name of the device
        /// </summary>
        public String Name { get; private set; }
        /// <summary>
        /// Console logger
        /// </summary>
        public Action<string> onConsole;
        /// <summary>
        /// The UI list component
        /// </summary>
        protected CPLLCSDKExtensionUIButtonList list { get; private set; }

        /// <summary>
        /// Creates the UI list component
        /// </summary>
        /// <param name="item">Base identifier for join names</param>
        /// <param name="number">Number of items to create</param>
        /// <returns>New list component</returns>
        protected virtual CPLLCSDKExtensionUIButtonList newList(string item,int number) {
            return new CPLLCSDKExtensionUIButtonList(owner,join.coverType,100,item,number);
        }
    }
}
