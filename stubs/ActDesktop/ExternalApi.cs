// Stand-in for the desktop contact manager's programming interface, which is not part of this project.
// It holds only the device-sync part the conduit calls.
namespace Act.Devices.Entities.External
{
	public class ExternalApi
	{
		public DeviceSync DeviceSync = new DeviceSync();
	}
}
