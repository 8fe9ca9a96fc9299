using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace ELDEVIK
{
    class Program
    {
        static StreamWriter LogFile;
        static void LogException(Exception e)
        {
            while (e != null)
            {
                if (LogFile != null)
                    LogFile.WriteLine(e.Message);
                Console.WriteLine(e.Message);
                e = e.InnerException;
            }
        }

        static void Log(string s)
        {
            if (LogFile != null)
                LogFile.WriteLine(s);
            Console.WriteLine(s);
        }

        /// <summary>
        /// Sequence Of Commands For Downloading the Scanner Firmware Or Config File
        /// </summary>
        /// <returns></returns>
        private static int BeginUpdateProcedure(Options options)
        {

            int result = int.MinValue;
            string scanner_key = @"SOFTWARE\OLEForRetail\ServiceOPOS\SCANNER\" + options.ScannerName;
            
            // The driver key is saved before anything changes it, because both the LeaveEnabled
            // flag and ConnectToScanner write serial settings into it.
            SaveRestoreRegistry reg = new SaveRestoreRegistry(scanner_key);
            // A failed save is not checked.
            reg.Save();

            


            // This value stays only for the run; the restore at the end writes back what was
            // saved.
            if (options.LeaveEnabled)
            {
                //SET THE REGESTRY TO LEAVE THE USB/SERIAL DEVICE ENABLED AFTER RELEASE
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(scanner_key, true);
                key.SetValue("DisableOnReleaseAndClose", "0");
                key.Close();
            }


            //Control the UpdateModel
            UpdateControler UC = new UpdateControler(options);
            UC.Log += new UpdateModel.StatusMessage(uc_Message);



            //Connect To The Scanner Using The Options Provided
            if (UC.ConnectToScanner(options))
            {

                //Get the Scanners Starting Model Number - Database Number - Localization - Firmware OR Config File Name
                Dictionary<string, string> StartDetails = UC.GetScannerDetails(options);



                PrintDict(StartDetails);


                //Check That The Model Matches
                if (UC.IsCorrectScanner(options))
                {
                    if (options.HostDownloadFile != null && options.HostDownloadFile.CompareTo("") != 0)
                    {
                        //Update The Scanner With The Specified File And Options
                        result = UC.UpdateScanner(options);
                        
                        //Next Step - Disconnect From the Scanner After a Predetermined Wait
                        UC.DisconnectFromScanner(options);

                        Log("Waiting for scanners to reset and come back online. (" + options.TimeoutDelay.ToString() + " seconds)");
                        // Blocks for the full delay, e.g. 60 seconds by default or 600000 ms for
                        // -v 600.
                        System.Threading.Thread.Sleep(options.TimeoutDelay * 1000);

                        //Next - Reconnect With Options - Last Connect Baud Rate Is Used.
                        if ((result == 0 || result == (int)OPOSCONSTANTSLib.OPOS_Constants.OPOS_SUE_UF_COMPLETE) && UC.ConnectToScanner(options))
                        {
                            //Fetch The Same Details.
                            Dictionary<string, string> FinishDetails = UC.GetScannerDetails(options);
                            PrintDict(FinishDetails);


                            //Check If The Scanner was Updated
                            if (!UC.AreScannerVersionsDifferent(StartDetails, FinishDetails))
                            {
                                Log("SCANNER FIRMWARE EC LEVEL AND CONFIGURATION FILE NAME PRE AND POST ARE IDENTICAL.");
                                result = -2;
                            }
                            else
                            {
                                Log("SCANNER UPDATED SUCCESSFULLY.");
                                result = 0;
                            }

                        }

                    }
                    else
                        result = 0;




                }
                else
                {
                    Log("Scanner Model Is Incorrect for Firmware Update.");
                    result = -3;
                }

            }
            else
                result = -4;


            // When LeaveEnabled is set the scanner is left open, and the release happens only when
            // the process ends.
            if (!options.LeaveEnabled)
                UC.DisconnectFromScanner(options);

            //RESTORE THE REGESTRY
            reg.Restore();
            
            return result;
        }

        /// <summary>
        /// Helper Function To Print All Status Details of the Scanner
        /// </summary>
        /// <param name="dict"></param>
        static void PrintDict(Dictionary<string, string> dict)
        {
            foreach (var item in dict)
            {
                Log(item.Key + " : " + item.Value);
            }

        }

        /// <summary>
        /// Handles The UpdateControler Status Messages
        /// </summary>
        /// <param name="message"></param>
        static void uc_Message(string message)
        {
            Log(message);
        }

        /// <summary>
        /// Entry Point - Parses The Options Object for Program Execution.
        /// </summary>
        /// <param name="args"></param>
        static int Main(string[] args)
        {

            //Create The Options Object
            Options options = new Options();

            //Parse The Command Line Arguments
            try
            {
                CommandLine.Parser parser = new CommandLine.Parser();
                bool ok = parser.ParseArguments(args, options);
                // An unknown option, a missing required option or -O all print usage and exit with
                // -1.
                if (ok == false || options.ListOptions)
                {
                    Log(options.GetUsage());
                    return -1;
                }

            }
            catch (Exception ex)
            {
                LogException(ex);
                Log(options.GetUsage());
                return -1;
            }

            // An empty name falls back to ELDEVIK.log; with no -l the library default dlslog.txt
            // is used instead.
            if (options.LogFileName == null || options.LogFileName.CompareTo("") == 0)
                options.LogFileName = "ELDEVIK.log";

            // Append with shared read/write lets runs add to the same log while other tools read
            // it.
            LogFile = new System.IO.StreamWriter(System.IO.File.Open(options.LogFileName,System.IO.FileMode.Append,System.IO.FileAccess.Write,System.IO.FileShare.ReadWrite));
            // Each line is flushed at once so the log is complete even if the process is killed.
            LogFile.AutoFlush = true;

            // Everything logged before this point went only to the console, because LogFile was
            // still null.
            Log("\r\n");
            Log("Start: " + System.DateTime.Now.ToLongDateString() + " " + System.DateTime.Now.ToLongTimeString());

            int result = BeginUpdateProcedure(options);
            
            Log("Finish: " + System.DateTime.Now.ToLongDateString() + " " + System.DateTime.Now.ToLongTimeString());
            Log("\r\n");

            //If Process or Subprocess crashed - SingleCableSpliter.exe MIGHT BE LEFT RUNNING.
            foreach (System.Diagnostics.Process vProcess in System.Diagnostics.Process.GetProcessesByName("SingleCableSpliter"))
                vProcess.Kill();

            LogFile.Close();

            // Exit codes: -1 bad arguments, -2 no change, -3 wrong model, -4 connect failed, 0
            // success, or the update result otherwise.
            return result;
        }

    }
}
