namespace ActPalmSync
{
	/// <summary>
	/// The handheld application's preferences: Application holds the PreferencesRecord, Preference the custom
	/// tab indexes and field labels.
	/// </summary>
	public enum ePrefDatabases
	{
		Application,
		Preference
	}
}
