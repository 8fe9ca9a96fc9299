/*
 * Defines the command-line options that the CommandLine parser fills in, and checks each value in
 * its property setter. A bad argument therefore shows up as an exception during parsing, which
 * Main catches to log it, print the usage text and return -1. Program and UpdateModel then read
 * the timeout, download file, scanner name and serial settings. Scanner names and COM ports are
 * checked against the local machine's registry, so what counts as valid depends on the registered
 * OPOS service objects and serial ports. GetUsage builds the help text and appends the valid short
 * model names and scanner names.
 */
using CommandLine;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Text;
using System.IO.Ports;
using Microsoft.Win32;
using CommandLine.Text;

namespace ELDEVIK
{
    
    public class Options
    {
        /// <summary>
        /// Passing -O makes Main print the usage text and return -1 without connecting to a
        /// scanner.
        /// </summary>
        [Option('O',Required=false,HelpText="List Options.")]
        public bool ListOptions { get; set; }

        /// <summary>
        /// Program waits this many seconds after the download before reconnecting, sleeping for
        /// TimeoutDelay * 1000 ms, so the default of 60 gives a 60000 ms pause.
        /// </summary>
        [Option('v', "timeout", DefaultValue=60, Required = false, HelpText = "Set Timeout Delay after update completes. In Seconds: Minimum 10, Default 60.")]
        public int TimeoutDelay
        {
            get
            {
                return _TimeoutDelay;
            }
            set
            {
                    // Values below 10 throw, so -v 5 fails parsing while -v 10 is accepted.
                    if (value < 10)
                        throw new Exception("Timeout Delay must be at least 10s: " + value);
                    else
                        _TimeoutDelay = value;
            }
        }
        private int _TimeoutDelay = 60;
         


        /// <summary>
        /// When set, Program writes DisableOnReleaseAndClose = "0" into the scanner's service
        /// object key and skips the final disconnect. The registry snapshot is still restored
        /// afterwards.
        /// </summary>
        [Option('E', "Enabled", Required = false, HelpText = "Leave the scanner in the Enabled state after firmware update. [Default = false]")]
        public bool LeaveEnabled 
        {
            get
            {
                return _LeaveEnabled;
            }
            set
            {
                _LeaveEnabled = value;
            }
        }
        private bool _LeaveEnabled=false;

        [Option('e', "EC", Required = false, HelpText = "Checks the scanners EC Level before starting a firmware update. The x value is a 4 character numeric string. The EC Level should match the new firmware file. If the scanner responds with an EC Level “equal to” or “greater than” the value on the command line the firmware update will be aborted. If the scanner responds with an EC Level “less than” the value on the command line the firmware update will continue.")]
        public int ECLevel
        {
            get
            {
                return _ECLevel;
            }
            set
            {
                _ECLevel = value;
            }
        }
        private int _ECLevel = int.MaxValue;
        
        private string _HostDownloadFile;
        /// <summary>
        /// Program runs the download only when this is non-null and non-empty. Otherwise it
        /// connects, prints the scanner details, checks the model and returns 0.
        /// </summary>
        [Option('f', "file", Required = false, HelpText = "Update the scanner with the firmware or config file x.  The scanner's ID, health, and status is recorded before and after the firmware update. If No File is specified, then no download will occur.")]
        public string HostDownloadFile
        { 
          get
          {
              return _HostDownloadFile;
          }
          set
          {

              // A null value leaves the field unchanged. Any other value, including an empty
              // string, must name an existing file or the setter throws.
              if (value != null)
              {
                  if (!System.IO.File.Exists(value))
                      throw new Exception("Unable to locate Host Download File: " + value);
                  _HostDownloadFile = value;
              }

          }
        }
        
        [Option('l', "log", DefaultValue = "dlslog.txt", Required = false, HelpText = "Log File to use, Default dlslog.txt. ")]
        public string LogFileName { get; set; }
        
        private int _ComPort;
        /// <summary>
        /// A value of 0 means no serial port. When it is non-zero, UpdateModel writes Port,
        /// BaudRate, DataBits, Parity and StopBits into the scanner's service object key before
        /// claiming the device, which is why the serial options only matter together with -c.
        /// </summary>
        [Option('c', "comport", Required = false, HelpText = "Com Port Number to connect to scanner. Only Applicable to Serial Interfaces. Baud, Reconnect Baud, Parity, Stopbits, DataBits are not applicable if Comport is not specified.")]
        public int ComPort
        {
            get
            {
                return _ComPort;
            }
            set
            {
                // Zero skips the registry check and leaves the field as it was, which is 0
                // initially.
                if (value != 0)
                {

                    // Each value under SERIALCOMM holds a port name. For -c 3 the setter builds
                    // "COM3", which must compare equal to one of those values.
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM", false); //OPEN HKLM\HARDWARE\DEVICEMAP\SERIALCOMM
                    if (key != null)
                    {
                        string comport = "COM" + value.ToString();
                        foreach (string vSubValue in key.GetValueNames())
                        {
                            if (key.GetValue(vSubValue).ToString().CompareTo(comport) == 0)
                            {
                                key.Close();
                                _ComPort = value;
                                return;
                            }
                        }
                        key.Close();
                    }

                    // Reached when the key is missing or no value matches, so the port number is
                    // rejected during parsing.
                    throw new Exception("Unable to validate comport : " + value.ToString());


                }
            }
        }

        /// <summary>
        /// Used by both baud setters. It returns the rate unchanged if it is one of the seven
        /// listed speeds and throws otherwise, so 14400, for example, is rejected.
        /// </summary>
        private static int ValidBaudRate(int baud)
        {
            switch (baud)
            {
                case 2400:
                case 4800:
                case 9600:
                case 19200:
                case 38400:
                case 57600:
                case 115200:
                    return baud;

                default:
                    throw new Exception("Invalid Baud Rate Specified: " + baud.ToString());
            }    
        }

        /// <summary>
        /// The initial value matches the attribute's DefaultValue of 9600. UpdateModel writes it as
        /// the BaudRate registry value before each connect.
        /// </summary>
        private int _ConnectBaudRate=9600;
        [Option('b', "baud", DefaultValue = 9600, Required = false, HelpText = "Baud rate to Connect with before and during download. Only Applicable to Serial Interfaces. Not Applicable if COM Port is not specified.  (2400|4800|9600|19200|38400|57600|115200)")]
        public int ConnectBaudRate
        {
            get
            {
                return _ConnectBaudRate;
            }
            set
            {
                _ConnectBaudRate = ValidBaudRate(value);
            }
        }


        private int _ReconnectBaudRate=9600;
        /// <summary>
        /// UpdateModel stores this rate before the download and writes it into the BaudRate
        /// registry value once the update reports progress step 1, so the reconnect after the
        /// timeout uses it.
        /// </summary>
        [Option('t', "tbaud", DefaultValue = 9600, Required = false, HelpText = "Baud rate to Re-Connect with after download completes. Only Applicable to Serial Interfaces. Not Applicable if COM Port is not specified. (2400|4800|9600|19200|38400|57600|115200)")]
        public int ReconnectBaudRate
        { 
          get
          {
              return _ReconnectBaudRate;
          }
          set
          {
              _ReconnectBaudRate = ValidBaudRate(value);
          }
        }

        private Parity _Parity = Parity.Odd;
        /// <summary>
        /// The getter returns the enum name, such as "Odd" or "None", and that string is what
        /// UpdateModel writes as the Parity registry value.
        /// </summary>
        [Option('p', "parity", DefaultValue = "Odd", Required = false, HelpText = "Parity. Only Applicable to Serial Interfaces. Not Applicable if COM Port is not specified.  (O|Odd|N|None|E|Even|M|Mark|S|Space)")]
        public string ParityString
        {  
            get
            {
                return _Parity.ToString();
            }
            set
            {
                // Only the first character is checked, after upper-casing. So "o", "odd" and "Odd"
                // all select Parity.Odd, as does any other word that starts with O.
                switch (value.ToUpper()[0])
                {
                    case 'O':
                        _Parity = Parity.Odd;
                        break;
                    case 'N':
                        _Parity = Parity.None;
                        break;
                    case 'E':
                        _Parity = Parity.Even;
                        break;
                    case 'M':
                        _Parity = Parity.Mark;
                        break;
                    case 'S':
                        _Parity = Parity.Space;
                        break;
                    default:
                        throw new Exception("Invalid Parity Specification: " + value);

                }

            }
        }

        private int _DataBits = 7;
        [Option('d', "databits", DefaultValue = 7, Required = false, HelpText = "Data Bits. Only Applicable to Serial Interfaces. Not Applicable if COM Port is not specified. (7|8)")]
        public int DataBits
        {
            get
            {
                return _DataBits;
            }
            set
            {
                // Only 7 or 8 pass. The number is later written to the registry as text, for
                // example "8".
                switch (value)
                {
                    case 7:
                    case 8:
                        _DataBits = value;
                        break;
                    default:
                        throw new Exception("Invalid Databits Specified: " + value.ToString());
                }
            }
        }

        private int _StopBits = 1;
        [Option('s', "stopbits", DefaultValue = 1, Required = false, HelpText = "Stop Bits. Only Applicable to Serial Interfaces. Not Applicable if COM Port is not specified. (1|2)")]
        public int StopBits
        {
            get
            {
                return _StopBits;
            }
            set
            {

                // Only 1 or 2 are accepted, and the value is stored in the registry as text, for
                // example "2".
                switch (value)
                {
                    case 1:
                    case 2:
                        _StopBits = value;
                        break;
                    default:
                        throw new Exception("Invalid Stopbits Specified: " + value.ToString());
                }
            }
        }

        private string _ScannerName;
        /// <summary>
        /// Program uses this name to build the registry path it saves, edits and restores, and
        /// UpdateModel opens the OPOS service object with it.
        /// </summary>
        [Option('a', "scanner", Required = true, HelpText = "The OPOS Scanner Name to be used:  SCRS232Scanner, RS232Scanner, USBScanner")]
        public string ScannerName
        {
            get
            {
                return _ScannerName;
            }
            set
            {
                // The name must be an existing subkey under this registry location.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OLEforRetail\ServiceOPOS\Scanner");
                if (key == null)
                    throw new Exception(@"Unable to Open [HKLM\SOFTWARE\OLEforRetail\ServiceOPOS\Scanner] Registry Location.");
                
                // Enumerable.Contains uses exact, case-sensitive string equality, so "usbscanner"
                // fails even when "USBScanner" is registered.
                if (key.GetSubKeyNames().Contains(value))
                {
                    _ScannerName = value;
                }
                else
                {
                    //OPOS SCANNER DEVICE NAMES
                    StringBuilder ex = new StringBuilder();
                    // The exception text lists every registered name. The key is closed before the
                    // throw.
                    ex.AppendFormat("Unable to locate scanner name: {0}\r\n",value);
                    ex.AppendLine("Use one of the following scanner names:");
                    foreach (string name in key.GetSubKeyNames())
                        ex.AppendLine(name);
                    key.Close();

                    throw new Exception(ex.ToString());
                }

                key.Close();
            }
        }


        /// <summary>
        /// Builds a new dictionary on each access instead of caching one.
        /// </summary>
        public Dictionary<string, string> ShortModelNumbers { get { return LoadShortModelNumbers(); } }
        /// <summary>
        /// Maps three-character model codes to display names, and several codes share one name:
        /// 952, 953 and 954 all map to "9500 SS". Add throws on a repeated key, so adding a code
        /// twice would make every access throw.
        /// </summary>
        private static Dictionary<string,string> LoadShortModelNumbers()
        {
            
            //SCANNER SHORT MODEL NAMES
            Dictionary<string,string> shortModels = new Dictionary<string, string>();
            
            shortModels.Add("952", "9500 SS");
            shortModels.Add("953", "9500 SS");
            shortModels.Add("954", "9500 SS");
            shortModels.Add("951", "9500 SO");
            shortModels.Add("955", "9500 SO");

            shortModels.Add("852", "8500 SS");
            shortModels.Add("851", "8500 SO");

            shortModels.Add("M23", "2300 HS");
            shortModels.Add("M22", "2200 VS");

            shortModels.Add("842", "8400 SS");
            shortModels.Add("832", "8300 SS");
            shortModels.Add("841", "8400 SO");
            shortModels.Add("831", "8300 SO");

            shortModels.Add("822", "8200 SS");
            shortModels.Add("821", "8200 SO");

            //8500xt
            shortModels.Add("859", "8500XT SO");
            shortModels.Add("857", "8500XTS SO");
            shortModels.Add("858", "8500XT SS");
            shortModels.Add("855", "8500XT SS");
            shortModels.Add("868", "8500XTS SS");
            shortModels.Add("865", "8500XTS SS");

            //9800
            shortModels.Add("981", "9800i SO");
            shortModels.Add("982", "9800i SS");
            shortModels.Add("984", "9800i SS");

            //9300
            shortModels.Add("931", "9300i SO");
            shortModels.Add("932", "9300i SS");
            shortModels.Add("936", "9300i SS");

            //9400
            shortModels.Add("941", "9400i SO");
            shortModels.Add("942", "9400i SS");
            shortModels.Add("946", "9400i SS");

            return shortModels;
        
        }

        [Option('r', Required = false, HelpText = "Use Short Model Names. ***The short model numbers must be quoted on the command line***")]
        public bool UseShortModelNames  {get;set;}


        [Option('F', "filter", DefaultValue=null, Required = false, HelpText = "Model Number Validation.  Validate the scanners model number before performing firmware/config update. x = scanner model number. The model number entered on the command line is compared to the model number extracted from the scanner. If the model numbers match the firmware/config update will proceed, if this does not match firmware/config update is performed. This option is only used when performing a firmware/config update. If this switch is not present, no comparison is performed and update will proceed. If the -r short model number option is used the command line must have one of the models listed. ***The short model numbers must be quoted on the command line***")]
        public string ModelNumberFilter { get; set; }
        
        /// <summary>
        /// Reads the same registry location that ScannerName checks. Registry key names are
        /// case-insensitive, so SCANNER here matches Scanner there.
        /// </summary>
        public string PrintScannerNames()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("The following Scanner Names are valid:");
            sb.AppendLine();

            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OLEforRetail\ServiceOPOS\SCANNER", false);
                if (key == null)
                {
                    sb.AppendLine(@"Service Objects are not Registered! Missing Registry Key: [HKLM\SOFTWARE\OLEforRetail\ServiceOPOS\SCANNER]");
                }
                else
                {
                    foreach (string name in key.GetSubKeyNames())
                    {
                        sb.AppendLine("\t" + name);
                    }
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                // Any exception is turned into its chain of messages, outer first, so the help
                // text is still produced.
                Exception pex = ex;
                while (pex != null)
                {
                    sb.AppendLine(pex.Message);
                    pex = pex.InnerException;
                }
            }
            return sb.ToString();
        }

        public string PrintShortModelNumbers()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("The following Short Model Name Filters are valid:");
            sb.AppendLine();
            // Iterates the values rather than the keys, so a shared name appears more than once;
            // "9500 SS" is printed three times. Each name is quoted the way it must be typed on
            // the command line.
            foreach (string v in ShortModelNumbers.Values)
            {
                sb.Append("\t");
                sb.AppendLine("\"" + v + "\"");
            }
            sb.AppendLine();

            return sb.ToString();
        }

        /// <summary>
        /// Marked as the library's help option. Main also calls it directly after a parse failure,
        /// a setter exception or -O.
        /// </summary>
        [HelpOption()]
        public string GetUsage()
        {
            HelpText h = new HelpText  
            {
                Copyright = new CopyrightInfo(Assembly.GetEntryAssembly().FullName, System.DateTime.Now.Year),
                AdditionalNewLineAfterOption = true,
                AddDashesToOption = true
            };

            h.AddOptions(this);
            // Adds any parsing errors the parser recorded for this object to the help text.
            HelpText.DefaultParsingErrorsHandler(this, h);
            
            // The list of short model names and the list of scanner names follow the option
            // descriptions.
            return h.ToString() + PrintShortModelNumbers() + PrintScannerNames();
        }

    }
}
