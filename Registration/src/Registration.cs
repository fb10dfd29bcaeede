/*
 * Reads registration fields from the current user's registry, writes them into an EndUser XML
 * document and submits that XML to a SOAP registration service. Main scans the arguments first. A
 * connection-test switch ends the run after a reachability check. Otherwise CreateRegistrationXML
 * fills the shared verboseData buffer as it builds the XML, Main prints that buffer when verbose,
 * and InternetRegister sends the XML. Both network paths use the optional RegistrationServiceUrl
 * app setting before the proxy's built-in address.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Xml;
using System.Text;
using System.Reflection;
using System.Resources;
using Microsoft.Win32;
namespace Registration
{
	class Registration
	{

		public static bool ConnectionTest()
		{
			try
			{
				string url = ConfigurationManager.AppSettings["RegistrationServiceUrl"] ?? new com.teltatix.webservices.ActRegServices().Url;
				// The response is closed unread, because only reachability matters.
				WebRequest.Create(url).GetResponse().Close();
				return true;
			}
			catch (WebException e)
			{
				// Any HTTP answer, even an error status, means the service answers.
				return e.Response != null;
			}
		}  // end of ConnectionTest()

		public static bool InternetRegister(string registrationInfo, out string errorMessage)
		{
			// Assigned first so the out parameter is set, and the catch block can print it, even
			// when the call throws.
			errorMessage = string.Empty;
			bool sent = false;
			try
			{
				com.teltatix.webservices.ActRegServices services = new com.teltatix.webservices.ActRegServices();
				// The RegistrationServiceUrl appSettings value, when present, replaces the default address.
				services.Url = ConfigurationManager.AppSettings["RegistrationServiceUrl"] ?? services.Url;
				com.teltatix.webservices.CSLACredentials credentials = new com.teltatix.webservices.CSLACredentials();
				credentials.UserName = "YOUR_USERNAME";
				credentials.Password = "YOUR_PASSWORD";
				services.CSLACredentialsValue = credentials;
				// The service's reply is kept as errorMessage. Sent becomes true whenever the call
				// returns without throwing, whatever the reply says.
				errorMessage = services.SubmitRegData(registrationInfo, string.Empty);
				sent = true;
			}
			catch (Exception e)
			{
				// Failures only reach the console and a false return value.
				Console.WriteLine(e.Message + " " + errorMessage);
			}
			return sent;

		}

		public static string CreateRegistrationXML(string strProduct)
		{
			string strXMLOutput = "";

			try {
				string strRegistrationInfoPath = "";

				strRegistrationInfoPath = "software\\ACT For Palm\\RegistrationData";

				// CreateSubKey opens the key or creates an empty one. Missing values then come
				// back from GetValue as null instead of failing.
				RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(strRegistrationInfoPath);

				// Entries at the same index pair an XML column with a registry value name, e.g.
				// index 2 maps Address1 to "address". Both arrays hold 21 entries, and "phone"
				// appears twice, so Phone and @Phone carry the same value.
				string[] dbKeys = {"Company", "Address2", "Address1", "City", "Country", "Phone", "Fax", "LastName",
								  "StateProvince", "FirstName", "ZipPostalCode", "Email", "SecurityCode",
								  "ActivationCode", "@Industry", "@Upgrade", "@Device", "@Phone",
								  "@Which_Accounting", "@Volume_Licensing", "@Support_Plan"};

				string[] registryKeys = {"company", "address2", "address", "city", "country", "phone", "fax", "last name",
									    "state", "first name", "postal code", "email", "security code",
										"activation code", "industry", "upgrade", "device", "phone",
										"which accounting", "volume licensing", "support plan"};

				System.IO.MemoryStream o;
				o = new MemoryStream(40960);  // kDataSize ... 40k
				o.Seek(0, System.IO.SeekOrigin.Begin);
				Encoding enc = System.Text.Encoding.UTF8;

				XmlTextWriter w = new XmlTextWriter(o, enc);
				w.Formatting = System.Xml.Formatting.Indented;

				w.WriteStartDocument();
				w.WriteStartElement("EndUser");
				w.WriteAttributeString("version", "1.0");

				string value = String.Empty;
				for (int i = 0; i < dbKeys.Length; i++)
				{
					string regKey = dbKeys[i];
					// Skips entries if the arrays ever differ in length or hold nulls.
					if (regKey == null || i >= registryKeys.Length)
					{
						continue;
					}
					string s = registryKeys[i];
					if (s == null)
					{
						continue;
					}
					Object obj = key.GetValue(s);
					// The registry value is discarded for this entry. A missing AFPTitle resource
					// gives null, which becomes an empty value.
					if (s == "device")
					{
						obj = RegistrationAFPCommon.GetString("AFPTitle");  // Hard coded for Act For Palm.
					}
					value = String.Empty;
					if (obj != null)
					{
						value = obj.ToString();
					}

					w.WriteStartElement("Field");
					w.WriteAttributeString("Column", regKey);

					// verboseData is static and only appended to, so repeated calls accumulate
					// lines.
					verboseData.Append(regKey + " = " + value + "\n");

					// The round trip through Unicode and UTF-8 yields the same characters as
					// value. Each one is then written as a character entity, e.g. "A" becomes
					// &#x41;.
					byte[] toEncodeUni = System.Text.Encoding.Unicode.GetBytes(value);
					byte[] toEncodeUTF8 = System.Text.Encoding.Convert(System.Text.Encoding.Unicode, System.Text.Encoding.UTF8, toEncodeUni);
					char[] toEncodeChar = enc.GetChars(toEncodeUTF8);

					foreach(char c in toEncodeChar)
					{
						w.WriteCharEntity(c);
					}

					w.WriteEndElement(); // end Field element
				}

				w.WriteEndElement(); // end EndUser element
				// Pushes buffered output into the memory stream before it is read back.
				w.Flush();

				// Writing left the position at the end, so ReadToEnd would return nothing without
				// this rewind.
				o.Position = 0;

				{
					// Byte-order-mark detection consumes the UTF-8 preamble the writer emitted.
					TextReader tr = new StreamReader(o);  // this is used to read what was written

					strXMLOutput = tr.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				System.Console.WriteLine(e.Message);
			}

			// Any exception leaves this as the empty string.
			return strXMLOutput;
		}  // end of CreateRegistrationXML()

		[STAThread]
		static void Main(string[] args)
		{
			bool bVerbose = false;
			string strProduct;

			strProduct = "Palm";
			try
			{
				// Switches match by prefix. A later -p overrides an earlier one, e.g. "-pDesktop"
				// sets "Desktop".
				foreach (string arg in args)
				{
					if (arg.StartsWith("-V"))
						bVerbose = true;
					else if (arg.StartsWith("-v"))
						bVerbose = true;

					if (arg.StartsWith("-P"))
						strProduct = arg.Substring(2);
					else if (arg.StartsWith("-p"))
						strProduct = arg.Substring(2);

					// Returns from Main at once, so later arguments are ignored and nothing is
					// registered.
					if (arg.StartsWith("-ConnectionTest"))
					{
						if (ConnectionTest())
						{
							Console.WriteLine("success");
						}
						else
						{
							Console.WriteLine("failure");
						}
						return;
					}
				}
			}
			catch
			{
			}
			// Parsing errors are swallowed above, so registration always follows.
			string strXML = CreateRegistrationXML(strProduct);
			if (bVerbose)
				Console.Write(verboseData.ToString());
			string msg;
			// The success flag and the service's reply are both discarded.
			InternetRegister(strXML, out msg);
		}
		private static StringBuilder verboseData = new StringBuilder();
	}
	public class RegistrationAFPCommon
	{
		/// <summary>
		/// Looks up the embedded resource base name in this assembly. GetString returns null for an
		/// unknown name.
		/// </summary>
		static ResourceManager res = new ResourceManager ("Registration.RegistrationAFP", typeof (RegistrationAFPCommon).Module.Assembly);

		public RegistrationAFPCommon()
		{
		}
		public static String GetString (String sName)
		{
			return (res.GetString (sName));
		}
	}

}
