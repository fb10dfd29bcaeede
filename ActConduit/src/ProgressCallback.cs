namespace Act.Devices.UI
{
	/// <summary>
	/// Receives the conduit's progress messages for the host to show.
	/// </summary>
	public delegate void ProgressCallback(string message);
}
