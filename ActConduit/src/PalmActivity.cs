using Act.Devices.Conduit.Config;
using Act.Devices.Conduit.Endpoints;
using Act.Devices.Conduit.Records;

namespace ActPalmSync
{
	/// <summary>
	/// The handheld database of activities, with the activity types and priorities.
	/// </summary>
	public class PalmActivity : PalmSyncBase
	{
		public PalmActivity(SyncProperties props, Maps maps, ConduitConfig config) : base(props, maps, config)
		{
		}
	}
}
