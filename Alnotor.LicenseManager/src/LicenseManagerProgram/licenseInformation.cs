/*
 * Holds one license file's parsed licensing data, the devices it covers and its path, plus static
 * helpers for license folders and lookups. The folder helper resolves a folder under the
 * machine-wide application data directory and creates it when missing. GetCurrentLicense returns a
 * new, empty list.
 */
using System;
using System.Collections.Generic;

using Alnotor.Licensing;
using Alnotor.Warehouse;
using System.IO;
using Environment = System.Environment;

namespace LicenseManagerProgram
{
    /// <summary>
    /// One license file: its parsed licensing data, the devices it covers and the file path.
    /// License rows are built from these, one per device.
    /// </summary>
    public class licenseInformation
    {
        public LicensingInfo licenceInformation;
        /// <summary>
        /// GetTerminalsForComplexMode loops over this to make one entry per device, so it must not
        /// be null by then.
        /// </summary>
        public DeviceInfoCollection deviceInformation;
        public string licencePath;

        public static List<string> licenseWithError = new List<string>();

        private static string GetDriverAppDataLicenseFolder()
        {
            string result = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Alnotor\Driver1C\Лицензии терминалов");
            // CreateDirectory also creates any missing parent folders, so this works on a machine
            // where none of them exist.
            if (!Directory.Exists(result))
                Directory.CreateDirectory(result);
            return result;
        }

        public static string[] GetLicensePaths()
        {
            // Both elements start as null.
            string[] result = new string[2];
            string appdir = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            string expandpath = Path.GetDirectoryName(Path.GetDirectoryName(appdir));
            return result;
        }
        public static string getInformationAboutAddedLicense(string[] addedLicense)
        {
            string result = "";

            return result;
        }

        public static List<licenseInformation> GetCurrentLicense()
        {
            List<licenseInformation> result = new List<licenseInformation>();

            return result;

        }

        public static DeviceInfoCollection GetLicensedDevices(string licFile, string productName)
        {
            DeviceInfoCollection result = new DeviceInfoCollection();
            return result;
        }
    }


}
