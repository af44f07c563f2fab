using System;
using System.ComponentModel;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Alnotor.PocketSetup
{
	/// <summary>
	/// Клиент web-сервиса данных MobileSMARTS/DataStorage.asmx
	/// </summary>
	[WebServiceBinding(Name = "DataStorageSoap", Namespace = "http://alnotor.ru/EasyWarehouse")]
	[XmlInclude(typeof(System.Object[]))]
	public class DataStorage : SoapHttpClientProtocol
	{
		private SendOrPostCallback getEnvironmentCompleted;

		public DataStorage()
		{
			this.Url = "http://localhost/MobileSMARTS/DataStorage.asmx";
		}

		public event GetEnvironmentCompletedEventHandler GetEnvironmentCompleted;

		[SoapDocumentMethod("http://alnotor.ru/EasyWarehouse/GetEnvironment", RequestNamespace = "http://alnotor.ru/EasyWarehouse", ResponseNamespace = "http://alnotor.ru/EasyWarehouse", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public string GetEnvironment(string strAppInstance)
		{
			object[] results = this.Invoke("GetEnvironment", new object[] {
                        strAppInstance});
			return ((string)(results[0]));
		}

		public void GetEnvironmentAsync(string strAppInstance, object userState)
		{
			if (this.getEnvironmentCompleted == null)
				this.getEnvironmentCompleted = new SendOrPostCallback(this.OnGetEnvironmentCompleted);
			this.InvokeAsync("GetEnvironment", new object[] {
                        strAppInstance}, this.getEnvironmentCompleted, userState);
		}

		private void OnGetEnvironmentCompleted(object arg)
		{
			if (this.GetEnvironmentCompleted != null)
			{
				InvokeCompletedEventArgs invokeArgs = (InvokeCompletedEventArgs)arg;
				this.GetEnvironmentCompleted(this, new GetEnvironmentCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
			}
		}

		[SoapDocumentMethod("http://alnotor.ru/EasyWarehouse/GetAuthorization", RequestNamespace = "http://alnotor.ru/EasyWarehouse", ResponseNamespace = "http://alnotor.ru/EasyWarehouse", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public string GetAuthorization(string strAppInstance)
		{
			object[] results = this.Invoke("GetAuthorization", new object[] {
                        strAppInstance});
			return ((string)(results[0]));
		}
	}

	public delegate void GetEnvironmentCompletedEventHandler(object sender, GetEnvironmentCompletedEventArgs e);

	public class GetEnvironmentCompletedEventArgs : AsyncCompletedEventArgs
	{
		private object[] results;

		internal GetEnvironmentCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}

		public string Result
		{
			get
			{
				this.RaiseExceptionIfNecessary();
				return ((string)(this.results[0]));
			}
		}
	}
}
