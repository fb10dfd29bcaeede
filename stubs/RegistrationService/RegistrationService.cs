// Stand-in for the registration web service that Registration.exe submits to (SubmitRegData, SOAP 1.1).
// Usage: RegistrationService <port>. It listens on http://127.0.0.1:<port>/, prints each submitted
// "Column = value", and answers an empty string when the submitted XML parses, else the parser's error text.
// The credentials header is read and printed, not checked. A request that is not a SOAP call gets 400.
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace RegistrationService
{
	class RegistrationService
	{
		static void Main(string[] args)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
			listener.Start();
			Console.WriteLine("listening on port " + args[0]);
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				byte[] answer = new byte[0];
				try
				{
					answer = Encoding.UTF8.GetBytes(Submit(context.Request.InputStream));
					context.Response.ContentType = "text/xml; charset=utf-8";
				}
				catch (Exception e)
				{
					Console.WriteLine("not a SubmitRegData call: " + e.Message);
					context.Response.StatusCode = 400;
				}
				context.Response.OutputStream.Write(answer, 0, answer.Length);
				context.Response.Close();
			}
		}

		// Reads the SOAP request and returns the SOAP response carrying SubmitRegData's result.
		static string Submit(Stream request)
		{
			XmlDocument envelope = new XmlDocument();
			envelope.Load(request);
			XmlNamespaceManager ns = new XmlNamespaceManager(envelope.NameTable);
			ns.AddNamespace("r", "http://sbd.teltatix.com/ActRegServices");
			Console.WriteLine("credentials: " + envelope.SelectSingleNode("//r:CSLACredentials/r:UserName", ns).InnerText);
			string xml = envelope.SelectSingleNode("//r:SubmitRegData/r:xml", ns).InnerText;

			string result = string.Empty;
			try
			{
				XmlDocument endUser = new XmlDocument();
				endUser.LoadXml(xml);
				foreach (XmlElement field in endUser.SelectNodes("/EndUser/Field"))
					Console.WriteLine(field.GetAttribute("Column") + " = " + field.InnerText);
			}
			catch (XmlException e)
			{
				result = e.Message;
				Console.WriteLine("registration XML does not parse: " + result);
			}
			return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
				+ "<SubmitRegDataResponse xmlns=\"http://sbd.teltatix.com/ActRegServices\"><SubmitRegDataResult>"
				+ SecurityElement.Escape(result) + "</SubmitRegDataResult></SubmitRegDataResponse></soap:Body></soap:Envelope>";
		}
	}
}
