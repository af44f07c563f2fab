/*
 * Exposes the manager as an ASMX web service. Each web method forwards to the single ManagerCore
 * instance and logs any exception. Every method except DisposeService then rethrows it, so the
 * caller receives a SOAP fault. Starting, stopping and status queries for data and print servers,
 * and the app-instance queries, all go by id through the same core. InitializeService starts the
 * core's background setup, and DisposeService stops it. The log is opened once, before the first
 * request touches the type.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Web.Services;
using Alnotor.Infrastructure;

namespace Alnotor.MobileSMARTS.ManagerService
{
	[WebService(Namespace = "http://alnotor.ru/EasyWarehouse")]
	public class ManagerService : WebService
	{
	    static ManagerService()
	    {
            // A static constructor runs once per application domain, before the first request
            // creates an instance, so every method below can write to the log.
            Log.Initialize(FolderInfo.GetLogFilePath(FolderInfo.LevelType.Platform, FolderInfo.LogFunction.MasterServer), false);
	    }

        private string BaseAddress
        {
            get
            {
                return Context.Request.Url.GetLeftPart(UriPartial.Authority);
            }
        }

        [WebMethod]
        public string GetVersion()
        {
            // The version comes from the product version resource of the server executable, not
            // from this assembly; a missing file throws with its path in the message.
            string exeFile = FolderInfo.GetPlatformServerExe();

            if( !File.Exists( exeFile ) )
                throw new Exception( string.Format( "Запускаемый файл сервера не найден '{0}'", exeFile ) );

            FileVersionInfo info = FileVersionInfo.GetVersionInfo( exeFile );

            return info.ProductVersion;
        }

		[WebMethod]
		public void InitializeService(string targ)
		{
            try
            {
                Log.Write("Инициализация сервера Mobile SMARTS.");
                // Repeat calls do nothing extra: the core ignores Initialize while it is already
                // initialized, and the call returns before server setup ends.
                ManagerCore.Instance.Initialize();
                Log.Write("Сервер Mobile SMARTS инициализирован.");
            }
            catch(Exception ex)
            {
                Log.Write(ex);
                // A bare throw keeps the original stack trace; the same pattern repeats in the
                // methods below.
                throw;
            }
		}

        [WebMethod]
        public void DisposeService()
        {
            try
            {
                Log.Write("Остановка сервера Mobile SMARTS");
                ManagerCore.Instance.Deinitialize();
                Log.Write("Сервер Mobile SMARTS остановлен.");
            }
            catch (Exception ex)
            {
                Log.Write("Ошибка установки сервера Mobile SMARTS", ex);
            }
        }

        [WebMethod]
        public string GetServerAppInstanceInfos()
        {
            try
            {
                return ManagerCore.Instance.GetServerAppInstanceInfos(BaseAddress);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                throw;
            }
        }

        [WebMethod]
        public string GetServerAppInstanceById(string id)
        {
            try
            {
                return ManagerCore.Instance.GetAppInstanceInfoById(BaseAddress, id);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                throw;
            }
        }

        [WebMethod]
        public byte[] GetServerAppDescriptionFileById(string id)
        {
            try
            {
                return ManagerCore.Instance.GetAppDescriptionFileById(id);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                throw;
            }
        }

        /// <summary>
        /// Has no body, so a successful call only shows that the service answers.
        /// </summary>
        [WebMethod]
        public void Ping()
        {
        }

        [WebMethod]
        public void StartDataServer(string id)
        {
            try
            {
                ManagerCore.Instance.StartDataServer(id);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                throw;
            }
        }

        [WebMethod]
        public void StopDataServer(string id)
        {
            try
            {
                ManagerCore.Instance.StopDataServer(id);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                throw;
            }
        }

        [WebMethod]
        public void StartPrintServer(string id)
        {
            try
            {
                ManagerCore.Instance.StartPrintServer(id);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                throw;
            }
        }

        [WebMethod]
        public void StopPrintServer(string id)
        {
            try
            {
                ManagerCore.Instance.StopPrintServer(id);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                throw;
            }
        }

        [WebMethod]
        public string GetDataServerStatus(string id)
        {
            try
            {
                return ManagerCore.Instance.GetDataServerStatus(id);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                throw;
            }
        }

        [WebMethod]
        public string GetPrintServerStatus(string id)
        {
            try
            {
                return ManagerCore.Instance.GetPrintServerStatus(id);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                throw;
            }
        }
        }
}
