/*
 * Runs RemoveConduit.exe under mono with CONDMGR_REGISTRY naming a temp file of one conduit name
 * per line, and checks both the rewritten file and the exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class RemoveConduitTests
{
	static int Run(string registry)
	{
		string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RemoveConduit.exe");
		ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false };
		psi.EnvironmentVariables["CONDMGR_REGISTRY"] = registry;
		using (Process p = Process.Start(psi))
		{
			p.WaitForExit();
			return p.ExitCode;
		}
	}

	[Fact]
	public void RemovesIactThenFindsItNotRegistered()
	{
		string registry = Path.GetTempFileName();
		try
		{
			// IACT is removed and MEMO is left as it was; a second run finds IACT absent.
			File.WriteAllText(registry, "MEMO\nIACT\n");
			Assert.Equal(0, Run(registry));
			Assert.Equal("MEMO\n", File.ReadAllText(registry));
			// The not-registered code, -1, as an exit status.
			Assert.Equal(255, Run(registry));
		}
		finally
		{
			File.Delete(registry);
		}
	}
}
