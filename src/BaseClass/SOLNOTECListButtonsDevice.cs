#region Using
using System;
#endregion

namespace SOLNOTEC.BaseClass {
    /// <summary>
    /// SIMPL device holding the button arrays of a list, and describing their joins
    /// </summary>
    public class SOLNOTECListButtonsDevice {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Name of the device</param>
        /// <param name="coverType">How the list's elements cover the panel</param>
        public SOLNOTECListButtonsDevice(String name,String coverType) {
            Name = name;
            this.coverType = coverType;
        }

        /// <summary>
        /// Name of the device
        /// </summary>
        public String Name { get; private set; }
        /// <summary>
        /// How the list's elements cover the panel
        /// </summary>
        public String coverType { get; private set; }
    }
}
