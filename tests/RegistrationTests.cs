/*
 * Seeds the current-user registration key, picks a free loopback port, and copies Registration.exe
 * into a temp folder with a config aimed at that port. Tests start RegistrationService.exe on the
 * port, run the copied client under mono, then kill the service and read its remaining output to
 * see which fields arrived. One test calls CreateRegistrationXML directly and parses the XML it
 * returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using Microsoft.Win32;
using Xunit;

// Registration.exe runs from a copy whose config points at the stand-in service on a free port.
public class RegistrationTests : IDisposable
{
	const string KeyPath = "software\\ACT For Palm\\RegistrationData";
	readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
	readonly int port;
	Process service;

	public RegistrationTests()
	{
		Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
		RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath);
		key.SetValue("company", "A&B");
		key.SetValue("address", "1 Main St");
		key.SetValue("phone", "555");
		key.SetValue("device", "Other");
		key.Close();
		// Port 0 lets the system pick a free port; the listener is stopped at once so the service
		// can bind it.
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		Directory.CreateDirectory(dir);
		File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Registration.exe"), Path.Combine(dir, "Registration.exe"));
		File.WriteAllText(Path.Combine(dir, "Registration.exe.config"), "<configuration><appSettings><add key=\"RegistrationServiceUrl\" value=\"http://127.0.0.1:" + port + "/\" /></appSettings></configuration>");
	}

	public void Dispose()
	{
		if (service != null && !service.HasExited)
			service.Kill();
		// Without false this throws if the key is already gone.
		Registry.CurrentUser.DeleteSubKeyTree(KeyPath);
		Directory.Delete(dir, true);
	}

	static Process Mono(string exe, string args)
	{
		// Output is redirected so both the client's printout and the service's received fields can
		// be read.
		return Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true });
	}

	string Run(string args)
	{
		Process p = Mono(Path.Combine(dir, "Registration.exe"), args);
		// Output is read to the end before waiting, so a full pipe cannot stall the child process.
		string output = p.StandardOutput.ReadToEnd();
		p.WaitForExit();
		return output;
	}

	void StartService()
	{
		service = Mono(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RegistrationService.exe"), port.ToString());
		// Waiting for the first line means the service is listening before the client runs.
		service.StandardOutput.ReadLine();  // "listening on port ..."
	}

	string StopService()
	{
		service.Kill();
		// Killing the service ends its output, so the rest of the stream, which lists the received
		// fields, can be read to the end.
		return service.StandardOutput.ReadToEnd();
	}

	[Fact]
	public void VerboseRunPrintsAndSubmitsTheFields()
	{
		StartService();
		Assert.Contains("Company = A&B\n", Run("-V"));
		string received = StopService();
		Assert.Contains("Company = A&B\n", received);
		// The stored device value is Other, yet Palm is submitted.
		Assert.Contains("@Device = Palm\n", received);
	}

	[Fact]
	public void ConnectionTestReportsWhetherTheServiceAnswersAndSubmitsNothing()
	{
		StartService();
		Assert.Equal("success\n", Run("-ConnectionTest"));
		Assert.DoesNotContain("Company", StopService());
		// With the service gone, the same run reports failure.
		Assert.Equal("failure\n", Run("-ConnectionTest"));
	}

	// Columns in order, each paired with its registry value; a missing value gives an empty field and
	// the device field takes AFPTitle whatever is stored. Values are written as character entities.
	[Fact]
	public void XmlPairsColumnsWithRegistryValues()
	{
		string xml = Registration.Registration.CreateRegistrationXML("Palm");
		// Each character of a value is written as a hexadecimal entity, so A&B becomes three
		// entities.
		Assert.Contains("<Field Column=\"Company\">&#x41;&#x26;&#x42;</Field>", xml);
		XmlDocument doc = new XmlDocument();
		doc.LoadXml(xml);
		string fields = "";
		foreach (XmlElement field in doc.SelectNodes("/EndUser/Field"))
			fields += field.GetAttribute("Column") + "=" + field.InnerText + ";";
		Assert.Equal("Company=A&B;Address2=;Address1=1 Main St;City=;Country=;Phone=555;Fax=;LastName=;StateProvince=;FirstName=;"
			+ "ZipPostalCode=;Email=;SecurityCode=;ActivationCode=;@Industry=;@Upgrade=;@Device=Palm;@Phone=555;"
			+ "@Which_Accounting=;@Volume_Licensing=;@Support_Plan=;", fields);
	}
}
