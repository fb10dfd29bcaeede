// Stand-in for the desktop contact manager's trace logger, which is not part of this project.
namespace Act.Framework.Synchronization.Logger
{
	public class PDATrace
	{
		public static void WriteLine(string text)
		{
			if (PDAFileHelper.Trace != null)
			{
				PDAFileHelper.Trace.WriteLine(text);
			}
		}
	}
}
