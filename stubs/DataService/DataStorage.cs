// Stand-in for the Mobile SMARTS data web service (DataStorage.asmx) that 010's manager starts for
// each database and initialises with the serialised database instance; 009 (GetEnvironment,
// GetAuthorization) and 002 (GetVersion) call it too. It answers from that database's data folder.
using System;
using System.IO;
using System.Web.Services;
using Alnotor.Common;
using Alnotor.Infrastructure;
using Alnotor.Warehouse;

namespace Alnotor.MobileSMARTS.DataService
{
	[WebService( Namespace = "http://alnotor.ru/EasyWarehouse" )]
	public class DataStorage : WebService
	{
		private static readonly object _lock = new object();
		private static AppInstance _appInstance;

		[WebMethod]
		public void InitializeService( string strAppInstance )
		{
			AppInstance instance = ReadInstance( strAppInstance );
			lock( _lock )
				_appInstance = instance;
		}

		/// <summary>True while the service is initialised with a database.</summary>
		[WebMethod]
		public bool CheckConnection( string xml )
		{
			lock( _lock )
				return _appInstance != null;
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

		/// <summary>The database's configuration (Alnotor.Warehouse.Environment) as XML.</summary>
		[WebMethod]
		public string GetEnvironment( string strAppInstance )
		{
			StorageConnector connector = Connect( strAppInstance );
			return ToClientXml( connector.GetEnvironment() );
		}

		/// <summary>The database's users and groups (Alnotor.Warehouse.Authorization) as XML; null when it has none.</summary>
		[WebMethod]
		public string GetAuthorization( string strAppInstance )
		{
			AppInstance instance = GetInstance( strAppInstance );
			string path = Path.Combine( instance.Folders.MainDataFolder, StorageConnector.AuthorizationFileName );
			if( !File.Exists( path ) )
				return null;
			return ToClientXml( StorageConnector.Serializer.Deserialize( File.ReadAllText( path ) ) );
		}

		/// <summary>The object as the clients read it back (Alnotor.Common.Serializer).</summary>
		private static string ToClientXml( object obj )
		{
			string file = Path.GetTempFileName();
			try
			{
				Serializer.Serialize( obj, file );
				return File.ReadAllText( file );
			}
			finally
			{
				File.Delete( file );
			}
		}

		/// <summary>The instance passed, else the one the service was initialised with.</summary>
		private static AppInstance GetInstance( string strAppInstance )
		{
			if( !string.IsNullOrEmpty( strAppInstance ) )
				return ReadInstance( strAppInstance );
			lock( _lock )
			{
				if( _appInstance == null )
					throw new InvalidOperationException( "Сервер данных не инициализирован." );
				return _appInstance;
			}
		}

		private static StorageConnector Connect( string strAppInstance )
		{
			var connector = new StorageConnector();
			connector.SelectCurrentApp( GetInstance( strAppInstance ).Id );
			return connector;
		}

		private static AppInstance ReadInstance( string xml )
		{
			if( string.IsNullOrEmpty( xml ) )
				throw new ArgumentException( "Не передано описание базы данных." );
			using( var reader = new StringReader( xml ) )
				return ( AppInstance ) new System.Xml.Serialization.XmlSerializer( typeof( AppInstance ) ).Deserialize( reader );
		}
	}
}
