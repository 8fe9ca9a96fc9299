// Stand-in for the OPOS scanner control object, its constants and the scanner device behind it,
// which are not to be had here. It answers for a scanner registered by stubs/opos-install and
// updates that scanner's stats (.PRF) file; no device is driven.
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace OPOSCONSTANTSLib
{
    /// <summary>
    /// The UnifiedPOS result codes and update status values that the stand-in gives.
    /// </summary>
    public enum OPOS_Constants
    {
        OPOS_SUCCESS = 0,
        OPOS_E_CLOSED = 101,
        OPOS_E_NOTCLAIMED = 103,
        OPOS_E_NOEXIST = 109,
        OPOS_SUE_UF_PROGRESS = 2100,
        OPOS_SUE_UF_COMPLETE = 2200,
        OPOS_SUE_UF_FAILED_DEV_OK = 2201
    }
}

namespace OposScanner_CCO
{
    using OPOSCONSTANTSLib;

    public delegate void ErrorEventHandler(int ResultCode, int ResultCodeExtended, int ErrorLocus, ref int pErrorResponse);
    public delegate void DirectIOEventHandler(int EventNumber, ref int pData, ref string pString);
    public delegate void DataEventHandler(int Status);
    public delegate void StatusUpdateEventHandler(int Data);

    public class OPOSScannerClass
    {
        private const string ScannerKey = @"SOFTWARE\OLEforRetail\ServiceOPOS\Scanner\";

        private string DeviceName;
        private bool Claimed;
        private bool Enabled;

        public event ErrorEventHandler ErrorEvent;
        public event DirectIOEventHandler DirectIOEvent;
        public event DataEventHandler DataEvent;
        public event StatusUpdateEventHandler StatusUpdateEvent;

        public bool DecodeData { get; set; }
        public bool DataEventEnabled { get; set; }

        /// <summary>
        /// Enabling takes effect only while the device is claimed.
        /// </summary>
        public bool DeviceEnabled
        {
            get { return Enabled; }
            set { Enabled = value && Claimed; }
        }

        public int Open(string DeviceName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ScannerKey + DeviceName))
            {
                if (key == null)
                    return (int)OPOS_Constants.OPOS_E_NOEXIST;
            }
            this.DeviceName = DeviceName;
            return (int)OPOS_Constants.OPOS_SUCCESS;
        }

        public int ClaimDevice(int Timeout)
        {
            if (DeviceName == null)
                return (int)OPOS_Constants.OPOS_E_CLOSED;
            Claimed = true;
            return (int)OPOS_Constants.OPOS_SUCCESS;
        }

        public int ReleaseDevice()
        {
            if (!Claimed)
                return (int)OPOS_Constants.OPOS_E_NOTCLAIMED;
            Claimed = false;
            Enabled = false;
            return (int)OPOS_Constants.OPOS_SUCCESS;
        }

        public int Close()
        {
            if (DeviceName == null)
                return (int)OPOS_Constants.OPOS_E_CLOSED;
            if (Claimed)
                ReleaseDevice();
            DeviceName = null;
            return (int)OPOS_Constants.OPOS_SUCCESS;
        }

        /// <summary>
        /// Downloads the file; the progress and the result come as status update events before
        /// the call returns.
        /// </summary>
        public int UpdateFirmware(string FileName)
        {
            Download(FileName, StatsFolder() + DeviceName + ".PRF");
            return (int)OPOS_Constants.OPOS_SUCCESS;
        }

        private static string StatsFolder()
        {
            using (RegistryKey service = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OLEforRetail\ServiceOPOS"))
            using (RegistryKey stats = Registry.LocalMachine.OpenSubKey(service.GetValue("ServiceOPOS").ToString()))
            {
                return stats.GetValue("StatsFile").ToString();
            }
        }

        private void Download(string fileName, string statsFile)
        {
            for (int step = 1; step < 100; step += 49)
                StatusUpdateEvent((int)OPOS_Constants.OPOS_SUE_UF_PROGRESS + step);

            if (new FileInfo(fileName).Length == 0)
            {
                StatusUpdateEvent((int)OPOS_Constants.OPOS_SUE_UF_FAILED_DEV_OK);
                return;
            }

            string id = "ConfigurationFileID = " + Path.GetFileName(fileName);
            string[] lines = File.ReadAllLines(statsFile).Where(l => !l.StartsWith("ConfigurationFileID =")).ToArray();
            File.WriteAllLines(statsFile, lines.Concat(new[] { id }));
            StatusUpdateEvent((int)OPOS_Constants.OPOS_SUE_UF_COMPLETE);
        }
    }
}
