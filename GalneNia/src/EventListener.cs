using System;
using System.Collections.Generic;
using System.Threading;
using NDde;

namespace GalneNia
{
    /// <summary>
    /// Collects DDE events and signals when one has been received.
    /// </summary>
    sealed class EventListener
    {
		ManualResetEvent _Received = new ManualResetEvent(false);
		List<DdeEventArgs> _Events = new List<DdeEventArgs>();

		/// <summary>
		/// Gets the events received so far.
		/// </summary>
		public List<DdeEventArgs> Events
		{
			get
			{
				return _Events;
			}
		}

		/// <summary>
		/// Gets the signaled state of the event set when event has 
		/// been received.
		/// </summary>
		public WaitHandle Received
		{
			get
			{
				return _Received;
			}
		}

		/// <summary>
		/// The handle is manual-reset, so once the first event arrives it stays signaled and later
		/// waits return at once.
		/// </summary>
		public void OnEvent(Object sender, DdeEventArgs args)
        {
			_Events.Add(args);
			_Received.Set();
		}
	}
}
