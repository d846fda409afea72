/*
 * Drives a device over one shared serial port with a line-based text protocol. Each command ends
 * in a carriage return, and replies arrive through the DataReceived handler, which splits them on
 * space, comma and CR and passes them to ProtocolPoly. ProtocolPoly updates the shared state and
 * decrements checkRcv. WriteCommand sets checkRcv to 1 and polls with a message-pumping delay
 * until a reply brings it to zero or the step count runs out. PolyConnect must run first: it
 * decrypts a DES data file whose first line gives model, serial and range and whose later lines
 * map wavelength and FWHM to six positions, then probes each COM port for a device that matches.
 * SetWavelength turns a lookup into one GO 6 command, ScanWavelength repeats that on a background
 * thread, and the results are Polymsg codes.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace RalleRia
{
    /// <summary>
    /// Result codes returned by the public methods: zero and positive values are status messages,
    /// negative values are errors. GetStringMsg maps each one back to display text.
    /// </summary>
    enum Polymsg
    {
        MSG_NO_ERROR = 0,           //정상적으로 처리 되었습니다.
        MSG_DEVICE_SEARCHING = 1,   //Poly 를 검색 중에 있습니다.
        MSG_CONNCTION_OK = 2,       //Poly 가 정상적으로 접속 되었습니다.
        MSG_SET_WAVE_OK = 3,        //파장 설정이 완료되었습니다.
        MSG_DEVICE_INIT = 4,        //장치 초기화 중 입니다.
        MSG_DEVICE_BUSY = 5,        //장치가 Busy 상태 입니다.
        MSG_DEVICE_READY = 6,       //장치가 준비 상태 입니다.
        MSG_DEVICE_CLOSE_PORT = 10, //장치의 Com Port 가 닫혀있습니다.

        ERR_DEVICE_NOT_FOUND = -1,  //지정된 장치를 찾지 못했습니다.
        ERR_DEVICE_FILE_NOT_FOUND = -2, //파일을 찾지 못했습니다.
        ERR_DEVICE_FILE_ERROR = -3, //설정 파일이 잘못되었습니다.
        ERR_DEVICE_NOT_READY = -4,  //장치가 준비 상태가 아닙니다.
        ERR_DEVICE = -5,        //장치에 문제가 있습니다.
        ERR_DEVICE_ERROR_MODEL_NO = -6, //장치의 모델넘버가 잘못되었습니다.
        ERR_DEVICE_ERROR_SERIAL_NO = -7, //장치의 시리얼 넘버가 잘못되었습니다.
        ERR_DEVICE_ERROR_WAVE_RANGE = -8,//장치의 파장이 적정 범위가 아닙니다.
        ERR_DEVICE_NOTCONNECTED = -9,   //장치가 연결되어있지 않습니다.

        ERR_COMM_CONN_ERROR = -11,  //장치와 연결중 통신 문제가 발생했습니다.
        ERR_COMM_CONN_LOST = -12,   //장치와 연결이 끊겼습니다.
        ERR_COMM_TIMEOUT = -13,     //통신 중 시간 초과가 발생되었습니다.
        ERR_COMM_ERROR = -14,       //통신 중 문제가 발생했습니다.

        ERR_NOT_FOUND_WAVE = -21,       //적정한 파장을 검색하지 못했습니다.
        /// <summary>
        /// Returned by GetCurrentWavelength when no wavelength has yet passed the data-file lookup.
        /// </summary>
        ERR_SET_WAVE_ERROR = -22,

    }
    /// <summary>
    /// Raw numbers that the device sends in a STA reply. GetDeviceStatus translates them into
    /// Polymsg codes, and any other number is reported as a lost connection.
    /// </summary>
    enum Polysta
    {
        STA_INIT = 0,
        STA_HOMMING = 1,
        STA_RUNNING = 2,
        STA_READY = 3,
        STA_ALARM = 10,
    }

    [Guid("508BCEB9-755C-4521-899D-FE61C540DB8F")]
    public class ClassPoly : CPoly
    {
        #region "Variables"
        /// <summary>
        /// Shared device state: identity strings filled from INFO replies, decrypted data-file
        /// lines, target positions written by FindWave, current positions parsed from GO/POS
        /// replies, and the busy flag.
        /// </summary>
        public struct structPoly
        {
            public bool bSetWaveOK;
            public string AppPath;
            public string ModelName;
            public string FirmwareVersion;
            public string SerialNumber;
            public string WaveRange;
            public double CurrentCWL;
            public double CurrentFWHM;
            public double CurrentSW;
            public double CurrentLW;
            public double targetCWL;
            public double targetFWHM;
            public double targetSW;
            public double targetLW;
            public int targetPosF1;
            public int targetPosF2;
            public int targetPosF3;
            public int targetPosF1W;
            public int targetPosF2W;
            public int targetPosF4W;
            public int PosF1;
            public int PosF2;
            public int PosF3;
            public int PosF1W;
            public int PosF2W;
            public int PosF4W;
            /// <summary>
            /// Decrypted data-file lines. Index 0 holds model, serial and range; FindWave searches
            /// the later lines, starting at index 1.
            /// </summary>
            public string[] waveData;
            /// <summary>
            /// Set by WriteCommand, GoBlankPosition and DeviceReset. Cleared by GO, POS, G, NG and
            /// SETFW replies and by some GetStringMsg codes. SetWavelength, GoBlankPosition and
            /// ScanWavelength refuse to start while it is set.
            /// </summary>
            public bool busy;
        }
        /// <summary>
        /// Number of 1 ms polling steps that WriteCommand waits for a reply. Each step pumps
        /// messages, so the real wait is at least this many milliseconds.
        /// </summary>
        static int COMMAND_TIME_OUT = 3000;

        /// <summary>
        /// Collects received characters until a carriage return completes a reply line.
        /// </summary>
        string strRcvData;
        /// <summary>
        /// Handshake counter: WriteCommand sets it to 1 and ProtocolPoly decrements it for each
        /// recognised reply, so zero means the awaited reply has arrived.
        /// </summary>
        int checkRcv = 0;
        SerialPort sPort = new SerialPort();
        /// <summary>
        /// Fields are split on space, comma and CR, so "INFO 0 X\r" yields "INFO", "0", "X" and a
        /// trailing empty field.
        /// </summary>
        char[] delimiterChars = { ' ', ',', '\r' };
        int CommandPosF1 = 0;
        int CommandPosF2 = 0;
        int CommandPosF3 = 0;
        int CommandPosF1W = 0;
        int CommandPosF2W = 0;
        int CommandPosF4W = 0;
        /// <summary>
        /// Time in milliseconds from the write in WriteCommand to the carriage return that ends the
        /// next reply.
        /// </summary>
        string ElapsedTime;
        Stopwatch Stopwatch1;

        /// <summary>
        /// Identity taken from the data file. PolyConnect requires each INFO string from the device
        /// to start with the matching value, and GetStringMsg quotes these values in mismatch
        /// errors.
        /// </summary>
        string iniModelName = "";
        string iniSerialNumber = "";
        string iniWaveRange = "";
        /// <summary>
        /// True only after an Origin reply whose second field starts with OK. PortOpen and
        /// DeviceReset clear it.
        /// </summary>
        bool bcheckOrg = false;
        string codeName;

        /// <summary>
        /// Receives a Polymsg code. The scan thread raises it after each step, so handlers run off
        /// the UI thread.
        /// </summary>
        public delegate void PolyUiEventHandler(int m);
        public event PolyUiEventHandler EventPolyUiUpdate;




        structPoly poly;
        /// <summary>
        /// Set by ReadDataFile and again once a port answers the version probe. checkEnable
        /// requires it to be true.
        /// </summary>
        bool polyEnabled = false;
        /// <summary>
        /// Decrypts each data-file line when the file is read.
        /// </summary>
        WATCrypt m_crypt = new WATCrypt("KEY8CHAR");

        /// <summary>
        /// Field positions inside one colon-separated entry of a data-file line. For example,
        /// "40:1:2:3:4:5:6" gives FWHM 40 and positions 1 through 6 in GO 6 order.
        /// </summary>
        private const short Index_fwhm = 0;
        private const short Index_f1 = 1;
        private const short Index_f2 = 2;
        private const short Index_f3 = 3;
        private const short Index_f1w = 4;
        private const short Index_f2w = 5;
        private const short Index_f4w = 6;

        /// <summary>
        /// Parameters of the current scan, copied in by ScanWavelength. ScanDelay is held in
        /// milliseconds.
        /// </summary>
        private double ScanStart, ScanEnd, ScanFwhm, ScanStep, ScanDelay;
        private System.Threading.Thread ScanWaveThread;
        /// <summary>
        /// TaskScanWave checks this flag before each step, so clearing it stops a running scan. It
        /// is also cleared when a step or the lookup pass fails.
        /// </summary>
        public bool bScanWaveEnable = false;

        /// <summary>
        /// Last raw number received in a STA reply.
        /// </summary>
        int polyDeviceStatus = 0;
        bool polyDllStatus = false;

        /// <summary>
        /// Wavelength and FWHM of the last failed lookup or move, quoted by GetStringMsg for
        /// ERR_NOT_FOUND_WAVE.
        /// </summary>
        double ErrorWave, ErrorFwhm;
        /// <summary>
        /// Step count of the scan. wavelist holds waveCnt + 1 points because both ends are
        /// included.
        /// </summary>
        int waveCnt;
        double[] wavelist;

        /// <summary>
        /// True from ScanWavelength's thread start until TaskScanWave ends. While it is true, a
        /// second scan is refused.
        /// </summary>
        public bool ScanRunning = false;
        #endregion

        /// <summary>
        /// Leaves the port closed and the identity empty, so device commands fail with a
        /// not-connected or not-ready code until PolyConnect succeeds.
        /// </summary>
        public ClassPoly()
        {
            Stopwatch1 = new Stopwatch();

            poly.ModelName = "";
            poly.SerialNumber = "";
            poly.WaveRange = "";
            poly.bSetWaveOK = false;
            poly.busy = false;

        }


        #region "CPoly_Interface"

        /// <summary>
        /// ClosePort returns MSG_DEVICE_CLOSE_PORT whether or not a port was open.
        /// </summary>
        public int Disconnect()
        {
            return ClosePort();
        }

        /// <summary>
        /// Reads the data file, then tries each COM port name in turn. A port counts as the device
        /// only if the "?" probe returns the expected name prefix; after that, INFO 0 to 2 must
        /// start with the file's model, serial and range. The method returns at the first port that
        /// passes the probe, whether or not the checks after it succeed.
        /// </summary>
        public int PolyConnect(string path)
        {
            // A missing file returns before any port is opened.
            if (!(File.Exists(path)))
                return (int)Polymsg.ERR_DEVICE_FILE_NOT_FOUND;

            poly.AppPath = path;

            // Any exception in this block, whether from reading or decrypting the file, from a
            // first line with fewer than three fields, or from the port loop, is reported as
            // ERR_DEVICE_FILE_ERROR.
            try
            {
                ReadDataFile(poly.AppPath);
                // A first line "M S R" gives "M", "S" and "R" as the expected model, serial and
                // range.
                iniModelName = poly.waveData[0].Split(delimiterChars)[0];
                iniSerialNumber = poly.waveData[0].Split(delimiterChars)[1];
                iniWaveRange = poly.waveData[0].Split(delimiterChars)[2];
                foreach (string s in SerialPort.GetPortNames())
                {
                    int res = PortOpen(s);
                    if (res == (int)Polymsg.MSG_NO_ERROR)
                    {
                        // Cleared before each probe so that a reply from an earlier port cannot
                        // satisfy the prefix test.
                        codeName = "";
                        res = GetVersion();
                        if (res == (int)Polymsg.MSG_NO_ERROR && codeName.StartsWith("BrareLix_POLY_VER"))
                        {
                            polyEnabled = true;
                            // Second field of the version reply; a reply "NAME 1.2" yields "1.2".
                            poly.FirmwareVersion = codeName.Split(delimiterChars)[1];
                            // A failed INFO query closes the port and ends the whole search with
                            // ERR_COMM_ERROR; the remaining ports are not tried.
                            for (int i = 0; i < 3; i++)
                            {
                                res = GetDeviceInfo(i);
                                if (res != (int)Polymsg.MSG_NO_ERROR)
                                {
                                    ClosePort();
                                    return (int)Polymsg.ERR_COMM_ERROR;     //통신 문제 발생
                                }
                            }
                            // Prefix match, so a device model "ABC-1" passes when the file says
                            // "ABC".
                            if (poly.ModelName.StartsWith(iniModelName) == false)
                            {
                                ClosePort();
                                return (int)Polymsg.ERR_DEVICE_ERROR_MODEL_NO;
                            }
                            if (poly.SerialNumber.StartsWith(iniSerialNumber) == false)
                            {
                                ClosePort();
                                return (int)Polymsg.ERR_DEVICE_ERROR_SERIAL_NO;
                            }
                            if (poly.WaveRange.StartsWith(iniWaveRange) == false)
                            {
                                ClosePort();
                                return (int)Polymsg.ERR_DEVICE_ERROR_WAVE_RANGE;
                            }
                            return (int)Polymsg.MSG_NO_ERROR;
                        }
                        else
                        {
                            // Closes this port before the shared SerialPort is configured for the
                            // next name.
                            ClosePort();
                        }
                    }
                }
            }
            catch
            {
                return (int)Polymsg.ERR_DEVICE_FILE_ERROR;  //설정 파일 오류
            }
            return (int)Polymsg.ERR_DEVICE_NOT_FOUND;   //장치를 찾지 못함

        }

        /// <summary>
        /// Sends "STA ?" and maps the stored number: 0 or 1 to MSG_DEVICE_INIT, 2 to
        /// MSG_DEVICE_BUSY, 3 to MSG_DEVICE_READY, 10 to ERR_DEVICE, and anything else to
        /// ERR_COMM_CONN_LOST. It needs only an open port, not polyEnabled.
        /// </summary>
        public int GetDeviceStatus()
        {
            if (sPort.IsOpen)
            {
                int res = WriteCommand("STA ?", COMMAND_TIME_OUT);
                if (res == (int)Polymsg.MSG_NO_ERROR)
                {
                    switch (polyDeviceStatus)
                    {
                        case (int)Polysta.STA_INIT:
                        case (int)Polysta.STA_HOMMING:
                            return (int)Polymsg.MSG_DEVICE_INIT;
                        case (int)Polysta.STA_RUNNING:
                            return (int)Polymsg.MSG_DEVICE_BUSY;
                        case (int)Polysta.STA_READY:
                            return (int)Polymsg.MSG_DEVICE_READY;
                        case (int)Polysta.STA_ALARM:
                            return (int)Polymsg.ERR_DEVICE;
                        default:
                            return (int)Polymsg.ERR_COMM_CONN_LOST;
                    }
                }
                else
                {
                    return res;
                }
            }
            return (int)Polymsg.ERR_DEVICE_NOTCONNECTED;

        }
        public bool GetDeviceEnabled()
        {
            return (polyEnabled && sPort.IsOpen);
        }

        public string GetComPortNumber()
        {
            if (polyEnabled && sPort.IsOpen)
            {
                return sPort.PortName;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the INFO strings cached at connect time without sending a command.
        /// </summary>
        public int GetInforData(ref string model, ref string serial, ref string range)
        {
            if (sPort.IsOpen == false)
                return (int)Polymsg.ERR_DEVICE_NOTCONNECTED;
            int res=checkEnable();
            if (res == (int)Polymsg.MSG_NO_ERROR)
            {
                model = poly.ModelName;
                serial = poly.SerialNumber;
                range = poly.WaveRange;
                return (int)Polymsg.MSG_NO_ERROR;
            }
            else
                return res;
        }

        /// <summary>
        /// Normalises separators before parsing: spaces are removed, commas become dots, and only
        /// the last dot is kept as the decimal point. "1.234,5" becomes "1.234.5", splits into "1",
        /// "234", "5", and is parsed as 1234.5.
        /// </summary>
        private double convertText2Double(string input)
        {
            String temp = input.Trim().Replace(" ", "").Replace(",", ".");
            String[] b = temp.Split('.');
            if (b.Count() > 1)
            {
                temp = String.Join("", b.Take(b.Count() - 1).ToArray());
                temp = String.Format("{0}.{1}", temp, b.Last());
            }
            return Double.Parse(temp , CultureInfo.InvariantCulture);

        }
        public int SetWavelength(string CW, string FWHM)
        {
            if (sPort.IsOpen == false)
                return (int)Polymsg.ERR_DEVICE_NOTCONNECTED;
            
            if (poly.busy)
                return (int)Polymsg.MSG_DEVICE_BUSY;
          
            // Parsed with the invariant culture. A string that does not convert throws to the
            // caller, because nothing here catches it.
            poly.targetCWL = Convert.ToDouble(CW, CultureInfo.InvariantCulture);
            poly.targetFWHM = Convert.ToDouble(FWHM, CultureInfo.InvariantCulture);
            return SetWave(poly.targetCWL, poly.targetFWHM);
        }
        /// <summary>
        /// Numeric overload, called by the scan thread with the same port and busy checks.
        /// </summary>
        public int SetWavelength(double CW, double FWHM)
        {
            if (sPort.IsOpen == false)
                return (int)Polymsg.ERR_DEVICE_NOTCONNECTED;

            if (poly.busy)
                return (int)Polymsg.MSG_DEVICE_BUSY;

            poly.targetCWL = CW;
            poly.targetFWHM = FWHM;
            return SetWave(poly.targetCWL, poly.targetFWHM);
        }

        /// <summary>
        /// Reports the last wavelength accepted by SetWave, not a value read from the device. SW
        /// and LW are CWL minus and plus half the FWHM, so CWL 550 and FWHM 40 give 530.0 and
        /// 570.0.
        /// </summary>
        public int GetCurrentWavelength(ref string sw, ref string cw, ref string lw, ref string fwhm)
        {
            if (sPort.IsOpen == false)
                return (int)Polymsg.ERR_DEVICE_NOTCONNECTED;

            if (poly.bSetWaveOK)
            {
                cw = poly.CurrentCWL.ToString("0.0");
                fwhm = poly.CurrentFWHM.ToString("0");
                sw = (poly.CurrentCWL - (poly.CurrentFWHM / 2)).ToString("0.0");
                lw = (poly.CurrentCWL + (poly.CurrentFWHM / 2)).ToString("0.0");
                return (int)Polymsg.MSG_NO_ERROR;
            }
            return (int)Polymsg.ERR_SET_WAVE_ERROR;
        }

        /// <summary>
        /// Moves all six axes to fixed positions in one GO 6 command. The busy flag set here is
        /// cleared when the GO reply arrives.
        /// </summary>
        public int GoBlankPosition()
        {
            if (sPort.IsOpen == false)
                return (int)Polymsg.ERR_DEVICE_NOTCONNECTED;

            if (poly.busy)
                return (int)Polymsg.MSG_DEVICE_BUSY;

            poly.busy = true;

            return GoPosAll(0,0,0,9,9,4);
        }

        /// <summary>
        /// Checks every scan point against the data file synchronously before starting the thread,
        /// so a scan starts only if all points are found. The delay is given in seconds; 0.5 is
        /// stored as 500 ms.
        /// </summary>
        public int ScanWavelength(double start, double end, int fwhm, double step,double delay)
        {
            if (sPort.IsOpen == false)
                return (int)Polymsg.ERR_DEVICE_NOTCONNECTED;
            if (ScanRunning)
                return (int)Polymsg.MSG_DEVICE_BUSY;
            int res = checkEnable();
            if (res == (int)Polymsg.MSG_NO_ERROR)
            {
                if (poly.busy)
                    return (int)Polymsg.MSG_DEVICE_BUSY;

                ScanStart = start;
                ScanEnd = end;
                ScanFwhm = fwhm;
                ScanStep = step;
                ScanDelay = delay * 1000;

                res= TaskScanFindwave();
                if (res == (int)Polymsg.MSG_NO_ERROR)
                {
                    bScanWaveEnable = true;
                    ScanRunning = true;
                    // The step loop runs on a new thread, and ScanWavelength returns as soon as
                    // that thread is started.
                    ScanWaveThread = new System.Threading.Thread(TaskScanWave);
                    ScanWaveThread.Start();
                    return (int)Polymsg.MSG_NO_ERROR;
                }
                else 
                    return res;
            }
            else
            {
                return res;
            }
        }
        /// <summary>
        /// Writes RST* directly, bypassing the checkRcv handshake, waits one second and reports
        /// MSG_DEVICE_INIT. busy stays set until a later reply or a GetStringMsg call clears it.
        /// </summary>
        public int DeviceReset()
        {
            int res = checkEnable();
            if (res == (int)Polymsg.MSG_NO_ERROR)
            {
                bcheckOrg = false;
                poly.busy = true;
                sPort.Write("RST*\r");
                Delay_ms(1000);
                return (int)Polymsg.MSG_DEVICE_INIT;
            }
            else
                return res;
        }
        #endregion

        #region "Functions_private"

        /// <summary>
        /// Requires both that the data file or probe has enabled the device and that the port is
        /// open, checked in that order.
        /// </summary>
        internal int checkEnable()
        {
            if (polyEnabled == false)
                return (int)Polymsg.ERR_DEVICE_NOT_READY;
            if (sPort.IsOpen == false)
                return (int)Polymsg.ERR_DEVICE_NOTCONNECTED;

            return (int)Polymsg.MSG_NO_ERROR;
        }


        /// <summary>
        /// Builds wavelist from ScanStart towards ScanEnd in either direction, rounding each point
        /// to 0.1 so it can match data-file keys exactly. For example, start 500, end 510 and step
        /// 2.5 give waveCnt 4 and the points 500, 502.5, 505, 507.5 and 510. The count is
        /// truncated, so a span of 10 with step 3 stops at 509.
        /// </summary>
        private int TaskScanFindwave()
        {
            //파장 배열 생성
            if (ScanEnd > ScanStart)
                waveCnt = (int)Math.Round((ScanEnd - ScanStart) / ScanStep, 6);
            else
                waveCnt = (int)Math.Round((ScanStart - ScanEnd) / ScanStep, 6);
            wavelist = new double[waveCnt + 1];

            for (int i = 0; i <= waveCnt; i++)
            {
                double tmp;
                if (ScanEnd > ScanStart)
                    tmp = Math.Round(ScanStart + (i * ScanStep),1);
                else
                    tmp = Math.Round(ScanStart - (i * ScanStep),1);

                // The first point not found records itself for the error message and aborts before
                // any move is made.
                int res = FindWave(tmp, ScanFwhm);
                if (res==(int)Polymsg.MSG_NO_ERROR)
                {
                    wavelist[i] = tmp;
                }
                else
                {
                    ErrorWave = tmp;
                    ErrorFwhm = ScanFwhm;
                    bScanWaveEnable = false;
                    return res;
                }
                    
            }
            return (int)Polymsg.MSG_NO_ERROR;

        }
        /// <summary>
        /// Thread body: sets each point in order, reports each result through the event, and stops
        /// after the first failure or when bScanWaveEnable is cleared. It waits ScanDelay after
        /// every step, including the last.
        /// </summary>
        internal void TaskScanWave()
        {
            ScanRunning = true;

            for (int i = 0; i <= waveCnt; i++)
            {
                if (bScanWaveEnable == false)
                    break;                
                // Any code other than MSG_NO_ERROR, including MSG_DEVICE_BUSY, is reported and
                // ends the scan.
                int res = SetWavelength(wavelist[i], ScanFwhm);
                // Copied to a local so that a handler removed from another thread cannot become
                // null between the check and the call.
                PolyUiEventHandler handler = EventPolyUiUpdate;
                if (res == (int)Polymsg.MSG_NO_ERROR)
                {
                    if (handler != null)
                        handler((int)Polymsg.MSG_SET_WAVE_OK);
                }
                else
                {
                    if (handler != null)
                        handler(res);
                    bScanWaveEnable = false;
                }
                Delay_ms((int)ScanDelay);
            }


            ScanRunning = false;
        }

        /// <summary>
        /// Searches the lines after index 0 for one whose first comma field equals cwl exactly,
        /// then looks for an entry in that line whose first colon field equals fwhm. For example,
        /// line "550,40:1:2:3:4:5:6" with cwl 550 and fwhm 40 gives positions 1 to 6. If the line
        /// matches on wavelength but has no matching FWHM, the search continues with later lines.
        /// </summary>
        private int FindWave(double cwl, double fwhm)
        {
            try
            {
                for (int indexw = 1; indexw < poly.waveData.Length; indexw++)
                {
                    // Exact double equality, so 550.0 matches "550" but 550.05 does not.
                    if (Convert.ToDouble((poly.waveData[indexw].Split(',')[0]),
                        CultureInfo.InvariantCulture) == cwl)
                    {
                        foreach (string item in poly.waveData[indexw].Split(','))
                        {
                            if( Convert.ToDouble(item.Split(':')[Index_fwhm], CultureInfo.InvariantCulture) ==fwhm)
                            {
                                try
                                {
                                    // Convert.ToInt16 limits each position to -32768..32767. A
                                    // missing or bad field returns ERR_NOT_FOUND_WAVE, not a file
                                    // error.
                                    poly.targetPosF1 = Convert.ToInt16(item.Split(':')[Index_f1]);
                                    poly.targetPosF2 = Convert.ToInt16(item.Split(':')[Index_f2]);
                                    poly.targetPosF3 = Convert.ToInt16(item.Split(':')[Index_f3]);
                                    poly.targetPosF1W = Convert.ToInt16(item.Split(':')[Index_f1w]);
                                    poly.targetPosF2W = Convert.ToInt16(item.Split(':')[Index_f2w]);
                                    poly.targetPosF4W = Convert.ToInt16(item.Split(':')[Index_f4w]);
                                    return (int)Polymsg.MSG_NO_ERROR;
                                }
                                catch
                                {
                                    return (int)Polymsg.ERR_NOT_FOUND_WAVE;
                                }
                            }
                        }
                    }
                }
                return (int)Polymsg.ERR_NOT_FOUND_WAVE;
            }
            catch
            {
                // Reached when a key does not parse or when no file has been read and waveData is
                // null.
                return (int)Polymsg.ERR_DEVICE_FILE_ERROR;
            }
        }

        /// <summary>
        /// After a successful lookup, sets bSetWaveOK and records cwl and fwhm as current before
        /// sending the move. GetCurrentWavelength therefore reports the new value even if GO 6 then
        /// fails. On every failure the request is stored for GetStringMsg.
        /// </summary>
        private int SetWave(double cwl, double fwhm)  
        {
            int res = FindWave(cwl, fwhm);
            if (res == (int)Polymsg.MSG_NO_ERROR)
            {
                poly.bSetWaveOK = true;
                poly.CurrentCWL = cwl;
                poly.CurrentFWHM = fwhm;
                poly.CurrentSW = poly.targetSW;
                poly.CurrentLW = poly.targetLW;
                res = GoPosAll(poly.targetPosF1, poly.targetPosF2, poly.targetPosF3, poly.targetPosF1W, poly.targetPosF2W, poly.targetPosF4W);
                if (res == (int)Polymsg.MSG_NO_ERROR)
                {
                    return (int)Polymsg.MSG_NO_ERROR;
                }
                else
                {
                    ErrorFwhm = fwhm;
                    ErrorWave = cwl;
                    return res;
                }

            }
            else
            {
                ErrorFwhm = fwhm;
                ErrorWave = cwl;
                return res;
            }
        }

        /// <summary>
        /// Closes and disposes only an open port. polyEnabled is left as it is.
        /// </summary>
        private int ClosePort()
        {
            if (sPort.IsOpen)
            {
                sPort.Close();
                sPort.Dispose();
            }

            return (int)Polymsg.MSG_DEVICE_CLOSE_PORT;
        }

        /// <summary>
        /// Configures the shared port for 38400 baud, 8 data bits, no parity, one stop bit and 500
        /// ms timeouts, then opens it.
        /// </summary>
        private int PortOpen(string portName)
        {
            try
            {
                checkRcv = 0;
                bcheckOrg = false;

                sPort.PortName = portName;
                sPort.BaudRate = 38400;
                sPort.DataBits = 8;
                sPort.Parity = Parity.None;
                sPort.StopBits = StopBits.One;
                sPort.ReadTimeout = 500;
                sPort.WriteTimeout = 500;
                // Removing the handler before adding it keeps a single subscription when the same
                // object is reopened for several port names.
                sPort.DataReceived -= new SerialDataReceivedEventHandler(sPort_DataReceived);
                sPort.DataReceived += new SerialDataReceivedEventHandler(sPort_DataReceived);
                sPort.Open();

                if (sPort.IsOpen)
                {
                    return (int)Polymsg.MSG_NO_ERROR;
                }
                else
                {
                    return (int)Polymsg.ERR_COMM_CONN_ERROR;
                }
            }
            catch
            {
                return (int)Polymsg.ERR_COMM_CONN_ERROR;
            }
        }
        /// <summary>
        /// Decrypts every line into waveData and takes model, serial and range from the first line.
        /// An empty file returns ERR_DEVICE_FILE_ERROR. A line that is not Base64 or does not
        /// decrypt throws to the caller.
        /// </summary>
        private int ReadDataFile(string path)
        {
            string[] All_strings = System.IO.File.ReadAllLines(path);

            if (All_strings.Length != 0)
            {

                poly.waveData = new string[All_strings.Length];

                for (int i = 0; i < All_strings.Length; i++)
                {
                    poly.waveData[i] = m_crypt.Decrypt(All_strings[i]);

                }

                iniModelName = poly.waveData[0].Split(delimiterChars)[0];
                iniSerialNumber = poly.waveData[0].Split(delimiterChars)[1];
                iniWaveRange = poly.waveData[0].Split(delimiterChars)[2];

                // Enabled as soon as the file is read, before any device has answered.
                polyEnabled = true;
                return (int)Polymsg.MSG_NO_ERROR;
            }
            else
            {
                return (int)Polymsg.ERR_DEVICE_FILE_ERROR;
            }

        }
        /// <summary>
        /// Runs on a serial worker thread. Each byte becomes one character; at each carriage return
        /// the stopwatch stops and the whole line, including the CR, goes to ProtocolPoly. Bytes
        /// after the last CR wait for the next event.
        /// </summary>
        private void sPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int reads = sPort.BytesToRead;

            if (reads > 0)
            {
                byte[] rBuffer = new byte[reads];

                sPort.Read(rBuffer, 0, reads);

                for (int i = 0; i < reads; i++)
                {
                    char a = Convert.ToChar(rBuffer[i]);
                    strRcvData = strRcvData + a;
                    if (a == '\r')
                    {
                        Stopwatch1.Stop();
                        ElapsedTime = Stopwatch1.ElapsedMilliseconds.ToString();
                        ProtocolPoly(strRcvData);
                        strRcvData = "";
                    }
                }
            }
        }
        /// <summary>
        /// Spins until DateTime.Now passes the target and calls Application.DoEvents on each pass.
        /// Clock resolution means Delay_ms(1) can take longer than one millisecond.
        /// </summary>
        private void Delay_ms(int MS)
        {
            DateTime ThisMoment = DateTime.Now;
            TimeSpan duration = new TimeSpan(0, 0, 0, 0, MS);
            DateTime AfterWards = ThisMoment.Add(duration);

            // recalculates the current time until the duration has passed.
            while (AfterWards >= ThisMoment)
            {
                System.Windows.Forms.Application.DoEvents();
                ThisMoment = DateTime.Now;
            }
        }
        
        /// <summary>
        /// Polls up to tout times with Delay_ms(1) until ProtocolPoly brings checkRcv to zero, so
        /// with tout 3000 it waits at least three seconds before ERR_COMM_TIMEOUT. A write
        /// exception returns ERR_COMM_ERROR. busy stays set unless the reply is one that
        /// ProtocolPoly treats as a move completion.
        /// </summary>
        private int WriteCommand(string data, int tout)
        {            
            try
            {
                if (sPort.IsOpen)
                {
                    poly.busy = true;
                    // Set before the write, so a fast reply cannot decrement the counter before it
                    // is armed.
                    checkRcv = 1;
                    sPort.Write(data + "\r");

                    Stopwatch1.Reset();
                    Stopwatch1.Start();

                    for (int i = 0; i < tout; i++)
                    {
                        Delay_ms(1);
                        if (checkRcv == 0)
                            return (int)Polymsg.MSG_NO_ERROR;
                    }
                    return (int)Polymsg.ERR_COMM_TIMEOUT;
                }
                else
                {
                    checkRcv = 0;
                    return (int)Polymsg.ERR_DEVICE_NOT_READY;
                }
            }
            catch
            {
                return (int)Polymsg.ERR_COMM_ERROR;
            }
        }

        /// <summary>
        /// ProtocolPoly stores a reply with the expected name prefix in codeName. The wait is 300
        /// polling steps.
        /// </summary>
        private int GetVersion()
        {
            try
            {
                if (sPort.IsOpen)
                {
                    return WriteCommand("?", 300);
                }
                else
                {
                    return (int)Polymsg.ERR_DEVICE_NOT_READY;
                }
            }
            catch
            {
                return (int)Polymsg.ERR_COMM_ERROR;
            }
        }
        /// <summary>
        /// INFO 0, 1 and 2 fill ModelName, SerialNumber and WaveRange in turn.
        /// </summary>
        private int GetDeviceInfo(int num)
        {
            try
            {
                if (sPort.IsOpen)
                {
                    return WriteCommand("INFO " + num.ToString(), 500);
                }
                else
                {
                    return (int)Polymsg.ERR_DEVICE_NOT_READY;
                }
            }
            catch
            {
                return (int)Polymsg.ERR_COMM_ERROR;
            }
        }

        private int GoPos(int cs, int pos)
        {
            if (sPort.IsOpen)
            {
                string tmp = "GO " + cs.ToString() + " " + pos.ToString();
                return WriteCommand(tmp, COMMAND_TIME_OUT);
            }
            return 1;
        }
        /// <summary>
        /// Sends "GO 123 f1,f2,f3", which moves only the first three axes.
        /// </summary>
        private int GoPos123(int f1, int f2, int f3)
        {
            if (sPort.IsOpen)
            {
                CommandPosF1 = f1;
                CommandPosF2 = f2;
                CommandPosF3 = f3;
                string tmp = "GO 123 " + f1.ToString() + "," + f2.ToString() + "," + f3.ToString();
                return WriteCommand(tmp, COMMAND_TIME_OUT);
            }
            return 1;
        }
        private int GoPos123(string f1, string f2, string f3)
        {
            if (sPort.IsOpen)
            {
                CommandPosF1 = Convert.ToInt16(f1);
                CommandPosF2 = Convert.ToInt16(f2);
                CommandPosF3 = Convert.ToInt16(f3);

                string tmp = "GO 123 " + f1 + "," + f2 + "," + f3;
                return WriteCommand(tmp, COMMAND_TIME_OUT);
            }
            return 1;
        }

        /// <summary>
        /// Expects six fields separated by spaces or commas, such as "1,2,3,4,5,6", and sends the
        /// string unchanged after "GO 6 ".
        /// </summary>
        private int GoPosAll(string st)
        {
            if (sPort.IsOpen)
            {
                string[] s = st.Split(delimiterChars);
                CommandPosF1 = Convert.ToInt16(s[0]);
                CommandPosF2 = Convert.ToInt16(s[1]);
                CommandPosF3 = Convert.ToInt16(s[2]);
                CommandPosF1W = Convert.ToInt16(s[3]);
                CommandPosF2W = Convert.ToInt16(s[4]);
                CommandPosF4W = Convert.ToInt16(s[5]);

                string tmp = "GO 6 " + st;
                return WriteCommand(tmp, COMMAND_TIME_OUT);
            }
            return 1;
        }

        private int GoPosAll(string f1, string f2, string f3, string f1w, string f2w, string f4w)
        {
            if (sPort.IsOpen)
            {
                string tmp = "GO 6 " + f1 + "," + f2 + "," + f3 + "," + f1w + "," + f2w + "," + f4w;
                return WriteCommand(tmp, COMMAND_TIME_OUT);
            }
            return 1;
        }
        /// <summary>
        /// This is the GO 6 variant that checks checkEnable; the others check only the open port.
        /// Positions 1 to 6 send "GO 6 1,2,3,4,5,6".
        /// </summary>
        private int GoPosAll(int f1, int f2, int f3, int f1w, int f2w, int f4w)
        {
            int res = checkEnable();
            if (res == (int)Polymsg.MSG_NO_ERROR)
            {
                string tmp = "GO 6 " + f1.ToString() + "," + f2.ToString() + "," + f3.ToString() + "," + f1w.ToString() + "," + f2w.ToString() + "," + f4w.ToString();
                return WriteCommand(tmp, COMMAND_TIME_OUT);
            }
            else
                return res;
                
        }

        private int Backlash(int en)
        {

            int res = checkEnable();
            if (res == (int)Polymsg.MSG_NO_ERROR)
            {
                string tmp = "BKEN " + en.ToString();
                return WriteCommand(tmp, 300);
            }
            else
                return res;
        }

        /// <summary>
        /// Writes directly without the checkRcv handshake, so it returns before the device answers.
        /// </summary>
        private int GoHome(string pos)
        {
            int res = checkEnable();
            if (res == (int)Polymsg.MSG_NO_ERROR)
            {
                string temp = "HOME " + pos + "\r";
                sPort.Write(temp);
                return (int)Polymsg.MSG_NO_ERROR;
            }
            else
                return res;
        }

        private int SetWheelPosF1(string pos)
        {
            string tmp = "SETFW1 " + pos;
            return WriteCommand(tmp, COMMAND_TIME_OUT);
        }
        private int SetWheelPosF2(string pos)
        {
            string tmp = "SETFW2 " + pos;
            return WriteCommand(tmp, COMMAND_TIME_OUT);
        }
        private int SetWheelPosF4(string pos)
        {
            string tmp = "SETFW4 " + pos;
            return WriteCommand(tmp, COMMAND_TIME_OUT);
        }

        private int WriteData(string data)
        {
            if (sPort.IsOpen)
            {
                sPort.Write(data + "\r");
            }

            return (int)Polymsg.MSG_NO_ERROR;
        }

        /// <summary>
        /// Dispatches one reply line by its first field, testing prefixes in order, so any reply
        /// starting with G other than GO reaches the generic G branch. Each recognised reply
        /// decrements checkRcv to release the waiting WriteCommand. An unrecognised line leaves the
        /// counter set, and the command times out.
        /// </summary>
        private void ProtocolPoly(string tmp)
        {
            string[] resData = tmp.Split(delimiterChars);

            if (resData[0].StartsWith("GO") | resData[0].StartsWith("POS"))
            {
                // The second field selects the axis: 0 to 5 update one position from field 2, 6
                // updates all six from fields 2 to 7, and 123 updates the first three. "GO 6
                // 1,2,3,4,5,6\r" sets PosF1 to PosF4W to 1 to 6. Any other index still clears busy
                // but does not decrement checkRcv.
                switch (Convert.ToInt16(resData[1]))
                {
                    case 0:
                        poly.PosF1 = Convert.ToInt32(resData[2]);
                        checkRcv--;
                        break;
                    case 1:
                        poly.PosF2 = Convert.ToInt32(resData[2]);
                        checkRcv--;
                        break;
                    case 2:
                        poly.PosF3 = Convert.ToInt32(resData[2]);
                        checkRcv--;
                        break;
                    case 3:
                        poly.PosF1W = Convert.ToInt32(resData[2]);
                        checkRcv--;
                        break;
                    case 4:
                        poly.PosF2W = Convert.ToInt32(resData[2]);
                        checkRcv--;
                        break;
                    case 5:
                        poly.PosF4W = Convert.ToInt32(resData[2]);
                        checkRcv--;
                        break;
                    case 6:
                        poly.PosF1 = Convert.ToInt32(resData[2]);
                        poly.PosF2 = Convert.ToInt32(resData[3]);
                        poly.PosF3 = Convert.ToInt32(resData[4]);
                        
                        poly.PosF1W = Convert.ToInt32(resData[5]);
                        poly.PosF2W = Convert.ToInt32(resData[6]);
                        poly.PosF4W = Convert.ToInt32(resData[7]);
                        checkRcv--;
                        break;
                    case 123:
                        poly.PosF1 = Convert.ToInt32(resData[2]);
                        poly.PosF2 = Convert.ToInt32(resData[3]);
                        poly.PosF3 = Convert.ToInt32(resData[4]);
                        checkRcv--;
                        break;
                }
                poly.busy = false;
            }
            else if (resData[0].StartsWith("BrareLix_POLY"))
            {
                // The whole line, CR included, is kept; PolyConnect later reads field 1 of it.
                codeName = tmp;
                checkRcv--;
            }
            else if (resData[0].StartsWith("INFO"))
            {
                // The value comes from field 2, so a value containing a space or comma is cut at
                // the first one.
                switch (Convert.ToInt16(resData[1]))
                {
                    case 0:
                        poly.ModelName = resData[2];
                        break;
                    case 1:
                        poly.SerialNumber = resData[2];
                        break;
                    case 2:
                        poly.WaveRange = resData[2];
                        break;
                }
                checkRcv--;
            }
            else if (resData[0].StartsWith("STA"))
            {
                polyDeviceStatus = Convert.ToInt16(resData[1]);
                checkRcv--;
            }
            else if (resData[0].StartsWith("PARM"))
            {
                checkRcv--;
            }
            else if (resData[0].StartsWith("OFFSET"))
            {
                checkRcv--;
            }
            else if (resData[0].StartsWith("G"))
            {
                poly.busy = false;
                checkRcv--;
            }
            else if (resData[0].StartsWith("NG"))
            {
                poly.busy = false;
                checkRcv--;
            }
            else if (resData[0].StartsWith("BKEN"))
            {
                checkRcv--;
            }
            else if (resData[0].StartsWith("SETFW1"))
            {
                poly.PosF1W = Convert.ToInt16(resData[1]);
                poly.busy = false;
                checkRcv--;
            }
             else if (resData[0].StartsWith("SETFW2"))
             {
                 poly.PosF2W = Convert.ToInt16(resData[1]);
                 poly.busy = false;
                 checkRcv--;
             }
                else if (resData[0].StartsWith("SETFW4"))
                {
                    poly.PosF4W = Convert.ToInt16(resData[1]);
                    poly.busy = false;
                    checkRcv--;
            }
            else if (resData[0].StartsWith("INFO"))
            {
                checkRcv--;
            }
            else if (resData[0].EndsWith("Origin"))
            {
                checkRcv--;
                if (resData[1].StartsWith("OK"))
                {
                    bcheckOrg = true;
                }
            }
        }

        /// <summary>
        /// Maps a code to display text and, as a side effect, sets or clears poly.busy for the
        /// status codes. Calling it therefore changes whether a new move is accepted.
        /// ERR_COMM_ERROR and ERR_COMM_TIMEOUT return an empty string, and unknown codes return a
        /// fixed fallback.
        /// </summary>
        public string GetStringMsg(int code)
        {
            string m = "";
            switch ((Polymsg)code)
            {
                case Polymsg.MSG_NO_ERROR:
                    m = "No error.";
                    poly.busy = false;
                    break;
                case Polymsg.MSG_DEVICE_SEARCHING:
                    m = "Device searching ...";
                    poly.busy = true;
                    break;
                case Polymsg.MSG_CONNCTION_OK:
                    m = "Device connected.";
                    poly.busy = false;
                    break;
                case Polymsg.MSG_SET_WAVE_OK:
                    m = "Successfully changed wavelength and FWHM.";
                    poly.busy = false;
                    break;
                case Polymsg.MSG_DEVICE_INIT:
                    m = "Device initializing.";
                    poly.busy = true;
                    break;
                case Polymsg.MSG_DEVICE_BUSY:
                    m = "Device busy.";
                    break;
                case Polymsg.MSG_DEVICE_READY:
                    m = "Device ready.";
                    poly.busy = false;
                    break;
                case Polymsg.MSG_DEVICE_CLOSE_PORT:
                    m = "Device closed.";
                    poly.busy = false;
                    break;
                case Polymsg.ERR_DEVICE_NOT_FOUND:
                    m = "ERRDV01 : Device not found. Please connect FWS-Poly.";
                    break;
                case Polymsg.ERR_DEVICE_FILE_NOT_FOUND:
                    m = "ERRDV02 : File not found.";
                    break;
                case Polymsg.ERR_DEVICE_FILE_ERROR:
                    m = "ERRDV03 : Device ini file error.";
                    break;
                case Polymsg.ERR_DEVICE_NOT_READY:
                    m = "ERRDV04: Device not ready.";
                    break;
                case Polymsg.ERR_DEVICE:
                    m = "ERRDV05: Error device.";
                    break;
                case Polymsg.ERR_DEVICE_ERROR_MODEL_NO:
                    // Quotes the value expected by the data file, not the one reported by the
                    // device.
                    m = string.Format("ERRDV06 : Device error. Please check user's manual. (Model No.{0})",iniModelName);
                    break;
                case Polymsg.ERR_DEVICE_ERROR_SERIAL_NO:
                    m = string.Format("ERRDV07 : Device error. Please check user's manual. (Serial No.{0})", iniSerialNumber);
                    break;
                case Polymsg.ERR_DEVICE_ERROR_WAVE_RANGE:
                    m = string.Format("ERRDV08 : Device error. Please check user's manual. (Wave Range.{0})", iniWaveRange);
                    break;
                case Polymsg.ERR_DEVICE_NOTCONNECTED:
                    m = "ERRDV09 : Device not connected.";
                    break;
                case Polymsg.ERR_COMM_CONN_ERROR:
                    m = "ERRDV10 : Connection error.";
                    break;
                case Polymsg.ERR_COMM_CONN_LOST:
                    m = "ERRDV02 : Communication error. Connection lost.";
                    break;
                case Polymsg.ERR_NOT_FOUND_WAVE:
                    // Quotes the request stored by the last failed lookup or move.
                    m = string.Format("ERRDV21 : Out of range. CWL:{0} , FWHM:{1}",ErrorWave.ToString("0.0"),ErrorFwhm.ToString());
                    break;
                case Polymsg.ERR_SET_WAVE_ERROR:
                    m = "ERRDV22 : Failed to change wavelength and FWHM.";
                    break;
                case Polymsg.ERR_COMM_ERROR:
                    break;
                case Polymsg.ERR_COMM_TIMEOUT:
                    break;
                default:
                    m = "Not found meassage.";
                    break;
            }
            return m;
        }


        #endregion

    }

    /// <summary>
    /// DES over Base64 text, with the same 8-byte ASCII key used as both key and IV.
    /// </summary>
    class WATCrypt
    {
        private byte[] Skey = new byte[8];
        public WATCrypt(string strKey)
        {
            // ASCII gives one byte per character, so only an 8-character key passes the length
            // check in Encrypt.
            Skey = System.Text.Encoding.ASCII.GetBytes(strKey);
        }

        public string Encrypt(string p_data)
        {
            // Only Encrypt checks the length; in Decrypt a wrong-size key is rejected by the DES
            // key setter.
            if (Skey.Length != 8)
            {
                throw new Exception("Invalid key. Key length must be 8 byte.");
            }
            System.Security.Cryptography.DESCryptoServiceProvider tDES = new System.Security.Cryptography.DESCryptoServiceProvider();
            tDES.Key = Skey;
            tDES.IV = Skey;

            System.IO.MemoryStream MemoryStream = new System.IO.MemoryStream();
            System.Security.Cryptography.CryptoStream CyStream = new System.Security.Cryptography.CryptoStream(MemoryStream, tDES.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(p_data.ToCharArray());
            CyStream.Write(bytes, 0, bytes.Length);
            CyStream.FlushFinalBlock();
            return System.Convert.ToBase64String(MemoryStream.ToArray());
            
          }

        public string Decrypt(string p_data)
        {
            System.Security.Cryptography.DESCryptoServiceProvider tDES = new System.Security.Cryptography.DESCryptoServiceProvider();
            tDES.Key = Skey;
            tDES.IV = Skey;

            System.IO.MemoryStream MemoryStream = new System.IO.MemoryStream();
            System.Security.Cryptography.CryptoStream CyStream = new System.Security.Cryptography.CryptoStream(MemoryStream, tDES.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
            byte[] bytes = System.Convert.FromBase64String(p_data);

            CyStream.Write(bytes, 0, bytes.Length);
            CyStream.FlushFinalBlock();

            // GetBuffer returns the stream's whole internal buffer, which can be longer than the
            // decrypted data. The unused zero bytes decode to NUL characters, which are trimmed
            // off.
            return System.Text.Encoding.UTF8.GetString(MemoryStream.GetBuffer()).Trim('\0');

        }

    }
}
