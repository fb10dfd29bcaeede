using System.Collections;

namespace Act.Devices.Conduit.Config
{
	/// <summary>
	/// The user's conduit settings: the custom tabs and custom fields (FieldDef) the handheld shows.
	/// </summary>
	public class ConduitConfig
	{
		public ArrayList customTabFieldDefs = new ArrayList();
		public ArrayList customFieldDefs = new ArrayList();
	}
}
