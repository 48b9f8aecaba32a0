/*
 * Turns the inherited EventFiringEnabled property off and back on, so updates inside a using block
 * do not raise event receivers.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Jaldevex.ImageUploadColumn;

namespace Jaldevex.ImageUploadColumn
{
	/// <summary>
    /// List Item Events
    /// </summary>
	public class ImageUploadEventReceiverManager : SPEventReceiverBase, System.IDisposable 
	{
		public ImageUploadEventReceiverManager(bool disableImmediately)
		{
			if (disableImmediately)
			{
				this.StopEventReceiver();
			}
		}

		public void Dispose()
		{
			// Dispose re-enables event firing even if the constructor never disabled it.
			this.StartEventReceiver();
		}
		
		public void StartEventReceiver()
		{
			this.EventFiringEnabled = true;
		}
		
		public void StopEventReceiver()
		{
			this.EventFiringEnabled = false;
		}
	}
}
