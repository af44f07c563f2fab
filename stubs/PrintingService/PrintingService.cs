// Stand-in for the Mobile SMARTS print web service (PrintingService.asmx) that 010's manager starts
// for each database and initialises with the serialised database instance.
using System;
using System.Web.Services;

namespace Alnotor.MobileSMARTS.PrintingService
{
	[WebService( Namespace = "http://alnotor.ru/EasyWarehousePrinting" )]
	public class PrintingService : WebService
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

		/// <summary>True while the service is initialised with a database.</summary>
		[WebMethod]
		public bool CheckConnection( string xml )
		{
			lock( _lock )
				return _appInstance != null;
		}
	}
}
