/*
 * Carries one progress report from a firmware update: a percentage, a status message, and whether
 * the update has failed.
 */
using System;

namespace DFU_Example
{
    public class FirmwareUpdateProgressEventArgs : EventArgs
    {
        public float Percentage;
        public string Message;
        public bool Failed;

        public FirmwareUpdateProgressEventArgs(float Percentage, string Message, bool Failed)
        {
            this.Percentage = Percentage;
            this.Message = Message;
            this.Failed = Failed;
        }

    }
}
