namespace Act.Devices.Entities
{
	/// <summary>
	/// What happened to an entity: created, changed, deleted, or changed by a removal from one of its lists.
	/// </summary>
	public enum EntityAction
	{
		New,
		Write,
		Delete,
		Remove
	}
}
