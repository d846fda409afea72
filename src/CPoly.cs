/*
 * Declares the interface, tagged with a fixed GUID, for a serial device controller: connect and
 * disconnect, read identity and status, set or scan a wavelength and FWHM, and reset. Most methods
 * return an integer result code that GetStringMsg turns into text.
 */
using System;
using System.Runtime.InteropServices;

namespace RalleRia
{
    [Guid("3A85CDB3-F26D-4794-B1F5-9F5A21CF4F4D")]
    public interface CPoly
    {
        int Disconnect();
        int PolyConnect(string path);

        int GetDeviceStatus();
        bool GetDeviceEnabled();

        string GetComPortNumber();
        int GetInforData(ref string model, ref string serial, ref string range);

        int SetWavelength(string CW, string FWHM);
        int GetCurrentWavelength(ref string sw, ref string cw, ref string lw, ref string fwhm);

        int GoBlankPosition();
        int ScanWavelength(double start, double end, int fwhm, double step, double delay);

        string GetStringMsg(int code);
        int DeviceReset();

    }

}
