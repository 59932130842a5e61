#region Using
using System;
#endregion

namespace SOLNOTEC.BaseClass {
    /// <summary>
    /// SDK controller that owns a device and shows its elements on the touch panel
    /// </summary>
    public interface ICPLLCOwner {
        /// <summary>
        /// Shows or hides one element of a list on the touch panel
        /// </summary>
        /// <param name="coverType">How the element covers the panel</param>
        /// <param name="join">Join number of the element</param>
        /// <param name="name">Name of the element</param>
        /// <param name="visible">True to show it, false to hide it</param>
        void setVisible(String coverType,uint join,String name,bool visible);
    }
}
