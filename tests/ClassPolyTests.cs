/*
 * Tests ClassPoly through its public calls, with the SerialPort class of stubs/SerialPort.cs as
 * the device, which answers on COM2. Each test gets its own instance, and with it a new ClassPoly,
 * a captured console and a temp file. Dispose puts the shared state back. What ClassPoly sent is
 * checked by searching the captured console text for the "<-" lines the port prints. Most tests
 * show each result with GetStringMsg first, because an unshown result makes the next call come
 * back busy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Xunit;

namespace RalleRia
{
    // ClassPoly as a host program uses it, on the device stand-in of stubs/SerialPort.cs, whose
    // traffic (printed to the console) shows what ClassPoly sent.
    public class ClassPolyTests : IDisposable
    {
        /// <summary>
        /// Wave-data file copied next to the test assembly. Connecting with it yields model
        /// POLY-S1, serial SN0001 and range 500-510.
        /// </summary>
        static readonly string SampleFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PolyWave.dat");

        readonly ClassPoly poly = new ClassPoly();
        readonly StringWriter traffic = new StringWriter();
        /// <summary>
        /// Saved before the constructor redirects output, so Dispose can restore it.
        /// </summary>
        readonly TextWriter console = Console.Out;
        readonly string tempFile = Path.GetTempFileName();

        public ClassPolyTests()
        {
            // Synchronized because scan steps and DataReceived handlers write from thread-pool
            // threads while the test thread reads.
            Console.SetOut(TextWriter.Synchronized(traffic));
        }

        public void Dispose()
        {
            // Called even for tests that never connected. Its result is ignored.
            poly.Disconnect();
            // Status is static on the port class, so a value set by one test would otherwise carry
            // into the next.
            SerialPort.Status = (int)Polysta.STA_READY;
            Console.SetOut(console);
            File.Delete(tempFile);
        }

        // A host shows every result with GetStringMsg, which also sets or clears the busy flag.
        int Shown(int code)
        {
            // The message text is discarded. The call is made only for its effect on the busy
            // flag.
            poly.GetStringMsg(code);
            return code;
        }

        void Connect()
        {
            Assert.Equal(0, Shown(poly.PolyConnect(SampleFile)));
        }

        string WaveFile(string firstLine)
        {
            WATCrypt crypt = new WATCrypt("KEY8CHAR");
            File.WriteAllLines(tempFile, new[] { crypt.Encrypt(firstLine),
                crypt.Encrypt("505.0,20:1:2:3:4:5:6,12.5:7:8:9:1:2:3"), crypt.Encrypt("504.8,20:11:12:13:1:2:3") });
            return tempFile;
        }

        [Fact]
        public void PolyConnect_FindsTheDeviceOfTheFile()
        {
            Assert.Equal(0, Shown(poly.PolyConnect(SampleFile)));
        }

        [Fact]
        public void DeviceInfo_GivesThePortAndWhatTheDeviceAnswered()
        {
            Connect();
            string model = "", serial = "", range = "";

            Assert.True(poly.GetDeviceEnabled());
            Assert.Equal("COM2", poly.GetComPortNumber());
            Assert.Equal(0, Shown(poly.GetInforData(ref model, ref serial, ref range)));
            Assert.Equal(new[] { "POLY-S1", "SN0001", "500-510" }, new[] { model, serial, range });
        }

        [Theory]
        [InlineData((int)Polysta.STA_READY, (int)Polymsg.MSG_DEVICE_READY)]
        [InlineData((int)Polysta.STA_HOMMING, (int)Polymsg.MSG_DEVICE_INIT)]
        [InlineData((int)Polysta.STA_ALARM, (int)Polymsg.ERR_DEVICE)]
        public void GetDeviceStatus_ReportsTheDevicesStatus(int status, int code)
        {
            Connect();
            SerialPort.Status = status;

            Assert.Equal(code, Shown(poly.GetDeviceStatus()));
        }

        [Fact]
        public void SetWavelength_SendsTheRowsPositionsAndReadsBack()
        {
            Connect();
            string sw = "", cw = "", lw = "", fwhm = "";

            Assert.Equal(0, Shown(poly.SetWavelength("505.0", "20")));
            // These six positions come from the row for 505.0 and FWHM 20 in SampleFile.
            Assert.Contains("<- GO 6 230,450,670,4,5,3", traffic.ToString());
            Assert.Equal(0, Shown(poly.GetCurrentWavelength(ref sw, ref cw, ref lw, ref fwhm)));
            Assert.Equal(new[] { "495.0", "505.0", "515.0", "20" }, new[] { sw, cw, lw, fwhm });
        }

        [Fact]
        public void SetWavelength_FindsAFractionalFwhmWhateverTheCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma as the decimal separator, so "12.5" has to be matched without
            // depending on the thread's culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(0, Shown(poly.PolyConnect(WaveFile("POLY-S1 SN0001 500-510"))));
                Assert.Equal(0, Shown(poly.SetWavelength("505.0", "12.5")));
                Assert.Contains("<- GO 6 7,8,9,1,2,3", traffic.ToString());
            }
            finally
            {
                // Restored in finally so later tests on this thread keep their culture even if an
                // assertion fails.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void GoBlankPosition_SendsTheBlankPositions()
        {
            Connect();

            Assert.Equal(0, Shown(poly.GoBlankPosition()));
            Assert.Contains("<- GO 6 0,0,0,9,9,4", traffic.ToString());
        }

        [Fact]
        public void ScanWavelength_SetsEachStepAndRaisesAnEventForIt()
        {
            Connect();
            List<int> events = new List<int>();
            // 500 to 510 in steps of 5 gives 500, 505 and 510: three steps with one event each.
            CountdownEvent scanned = new CountdownEvent(3);
            poly.EventPolyUiUpdate += m =>
            {
                events.Add(Shown(m));
                scanned.Signal();
            };
            string sw = "", cw = "", lw = "", fwhm = "";

            Assert.Equal(0, Shown(poly.ScanWavelength(500, 510, 10, 5, 0)));
            // A second scan while the first is running is refused with MSG_DEVICE_BUSY. Its result
            // is left unshown.
            Assert.Equal((int)Polymsg.MSG_DEVICE_BUSY, poly.ScanWavelength(500, 510, 10, 5, 0));
            Assert.True(scanned.Wait(10000));
            Assert.Equal(new[] { 3, 3, 3 }, events);
            string sent = traffic.ToString();
            // The GO commands must appear in step order, from 500 up to 510.
            Assert.True(sent.IndexOf("<- GO 6 120,340,560,1,2,0") < sent.IndexOf("<- GO 6 220,440,660,3,4,2"));
            Assert.True(sent.IndexOf("<- GO 6 220,440,660,3,4,2") < sent.IndexOf("<- GO 6 320,540,760,5,6,0"));
            Assert.Equal(0, Shown(poly.GetCurrentWavelength(ref sw, ref cw, ref lw, ref fwhm)));
            // After the scan the current center is the scan's end.
            Assert.Equal("510.0", cw);
        }

        [Fact]
        public void ScanWavelength_ReachesAnEndThatIsAWholeStepAway()
        {
            // Going from 505.0 down to 504.8 in steps of 0.2 is a single step, so two events are
            // expected. In doubles, 505.0 - 504.8 is 0.19999999999998863, just under the step, yet
            // the end row's positions must still be sent.
            CountdownEvent scanned = new CountdownEvent(2);
            poly.EventPolyUiUpdate += m =>
            {
                Shown(m);
                scanned.Signal();
            };

            Assert.Equal(0, Shown(poly.PolyConnect(WaveFile("POLY-S1 SN0001 500-510"))));
            Assert.Equal(0, Shown(poly.ScanWavelength(505.0, 504.8, 20, 0.2, 0)));
            Assert.True(scanned.Wait(3000));
            Assert.Contains("<- GO 6 11,12,13,1,2,3", traffic.ToString());
        }

        [Fact]
        public void DeviceReset_SendsTheResetAndReportsInit()
        {
            Connect();

            // The port gives no answer to RST*, and the call still reports MSG_DEVICE_INIT.
            Assert.Equal((int)Polymsg.MSG_DEVICE_INIT, Shown(poly.DeviceReset()));
            Assert.Contains("<- RST*", traffic.ToString());
        }

        [Fact]
        public void GetStringMsg_FillsInTheValuesOfTheFile()
        {
            Connect();

            Assert.Equal("No error.", poly.GetStringMsg(0));
            // Codes -6, -7 and -8 append the model, serial and range read at connect time.
            Assert.Equal("ERRDV06 : Device error. Please check user's manual. (Model No.POLY-S1)", poly.GetStringMsg(-6));
            Assert.Equal("ERRDV07 : Device error. Please check user's manual. (Serial No.SN0001)", poly.GetStringMsg(-7));
            Assert.Equal("ERRDV08 : Device error. Please check user's manual. (Wave Range.500-510)", poly.GetStringMsg(-8));
            Assert.Equal("Not found meassage.", poly.GetStringMsg(99));
        }

        [Fact]
        public void Disconnect_ClosesThePort()
        {
            Connect();

            Assert.Equal((int)Polymsg.MSG_DEVICE_CLOSE_PORT, Shown(poly.Disconnect()));
            // Disconnecting clears both the enabled flag and the port name.
            Assert.False(poly.GetDeviceEnabled());
            Assert.Equal("", poly.GetComPortNumber());
        }

        [Fact]
        public void PolyConnect_RefusesAMissingOrUndecodableFile()
        {
            // A path that does not exist gives FILE_NOT_FOUND. A file that exists but is not
            // encrypted gives FILE_ERROR.
            Assert.Equal((int)Polymsg.ERR_DEVICE_FILE_NOT_FOUND, poly.PolyConnect(tempFile + ".missing"));
            File.WriteAllText(tempFile, "POLY-S1 SN0001 500-510\n");
            Assert.Equal((int)Polymsg.ERR_DEVICE_FILE_ERROR, poly.PolyConnect(tempFile));
        }

        [Theory]
        [InlineData("OTHER SN0001 500-510", (int)Polymsg.ERR_DEVICE_ERROR_MODEL_NO)]
        [InlineData("POLY-S1 SN9999 500-510", (int)Polymsg.ERR_DEVICE_ERROR_SERIAL_NO)]
        [InlineData("POLY-S1 SN0001 400-700", (int)Polymsg.ERR_DEVICE_ERROR_WAVE_RANGE)]
        public void PolyConnect_RefusesTheFileOfAnotherDevice(string firstLine, int code)
        {
            // Each first line differs from the device's INFO answers in one field. The connection
            // is refused with that field's error and the device stays disabled.
            Assert.Equal(code, Shown(poly.PolyConnect(WaveFile(firstLine))));
            Assert.False(poly.GetDeviceEnabled());
        }

        [Fact]
        public void CallsBeforeConnecting_AreRefused()
        {
            // Before connecting, status and SetWavelength report NOTCONNECTED, while DeviceReset
            // reports NOT_READY instead.
            Assert.Equal((int)Polymsg.ERR_DEVICE_NOTCONNECTED, poly.GetDeviceStatus());
            Assert.Equal((int)Polymsg.ERR_DEVICE_NOTCONNECTED, poly.SetWavelength(505.0, 20));
            Assert.Equal((int)Polymsg.ERR_DEVICE_NOT_READY, poly.DeviceReset());
        }

        [Fact]
        public void SetWavelength_RefusesAPairNotInTheFileAndNamesIt()
        {
            Connect();

            // The file has no row for FWHM 15 at 505.0. The refusal's message names the pair, and
            // no move is sent.
            int code = poly.SetWavelength("505.0", "15");
            Assert.Equal((int)Polymsg.ERR_NOT_FOUND_WAVE, code);
            Assert.Equal("ERRDV21 : Out of range. CWL:505.0 , FWHM:15", poly.GetStringMsg(code));
            Assert.DoesNotContain("GO 6", traffic.ToString());
        }

        [Fact]
        public void ScanWavelength_WithAStepOffTheTable_StartsNothing()
        {
            Connect();
            int events = 0;
            poly.EventPolyUiUpdate += m => events++;

            // A step of 2.5 reaches 502.5, which has no row for FWHM 20. The whole scan is refused
            // before any move.
            int code = poly.ScanWavelength(500, 510, 20, 2.5, 0);
            Assert.Equal((int)Polymsg.ERR_NOT_FOUND_WAVE, code);
            Assert.Equal("ERRDV21 : Out of range. CWL:502.5 , FWHM:20", poly.GetStringMsg(code));
            // Gives any stray event time to arrive before checking that none did.
            Thread.Sleep(300);
            Assert.Equal(0, events);
            Assert.DoesNotContain("GO 6", traffic.ToString());
        }

        [Fact]
        public void ACallAfterAnUnshownResult_IsRefusedAsBusy()
        {
            Assert.Equal(0, poly.PolyConnect(SampleFile));

            Assert.Equal((int)Polymsg.MSG_DEVICE_BUSY, poly.SetWavelength("505.0", "20"));
            Assert.Equal((int)Polymsg.MSG_DEVICE_BUSY, poly.GoBlankPosition());
            poly.GetStringMsg(0);
            Assert.Equal(0, Shown(poly.SetWavelength("505.0", "20")));
        }
    }
}
