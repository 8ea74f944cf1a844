/*
 * Drives an STM32 DFU bootloader over libusb-1.0 control transfers on interface 0, through one
 * device handle shared by all calls. OpenDFU_Device opens the device and reads its configuration
 * descriptor to build the sector list and the transfer size. ReadDfuSe turns a DfuSe file into
 * elements, each with an alternate setting, an address and data. UpdateFirmware and MassErase
 * first parse the file or open the device, then call ClearError to reach dfuIDLE, and send every
 * command through Download. Download waits out the busy state and turns a DFU error status into an
 * IOException. Both jobs catch every exception and report it as a failed progress event or a
 * returned message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DFU_Example
{
    /// <summary>
    /// Talks to the STM32 DFU bootloader through libusb-1.0: finds devices, reads the flash layout,
    /// parses DfuSe files and writes or erases the flash with DfuSe commands.
    /// </summary>
    public class FirmwareUpdate : IFirmwareUpdate
    {
        /// <summary>
        /// One sector of a DFU alternate setting's memory layout; Type bits: 1 readable, 2 erasable, 4 writable.
        /// </summary>
        public class MappingSector
        {
            public byte AlternateSetting;
            public uint StartAddress;
            public uint Size;
            public byte Type;
        }

        /// <summary>
        /// One element of a DfuSe target: Data is written from Address onward under the target's
        /// alternate setting.
        /// </summary>
        class DfuElement
        {
            public byte AlternateSetting;
            public uint Address;
            public byte[] Data;
        }

        public UInt16 HID_VID = 0x0483;
        public UInt16 HID_PID = 0x5750;
        const UInt16 DFU_VID = 0x0483;
        const UInt16 DFU_PID = 0xDF11;

        /// <summary>
        /// Set by OpenDFU_Device when the DFU device opened, cleared when none was found.
        /// </summary>
        public static bool isDeviceOpen;

        /// <summary>
        /// DFU class request numbers, sent as bRequest in the control transfers below.
        /// </summary>
        const byte DFU_DNLOAD = 1, DFU_GETSTATUS = 3, DFU_CLRSTATUS = 4, DFU_ABORT = 6;
        /// <summary>
        /// bState values tested by ClearError and Download: 2 is dfuIDLE, 4 dfuDNBUSY, 10 dfuERROR.
        /// </summary>
        const byte STATE_IDLE = 2, STATE_DNBUSY = 4, STATE_ERROR = 10;
        /// <summary>
        /// Indexed by the bStatus byte of GETSTATUS, so the order must follow status codes 0 to 15;
        /// Download prints the bare number for anything past the end.
        /// </summary>
        static readonly string[] StatusNames = { "OK", "errTARGET", "errFILE", "errWRITE", "errERASE",
            "errCHECK_ERASED", "errPROG", "errVERIFY", "errADDRESS", "errNOTDONE", "errFIRMWARE",
            "errVENDOR", "errUSBR", "errPOR", "errUNKNOWN", "errSTALLEDPKT" };

        /// <summary>
        /// The one open handle used by every transfer; only OpenDFU_Device closes and replaces it.
        /// </summary>
        IntPtr device = IntPtr.Zero;

        public event FirmwareUpdateProgressEventHandler OnFirmwareUpdateProgress;

        /// <summary>
        /// Every call passes IntPtr.Zero as the context, so all of them use libusb's default
        /// context.
        /// </summary>
        [DllImport("libusb-1.0")] static extern int libusb_init(IntPtr ctx);
        [DllImport("libusb-1.0")] static extern IntPtr libusb_open_device_with_vid_pid(IntPtr ctx, UInt16 vid, UInt16 pid);
        [DllImport("libusb-1.0")] static extern void libusb_close(IntPtr handle);
        [DllImport("libusb-1.0")] static extern int libusb_claim_interface(IntPtr handle, int iface);
        [DllImport("libusb-1.0")] static extern int libusb_set_interface_alt_setting(IntPtr handle, int iface, int alt);
        [DllImport("libusb-1.0")] static extern int libusb_control_transfer(IntPtr handle, byte requestType, byte request,
            UInt16 value, UInt16 index, byte[] data, UInt16 length, uint timeout);
        [DllImport("libusb-1.0")] static extern int libusb_get_string_descriptor_ascii(IntPtr handle, byte index, byte[] data, int length);

        static FirmwareUpdate()
        {
            // Runs once, before the class is first used, and sets up the default context that
            // every later call relies on.
            libusb_init(IntPtr.Zero);
        }

        /// <summary>
        /// Only probes: it opens the first device with these IDs and closes it at once, so the
        /// caller gets yes or no and no handle.
        /// </summary>
        public bool FindDevice(UInt16 VID, UInt16 PID)
        {
            IntPtr handle = libusb_open_device_with_vid_pid(IntPtr.Zero, VID, PID);
            if (handle == IntPtr.Zero) return false;
            libusb_close(handle);
            return true;
        }

        /// <summary>
        /// Opens the DFU bootloader, claims interface 0 and reads its memory layout and transfer size;
        /// returns Zero when no DFU device is found. The handle stays open until the next call.
        /// </summary>
        public IntPtr OpenDFU_Device(out List<MappingSector> MappingSectors, out UInt16 PayloadSize)
        {
            // Closing the earlier handle first keeps one handle at a time; the outputs are set
            // even when no device opens, to an empty list and 0.
            if (device != IntPtr.Zero) libusb_close(device);
            device = libusb_open_device_with_vid_pid(IntPtr.Zero, DFU_VID, DFU_PID);
            isDeviceOpen = device != IntPtr.Zero;
            MappingSectors = new List<MappingSector>();
            PayloadSize = 0;
            if (!isDeviceOpen) return IntPtr.Zero;

            Check(libusb_claim_interface(device, 0), "claim interface 0");
            byte[] config = new byte[1024];
            // Standard GET_DESCRIPTOR (request 6, descriptor type 2 in the high byte of wValue)
            // for configuration 0; Check passes back the byte count, at most 1024.
            int length = Check(libusb_control_transfer(device, 0x80, 6, 0x0200, 0, config, (UInt16)config.Length, 1000), "read the configuration");
            // Walks the descriptors by their bLength byte; the i + 8 bound keeps every offset read
            // below inside the data, and a zero length ends the walk instead of looping forever.
            for (int i = 0; i + 8 < length && config[i] > 0; i += config[i])
            {
                // An interface descriptor (type 4) with class 0xFE and subclass 1 is a DFU
                // alternate setting: offset 3 holds its number and offset 8 the index of its name
                // string, which carries the layout. A DFU functional descriptor (type 0x21) holds
                // wTransferSize at offset 5.
                if (config[i + 1] == 4 && config[i + 5] == 0xFE && config[i + 6] == 0x01)
                {
                    byte[] text = new byte[256];
                    int n = Check(libusb_get_string_descriptor_ascii(device, config[i + 8], text, text.Length), "read the memory layout");
                    // Only the n bytes the call returned are converted, so the unused end of the
                    // buffer is left out.
                    MappingSectors.AddRange(ParseLayout(config[i + 3], Encoding.ASCII.GetString(text, 0, n)));
                }
                else if (config[i + 1] == 0x21) PayloadSize = BitConverter.ToUInt16(config, i + 5);
            }
            return device;
        }

        /// <summary>
        /// Reads a layout such as "@Internal Flash  /0x08000000/04*016Kg,01*064Kg": an address, then
        /// count*size with a unit, and a letter a..g whose value from 1 gives the Type bits.
        /// </summary>
        static List<MappingSector> ParseLayout(byte alternateSetting, string layout)
        {
            var sectors = new List<MappingSector>();
            // parts[0] is the name, then address and sector list alternate, so the loop steps by
            // two and ignores a trailing address that has no list; for the example, parts 1 and 2
            // are "0x08000000" and "04*016Kg,01*064Kg".
            string[] parts = layout.Split('/');
            for (int p = 1; p + 1 < parts.Length; p += 2)
            {
                // Base-16 conversion accepts the 0x prefix.
                uint address = Convert.ToUInt32(parts[p].Trim(), 16);
                foreach (Match m in Regex.Matches(parts[p + 1], @"(\d+)\*(\d+)\s*([BKM]?)\s*([a-g])"))
                {
                    // K multiplies by 1024, M by 1048576, B or no unit by 1; 016K gives 0x4000.
                    uint size = uint.Parse(m.Groups[2].Value) * (m.Groups[3].Value == "K" ? 1024u : m.Groups[3].Value == "M" ? 1048576u : 1u);
                    // address carries on across matches, so the example gives 16K sectors at
                    // 0x08000000, 0x08004000, 0x08008000 and 0x0800C000, then 64K at 0x08010000,
                    // each with Type 'g' - 'a' + 1 = 7.
                    for (int c = int.Parse(m.Groups[1].Value); c > 0; c--, address += size)
                        sectors.Add(new MappingSector { AlternateSetting = alternateSetting, StartAddress = address, Size = size, Type = (byte)(m.Groups[4].Value[0] - 'a' + 1) });
                }
            }
            return sectors;
        }

        public bool ParseDFU_File(string Filepath, out UInt16 VID, out UInt16 PID, out UInt16 Version)
        {
            // Only the suffix IDs are kept and the elements are dropped; a bad file throws rather
            // than returning false, so any value returned is true.
            ReadDfuSe(Filepath, out VID, out PID, out Version);
            return true;
        }

        /// <summary>
        /// Reads a DfuSe file: prefix, targets with their elements, and the 16-byte suffix that holds
        /// bcdDevice, idProduct and idVendor. Returns its elements with their alternate settings.
        /// </summary>
        static List<DfuElement> ReadDfuSe(string path, out UInt16 VID, out UInt16 PID, out UInt16 Version)
        {
            byte[] file = File.ReadAllBytes(path);
            // body is where the 16-byte suffix starts; 11 is the prefix size: the signature, a
            // version byte, a 32-bit image size and a target count.
            int body = file.Length - 16;
            if (body < 11 || Encoding.ASCII.GetString(file, 0, 5) != "DfuSe" || file[5] != 1 || Encoding.ASCII.GetString(file, body + 8, 3) != "UFD")
                throw new InvalidDataException(path + " is not a DfuSe file");
            Version = BitConverter.ToUInt16(file, body);
            PID = BitConverter.ToUInt16(file, body + 2);
            VID = BitConverter.ToUInt16(file, body + 4);

            var elements = new List<DfuElement>();
            // The reader sees only the bytes before the suffix, so any length that reaches into or
            // past it raises EndOfStreamException, which is caught below.
            var reader = new BinaryReader(new MemoryStream(file, 0, body));
            try
            {
                // Skips the signature and version to the image size at offset 6; the target count
                // follows at offset 10.
                reader.BaseStream.Position = 6;
                if (reader.ReadUInt32() > body) throw new EndOfStreamException();
                for (int targets = reader.ReadByte(); targets > 0; targets--)
                {
                    if (Encoding.ASCII.GetString(reader.ReadBytes(6)) != "Target")
                        throw new InvalidDataException(path + " has no target where one is due");
                    byte alternateSetting = reader.ReadByte();
                    // Skips the rest of the target prefix: a 4-byte named flag, the 255-byte name
                    // and the 4-byte target size, leaving the element count. The first element's
                    // address then sits at offset 285 and its size at 289, the offsets the tests
                    // patch.
                    reader.ReadBytes(4 + 255 + 4);
                    for (uint count = reader.ReadUInt32(); count > 0; count--)
                    {
                        var element = new DfuElement { AlternateSetting = alternateSetting, Address = reader.ReadUInt32() };
                        int size = (int)reader.ReadUInt32();
                        element.Data = reader.ReadBytes(size);
                        // ReadBytes returns fewer bytes at the end of the stream instead of
                        // throwing, so a short read is turned into the same error here.
                        if (element.Data.Length != size) throw new EndOfStreamException();
                        elements.Add(element);
                    }
                }
            }
            catch (EndOfStreamException)
            {
                throw new InvalidDataException(path + ": DfuSe lengths run past the end of the file");
            }
            return elements;
        }

        /// <summary>
        /// Writes every element of the file to the device, erasing the sectors it covers first (or the
        /// whole chip when DoMassErase), and reports each step through OnFirmwareUpdateProgress.
        /// </summary>
        public void UpdateFirmware(string DFU_FilePath, bool DoMassErase)
        {
            // Declared outside the try so a failure report carries the progress reached so far.
            float percentage = 0;
            try
            {
                // The file is parsed before the device is opened, so a bad file fails without any
                // USB traffic.
                var elements = ReadDfuSe(DFU_FilePath, out _, out _, out _);
                Report(0, "Opening DFU device", false);
                if (OpenDFU_Device(out List<MappingSector> sectors, out UInt16 payloadSize) == IntPtr.Zero)
                {
                    Report(0, "No DFU device found", true);
                    return;
                }
                // Starts from dfuIDLE even if an earlier job left the device in error, which the
                // tests' error case relies on.
                ClearError();
                if (DoMassErase)
                {
                    Report(0, "Mass erasing", false);
                    // Erase command 0x41 with no address erases the whole chip; it goes out as
                    // block 0, the DfuSe command block.
                    Download(0, new byte[] { 0x41 });
                }

                long total = elements.Sum(e => (long)e.Data.Length), written = 0;
                foreach (DfuElement element in elements)
                {
                    uint end = element.Address + (uint)element.Data.Length;
                    Check(libusb_set_interface_alt_setting(device, 0, element.AlternateSetting), "select alternate setting " + element.AlternateSetting);
                    // Erasable sectors of this alternate setting that overlap [Address, end),
                    // skipped after a mass erase. Example: an element at 0x08000000 of 0x5000
                    // bytes has end 0x08005000, so the 16K sectors at 0x08000000 and 0x08004000
                    // are erased but not the one at 0x08008000.
                    foreach (MappingSector sector in sectors.Where(s => !DoMassErase && s.AlternateSetting == element.AlternateSetting && (s.Type & 2) != 0
                        && s.StartAddress < end && element.Address < s.StartAddress + s.Size))
                    {
                        Report(percentage, string.Format("Erasing sector at 0x{0:X8}", sector.StartAddress), false);
                        Download(0, Command(0x41, sector.StartAddress));
                    }
                    // Sets the DfuSe address pointer (command 0x21) to the element's start; the
                    // data blocks that follow are placed relative to it.
                    Download(0, Command(0x21, element.Address));
                    // Data blocks start at 2 because DfuSe keeps block 0 for commands, and the
                    // device writes block b at pointer + (b - 2) * transfer size, so offset and
                    // block must advance together.
                    for (int offset = 0, block = 2; offset < element.Data.Length; offset += payloadSize, block++)
                    {
                        byte[] data = new byte[Math.Min(payloadSize, element.Data.Length - offset)];
                        Array.Copy(element.Data, offset, data, 0, data.Length);
                        Download((UInt16)block, data);
                        written += data.Length;
                        // With total 3000 and payloadSize 2048 this gives 68.3 after the first
                        // block and 100 after the second.
                        percentage = 100f * written / total;
                        Report(percentage, string.Format("Written {0} bytes at 0x{1:X8}", data.Length, element.Address + offset), false);
                    }
                }
                Report(100, "Firmware update complete", false);
            }
            catch (Exception ex)
            {
                Report(percentage, "Firmware update failed: " + ex.Message, true);
            }
        }

        public string MassErase()
        {
            try
            {
                // Same steps as UpdateFirmware's mass erase, but the outcome comes back as text
                // instead of an event.
                if (OpenDFU_Device(out _, out _) == IntPtr.Zero) return "Mass erase failed: no DFU device found";
                ClearError();
                Download(0, new byte[] { 0x41 });
                return "Mass erase done";
            }
            catch (Exception ex)
            {
                return "Mass erase failed: " + ex.Message;
            }
        }

        void Report(float percentage, string message, bool failed)
        {
            OnFirmwareUpdateProgress?.Invoke(this, new FirmwareUpdateProgressEventArgs(percentage, message, failed));
        }

        static byte[] Command(byte command, uint address)
        {
            // The command byte, then the address from BitConverter in host byte order
            // (little-endian on common hardware): five bytes in all.
            return new[] { command }.Concat(BitConverter.GetBytes(address)).ToArray();
        }

        static int Check(int result, string what)
        {
            // libusb reports failures as negative codes; non-negative results, such as byte
            // counts, pass through.
            if (result < 0) throw new IOException(string.Format("USB error {0} trying to {1}", result, what));
            return result;
        }

        byte[] GetStatus()
        {
            byte[] status = new byte[6];
            // Status layout: bStatus at 0, bwPollTimeout in bytes 1 to 3, bState at 4, iString at
            // 5.
            Check(libusb_control_transfer(device, 0xA1, DFU_GETSTATUS, 0, 0, status, 6, 1000), "read the DFU status");
            return status;
        }

        /// <summary>
        /// Brings the device back to dfuIDLE: an error is cleared, any other state aborted.
        /// </summary>
        void ClearError()
        {
            byte state = GetStatus()[4];
            // CLRSTATUS leaves dfuERROR and ABORT brings any other state back to dfuIDLE; in
            // dfuIDLE nothing is sent.
            if (state == STATE_ERROR) Check(libusb_control_transfer(device, 0x21, DFU_CLRSTATUS, 0, 0, null, 0, 1000), "clear the DFU status");
            else if (state != STATE_IDLE) Check(libusb_control_transfer(device, 0x21, DFU_ABORT, 0, 0, null, 0, 1000), "abort");
        }

        /// <summary>
        /// Sends one DNLOAD and polls GETSTATUS while the device is busy; a DFU error status throws.
        /// </summary>
        void Download(UInt16 block, byte[] data)
        {
            // Request type 0x21 means class, interface, host-to-device; wValue carries the block
            // number.
            Check(libusb_control_transfer(device, 0x21, DFU_DNLOAD, block, 0, data, (UInt16)data.Length, 5000), "send DNLOAD " + block);
            byte[] status = GetStatus();
            while (status[4] == STATE_DNBUSY)
            {
                // Waits the device's poll timeout, low byte first: bytes 0x10, 0, 0 mean 16 ms.
                Thread.Sleep(status[1] | status[2] << 8 | status[3] << 16);
                status = GetStatus();
            }
            // Only bStatus is checked; a status of 8 gives errADDRESS, the text the error test
            // looks for.
            if (status[0] != 0)
                throw new IOException("DFU error " + (status[0] < StatusNames.Length ? StatusNames[status[0]] : status[0].ToString()));
        }
    }
}
