using Act.Devices.Conduit.Config;
using Act.Devices.Conduit.Endpoints;
using Act.Devices.Conduit.Records;

namespace ActPalmSync
{
	/// <summary>
	/// The handheld database of companies.
	/// </summary>
	public class PalmCompany : PalmSyncBase
	{
		public PalmCompany(SyncProperties props, Maps maps, ConduitConfig config) : base(props, maps, config)
		{
		}
	}
}
