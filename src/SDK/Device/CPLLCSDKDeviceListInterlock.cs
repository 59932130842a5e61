#region Using
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using System;
#endregion

namespace SOLNOTEC.SDK.Device {
    /// <summary>
    /// Specialized list device for mutually exclusive or interlocked page displays
    /// Manages page switching logic and tracking of current active page
    /// </summary>
    public class CPLLCSDKDeviceListInterlock: CPLLCSDKDeviceButtonList {
        /// <summary>
        /// Constructor for interlocked list device
        /// Sets up interlocked list with specified page count
        /// </summary>
        /// <param name="owner">SDK controller that owns this device</param>
        /// <param name="device">SIMPL device containing button arrays</param>
        /// <param name="item">Identifier for button array type</param>
        /// <param name="number">Number of items/pages to manage (optional, defaults to 10)</param>
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner,SOLNOTECListButtonsDevice device,string item,int number = 10):base (owner,device,item,number) {
        }

        /// <summary>
        /// Creates the UI list component with interlocked list logic
        /// </summary>
        /// <param name="item">Base identifier for join names</param>
        /// <param name="number">Number of items to create</param>
        /// <returns>New interlocked list component</returns>
        protected override CPLLCSDKExtensionUIButtonList newList(string item,int number)
        {
            // The null-conditional call means nothing is logged when no console handler is
            // attached; creation still goes ahead.
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceListInterlock {0} newList: item={1}, number={2}",Name,item,number));
            // Current and setMode reach the list only through an "as" cast to this type, so they
            // work only while this override supplies it. If the list is missing or of another
            // type, Current returns an empty string and setMode does nothing, with no error.
            return new CPLLCSDKExtensionUIListInterlock(owner
                                                       ,join.coverType
                                                       ,100
                                                       ,item
                                                       ,number);
        }

        /// <summary>
        /// Current active page identifier
        /// </summary>
        public string Current { get => (list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty; }
        /// <summary>
        /// Changes the visibility mode of the interlocked list
        /// </summary>
        /// <param name="mode">Mode name</param>
        public void setMode(String mode) {
            // The mode is logged before it is applied, so the message appears even when there is
            // no interlocked list to take it.
            onConsole?.Invoke("CPLLCSDKDeviceListInterlock "+Name+" setMode:" + mode);
            (list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
