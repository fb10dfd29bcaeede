using Act.Devices.Conduit.Config;
using Act.Devices.Conduit.Endpoints;
using Act.Devices.Conduit.Records;

namespace ActPalmSync
{
	/// <summary>
	/// The handheld database of contacts.
	/// </summary>
	public class PalmContact : PalmSyncBase
	{
		public PalmContact(SyncProperties props, Maps maps, ConduitConfig config) : base(props, maps, config)
		{
		}
	}
}
