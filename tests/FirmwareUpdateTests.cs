/*
 * Tests FirmwareUpdate directly: DfuSe parsing and its two kinds of rejected file, the layout and
 * transfer size read on open, the path taken when no DFU device answers, and a DFU error that ends
 * an update. Each test starts with an empty report list and the shared flash file deleted, with
 * USB_STUB_DEVICE cleared and USB_STUB_FLASH pointing at that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DFU_Example.Tests
{
    /// <summary>
    /// The rules behind the jobs: DfuSe parsing, the layout string, and the no-device and DFU error paths.
    /// </summary>
    public class FirmwareUpdateTests
    {
        readonly FirmwareUpdate firmwareUpdate = new FirmwareUpdate();
        readonly List<FirmwareUpdateProgressEventArgs> reports = new List<FirmwareUpdateProgressEventArgs>();

        public FirmwareUpdateTests()
        {
            // Deleting a missing file does not throw; xUnit builds a new instance for each test,
            // so this reset runs before every one.
            File.Delete(MainFormTests.Flash);
            Environment.SetEnvironmentVariable("USB_STUB_FLASH", MainFormTests.Flash);
            Environment.SetEnvironmentVariable("USB_STUB_DEVICE", null);
            // Collects every progress event so tests can look at the failures and the last report.
            firmwareUpdate.OnFirmwareUpdateProgress += (sender, e) => reports.Add(e);
        }

        /// <summary>
        /// Writes bl.dfu to a file, with the 32-bit value at offset changed when one is given.
        /// </summary>
        static string ImageFile(int offset = 0, uint value = 0)
        {
            byte[] image = Properties.Resources.bl;
            // Offset 0 leaves the image unchanged; otherwise four bytes are written in host byte
            // order, for example 289 for the first element's size or 285 for its address.
            if (offset > 0) BitConverter.GetBytes(value).CopyTo(image, offset);
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, image);
            return path;
        }

        [Fact]
        public void ParseDfuFileReadsSuffixAndRefusesBadFiles()
        {
            Assert.True(firmwareUpdate.ParseDFU_File(ImageFile(), out UInt16 vid, out UInt16 pid, out _));
            Assert.Equal(0x0483, vid);
            Assert.Equal(0xDF11, pid);

            string text = Path.GetTempFileName();
            File.WriteAllText(text, "this is not a firmware image at all");
            // The 35-byte text passes the size check but fails the signature check, which gives
            // the first message.
            Assert.Contains("not a DfuSe file", Assert.Throws<InvalidDataException>(() => firmwareUpdate.ParseDFU_File(text, out _, out _, out _)).Message);

            // A 65536-byte element size runs past the body of the file, which gives the second
            // message.
            string longElement = ImageFile(289, 0x10000);
            Assert.Contains("run past the end", Assert.Throws<InvalidDataException>(() => firmwareUpdate.ParseDFU_File(longElement, out _, out _, out _)).Message);
        }

        [Fact]
        public void OpenDfuDeviceReadsLayoutAndTransferSize()
        {
            Assert.NotEqual(IntPtr.Zero, firmwareUpdate.OpenDFU_Device(out var sectors, out UInt16 payloadSize));
            Assert.True(FirmwareUpdate.isDeviceOpen);
            Assert.Equal(2048, payloadSize);
            // The expected sectors match the layout example: four 16K sectors, then one 64K
            // sector, all of Type 7.
            Assert.Equal(5, sectors.Count);
            Assert.Equal(0x0800C000u, sectors[3].StartAddress);
            Assert.Equal(0x4000u, sectors[3].Size);
            Assert.Equal(0x08010000u, sectors[4].StartAddress);
            Assert.Equal(0x10000u, sectors[4].Size);
            Assert.All(sectors, s => Assert.Equal(7, s.Type));
        }

        [Fact]
        public void WithoutDeviceUpdateFailsOnceAndMassEraseSaysSo()
        {
            // With this value set, the test expects no DFU device to open.
            Environment.SetEnvironmentVariable("USB_STUB_DEVICE", "1234:5678");
            firmwareUpdate.UpdateFirmware(ImageFile(), false);
            Assert.False(FirmwareUpdate.isDeviceOpen);
            // Exactly one failed report, and it is the last one, so the update stops right after
            // reporting that no device was found.
            var failure = Assert.Single(reports, r => r.Failed);
            Assert.Contains("No DFU device found", failure.Message);
            Assert.Same(failure, reports[reports.Count - 1]);
            Assert.Contains("no DFU device found", firmwareUpdate.MassErase());
        }

        [Fact]
        public void DfuErrorStopsUpdateAndIsClearedBeforeTheNextJob()
        {
            // Moves the first element to 0x08020000; the test expects the write to fail with
            // errADDRESS.
            firmwareUpdate.UpdateFirmware(ImageFile(285, 0x08020000), false);
            var failure = reports[reports.Count - 1];
            Assert.True(failure.Failed);
            Assert.Contains("errADDRESS", failure.Message);
            // MassErase starts with ClearError, so its success shows the error state left by the
            // failed update gets cleared.
            Assert.Equal("Mass erase done", firmwareUpdate.MassErase());
        }
    }
}
