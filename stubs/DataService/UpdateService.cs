// Stand-in for the Mobile SMARTS update web service (UpdateService.asmx) that 010's manager starts
// beside each database's data service and initialises with the serialised database instance.
using System;
using System.Web.Services;

namespace Alnotor.MobileSMARTS.DataService
{
	[WebService( Namespace = "http://alnotor.ru/EasyWarehouse" )]
	public class UpdateService : WebService
	{
		private static readonly object _lock = new object();
		private static string _appInstance;

		[WebMethod]
		public void InitializeService( string strAppInstance )
		{
			if( string.IsNullOrEmpty( strAppInstance ) )
				throw new ArgumentException( "Не передано описание базы данных." );
			lock( _lock )
				_appInstance = strAppInstance;
		}

		[WebMethod]
		public void DisposeService()
		{
			lock( _lock )
				_appInstance = null;
		}
	}
}
