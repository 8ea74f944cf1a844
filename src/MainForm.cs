/*
 * Runs a one-window flashing tool. At load it probes USB, trying HID and then DFU, and shows the
 * result in the status strip. Programming writes an embedded image to a file and flashes it on a
 * worker thread. Progress from the worker is marshalled to the UI thread. A per-user registry key
 * keeps a start date and a run count, and these set the remaining-uses text in the title.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DFU_Example.Properties;
using static DFU_Example.FirmwareUpdate;


namespace DFU_Example
{
    public partial class MainForm : Form
    {

        /// <summary>
        /// One instance serves flashing, erasing and device checks, so its event subscription lasts
        /// between clicks.
        /// </summary>
        private readonly FirmwareUpdate firmwareUpdate = new FirmwareUpdate();

        /// <summary>
        /// Values Y, M, D and C hold the start date parts and the run count, all stored as strings.
        /// </summary>
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\" + "DORBENOTest");
        private uint days_now = 0;
        private uint days_registry = 0;
        private uint count_registry = 0;
        /// <summary>
        /// The title shows each of these limits minus the stored count or the elapsed day value.
        /// </summary>
        private uint protection_count_max = 5;
        private uint protection_time_max = 2;

        private bool isProtectMode = true;

        public MainForm()
        {
            InitializeComponent();

           // This must follow InitializeComponent, which sets the title that checkRegistry then
           // overwrites.
           checkRegistry();
        }

        void checkRegistry()
        {
            string[] subKeys = registryKey.GetValueNames();

            
            // Any value count other than exactly four, including a new empty key, resets all four
            // values to today with a count of 0.
            if (subKeys.Count() != 4)
            {
                registryKey.SetValue("Y", DateTime.Today.Year.ToString());
                registryKey.SetValue("M", DateTime.Today.Month.ToString());
                registryKey.SetValue("D", DateTime.Today.Day.ToString());
                registryKey.SetValue("C", "0");
            }

            // Each date becomes year*365 + month*12 + day. With the same year and day and a month
            // one higher, the difference is 12.
            days_now = uint.Parse(DateTime.Today.Year.ToString()) * 365 + uint.Parse(DateTime.Today.Month.ToString()) * 12 + uint.Parse(DateTime.Today.Day.ToString());
            days_registry = uint.Parse(registryKey.GetValue("Y").ToString()) * 365 + uint.Parse(registryKey.GetValue("M").ToString()) * 12 + uint.Parse(registryKey.GetValue("D").ToString());
            count_registry = uint.Parse(registryKey.GetValue("C").ToString());

            this.Text = "DORBENO programmer" + "  " + string.Format("{0} counts / ", protection_count_max - count_registry) + string.Format("{0} days Left", protection_time_max - (days_now - days_registry) );
        }

        private async void btnProgram_Click(object sender, EventArgs e)
        {
            isProtectMode = false;
            string fn;
            // No other device job starts until this flash has ended.
            btnProgram.Enabled = btnMassErase.Enabled = button_checkUSB.Enabled = false;

            AppendConsole(richTextBox_console, "Programming DFU Device, Please Wait..." + Environment.NewLine);
            try
            {
                // Removing the handler before adding it keeps one subscription after repeated
                // clicks, so each event is handled once.
                firmwareUpdate.OnFirmwareUpdateProgress -= FirmwareUpdateProgressCallback;
                firmwareUpdate.OnFirmwareUpdateProgress += FirmwareUpdateProgressCallback;

                fn = "bl.exe";
                // The image is written to bl.exe in the working directory. checkBox_rdp starts
                // checked and hidden, so bl_rdp is chosen.
                if (checkBox_rdp.Checked) File.WriteAllBytes(fn, Properties.Resources.bl_rdp);
                else File.WriteAllBytes(fn, Properties.Resources.bl);

                firmwareUpdate.ParseDFU_File(fn, out _, out _, out _);
                

                // This runs on a thread pool thread so the form stays responsive, so progress
                // events arrive off the UI thread.
                await Task.Run(() => firmwareUpdate.UpdateFirmware(fn, false));


                File.Delete(fn);

                // Only a run that left the device open is counted, and the count is stored before
                // the title is refreshed.
                if (FirmwareUpdate.isDeviceOpen)
                {
                    count_registry +=1;
                    registryKey.SetValue("C", count_registry.ToString());
                }
                checkRegistry();

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                btnProgram.Enabled = btnMassErase.Enabled = button_checkUSB.Enabled = true;
            }
        }

        private void btnMassErase_Click(object sender, EventArgs e)
        {

            AppendConsole(richTextBox_console, "Erasing DFU Device, Please Wait..." + Environment.NewLine);

            // This runs on the UI thread, so the form is blocked until MassErase returns its
            // status text.
            string message = firmwareUpdate.MassErase();
            AppendConsole(richTextBox_console, message + Environment.NewLine);
            
        }

        private void FirmwareUpdateProgressCallback(object sender, FirmwareUpdateProgressEventArgs e)
        {
            if (Progress.InvokeRequired)
            {
                // Invoke waits for the UI thread, so the worker pauses until each update is shown.
                Invoke(new EventHandler<FirmwareUpdateProgressEventArgs>(FirmwareUpdateProgressCallback), new[] { sender, e });
            }
            else
            {
                AppendConsole(richTextBox_console, e.Message + Environment.NewLine);
                // The cast truncates, so 57.9 becomes 57. The bar's default range is 0 to 100, and
                // a value outside it throws.
                Progress.Value = (int)e.Percentage;
                if (e.Failed) MessageBox.Show(e.Message, "Firmware update failed\n");
                
            }
        }

           private void button_reset_protection_Click(object sender, EventArgs e)
        {
            // This writes today's date and a zero count, the same values checkRegistry writes for
            // a malformed key.
            RegistryKey _registryKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\" + "DORBENOTest");

            _registryKey.SetValue("Y", DateTime.Today.Year.ToString());
            _registryKey.SetValue("M", DateTime.Today.Month.ToString());
            _registryKey.SetValue("D", DateTime.Today.Day.ToString());
            _registryKey.SetValue("C", "0");
            checkRegistry();
        }

        private void button_checkUSB_Click(object sender, EventArgs e)
        {
            checkUSB();
        }

        private void checkUSB()
        {
            
            // The label is reset first so a failed check never leaves an earlier result showing.
            toolStripLabel_usb.Text = "NONE";
            toolStripLabel_usb.ForeColor = Color.Red;

            List<MappingSector> mappingSector;
            UInt16 PayloadSize = 1024;
            IntPtr the_device_h = System.IntPtr.Zero;

            AppendConsole(richTextBox_console, "Checking HID Device, Please Wait..." + Environment.NewLine);
            // An HID match ends the check. The DFU probe runs only when no HID device is found.
            if (firmwareUpdate.FindDevice(firmwareUpdate.HID_VID, firmwareUpdate.HID_PID))
            {
                AppendConsole(richTextBox_console, "HID device found\n");

                toolStripLabel_usb.Text = "HID";
                toolStripLabel_usb.ForeColor = Color.Green;
            }
            else
            {
                try
                {
                    AppendConsole(richTextBox_console, "Checking DFU Device, Please Wait..." + Environment.NewLine);
                    // A thrown error is logged and leaves the handle at zero, which is then
                    // reported as no device.
                    the_device_h = firmwareUpdate.OpenDFU_Device(out mappingSector, out PayloadSize);
                }
                catch(Exception ex)
                {
                    AppendConsole(richTextBox_console, ex.Message + Environment.NewLine);
                }

                if(the_device_h != IntPtr.Zero)
                {
                    AppendConsole(richTextBox_console, "DFU Device Found\n");

                    toolStripLabel_usb.Text = "DFU";
                    toolStripLabel_usb.ForeColor = Color.Blue;
                }
                else AppendConsole(richTextBox_console, "Devices not found\n");
            }
            
        }

        void AppendConsole(RichTextBox richtextbox, string message)
        {
            if(richtextbox.InvokeRequired)
            {
                // BeginInvoke queues the append without waiting, so worker threads are not blocked
                // by console output.
                richtextbox.BeginInvoke((MethodInvoker)delegate { richtextbox.Text += message;
                    richtextbox.SelectionStart = richtextbox.Text.Length;
                    richtextbox.ScrollToCaret();
                    richTextBox_console.Update();
                });
            }
            else
            {
                richtextbox.Text += message;
                richtextbox.SelectionStart = richtextbox.Text.Length;
                richtextbox.ScrollToCaret();
                // Update repaints at once, so text appears even while the UI thread is busy, such
                // as during mass erase.
                richTextBox_console.Update();
            }
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            AppendConsole(richTextBox_console, "Ver 1.0.1.0\n");

            checkUSB();
        }
    }
}
