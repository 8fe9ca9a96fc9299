using System;
using System.Text;
using OposScanner_CCO;
using OPOSCONSTANTSLib;
using Microsoft.Win32;

namespace ELDEVIK
{
    /// <summary>
    /// Class Used to Model A Scanner/Model
    /// </summary>
    public class UpdateModel
    {


        /// <summary>
        /// Finish Update Delegate Used to Signal Firmware Update of Scanner is Complete
        /// </summary>
        /// <param name="finish_code">Finish Code of Status</param>
        public delegate void FinishUpdate(int finish_code);


        /// <summary>
        /// FinishedUpdate - Event to Signal Update of Scanner has Failed or Succeeded.
        /// </summary>
        public event FinishUpdate FinishedUpdate;

        /// <summary>
        /// Creates The Model Of The Scanner Named In The Options
        /// </summary>
        /// <param name="options">Options for Connecting</param>
        public UpdateModel(Options options)
        {
            FinishedUpdate += new FinishUpdate(UpdateModel_FinishedUpdate);
            Notification += new UpdateState(UpdateModel_Notification);
            Message += new StatusMessage(UpdateModel_Message);

            //SCANNER SERVICE OBJECT REGISTRY KEY - SERIAL SETTINGS ARE WRITTEN INTO IT
            OposKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OLEforRetail\ServiceOPOS\Scanner\" + options.ScannerName, true);

            Scanner = new OPOSScannerClass();
            Scanner.ErrorEvent += Scanner_ErrorEvent;
            Scanner.DirectIOEvent += Scanner_DirectIOEvent;
            Scanner.DataEvent += Scanner_DataEvent;
            Scanner.StatusUpdateEvent += Scanner_StatusUpdateEvent;
        }
        
        /// <summary>
        /// Finish Update Handler
        /// </summary>
        /// <param name="finish_code">Finish Code of Status</param>
        private void UpdateModel_FinishedUpdate(int finish_code)
        {

        }
        
        /// <summary>
        /// Update Scanner With Firmware file Passed Using Options Given
        /// </summary>
        /// <param name="options">Options for Connecting</param>
        /// <returns></returns>
        public bool UpdateScanner(Options options)
        {

            try
            {
                // An update may only start from Connected, so a failed connect cannot lead to a
                // download.
                if (State != UpdateStates.Connected)
                    return Error("Called Update Scanner While: " + State);

                //SET THE NEW BAUD RATE - NEXT CONNECT WILL BE MADE WITH THIS BAUD RATE
                this.ReconnectBaudRate = options.ReconnectBaudRate;

                Log("Begining Firmware Update.");
                // While Updating, disconnect is refused until a status event sets the state back
                // to Connected; it is set first, as those events may come before the call returns.
                ChangeState(UpdateStates.Updating);
                int result = Scanner.UpdateFirmware(options.HostDownloadFile);
                if (result != (int)OPOSCONSTANTSLib.OPOS_Constants.OPOS_SUCCESS)
                    return Error("Invalid Update Firmware Result: " + result);
            }
            catch (Exception ex)
            {
                return Exception(ex);
            }

            return true;
        }


        /// <summary>
        /// Disconnect From the Scanner
        /// </summary>
        /// <param name="options">Options For Disconnecting</param>
        /// <returns></returns>
        public bool DisconnectFromScanner(Options options)
        {

            try
            {
                // Refused while Updating so the service object is not closed during a download.
                if (State == UpdateStates.Uninitialized || State == UpdateStates.Updating)
                    return Error("DisconnectFromScanner While: " + State);

                //DISABLE THE SCANNER
                Scanner.DeviceEnabled = false;
                if (Scanner.DeviceEnabled)
                    Log("Failed to Disable Scanner.");

                //RELEASE CLAIMED DEVICE
                int rd_result = Scanner.ReleaseDevice();
                if (rd_result != (int)OPOSCONSTANTSLib.OPOS_Constants.OPOS_SUCCESS)
                    Log("Release Device Failed Result: " + rd_result);

                //CLOSE THE OPENED SERVICE OBJECT
                int close_result = Scanner.Close();
                if (close_result != (int)OPOSCONSTANTSLib.OPOS_Constants.OPOS_SUCCESS)
                    Log("Close Device Failed Result: " + close_result);

                ChangeState(UpdateStates.Disconnected);
                return true;
            }
            catch (Exception ex)
            {
                return Exception(ex);
            }

        }

        
        /// <summary>
        /// Connects to Scanner
        /// </summary>
        /// <param name="options">Options for Connection</param>
        /// <returns></returns>
        public bool ConnectToScanner(Options options)
        {

            try
            {

                //Check State
                if (State != UpdateStates.Uninitialized)
                    return Error("ConnectToScanner While: " + State);

                //Verify the Registry Key Is Open
                if (OposKey == null)
                    return Error("Invalid Registry Key.");

                //Open Service Object
                int result = Scanner.Open(options.ScannerName);
                if (result != (int)OPOSCONSTANTSLib.OPOS_Constants.OPOS_SUCCESS)
                    return Error("Invalid Open Result: " + result);

                // Serial settings are written after Open and before ClaimDevice, so the claim uses
                // this port, rate and framing.
                if (options.ComPort != 0)
                {
                    //Comm Port is Specified - RS232/USB-COM - Make Sure to Have Proper Service Object to USE.
                    OposKey.SetValue("Port", "COM" + options.ComPort.ToString());
                    OposKey.SetValue("BaudRate", options.ConnectBaudRate.ToString());
                    OposKey.SetValue("DataBits", options.DataBits.ToString());
                    OposKey.SetValue("Parity", options.ParityString);
                    OposKey.SetValue("StopBits", options.StopBits.ToString());

                }

                //Claim Device - 5 Seconds
                int claim = Scanner.ClaimDevice(5000);
                if (claim != (int)OPOSCONSTANTSLib.OPOS_Constants.OPOS_SUCCESS)
                    return Error("Invalid Claim Result: " + claim);

                //Enable Device
                Scanner.DeviceEnabled = true;
                // Enable may fail without an exception, so the property is read back.
                if (!Scanner.DeviceEnabled)
                    return Error("Failed to Enable Device");

                //SET SCANNER DATA EVENT - CAN NOT HURT - LETS SET IT ANYWAY
                Scanner.DecodeData = true;
                Scanner.DataEventEnabled = true;


                ChangeState(UpdateStates.Connected);
                return true;
            }
            catch (Exception ex)
            {
                return Exception(ex);
            }

        }

        /// <summary>
        /// Error Handlers
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private bool Exception(Exception e)
        {
            // Joins the message of every inner exception, one line each, before taking the error
            // path.
            StringBuilder sb = new StringBuilder();
            while (e != null)
            {
                sb.AppendLine(e.Message);
                e = e.InnerException;
            }

            return Error(sb.ToString());
        }

        /// <summary>
        /// Every error path leaves the model in the Error state and returns false, so callers can
        /// return it directly.
        /// </summary>
        private bool Error(string s)
        {
            Log(s);
            ChangeState(UpdateStates.Error);
            return false;
        }
        
        private void Log(string s)
        {
            Message(s);
        }

        private void ChangeState(UpdateStates state)
        {
            State = state;
            // Raises the Notification event for every state change.
            Notification(state);
            Log(string.Format("Change State: {0}", state));
        }

        private void Scanner_ErrorEvent(int ResultCode, int ResultCodeExtended, int ErrorLocus, ref int pErrorResponse)
        {
            Log(string.Format("ERROR_EVENT: ResultCode {0}, ResultCodeExtended {1}, ErrorLocus {2}, pErrorResponse {3}", ResultCode, ResultCodeExtended, ErrorLocus, pErrorResponse));
            ChangeState(UpdateStates.Error);

        }



        /// <summary>
        /// Direct IO Event
        /// </summary>
        /// <param name="EventNumber"></param>
        /// <param name="pData"></param>
        /// <param name="pString"></param>
        private void Scanner_DirectIOEvent(int EventNumber, ref int pData, ref string pString)
        {
            Log( string.Format("DirectIOEvent: EventNumer {0}, pData {1}, pString {2}", EventNumber, pData, pString));

        }

        /// <summary>
        /// Scan Data Fetched
        /// </summary>
        /// <param name="Status"></param>
        private void Scanner_DataEvent(int Status)
        {
            Log(string.Format("DataEvent: {0}", Status));

            // Enabling again after each data event keeps later events coming.
            Scanner.DataEventEnabled = true;
        }


        /// <summary>
        /// Event To Signal The Scanner Has a Status Update
        /// </summary>
        /// <param name="Data"></param>
        private void Scanner_StatusUpdateEvent(int Data)
        {

            int EventBase = (int)OPOSCONSTANTSLib.OPOS_Constants.OPOS_SUE_UF_PROGRESS;

            int EndBase = (int)OPOSCONSTANTSLib.OPOS_Constants.OPOS_SUE_UF_COMPLETE;

            //Progress Status
            if (Data >= EventBase && Data < EndBase)
            {
                // At the first progress step, offset 1, the reconnect rate is written into the
                // driver key so the next Open uses it.
                if (Data-EventBase == 1)
                {
                    OposKey.SetValue("BaudRate", ReconnectBaudRate.ToString());
                }
                


                Log("Update Status: " + (Data-EventBase).ToString());
                return;
            }

            switch (Data)
	        {

                // 2200 marks success; the state returns to Connected so disconnect is allowed
                // again.
                case (int)OPOSCONSTANTSLib.OPOS_Constants.OPOS_SUE_UF_COMPLETE:
                    
                    Log(string.Format("Firmware Update Completed Successfully: {0}", (OPOSCONSTANTSLib.OPOS_Constants)Data));

                    //Switch To Known State.
                    ChangeState(UpdateStates.Connected);

                    //Signal Event
                    FinishedUpdate(Data);
                    break;
                
                // 2201 to 2205 are failure results; the state also returns to Connected so the
                // scanner can still be released.
                case (int)OPOSCONSTANTSLib.OPOS_Constants.OPOS_SUE_UF_FAILED_DEV_OK:
                case 2202:
                case 2203:
                case 2204:
                case 2205:

                    Log(string.Format("Status Update Event Failed Firmware Results: {0}", (OPOSCONSTANTSLib.OPOS_Constants)Data));

                    //Switch To Known State.
                    ChangeState(UpdateStates.Connected);

                    //Signal Event
                    FinishedUpdate(Data);

                    break;

                default:
                    
                    Log(string.Format("StatusUpdateEvent: {0}", Data));
                    
                    break;
	        }
        
        }

        private void UpdateModel_Notification(UpdateStates state)
        {

        }

        private void UpdateModel_Message(string message)
        {
            
        }

        /// <summary>
        /// Used To Signal A Scanner Notification Event
        /// </summary>
        public event UpdateState Notification;

        /// <summary>
        /// Used To Signal A Scanner Event
        /// </summary>
        public event StatusMessage Message;

        /// <summary>
        /// Reconnect Baud Rate
        /// </summary>
        private int ReconnectBaudRate;
        
        /// <summary>
        /// SCANNER SERVICE OBJECT REGISTRY KEY
        /// </summary>
        private Microsoft.Win32.RegistryKey OposKey;

        /// <summary>
        /// OPOS SCANNER SERIVCE OBJECT
        /// </summary>
        private OPOSScannerClass Scanner;

        /// <summary>
        /// STATE OF THE UPDATE PROCESS.
        /// </summary>
        private UpdateStates State;

        /// <summary>
        /// Scanner State Change Event
        /// </summary>
        /// <param name="state"></param>
        public delegate void UpdateState(UpdateStates state);

        /// <summary>
        /// Message Handler
        /// </summary>
        /// <param name="message"></param>
        public delegate void StatusMessage(string message);

    }
}
