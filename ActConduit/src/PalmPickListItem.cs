using Act.Devices.Conduit.Config;
using Act.Devices.Conduit.Endpoints;
using Act.Devices.Conduit.Records;

namespace ActPalmSync
{
	/// <summary>
	/// The handheld database of pick list items, one database for each of the three pick lists.
	/// </summary>
	public class PalmPickListItem : PalmSyncBase
	{
		public PalmPickListItem(SyncProperties props, Maps maps, ConduitConfig config) : base(props, maps, config)
		{
		}
	}
}
