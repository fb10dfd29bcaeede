// Stand-in for the desktop contact manager's trace logger, which is not part of this project.
using System.IO;

namespace Act.Framework.Synchronization.Logger
{
	public class PDAFileHelper
	{
		/// <summary>
		/// Where traces go; null until the host turns tracing on.
		/// </summary>
		public static TextWriter Trace;
	}
}
