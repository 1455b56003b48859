/*
 * Contract for a device that can be told to shut down.
 */
using System.Data.Common;

namespace NUtility
{
	public interface IDeviceShutdown
	{
		void Shutdown();
	}
}
