/*
 * Hand-built SOAP client proxies for the printing, data storage and update services that the
 * manager drives. Each constructor fixes the endpoint URL from a host and port. Each method passes
 * its name and arguments to SoapHttpClientProtocol.Invoke, which reads the calling method's
 * SoapDocumentMethod attribute for the action and namespaces. Printing uses its own XML namespace
 * while data and update share another, and these must match what the services expect.
 */
using System;
using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Alnotor.MobileSMARTS
{
	[WebServiceBinding( Name = "PrintingServiceSoap", Namespace = "http://alnotor.ru/EasyWarehousePrinting" )]
	[XmlInclude( typeof( System.Object[] ) )]
	public class PrintingServiceWebClient : SoapHttpClientProtocol
	{
		public PrintingServiceWebClient( string server, int port )
		{
			this.Url = string.Format( "http://{0}:{1}/MobileSMARTS/PrintingService.asmx", server, port );
		}


		/// <summary>
		/// Literal use with wrapped parameters sends the arguments inside an element named after
		/// the method, in the namespace given here.
		/// </summary>
		[SoapDocumentMethod( "http://alnotor.ru/EasyWarehousePrinting/InitializeService", RequestNamespace = "http://alnotor.ru/EasyWarehousePrinting", ResponseNamespace = "http://alnotor.ru/EasyWarehousePrinting", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped )]
		public void InitializeService( string strAppInstance )
		{
			this.Invoke( "InitializeService", new object[] {
                        strAppInstance} );
		}

		[SoapDocumentMethod( "http://alnotor.ru/EasyWarehousePrinting/CheckConnection", RequestNamespace = "http://alnotor.ru/EasyWarehousePrinting", ResponseNamespace = "http://alnotor.ru/EasyWarehousePrinting", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped )]
		public bool CheckConnection( string xml )
		{
			object[] results = this.Invoke( "CheckConnection", new object[] {
                        xml} );
			// The first result holds the deserialized return value, which is cast back to bool.
			return ( ( bool ) ( results[ 0 ] ) );
		}
	}

    /// <summary>
    /// The binding name is DataStorageSoap and the URL points at DataStorage.asmx, following the
    /// service name rather than the class name.
    /// </summary>
    [WebServiceBinding(Name = "DataStorageSoap", Namespace = "http://alnotor.ru/EasyWarehouse")]
	[XmlInclude(typeof(System.Object[]))]
    public class DataServiceWebClient : SoapHttpClientProtocol
	{
		public DataServiceWebClient( string server, int port )
		{
			this.Url = string.Format( "http://{0}:{1}/MobileSMARTS/DataStorage.asmx", server, port );
		}

		[SoapDocumentMethod("http://alnotor.ru/EasyWarehouse/InitializeService", RequestNamespace = "http://alnotor.ru/EasyWarehouse", ResponseNamespace = "http://alnotor.ru/EasyWarehouse", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public void InitializeService( string strAppInstance )
		{
			this.Invoke( "InitializeService", new object[] {
                        strAppInstance} );
		}

        [SoapDocumentMethod("http://alnotor.ru/EasyWarehouse/CheckConnection", RequestNamespace = "http://alnotor.ru/EasyWarehouse", ResponseNamespace = "http://alnotor.ru/EasyWarehouse", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public bool CheckConnection( string xml )
		{
			object[] results = this.Invoke( "CheckConnection", new object[] {
                        xml} );
			return ( ( bool ) ( results[ 0 ] ) );
		}


        [SoapDocumentMethod("http://alnotor.ru/EasyWarehouse/DisposeService", RequestNamespace = "http://alnotor.ru/EasyWarehouse", ResponseNamespace = "http://alnotor.ru/EasyWarehouse", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public void DisposeService( )
		{
			// An empty argument array matches a method with no parameters.
			this.Invoke( "DisposeService", new object[0] );
		}
	}

	/// <summary>
	/// This client shares its namespace and action URIs with the data client, so the two services
	/// are told apart only by URL.
	/// </summary>
	[WebServiceBinding( Name = "UpdateServiceSoap", Namespace = "http://alnotor.ru/EasyWarehouse" )]
	[XmlInclude( typeof( System.Object[] ) )]
	public class UpdateServiceWebClient : SoapHttpClientProtocol
	{
		public UpdateServiceWebClient( string server, int port )
		{
			this.Url = string.Format( "http://{0}:{1}/MobileSMARTS/UpdateService.asmx", server, port );
		}
		

		[SoapDocumentMethod( "http://alnotor.ru/EasyWarehouse/InitializeService", RequestNamespace = "http://alnotor.ru/EasyWarehouse", ResponseNamespace = "http://alnotor.ru/EasyWarehouse", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped )]
		public void InitializeService( string strAppInstance )
		{
			this.Invoke( "InitializeService", new object[] {
                        strAppInstance} );
		}

		[SoapDocumentMethod( "http://alnotor.ru/EasyWarehouse/DisposeService", RequestNamespace = "http://alnotor.ru/EasyWarehouse", ResponseNamespace = "http://alnotor.ru/EasyWarehouse", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped )]
		public void DisposeService( )
		{
			this.Invoke( "DisposeService", new object[ 0 ] );
		}
	}

}
