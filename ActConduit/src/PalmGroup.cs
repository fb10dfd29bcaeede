using Act.Devices.Conduit.Config;
using Act.Devices.Conduit.Endpoints;
using Act.Devices.Conduit.Records;

namespace ActPalmSync
{
	/// <summary>
	/// The handheld database of groups.
	/// </summary>
	public class PalmGroup : PalmSyncBase
	{
		public PalmGroup(SyncProperties props, Maps maps, ConduitConfig config) : base(props, maps, config)
		{
		}
	}
}
