using System.IO;
using Act.Devices.Conduit.Config;
using Act.Devices.Conduit.Endpoints;
using Act.Devices.Conduit.Records;
using HotSync;

namespace ActPalmSync
{
	/// <summary>
	/// The handheld application's preferences record.
	/// </summary>
	public class PalmPreferences : PalmSyncBase
	{
		public PalmPreferences(SyncProperties props, Maps maps, ConduitConfig config) : base(props, maps, config)
		{
		}

		/// <summary>
		/// Fills rec from the handheld. With no preferences yet it answers NotFound and RecSizeGet() is 0.
		/// </summary>
		public int PreferencesRead(PreferencesRecord rec)
		{
			byte[] data;
			int retCode = Handheld.PrefRead((int)ePrefDatabases.Application, out data);
			buffer = new MemoryStream(data);
			if (retCode == 0)
			{
				RecordPacker.Unpack(data, rec, maps);
			}
			return retCode;
		}

		public int PreferencesWrite(PreferencesRecord rec)
		{
			return Handheld.PrefWrite((int)ePrefDatabases.Application, RecordPacker.Pack(rec, maps));
		}
	}
}
