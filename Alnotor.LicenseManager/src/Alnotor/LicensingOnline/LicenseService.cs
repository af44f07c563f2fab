/*
 * Proxy for a SOAP licence service. Each public method packs its arguments into an object array,
 * sends one synchronous document-literal, wrapped call through SoapHttpClientProtocol.Invoke, and
 * casts the first element of the returned array to its result type. Calls block until a response
 * arrives or the timeout passes, and SOAP faults or transport errors surface as exceptions from
 * Invoke.
 */
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Alnotor.LicensingOnline
{
	/// <summary>
	/// SOAP client of the vendor's licence web service (LicenseService.asmx). Url and Timeout are
	/// set by the caller (ExternalServer).
	/// </summary>
	[WebServiceBinding(Name = "LicenseServiceSoap", Namespace = "http://alnotor.ru/LicensingOnline")]
	public class LicenseService : SoapHttpClientProtocol
	{
		/// <summary>
		/// Invoke looks up the calling method's attribute by the name it is given, so the string
		/// passed to Invoke must stay equal to the method name. The action and namespaces must
		/// match the service contract.
		/// </summary>
		[SoapDocumentMethod("http://alnotor.ru/LicensingOnline/GetAvaibleLicenses", RequestNamespace = "http://alnotor.ru/LicensingOnline", ResponseNamespace = "http://alnotor.ru/LicensingOnline", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public AppInfo[] GetAvaibleLicenses(string activationCode)
		{
			// Values follow the parameter order. In the wrapped style each is sent as a child
			// element named after its parameter, so renaming a parameter changes the request.
			object[] results = this.Invoke("GetAvaibleLicenses", new object[] { activationCode });
			return ((AppInfo[])(results[0]));
		}

		[SoapDocumentMethod("http://alnotor.ru/LicensingOnline/IsOEMActivationCode", RequestNamespace = "http://alnotor.ru/LicensingOnline", ResponseNamespace = "http://alnotor.ru/LicensingOnline", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public bool IsOEMActivationCode(string activationCode)
		{
			object[] results = this.Invoke("IsOEMActivationCode", new object[] { activationCode });
			return ((bool)(results[0]));
		}

		[SoapDocumentMethod("http://alnotor.ru/LicensingOnline/GetExistedLicense", RequestNamespace = "http://alnotor.ru/LicensingOnline", ResponseNamespace = "http://alnotor.ru/LicensingOnline", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public string GetExistedLicense(string app, string deviceId)
		{
			object[] results = this.Invoke("GetExistedLicense", new object[] { app, deviceId });
			return ((string)(results[0]));
		}

		[SoapDocumentMethod("http://alnotor.ru/LicensingOnline/GetLicense", RequestNamespace = "http://alnotor.ru/LicensingOnline", ResponseNamespace = "http://alnotor.ru/LicensingOnline", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public string GetLicense(string deviceId, string activationCode)
		{
			// deviceId comes first here but second in GetExistedLicense; each object array must
			// follow its own signature.
			object[] results = this.Invoke("GetLicense", new object[] { deviceId, activationCode });
			return ((string)(results[0]));
		}

		[SoapDocumentMethod("http://alnotor.ru/LicensingOnline/GetLicenseForOEM", RequestNamespace = "http://alnotor.ru/LicensingOnline", ResponseNamespace = "http://alnotor.ru/LicensingOnline", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public string GetLicenseForOEM(string deviceId, string activationCode, string appId)
		{
			object[] results = this.Invoke("GetLicenseForOEM", new object[] { deviceId, activationCode, appId });
			return ((string)(results[0]));
		}
	}
}
