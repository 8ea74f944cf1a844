namespace DFU_Example
{
    partial class MainForm
    {
        /// <summary>
        /// Требуется переменная конструктора.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Обязательный метод для поддержки конструктора - не изменяйте
        /// содержимое данного метода при помощи редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnProgram = new System.Windows.Forms.Button();
            this.btnMassErase = new System.Windows.Forms.Button();
            this.Progress = new System.Windows.Forms.ProgressBar();
            this.dlgOpenFile = new System.Windows.Forms.OpenFileDialog();
            this.button_reset_protection = new System.Windows.Forms.Button();
            this.checkBox_rdp = new System.Windows.Forms.CheckBox();
            this.button_checkUSB = new System.Windows.Forms.Button();
            this.richTextBox_console = new System.Windows.Forms.RichTextBox();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.toolStripLabel_usb = new System.Windows.Forms.ToolStripLabel();
            this.toolStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnProgram
            // 
            this.btnProgram.Location = new System.Drawing.Point(133, 20);
            this.btnProgram.Name = "btnProgram";
            this.btnProgram.Size = new System.Drawing.Size(108, 77);
            this.btnProgram.TabIndex = 0;
            this.btnProgram.Text = "Program";
            this.btnProgram.UseVisualStyleBackColor = true;
            this.btnProgram.Click += new System.EventHandler(this.btnProgram_Click);
            // 
            // btnMassErase
            // 
            this.btnMassErase.Location = new System.Drawing.Point(12, 65);
            this.btnMassErase.Name = "btnMassErase";
            this.btnMassErase.Size = new System.Drawing.Size(97, 32);
            this.btnMassErase.TabIndex = 1;
            this.btnMassErase.Text = "Mass erase";
            this.btnMassErase.UseVisualStyleBackColor = true;
            this.btnMassErase.Click += new System.EventHandler(this.btnMassErase_Click);
            // 
            // Progress
            // 
            this.Progress.Location = new System.Drawing.Point(15, 116);
            this.Progress.Name = "Progress";
            this.Progress.Size = new System.Drawing.Size(386, 25);
            this.Progress.TabIndex = 2;
            // 
            // dlgOpenFile
            // 
            this.dlgOpenFile.Filter = "DFU files|*.dfu|All files|*.*";
            this.dlgOpenFile.Title = "Select DFU file";
            // 
            // button_reset_protection
            // 
            this.button_reset_protection.Location = new System.Drawing.Point(247, 18);
            this.button_reset_protection.Name = "button_reset_protection";
            this.button_reset_protection.Size = new System.Drawing.Size(97, 29);
            this.button_reset_protection.TabIndex = 4;
            this.button_reset_protection.Text = "Reset";
            this.button_reset_protection.UseVisualStyleBackColor = true;
            this.button_reset_protection.Visible = false;
            this.button_reset_protection.Click += new System.EventHandler(this.button_reset_protection_Click);
            // 
            // checkBox_rdp
            // 
            this.checkBox_rdp.AutoSize = true;
            this.checkBox_rdp.Checked = true;
            this.checkBox_rdp.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBox_rdp.Location = new System.Drawing.Point(247, 53);
            this.checkBox_rdp.Name = "checkBox_rdp";
            this.checkBox_rdp.Size = new System.Drawing.Size(46, 16);
            this.checkBox_rdp.TabIndex = 6;
            this.checkBox_rdp.Text = "RDP";
            this.checkBox_rdp.UseVisualStyleBackColor = true;
            this.checkBox_rdp.Visible = false;
            // 
            // button_checkUSB
            // 
            this.button_checkUSB.Location = new System.Drawing.Point(13, 20);
            this.button_checkUSB.Name = "button_checkUSB";
            this.button_checkUSB.Size = new System.Drawing.Size(96, 39);
            this.button_checkUSB.TabIndex = 7;
            this.button_checkUSB.Text = "Check USB";
            this.button_checkUSB.UseVisualStyleBackColor = true;
            this.button_checkUSB.Click += new System.EventHandler(this.button_checkUSB_Click);
            // 
            // richTextBox_console
            // 
            this.richTextBox_console.Location = new System.Drawing.Point(13, 147);
            this.richTextBox_console.Name = "richTextBox_console";
            this.richTextBox_console.Size = new System.Drawing.Size(388, 172);
            this.richTextBox_console.TabIndex = 8;
            this.richTextBox_console.Text = "";
            // 
            // toolStrip1
            // 
            this.toolStrip1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripLabel_usb});
            this.toolStrip1.Location = new System.Drawing.Point(0, 325);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(410, 25);
            this.toolStrip1.TabIndex = 9;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // toolStripLabel_usb
            // 
            this.toolStripLabel_usb.Name = "toolStripLabel_usb";
            this.toolStripLabel_usb.Size = new System.Drawing.Size(39, 22);
            this.toolStripLabel_usb.Text = "None";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(410, 350);
            this.Controls.Add(this.toolStrip1);
            this.Controls.Add(this.richTextBox_console);
            this.Controls.Add(this.button_checkUSB);
            this.Controls.Add(this.checkBox_rdp);
            this.Controls.Add(this.button_reset_protection);
            this.Controls.Add(this.Progress);
            this.Controls.Add(this.btnMassErase);
            this.Controls.Add(this.btnProgram);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.Text = "DORBENO DFU Programmer";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button btnProgram;
        private System.Windows.Forms.Button btnMassErase;
        private System.Windows.Forms.ProgressBar Progress;
        private System.Windows.Forms.OpenFileDialog dlgOpenFile;
        private System.Windows.Forms.Button button_reset_protection;
        private System.Windows.Forms.CheckBox checkBox_rdp;
        private System.Windows.Forms.Button button_checkUSB;
        private System.Windows.Forms.RichTextBox richTextBox_console;
        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.ToolStripLabel toolStripLabel_usb;
    }
}
