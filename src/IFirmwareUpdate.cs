/*
 * Declares what a firmware updater offers: flashing, mass erase and DFU file parsing. It also
 * declares the delegate type for the progress event it raises.
 */
using System;
using static DFU_Example.FirmwareUpdate;

namespace DFU_Example
{
    public delegate void FirmwareUpdateProgressEventHandler(object sender, FirmwareUpdateProgressEventArgs e);

    public interface IFirmwareUpdate
    {
        void UpdateFirmware(string DFU_FilePath, bool DoMassErase);
        string MassErase();
        bool ParseDFU_File(string Filepath, out UInt16 VID, out UInt16 PID, out UInt16 Version);
        event FirmwareUpdateProgressEventHandler OnFirmwareUpdateProgress;
    }

   
}
