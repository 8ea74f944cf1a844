/*
 * Runs the main form's buttons end to end against a flash file in the temp folder, reading private
 * controls through reflection and the trial counters from the current user's registry. Parallel
 * test runs are turned off for the whole assembly because both test classes share that file and
 * the process-wide environment variables. The constructor resets the file and variables before
 * each test, and Dispose disposes the form.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DFU_Example.Tests
{
    /// <summary>
    /// The form's jobs against the USB stand-in, whose flash lives in a file of this test's own.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// Shared with FirmwareUpdateTests, which deletes it as well.
        /// </summary>
        internal static readonly string Flash = Path.Combine(Path.GetTempPath(), "dfu-example-test-flash.bin");
        MainForm form;

        public MainFormTests()
        {
            File.Delete(Flash);
            Environment.SetEnvironmentVariable("USB_STUB_FLASH", Flash);
            Environment.SetEnvironmentVariable("USB_STUB_DEVICE", null);
        }

        public void Dispose()
        {
            form?.Dispose();
        }

        void Open()
        {
            // Installs a Windows Forms context on the test thread, so work the form posts back
            // runs when Application.DoEvents pumps messages.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            form = new MainForm();
            form.Show();
            Application.DoEvents();
        }

        T Field<T>(string name)
        {
            // Reads private instance fields only; a wrong name makes GetField return null and the
            // call throw.
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Inside this class, Console means this property, not System.Console.
        /// </summary>
        string Console => Field<RichTextBox>("richTextBox_console").Text;

        static uint Stored(string name)
        {
            // The values are stored as text and parsed; a missing key or value throws.
            return uint.Parse(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\DORBENOTest").GetValue(name).ToString());
        }

        [Fact]
        public void StartShowsTrialLeftVersionAndChecksUsb()
        {
            Open();
            // Builds the same day count the title uses, year * 365 + month * 12 + day, so it can
            // be subtracted from the stored start.
            uint today = (uint)(DateTime.Today.Year * 365 + DateTime.Today.Month * 12 + DateTime.Today.Day);
            uint start = Stored("Y") * 365 + Stored("M") * 12 + Stored("D");
            // The title should show five counts and two days in all: with C at 0 and a start equal
            // to today, it reads 5 counts / 2 days.
            Assert.Equal(string.Format("DORBENO programmer  {0} counts / {1} days Left", 5u - Stored("C"), 2u - (today - start)), form.Text);
            Assert.StartsWith("Ver 1.0.1.0\nChecking HID Device", Console);
        }

        [Fact]
        public void CheckUsbShowsDfuHidOrNone()
        {
            Open();
            var label = Field<ToolStripLabel>("toolStripLabel_usb");
            var button = Field<Button>("button_checkUSB");
            button.PerformClick();
            // With USB_STUB_DEVICE cleared the test expects DFU; 0483:5750 matches the HID IDs in
            // FirmwareUpdate.
            Assert.Equal("DFU", label.Text);
            Environment.SetEnvironmentVariable("USB_STUB_DEVICE", "0483:5750");
            button.PerformClick();
            Assert.Equal("HID", label.Text);
            Environment.SetEnvironmentVariable("USB_STUB_DEVICE", "1234:5678");
            button.PerformClick();
            Assert.Equal("NONE", label.Text);
            Assert.EndsWith("Devices not found\n", Console);
        }

        [Fact]
        public void ProgramErasesOnlyTheSectorsItNeedsFlashesBlRdpOnceAndCountsIt()
        {
            // 128 KiB of zeros, so erased bytes (0xFF) show which sectors were touched.
            File.WriteAllBytes(Flash, new byte[0x20000]);
            Open();
            uint count = Stored("C");
            var program = Field<Button>("btnProgram");
            program.PerformClick();
            // A second click while the flash runs starts nothing.
            program.PerformClick();
            // While the flash runs, the test expects the other two buttons to be disabled.
            Assert.False(Field<Button>("btnMassErase").Enabled || Field<Button>("button_checkUSB").Enabled);
            // Pumps messages for up to 30 seconds until Program is enabled again, which marks the
            // end of the job.
            for (DateTime end = DateTime.Now.AddSeconds(30); !program.Enabled && DateTime.Now < end; Thread.Sleep(10))
                Application.DoEvents();

            Assert.Equal(count + 1, Stored("C"));
            Assert.Contains(string.Format("  {0} counts / ", 5u - count - 1), form.Text);
            Assert.Equal(100, Field<ProgressBar>("Progress").Value);
            Assert.Contains("Firmware update complete", Console);
            byte[] image = Properties.Resources.bl_rdp;
            // The image's first element has its size at offset 289 and its data from 293, as laid
            // out in a DfuSe target.
            int size = BitConverter.ToInt32(image, 289);
            byte[] flash = File.ReadAllBytes(Flash);
            Assert.Equal(image.Skip(293).Take(size), flash.Take(size));
            // The byte after the data should be erased but unwritten, and byte 0x4000, in the next
            // 16K sector, should still be 0: only the sector the image covers is erased.
            Assert.Equal(0xFF, flash[size]);
            Assert.Equal(0, flash[0x4000]);
        }

        [Fact]
        public void MassEraseLeavesFlashErased()
        {
            File.WriteAllBytes(Flash, new byte[0x20000]);
            Open();
            Field<Button>("btnMassErase").PerformClick();
            Assert.EndsWith("Mass erase done\n", Console);
            // Every byte being 0xFF shows the whole flash was erased.
            Assert.True(File.ReadAllBytes(Flash).All(b => b == 0xFF));
        }
    }
}
