/*
 * Lets the user open a serial port, optionally accepting connections, or connect to a typed server
 * address, through the controller handed to Init. Init must run before OK is clicked, because it
 * stores the controller and fills the port list.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Diagnostics;

namespace IxmeLin
{
	public class DlgOpen : Form
	{
		private Button btnOK;
		private Button btnCancel;
		private RadioButton radioSerialPort;
		private RadioButton radioServer;
		private ComboBox comboPort;
		private CheckBox chkAcceptConnection;
		private TextBox textServer;
		private LORVAVIA.Controller m_controller;

		public DlgOpen()
		{
			InitializeComponent();
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
        {
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.radioSerialPort = new System.Windows.Forms.RadioButton();
            this.radioServer = new System.Windows.Forms.RadioButton();
            this.comboPort = new System.Windows.Forms.ComboBox();
            this.chkAcceptConnection = new System.Windows.Forms.CheckBox();
            this.textServer = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(112, 100);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 5;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(193, 100);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 6;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // radioSerialPort
            // 
            this.radioSerialPort.AutoSize = true;
            this.radioSerialPort.Checked = true;
            this.radioSerialPort.Location = new System.Drawing.Point(12, 12);
            this.radioSerialPort.Name = "radioSerialPort";
            this.radioSerialPort.Size = new System.Drawing.Size(80, 16);
            this.radioSerialPort.TabIndex = 0;
            this.radioSerialPort.TabStop = true;
            this.radioSerialPort.Text = "Serial port";
            this.radioSerialPort.UseVisualStyleBackColor = true;
            // 
            // comboPort
            // 
            this.comboPort.FormattingEnabled = true;
            this.comboPort.Location = new System.Drawing.Point(98, 10);
            this.comboPort.Name = "comboPort";
            this.comboPort.Size = new System.Drawing.Size(170, 20);
            this.comboPort.TabIndex = 1;
            // 
            // chkAcceptConnection
            // 
            this.chkAcceptConnection.AutoSize = true;
            this.chkAcceptConnection.Location = new System.Drawing.Point(98, 36);
            this.chkAcceptConnection.Name = "chkAcceptConnection";
            this.chkAcceptConnection.Size = new System.Drawing.Size(120, 16);
            this.chkAcceptConnection.TabIndex = 2;
            this.chkAcceptConnection.Text = "Accept connection";
            this.chkAcceptConnection.UseVisualStyleBackColor = true;
            // 
            // radioServer
            // 
            this.radioServer.AutoSize = true;
            this.radioServer.Location = new System.Drawing.Point(12, 66);
            this.radioServer.Name = "radioServer";
            this.radioServer.Size = new System.Drawing.Size(56, 16);
            this.radioServer.TabIndex = 3;
            this.radioServer.Text = "Server";
            this.radioServer.UseVisualStyleBackColor = true;
            // 
            // textServer
            // 
            this.textServer.Location = new System.Drawing.Point(98, 64);
            this.textServer.Name = "textServer";
            this.textServer.Size = new System.Drawing.Size(170, 19);
            this.textServer.TabIndex = 4;
            // 
            // DlgOpen
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 139);
            this.Controls.Add(this.textServer);
            this.Controls.Add(this.radioServer);
            this.Controls.Add(this.chkAcceptConnection);
            this.Controls.Add(this.comboPort);
            this.Controls.Add(this.radioSerialPort);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DlgOpen";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Connect";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

		#endregion

		internal void Init(LORVAVIA.Controller controller)
		{
			m_controller = controller;
			// Only the port names present at this moment are listed, but the combo box still takes
			// a typed name, and OK uses its text.
			comboPort.Items.AddRange(SerialPort.GetPortNames());
		}

		private void btnCancel_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void btnOK_Click(object sender, EventArgs e)
		{
			bool opened = false;
			try
			{
				if (radioServer.Checked)
				{
					opened = m_controller.ConnectTo(textServer.Text);
				}
				else
				{
					opened = m_controller.OpenSerialPort(comboPort.Text, chkAcceptConnection.Checked);
				}
			}
			catch (Exception ex)
			{
				Debug.WriteLine(ex.Message);
				MessageBox.Show(String.Format(radioServer.Checked ? "failed to connect server.\n{0}" : "failed to open port.\n{0}", ex.Message));
			}

			// A false result or an exception leaves the dialog open, so the user can change the
			// choice and try again.
			if (opened)
			{
				DialogResult = DialogResult.OK;
				Close();
			}
		}
	}
}
