// Stand-in for the Mobile SMARTS data web service (DataStorage.asmx) that 010's manager starts for
// each database and initialises with the serialised database instance; 009 and 002 call it too.
using System;
using System.Web.Services;
using Alnotor.Infrastructure;

namespace Alnotor.MobileSMARTS.DataService
{
	[WebService( Namespace = "http://alnotor.ru/EasyWarehouse" )]
	public class DataStorage : WebService
	{
		private static readonly object _lock = new object();
		private static string _appInstance;

		/// <summary>The serialised database instance this server was initialised with, or null.</summary>
		internal static string AppInstanceXml
		{
			get { lock( _lock ) return _appInstance; }
		}

		[WebMethod]
		public void InitializeService( string strAppInstance )
		{
			if( string.IsNullOrEmpty( strAppInstance ) )
				throw new ArgumentException( "Не передано описание базы данных." );
			lock( _lock )
				_appInstance = strAppInstance;
		}

		/// <summary>True while the service is initialised with a database.</summary>
		[WebMethod]
		public bool CheckConnection( string xml )
		{
			return AppInstanceXml != null;
		}

		[WebMethod]
		public void DisposeService()
		{
			lock( _lock )
				_appInstance = null;
		}

		[WebMethod]
		public string GetVersion()
		{
			return AssemblyFileInfo.GetFileVersion( typeof( DataStorage ).Assembly, false );
		}
	}
}
