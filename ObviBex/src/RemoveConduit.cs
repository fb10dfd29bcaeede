/*
 * Asks a native conduit manager to remove the conduit with one fixed creator ID and returns its
 * result as the exit code. Helpers stop a sync process by name or start it from a native-reported
 * root directory.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Runtime.InteropServices;

namespace ObviBex
{
	class RemoveConduit
	{

		[DllImport("UserData.dll")]
		static extern int UmGetRootDirectory(StringBuilder rootDirBuffer, ref short rootDirBufSize);
		
		[DllImport("CondMgr.dll")]
		static extern int CmRemoveConduitByCreatorID(string creatorID);
	
		[STAThread]
		static int Main(string[] args)
		{
			int result = 0;
			try
			{
				// If this call throws, the message is printed and the exit code stays 0.
				result = CmRemoveConduitByCreatorID("IACT");
			}
			catch(Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
			
			return result;
		}
		
		static int StopHotSync()
		{
			Process[] hotsyncProcess = Process.GetProcessesByName("HOTSYNC");
			// Only the first match is killed: returns 0 if one was found, 1 otherwise.
			if(hotsyncProcess.Length >= 1)
			{
				hotsyncProcess[0].Kill();
				return 0;
			}
			return 1;
		}
		
		static int StartHotSync()
		{
			StringBuilder sbSyncDir = new StringBuilder(256);
			short capacity = (short) (sbSyncDir.Capacity+1);
			int count = UmGetRootDirectory(sbSyncDir, ref capacity);
			if(count <= 0)
			{
				throw new Exception("Cannot locate Palm directory");
			}
			// The file name is appended directly, so the returned directory must already end with
			// a separator.
			string hotSyncPath = sbSyncDir.ToString() + "HotSync.exe";
			Process hotsyncProcess =new Process();
			try
			{
				hotsyncProcess.StartInfo.FileName = hotSyncPath;
				hotsyncProcess.Start();
			}
			catch(Exception ex)
			{
				throw ex;
			}
			return 1;
		}
	}
}
