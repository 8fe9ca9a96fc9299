/*
 * Wraps an UpdateModel to connect to a scanner, run an update on it and read its details from a
 * PRF statistics file. The constructor subscribes to the model's message, state and finish events
 * and forwards the text of each to the Log event. Connecting and GetScannerDetails both reload
 * PRFNamedValues from the PRF file, whose folder is found through two registry lookups;
 * IsCorrectScanner and ECLevelCheck read that shared dictionary, so a successful load has to come
 * first. UpdateScanner blocks until the model's finish event sets FinishedUpdate, whether that
 * happens during the call or later from another thread.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace ELDEVIK
{
    public enum UpdateStates
    {
        /// <summary>
        /// Uninitialized and Disconnected share the value 0, so at runtime a state of 0 can't be
        /// told apart as one or the other.
        /// </summary>
        Uninitialized = 0,
        Disconnected = 0,
        Connected = 1,
        Updating = 2,
        Error = 3
    };

    public class UpdateControler
    {
        /// <summary>
        /// The constructor attaches an empty handler, so calling Log directly never finds it null.
        /// </summary>
        public event UpdateModel.StatusMessage Log;

        private bool FinishedUpdate = false;

        private string ModelNumberFilter;
        private bool UseShortModelNames;

        /// <summary>
        /// Stays -1 until the first finish event; afterwards it is 0 for a completed update and the
        /// model's raw code otherwise.
        /// </summary>
        private int FinishCode = -1;

        private UpdateModel ScannerModel;

        /// <summary>
        /// Filled by LoadPRFFile and cleared at the start of each load, so it reflects only the
        /// most recent file that was read.
        /// </summary>
        Dictionary<string,string> PRFNamedValues = new Dictionary<string,string>();

        public UpdateControler(Options options)
        {
            ScannerModel = new UpdateModel(options);
            ScannerModel.Message += new ELDEVIK.UpdateModel.StatusMessage(ScannerModel_Message);
            ScannerModel.Notification += new ELDEVIK.UpdateModel.UpdateState(ScannerModel_Notification);
            ScannerModel.FinishedUpdate += new UpdateModel.FinishUpdate(ScannerModel_FinishedUpdate);

            ModelNumberFilter = options.ModelNumberFilter;
            UseShortModelNames = options.UseShortModelNames;

            Log += new UpdateModel.StatusMessage(UpdateControler_Message);
        }

        private void ScannerModel_FinishedUpdate(int finish_code)
        {
            // Maps the OPOS "update complete" code to 0, so UpdateScanner callers can test success
            // against 0.
            if (finish_code == (int)OPOSCONSTANTSLib.OPOS_Constants.OPOS_SUE_UF_COMPLETE)
            {
                FinishCode = 0;
            }
            else
            {
                FinishCode = finish_code; 
            }

            FinishedUpdate = true;
        }

        /// <summary>
        /// Returns true only if the model connects and the PRF file then loads.
        /// </summary>
        public bool ConnectToScanner(Options o)
        {
            if (ScannerModel.ConnectToScanner(o))
            {
                if (LoadPRFFile(o.ScannerName))
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        public int UpdateScanner(Options o)
        {
            // Reset before starting, so a flag left over from an earlier update can't end this
            // wait early.
            FinishedUpdate = false;
            if (ScannerModel.UpdateScanner(o))
            {
                while (!FinishedUpdate)
                {
                    // Only yields the thread; the loop has no timeout and spins until the finish
                    // event arrives.
                    Thread.Sleep(0);
                }
                return FinishCode;
            }
            // The model refused to start the update, so no finish code is awaited.
            return -1;
        }

        public Dictionary<string, string> GetScannerDetails(Options o)
        {
            if (LoadPRFFile(o.ScannerName))
            {
                // Hands out a copy, so a later load that clears PRFNamedValues leaves the caller's
                // dictionary intact.
                return new Dictionary<string, string>(PRFNamedValues);
            }
            return null;
        }

        /// <summary>
        /// Returns true at the first of the three version keys that differs, for example when
        /// ApplicationROM is present in one dictionary and missing from the other.
        /// </summary>
        public bool AreScannerVersionsDifferent(Dictionary<string, string> first, Dictionary<string, string> second)
        {
            bool result = false;

            List<string> values = new List<string>();
            values.Add("ApplicationROM");
            values.Add("ApplicationRevisionLevel");
            values.Add("ConfigurationFileID");

            foreach (string name in values)
            {
                if (AreNamedValuesDifferent(first,second,name))
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        private bool AreNamedValuesDifferent(Dictionary<string, string> first, Dictionary<string, string> second, string name)
        {
            bool result = false;

            // A key missing from both dictionaries counts as equal; if only one has it, they
            // differ.
            if (first.ContainsKey(name) && second.ContainsKey(name))
            {
                if (first[name].CompareTo(second[name]) != 0)
                {
                    result = true;
                }
            }
            else if(!first.ContainsKey(name) && second.ContainsKey(name))
            {
                result = true;
            }
            else if(first.ContainsKey(name) && !second.ContainsKey(name))
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// True only when the parsed level is below o.ECLevel, i.e. the scanner still needs the
        /// update: a level of 5 against 7 gives true, while 7 against 7 logs and gives false.
        /// </summary>
        private bool ECLevelCheck(Options o)
        {
            if (PRFNamedValues.ContainsKey("ApplicationRevisionLevel"))
            {
                String value = PRFNamedValues["ApplicationRevisionLevel"];
                Int32 ec_level = 0;
                if (Int32.TryParse(value, out ec_level))
                {
                    if (ec_level >= o.ECLevel)
                    {
                        Log("Scanner EC Level " + ec_level.ToString() + " is greater then or equal to " + o.ECLevel.ToString());
                        return false;
                    }
                    return true;
                }
                else
                {
                    Log("Failed to Parse EC Level from File: " + value);
                    return false;
                }
            }
            else
            {
                Log("Failed to Load Application Revision Level From Scanner.");
                return false;
            }
        }

        public bool IsCorrectScanner(Options o)
        {
            // A null or empty filter skips every model check and leaves only the EC level check.
            if (o.ModelNumberFilter != null && o.ModelNumberFilter.CompareTo("") != 0)
            {
                if (PRFNamedValues.ContainsKey("TopModelNumber"))
                {
                    String Model = PRFNamedValues["TopModelNumber"];

                    if (o.UseShortModelNames)
                    {
                        foreach (KeyValuePair<string, string> kvp in o.ShortModelNumbers)
                        {
                            // Model must be at least as long as each key tried, or Substring
                            // throws.
                            string testmodel = Model.Substring(0, kvp.Key.Length);

                            // The key must prefix the model and its mapped short name must equal
                            // the filter; the first such entry decides the result.
                            if (kvp.Key.CompareTo(testmodel) == 0 && kvp.Value.CompareTo(o.ModelNumberFilter) == 0)
                            {
                                return ECLevelCheck(o);
                            }
                        }

                        return false;
                    }
                    else
                    {
                        // Model must be at least as long as the filter, or Substring throws. A
                        // prefix match decides the result through the EC level check.
                        String ShortModel = Model.Substring(0, o.ModelNumberFilter.Length);

                        if (o.ModelNumberFilter.CompareTo(ShortModel) == 0)
                        {
                            return ECLevelCheck(o);
                        }

                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return ECLevelCheck(o);
            }
        }

        private void ScannerModel_Notification(UpdateStates state)
        {
            string display_message = string.Format("Scanner Model State Change: {0}", state);
            // Enum formatting puts the state name into the log text.
            Log.Invoke(display_message);
        }

        private void ScannerModel_Message(string message)
        {
            Log.Invoke(message);
        }

        private void UpdateControler_Message(string message)
        {
        }

        private bool LoadPRFFile(string scanner_name)
        {
            RegistryKey reg = null;
	        try
	        {
                // The first key holds the path of a second key, whose StatsFile value is joined
                // directly to the scanner name, so it must end in a separator: for example,
                // "D:\Stats\" and "Scanner1" give "D:\Stats\Scanner1.PRF".
                reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OLEforRetail\ServiceOPOS");

                String regpath = reg.GetValue("ServiceOPOS").ToString();
                reg.Close();
                reg = null;

                reg = Registry.LocalMachine.OpenSubKey(regpath);
                String stats_path = reg.GetValue("StatsFile").ToString();

                String[] PRFLines = File.ReadAllLines(stats_path + scanner_name + ".PRF");

                // A key repeated within one file makes Add throw; that exception is caught below
                // and the load returns false.
                PRFNamedValues.Clear();

                foreach(String line in PRFLines)
                {
                    if (!line.StartsWith("#"))
                    {
                        if (line.Contains('='))
                        {
                            Int32 index = line.IndexOf('=');
                            // Assumes the "name = value" layout with one space on each side of
                            // '='; in "Name = Value", index is 5, so the name is "Name" and the
                            // value starts at 7 with "Value". A line that starts with '=' makes
                            // Substring throw.
                            String name = line.Substring(0, index - 1);
                            String value = line.Substring(index + 2, (line.Length - (index + 2)));

                            PRFNamedValues.Add(name, value);
                        }
                    }
                }

                reg.Close();
                reg = null;
            }
            catch (Exception ex)
            {
                // Closes whichever key was still open when the failure happened.
                if (reg != null)
                {
                    reg.Close();
                    reg = null;
                }

                return Exception(ex);
            }
            return true;
        }

        /// <summary>
        /// Logs the message of each exception in the inner chain on its own line and returns false,
        /// so a caller can return its result directly.
        /// </summary>
        private bool Exception(Exception e)
        {
            StringBuilder sb = new StringBuilder();

            while (e != null)
            {
                sb.AppendLine(e.Message);
                e = e.InnerException;
            }

            Log(sb.ToString());

            return false;
        }

        internal void DisconnectFromScanner(Options options)
        {
            // Passes straight through to the model.
            ScannerModel.DisconnectFromScanner(options);
        }
    }
}
