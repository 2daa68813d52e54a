/*
 * Talks to a tag reader over a COM port at 115200 baud. It keeps a local copy of the reader's
 * configuration byte, and each setter flips one flag and resends the whole byte. Incoming text is
 * buffered across DataReceived events and cut into newline-ended packets. Packets that start with
 * six hex digits are wrapped in ReaderDataComplete and raised through TagData.
 */
using System;
using System.IO.Ports; // added 3/30/14

namespace FenteNor.Reader
{
    public delegate void TagRead(object source, ReaderDataComplete e);

    public class Active
    {
        private const int READER_POWER_ON = 0;
        private const int READER_POWER_OFF = 1;
        private const int BEEPER_ON = 0;// changed on Jun 3, 2014
        private const int BEEPER_OFF = 1;
        private const int VERBOSE_MODE = 1;
        private const int DISCRETE_MODE = 0;
        private const int SHORT_RANGE = 0;
        private const int LONG_RANGE = 1;

        /// <summary>
        /// The last Active constructed.
        /// </summary>
        public static Active Instance;

        // Events: to be delegated to the window class of the application
        public event TagRead TagData;
        /// <summary>
        /// This reader's text that has not yet made a whole packet.
        /// </summary>
        string IncomingData;
        /// <summary>
        /// Local mirror of the configuration, never read back from the device: value 1 set means
        /// beeper off, 2 verbose, 8 reader power off, 16 long range.
        /// </summary>
        private int ConfigurationByte;
         // Serial port object used to access the serial port.
        private SerialPort sp = new SerialPort();

        public Active(int PortNumber, char ConfigurationSetting)
        {
            Instance = this;
            SetupReader(PortNumber, ConfigurationSetting);
        }

        public void SetupReader(int PortNumber, char ConfigurationSetting)
        {
            ConfigurationByte = ConfigurationSetting;
            IncomingData = "";

            // set up CharReceive event handler
            sp.DataReceived += new SerialDataReceivedEventHandler(TagDataCharReceived);

            sp.BaudRate = 115200;// changed for 915 on Jun 3, 2014
            sp.PortName = "COM" + PortNumber.ToString();
            sp.Open();
            sp.Write(Convert.ToChar(ConfigurationByte).ToString());
        }

        public Active(int PortNumber)
        {
            //start a new active reader
            Instance = this;
            SetupReader(PortNumber);
        }

        /// <summary>
        /// Unlike the overload above, this sends no configuration, and ConfigurationByte stays 0,
        /// so the first setter call sends a byte with every other flag cleared.
        /// </summary>
        public void SetupReader(int PortNumber)
        {
            IncomingData = "";
            sp.DataReceived += new SerialDataReceivedEventHandler(TagDataCharReceived);

            sp.BaudRate = 115200;
            sp.PortName = "COM" + PortNumber.ToString();
            sp.Open();
        }

        public void SetVerbose(int VerboseMode = VERBOSE_MODE)
        {
            // 253 is 255 minus 2, so the AND clears only the verbose flag; 239, 254 and 247 do the
            // same for the range, beeper and power flags.
            if (VerboseMode == VERBOSE_MODE)
                ConfigurationByte |= 2;
            else
                ConfigurationByte &= 253;
            sp.Write(Convert.ToChar(ConfigurationByte).ToString());
        }

        public int GetVerbose()
        {
            int TempByte;
            // Returns the masked value itself, so the result is 0 or 2, not VERBOSE_MODE.
            TempByte = ConfigurationByte & 2;
            return TempByte; 
        }

        public void SetRange(int Range = LONG_RANGE)
        {
            if (Range == LONG_RANGE)
                ConfigurationByte |= 16;
            else
                ConfigurationByte &= 239;
            sp.Write(Convert.ToChar(ConfigurationByte).ToString());
        }

        public int GetRange()
        {
            int TempByte;
            TempByte = ConfigurationByte & 16;
            return TempByte;
        }

        public void SetBeeperPower(int BeeperState = BEEPER_ON)
        {
            // The flag is inverted: BEEPER_ON clears value 1 and any other argument sets it, so
            // GetBeeperPower returns 0 while the beeper is on.
            if (BeeperState == BEEPER_ON)
                ConfigurationByte &= 254;  //BEEPER ON
            else
                ConfigurationByte |= 1;//BEEPER OFF
            sp.Write(Convert.ToChar(ConfigurationByte).ToString());
        }

        public int GetBeeperPower()
        {
            int TempByte;
            TempByte = ConfigurationByte & 1;
            return TempByte;
        }

        public void SetReaderPower(int ReaderPower = READER_POWER_ON)
        {
            // Inverted like the beeper: READER_POWER_ON clears value 8, so GetReaderPower returns
            // 8 when the power is off.
            if (ReaderPower == READER_POWER_ON)
                ConfigurationByte &= 247;
            else
                ConfigurationByte |= 8;
            sp.Write(Convert.ToChar(ConfigurationByte).ToString());
        }
        
        public int GetReaderPower()
        {
            int TempByte;
            TempByte = ConfigurationByte & 8;
            return TempByte;
        }

        public void TagReadComplete(string ReadTag)
        {
            ReaderDataComplete e = new ReaderDataComplete(ReadTag);
            // Runs on the secondary thread that raised DataReceived, so UI subscribers must
            // marshal; with no subscriber nothing happens.
            TagData?.Invoke(this, e);
        }

        public static bool IsNumeric(string stringToTest)
        {
            try
            {
                // Only checks for hexadecimal digits; signs, whitespace and null all end in the
                // catch and give false.
                Int64.Parse(stringToTest, System.Globalization.NumberStyles.AllowHexSpecifier);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void TagDataCharReceived(object source, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)source;
            IncomingData += sp.ReadExisting();
            
            // IndexOf with start index 2 throws when the buffer is shorter than 2, so short text
            // waits for the next event.
            if (IncomingData.Length < 2)
            {
                return;
            }
            
            string ProcessedData;
            // Starting at 2 skips a newline in the first two characters; -1 for no newline ends
            // the loop.
            int ProcessedPacketDelimiter = IncomingData.IndexOf('\n', 2);
            while (ProcessedPacketDelimiter > 1)
            {
                // The packet keeps its newline: for "004B4B4B", CR, LF, "12" the delimiter is 9,
                // the packet has 10 characters, "004B4B" parses as hex so it is raised, and "12"
                // stays buffered.
                ProcessedData = IncomingData.Substring(0, ProcessedPacketDelimiter + 1);
           
                // if this is a real tag response (e.g. 004B4B4B) the pass it to the TagReadComplete event
                if (ProcessedData.Length >= 6 && IsNumeric(ProcessedData.Substring(0, 6)))
                    TagReadComplete(ProcessedData);

                IncomingData = IncomingData.Substring(ProcessedPacketDelimiter + 1);
                if (IncomingData.Length < 2)
                {
                    ProcessedPacketDelimiter = 0;
                    return;
                }
                else
                    ProcessedPacketDelimiter = IncomingData.IndexOf('\n', 2);
            }
        }
    }
}
