using System;

//
// The control layer's side of a driver: the callbacks it hooks and the link state it reads.
//

namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// Base of a driver that links to devices and reports them to the control layer.
	/// </summary>
	public abstract class SOLNOTECBaseActions : IDisposable
	{
		/// <summary>
		/// Console logger
		/// </summary>
		public Action<string> onConsole;
		/// <summary>
		/// Exception logger
		/// </summary>
		public Action<string, Exception> onException;
		/// <summary>
		/// Callback invoked when a link begins to open
		/// </summary>
		public Action onBegin;
		/// <summary>
		/// Callback invoked with the reason for a failure
		/// </summary>
		public Action<string> onError;
		/// <summary>
		/// Callback invoked when the login was refused
		/// </summary>
		public Action onInvalidLogin;
		/// <summary>
		/// Callback invoked with a device the first time it is announced
		/// </summary>
		public Action<SOLNOTECApplianceDevice> onAdd;
		/// <summary>
		/// Callback invoked with an announced device whose details changed
		/// </summary>
		public Action<SOLNOTECApplianceDevice> onUpdate;

		/// <summary>
		/// Whether the link has been opened
		/// </summary>
		public bool isLinked { get; protected set; }
		/// <summary>
		/// Whether the link is in service
		/// </summary>
		public bool isOnline { get; protected set; }

		/// <summary>
		/// Set the console logger instance to use
		/// </summary>
		public void setConsole(Action<string> console)
		{
			onConsole = console;
		}

		/// <summary>
		/// Destructor -- the link is closed and out of service
		/// </summary>
		public virtual void Dispose()
		{
			isLinked = false;
			isOnline = false;
		}
	}
}
