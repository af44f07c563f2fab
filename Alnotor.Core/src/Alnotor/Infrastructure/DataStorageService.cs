/*
 * Exposes the data server's version query as a synchronous SOAP call, sent as a wrapped
 * document-literal request to the client's Url.
 */
using System.Web.Services;
using System.Web.Services.Protocols;

namespace Alnotor.Infrastructure
{
	/// <summary>A client of an instance's data server (MobileSMARTS/DataStorage.asmx), as AppInstance.GetDataStorage gives it.</summary>
	[WebServiceBinding(Name = "DataStorageSoap", Namespace = "http://alnotor.ru/EasyWarehouse")]
	public class DataStorageService : SoapHttpClientProtocol
	{
		[SoapDocumentMethod("http://alnotor.ru/EasyWarehouse/GetVersion", RequestNamespace = "http://alnotor.ru/EasyWarehouse", ResponseNamespace = "http://alnotor.ru/EasyWarehouse", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public string GetVersion()
		{
			// Invoke finds this method by the name passed, so the string must match it; the first
			// response value is the version.
			object[] results = Invoke("GetVersion", new object[0]);
			return (string)results[0];
		}
	}
}
