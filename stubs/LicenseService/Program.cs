// Stand-in for the vendor's licence web service (LicenseService.asmx, SOAP 1.1), which the licence
// manager (005: ExternalServer through Alnotor.LicensingOnline.LicenseService) calls to get
// licences online. It answers every web method (GetAvaibleLicenses, IsOEMActivationCode,
// GetExistedLicense, GetLicense, GetLicenseForOEM) with a SOAP fault: it never issues a licence.
// It serves SOAP itself over HttpListener: this machine's xsp4 (mono-xsp4 4.2 on Mono 6.8) does
// not start (TypeLoadException on Mono.Security types).
// Start: mono bin/LicenseServiceStub.exe [--port 8091] (on 127.0.0.1)
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace Alnotor.Stubs.LicenseService
{
	public static class Program
	{
		const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";

		public static void Main(string[] args)
		{
			string address = "127.0.0.1";
			int port = 8091;
			for (int i = 0; i < args.Length - 1; i++)
			{
				if (args[i] == "--port") port = int.Parse(args[i + 1]);
			}

			var listener = new HttpListener();
			listener.Prefixes.Add(string.Format("http://{0}:{1}/", address, port));
			listener.Start();
			Console.WriteLine("LicenseService stand-in: http://{0}:{1}/LicenseService.asmx", address, port);
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				try
				{
					Answer(context);
				}
				catch (Exception ex)
				{
					Console.Error.WriteLine(ex);
				}
			}
		}

		static void Answer(HttpListenerContext context)
		{
			HttpListenerResponse response = context.Response;
			if (context.Request.HttpMethod != "POST")
			{
				response.StatusCode = 405;
				response.Close();
				return;
			}

			// The web method is the first element of the SOAP body.
			string method = "?";
			var request = new XmlDocument();
			request.Load(context.Request.InputStream);
			XmlNodeList bodies = request.GetElementsByTagName("Body", SoapNs);
			if (bodies.Count > 0)
			{
				foreach (XmlNode node in bodies[0].ChildNodes)
				{
					if (node.NodeType == XmlNodeType.Element)
					{
						method = node.LocalName;
						break;
					}
				}
			}
			Console.WriteLine("{0} {1}: refused", DateTime.Now.ToString("HH:mm:ss"), method);

			string message = "LicensingException: Сервер лицензий не выдаёт лицензий (замена сервера): запрос " + method + " отклонён";
			string fault = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
				"<soap:Envelope xmlns:soap=\"" + SoapNs + "\"><soap:Body><soap:Fault>" +
				"<faultcode>soap:Server</faultcode><faultstring>" + SecurityElement.Escape(message) + "</faultstring>" +
				"<detail /></soap:Fault></soap:Body></soap:Envelope>";
			byte[] bytes = Encoding.UTF8.GetBytes(fault);
			response.StatusCode = 500;
			response.ContentType = "text/xml; charset=utf-8";
			response.ContentLength64 = bytes.Length;
			response.OutputStream.Write(bytes, 0, bytes.Length);
			response.Close();
		}
	}
}
