/*
 * Wraps calls to a licensing web service with failover across a list of service addresses, which
 * the program's configuration file may replace when an instance is created. Each public method
 * walks the list, lazily creating a LicenseService connection that is kept in a field shared by
 * all methods and reused by later calls. A failure is logged, clears that field and moves on to
 * the next address; when every address fails, the last exception is rethrown. GetLicense differs
 * in that a server-reported LicensingException stops the walk and is rethrown carrying only its
 * message text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alnotor.LicensingOnline;
using Alnotor.DataCollection.Xml;


namespace LicenseManagerProgram
{
    class ExternalServer
    {
        private List<string> services = new List<string> { "http://203.0.113.10:8090/LicenseService.asmx",
                                                           "http://203.0.113.11:8090/LicenseService.asmx",
                                                           "http://licensing.example/service/licensing.asmx"};

        private XmlSerializer serializer;
        private LicenseService licenseStorage;

        public ExternalServer()
        {
            serializer = new XmlSerializer();
            // The setting "licenseServiceUrls" of the program's .config (addresses separated by
            // ';') replaces the list above.
            string urls = new Special.Configuration.ConfigurationFile(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)["appSettings"]["licenseServiceUrls"];
            // A missing config file or setting yields an empty string and keeps the defaults.
            // Empty entries are dropped, so "a;;b" gives two addresses.
            if (!string.IsNullOrEmpty(urls))
                services = urls.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        private LicenseService CreateServerConnection(string proxyUrl)
        {
            LicenseService proxy = new LicenseService();
            proxy.Timeout = 100000;
            proxy.Url = proxyUrl;
            return proxy;
        }

        static void ProcessException(Exception exp, string message)
        {
            Alnotor.Log.Write(message, exp);
        }

        private object LoadObjectFromString(string objectXml)
        {
            // Null or empty text returns null without calling the serializer.
            if (objectXml == null || objectXml == "")
                return null;
            return serializer.Deserialize(objectXml);
        }

        public AppInfo[] GetAvaibleLicenses(string activationCode)
        {
            Exception ex = null;
            foreach (string service in services)
            {
                try
                {
                    // A connection kept from an earlier successful call is reused on the first
                    // pass, whichever address the loop is at. It is rebuilt only after a failure
                    // has reset it.
                    if (licenseStorage == null)
                        licenseStorage = CreateServerConnection(service);
                    return licenseStorage.GetAvaibleLicenses(activationCode);
                }
                catch (Exception e)
                {
                    ProcessException(e, "Не удалось подключиться к серверу: " + service);
                    ex = e;
                    // Clearing the field makes the next iteration connect to the next address
                    // instead of retrying the failed connection.
                    licenseStorage = null;
                }
            }
            throw ex;
        }

        public bool IsOEMActivationCode(string activationCode)
        {
            Exception ex = null;
            foreach (string service in services)
            {
                try
                {
                    if (licenseStorage == null)
                        licenseStorage = CreateServerConnection(service);
                    return licenseStorage.IsOEMActivationCode(activationCode);
                }
                catch (Exception e)
                {
                    ProcessException(e, "Не удалось подключиться к серверу: " + service);
                    ex = e;
                    licenseStorage = null;
                }
            }
            throw ex;
        }

        public string GetExistedLicense(string app, string deviceId)
        {
            Exception ex = null;
            foreach (string service in services)
            {
                try
                {
                    if (licenseStorage == null)
                        licenseStorage = CreateServerConnection(service);
                    return licenseStorage.GetExistedLicense(app,deviceId);
                }
                catch (Exception e)
                {
                    ProcessException(e, "Не удалось подключиться к серверу: " + service);
                    ex = e;
                    licenseStorage = null;
                }
            }
            throw ex;
        }

        public string GetLicense(string deviceId, string activationCode, AppInfo info = null)
        {
            Exception ex = null;
            foreach (string service in services)
            {
                try
                {
                    if (licenseStorage == null)
                        licenseStorage = CreateServerConnection(service);
                    string callResult;
                    // Without an AppInfo the plain license call is made; with one, the OEM call is
                    // made using its ID.
                    if (info == null)
                        callResult = licenseStorage.GetLicense(deviceId, activationCode);
                    else
                        callResult = licenseStorage.GetLicenseForOEM(deviceId, activationCode, info.ID);

                    return callResult;
                }
                catch (Exception e)
                {
                    // Errors whose message contains LicensingException count as answers from the
                    // server: they are not logged, the connection is kept and no further address
                    // is tried.
                    if (e.Message != null && e.Message.Contains("LicensingException"))
                    {
                        string template1 = "LicensingException:";
                        string template2 = "в C";
                        int index1 = e.Message.IndexOf(template1);
                        int index2 = e.Message.IndexOf(template2);

                        string message = e.Message;
                        try
                        {
                            // Keeps the trimmed text between "LicensingException:" and the first
                            // "в C", so "...LicensingException: Code used в C:..." becomes "Code
                            // used". If "в C" is absent, index2 is -1, the length goes negative,
                            // Substring throws and the full message is kept.
                            message = e.Message.Substring(index1 + template1.Length, index2 - index1 - template1.Length);
                            message = message.Trim();
                        }
                        catch
                        {

                        }

                        // The new exception carries only the extracted text; the original
                        // exception is not attached.
                        throw new Exception(message);
                    }
                    else
                    {
                        ProcessException(e, "Не удалось подключиться к серверу: " + service);
                        ex = e;
                        licenseStorage = null;
                    }
                }
            }
            throw ex;
        }
    }
}
