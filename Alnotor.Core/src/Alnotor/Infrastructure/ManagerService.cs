/*
 * Builds SOAP clients for the manager web service and exposes each of its operations as a blocking
 * method call. CreateManagerService turns a short or empty address into a full endpoint URL, using
 * the address from MainServerSettings.Current when none is given, and the constructor stores that
 * URL as the endpoint. Every operation hands its arguments to the inherited Invoke under its own
 * method name. Invoke sends them as a wrapped document-literal request with the SOAP action and
 * namespaces from that method's attribute. Operations with a result cast the first response value.
 * Data and print servers are started, stopped and queried one id at a time.
 */
using System;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Alnotor.Infrastructure
{
	/// <summary>SOAP client of the Mobile SMARTS manager web service (010, ManagerService.asmx).</summary>
	[WebServiceBinding( Name = "ManagerServiceSoap", Namespace = "http://alnotor.ru/EasyWarehouse" )]
	[XmlInclude( typeof( System.Object[] ) )]
	public class ManagerService : SoapHttpClientProtocol
	{
		/// <summary>
		/// The URL is used exactly as given; CreateManagerService is the place that normalizes one.
		/// </summary>
		public ManagerService( string url )
		{
			this.Url = url;
		}

		/// <summary>
		/// The address is the service's URL, or "host[:port]" of the server that hosts
		/// ManagerService.asmx at its root; none (a local-server database) is this computer's
		/// service, at the port of MainServerSettings.xml in the platform's data folder (default 10500).
		/// </summary>
		public static ManagerService CreateManagerService( string address )
		{
			// A null or empty address falls back to the manager address from
			// MainServerSettings.Current.
			if( string.IsNullOrEmpty( address ) )
				address = Alnotor.MobileSMARTS.ServerAdmin.ServerTree.MainServerSettings.Current.ManagerServiceAddress;
			string url = address.Trim();
			if( url.IndexOf( "://", StringComparison.Ordinal ) < 0 )
				url = "http://" + url;
			if( !url.EndsWith( ".asmx", StringComparison.OrdinalIgnoreCase ) )
				url = url.TrimEnd( '/' ) + "/ManagerService.asmx";
			return new ManagerService( url );
		}

		[SoapDocumentMethod( "http://alnotor.ru/EasyWarehouse/GetVersion", RequestNamespace = "http://alnotor.ru/EasyWarehouse", ResponseNamespace = "http://alnotor.ru/EasyWarehouse", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped )]
		public string GetVersion()
		{
			// Invoke looks up the SOAP action and namespaces on the attribute of the method whose
			// name is passed, so renaming a method means changing this string too; arguments go in
			// parameter order and results[0] holds the return value.
			object[] results = this.Invoke( "GetVersion", new object[ 0 ] );
			return ( ( string ) ( results[ 0 ] ) );
		}

		[SoapDocumentMethod( "http://alnotor.ru/EasyWarehouse/InitializeService", RequestNamespace = "http://alnotor.ru/EasyWarehouse", ResponseNamespace = "http://alnotor.ru/EasyWarehouse", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped )]
		public void InitializeService( string targ )
		{
			// targ is sent unchanged as the only parameter and no result is read, so failure shows
			// only as an exception from Invoke.
			this.Invoke( "InitializeService", new object[] { targ } );
		}

		[SoapDocumentMethod( "http://alnotor.ru/EasyWarehouse/DisposeService", RequestNamespace = "http://alnotor.ru/EasyWarehouse", ResponseNamespace = "http://alnotor.ru/EasyWarehouse", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped )]
		public void DisposeService()
		{
			this.Invoke( "DisposeService", new object[ 0 ] );
		}

		[SoapDocumentMethod( "http://alnotor.ru/EasyWarehouse/GetServerAppInstanceInfos", RequestNamespace = "http://alnotor.ru/EasyWarehouse", ResponseNamespace = "http://alnotor.ru/EasyWarehouse", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped )]
		public string GetServerAppInstanceInfos()
		{
			// The string is returned as the service sent it and is not parsed here.
			object[] results = this.Invoke( "GetServerAppInstanceInfos", new object[ 0 ] );
			return ( ( string ) ( results[ 0 ] ) );
		}

		[SoapDocumentMethod( "http://alnotor.ru/EasyWarehouse/GetServerAppInstanceById", RequestNamespace = "http://alnotor.ru/EasyWarehouse", ResponseNamespace = "http://alnotor.ru/EasyWarehouse", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped )]
		public string GetServerAppInstanceById( string id )
		{
			object[] results = this.Invoke( "GetServerAppInstanceById", new object[] { id } );
			return ( ( string ) ( results[ 0 ] ) );
		}

		[SoapDocumentMethod( "http://alnotor.ru/EasyWarehouse/GetServerAppDescriptionFileById", RequestNamespace = "http://alnotor.ru/EasyWarehouse", ResponseNamespace = "http://alnotor.ru/EasyWarehouse", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped )]
		[return: XmlElement( DataType = "base64Binary" )]
		public byte[] GetServerAppDescriptionFileById( string id )
		{
			// The return attribute makes the response element decode from base64Binary, so the
			// caller receives the file's bytes directly.
			object[] results = this.Invoke( "GetServerAppDescriptionFileById", new object[] { id } );
			return ( ( byte[] ) ( results[ 0 ] ) );
		}

		[SoapDocumentMethod( "http://alnotor.ru/EasyWarehouse/Ping", RequestNamespace = "http://alnotor.ru/EasyWarehouse", ResponseNamespace = "http://alnotor.ru/EasyWarehouse", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped )]
		public void Ping()
		{
			// Ping sends no data and returns nothing, so it succeeds whenever the request
			// completes without an exception, which makes it usable as a reachability check.
			this.Invoke( "Ping", new object[ 0 ] );
		}

		[SoapDocumentMethod( "http://alnotor.ru/EasyWarehouse/StartDataServer", RequestNamespace = "http://alnotor.ru/EasyWarehouse", ResponseNamespace = "http://alnotor.ru/EasyWarehouse", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped )]
		public void StartDataServer( string id )
		{
			// The start, stop and status calls for data and print servers each send the id as
			// their only parameter, passed through without checks.
			this.Invoke( "StartDataServer", new object[] { id } );
		}

		[SoapDocumentMethod( "http://alnotor.ru/EasyWarehouse/StopDataServer", RequestNamespace = "http://alnotor.ru/EasyWarehouse", ResponseNamespace = "http://alnotor.ru/EasyWarehouse", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped )]
		public void StopDataServer( string id )
		{
			this.Invoke( "StopDataServer", new object[] { id } );
		}

		[SoapDocumentMethod( "http://alnotor.ru/EasyWarehouse/StartPrintServer", RequestNamespace = "http://alnotor.ru/EasyWarehouse", ResponseNamespace = "http://alnotor.ru/EasyWarehouse", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped )]
		public void StartPrintServer( string id )
		{
			this.Invoke( "StartPrintServer", new object[] { id } );
		}

		[SoapDocumentMethod( "http://alnotor.ru/EasyWarehouse/StopPrintServer", RequestNamespace = "http://alnotor.ru/EasyWarehouse", ResponseNamespace = "http://alnotor.ru/EasyWarehouse", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped )]
		public void StopPrintServer( string id )
		{
			this.Invoke( "StopPrintServer", new object[] { id } );
		}

		[SoapDocumentMethod( "http://alnotor.ru/EasyWarehouse/GetDataServerStatus", RequestNamespace = "http://alnotor.ru/EasyWarehouse", ResponseNamespace = "http://alnotor.ru/EasyWarehouse", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped )]
		public string GetDataServerStatus( string id )
		{
			// The status string is returned as the service sent it, without interpretation here.
			object[] results = this.Invoke( "GetDataServerStatus", new object[] { id } );
			return ( ( string ) ( results[ 0 ] ) );
		}

		[SoapDocumentMethod( "http://alnotor.ru/EasyWarehouse/GetPrintServerStatus", RequestNamespace = "http://alnotor.ru/EasyWarehouse", ResponseNamespace = "http://alnotor.ru/EasyWarehouse", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped )]
		public string GetPrintServerStatus( string id )
		{
			object[] results = this.Invoke( "GetPrintServerStatus", new object[] { id } );
			return ( ( string ) ( results[ 0 ] ) );
		}
	}
}
