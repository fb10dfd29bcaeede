namespace Act.Devices.Conduit.Config
{
	/// <summary>
	/// A custom field or tab shown on the handheld: its index in the contact record and its label.
	/// </summary>
	public class FieldDef
	{
		public int IndexInRec;
		public string displayName;
	}
}
