/*
 * Runs PDAInstallHelper.exe under mono with a command-line switch and checks the ITS and Install
 * values it leaves under the local-machine key, which the constructor and Dispose wipe so each
 * test starts empty.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using PDAInstallHelper;
using Xunit;

public class InstallHelperTests : IDisposable
{
	static readonly string Key = PDAInstallDate.REG_KEY;

	public InstallHelperTests()
	{
		// Passing false means a missing key is not an error.
		Registry.LocalMachine.DeleteSubKeyTree(Key, false);
	}

	public void Dispose()
	{
		Registry.LocalMachine.DeleteSubKeyTree(Key, false);
	}

	static void Run(string args)
	{
		string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PDAInstallHelper.exe");
		using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false }))
		{
			p.WaitForExit();
			// A nonzero exit fails the test before any registry check.
			Assert.Equal(0, p.ExitCode);
		}
	}

	static void Set(string name, string value)
	{
		using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(Key)) { rk.SetValue(name, value); }
	}

	static object Get(string name)
	{
		using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(Key)) { return rk.GetValue(name); }
	}

	[Fact]
	public void InstallStampsTodayDespiteASerialAndKeepsAnEarlierStamp()
	{
		Set("SerialNumber", "1234-5678");
		Run("");
		// ITS holds today's Julian day number as a decimal string, and it is written even though a
		// serial number is stored.
		Assert.Equal(PDAInstallDate.ToJulianDate(DateTime.Now).ToString(), Get("ITS"));
		Assert.Equal("1", Get("Install"));

		// A stamp already present is kept on a later install, even though it is older than today.
		Set("ITS", "2451545");
		Run("");
		Assert.Equal("2451545", Get("ITS"));
	}

	[Fact]
	public void CancelDeletesStampAndInstall()
	{
		Set("ITS", "2451545");
		Set("Install", "1");
		Run("-cancel");
		Assert.Null(Get("ITS"));
		Assert.Null(Get("Install"));
	}

	[Fact]
	public void DoneDeletesInstallOnly()
	{
		Set("ITS", "2451545");
		Set("Install", "1");
		Run("-done");
		Assert.Equal("2451545", Get("ITS"));
		Assert.Null(Get("Install"));
	}

	[Fact]
	public void JulianDayOfFirstJanuary2000()
	{
		Assert.Equal(2451545, PDAInstallDate.ToJulianDate(new DateTime(2000, 1, 1)));
	}
}
