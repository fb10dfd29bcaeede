using Act.Devices.Conduit.Config;
using Act.Devices.Conduit.Endpoints;
using Act.Devices.Conduit.Records;

namespace ActPalmSync
{
	/// <summary>
	/// The handheld database of company criteria.
	/// </summary>
	public class PalmCompanyCriteria : PalmSyncBase
	{
		public PalmCompanyCriteria(SyncProperties props, Maps maps, ConduitConfig config) : base(props, maps, config)
		{
		}
	}
}
