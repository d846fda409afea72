/*
 * Drives one session with the Poly device from the command line. It checks the six arguments,
 * connects with the wave-data file, and reads the device information and status. It then sets a
 * wavelength, reads it back and moves to the blank position. Last it scans, waits for the scan's
 * updates, then resets and disconnects. Each result passes through Show, and the scan's
 * EventPolyUiUpdate callbacks count the steps and release the main thread through a
 * ManualResetEvent.
 */
using System;
using System.Globalization;
using System.Threading;

namespace RalleRia
{
    // What a host program does with ClassPoly: every result goes through GetStringMsg.
    class Program
    {
        static ClassPoly poly = new ClassPoly();

        /// <summary>
        /// Prints the call name, its code and the code's message text, then returns the code so a
        /// call can be wrapped inline. Routing every call through it keeps later calls from being
        /// refused as busy.
        /// </summary>
        static int Show(string call, int code)
        {
            Console.WriteLine("{0}: {1} {2}", call, code, poly.GetStringMsg(code));
            return code;
        }

        static int Main(string[] args)
        {
            // The exit code is 2 for bad usage, 1 when connecting fails and 0 otherwise.
            if (args.Length != 6)
            {
                Console.WriteLine("usage: PolyExample <wave-data file> <CW> <FWHM> <scan start> <scan end> <scan step>");
                return 2;
            }
            double start = double.Parse(args[3], CultureInfo.InvariantCulture);
            double end = double.Parse(args[4], CultureInfo.InvariantCulture);
            double step = double.Parse(args[5], CultureInfo.InvariantCulture);
            // One more than the whole steps between start and end, counting both ends; for example
            // start 500, end 510 and step 5 give 10 / 5 + 1 = 3.
            int steps = (int)(Math.Abs(end - start) / step) + 1;
            int events = 0;
            ManualResetEvent scanDone = new ManualResetEvent(false);

            poly.EventPolyUiUpdate += m =>
            {
                Show("EventPolyUiUpdate", m);
                // Releases Main once the counted events reach steps, or as soon as any other
                // message than MSG_SET_WAVE_OK arrives.
                if (++events == steps || m != (int)Polymsg.MSG_SET_WAVE_OK)
                    scanDone.Set();
            };

            if (Show("PolyConnect", poly.PolyConnect(args[0])) != (int)Polymsg.MSG_NO_ERROR)
                return 1;
            Console.WriteLine("GetComPortNumber: {0}", poly.GetComPortNumber());

            string model = "", serial = "", range = "";
            Show("GetInforData", poly.GetInforData(ref model, ref serial, ref range));
            Console.WriteLine("  model {0}, serial {1}, range {2}", model, serial, range);
            Show("GetDeviceStatus", poly.GetDeviceStatus());
            Show("SetWavelength", poly.SetWavelength(args[1], args[2]));

            string sw = "", cw = "", lw = "", fwhm = "";
            Show("GetCurrentWavelength", poly.GetCurrentWavelength(ref sw, ref cw, ref lw, ref fwhm));
            Console.WriteLine("  sw {0}, cw {1}, lw {2}, fwhm {3}", sw, cw, lw, fwhm);
            Show("GoBlankPosition", poly.GoBlankPosition());

            // Waits only if the scan was accepted, and for at most 30 seconds, so Main goes on to
            // reset even if the updates stop.
            if (Show("ScanWavelength", poly.ScanWavelength(start, end, int.Parse(args[2]), step, 0.2)) == (int)Polymsg.MSG_NO_ERROR)
                scanDone.WaitOne(30000);

            Show("DeviceReset", poly.DeviceReset());
            Show("GetDeviceStatus", poly.GetDeviceStatus());
            Show("Disconnect", poly.Disconnect());
            return 0;
        }
    }
}
