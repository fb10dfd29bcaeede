namespace Act.Devices.Conduit.Records
{
	/// <summary>
	/// A single change to a list field made on the handheld.
	/// </summary>
	public enum RelationAction
	{
		Add,
		Remove
	}
}
