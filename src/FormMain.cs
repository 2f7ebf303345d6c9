/*
 * Runs the main window of a serial command tool around one LORVAVIA.Controller, which owns the
 * connection, the command list and the send logic. The form binds the controller's data model to
 * the list box, lets the user capture a command from the serial port, reorder or delete commands
 * and send the selected one to output port 1 to 4. The form reacts to events raised by the
 * controller. The connection-change and client-request events are passed to the UI thread with
 * BeginInvoke before they touch any control. The visible buttons, enabled states and window title
 * are derived from the controller's mode: server, local, client or closed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace IxmeLin {
  using System.Drawing;
  using System.Windows.Forms;
  using System.ComponentModel;
  using System.IO.Ports;


  using LORVAVIA;

  public class FormMain : System.Windows.Forms.Form
  {
    private System.Windows.Forms.ListBox listData;
    private System.Windows.Forms.Button btnSend;
    private System.Windows.Forms.RadioButton radioOutPort1;
    private System.Windows.Forms.RadioButton radioOutPort2;
    private System.Windows.Forms.RadioButton radioOutPort3;
    private System.Windows.Forms.RadioButton radioOutPort4;
    private System.Windows.Forms.Button btnExport;
    private System.Windows.Forms.OpenFileDialog openFileDialog1;
    private System.Windows.Forms.SaveFileDialog saveFileDialog1;
    private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
    private System.Windows.Forms.ToolStripMenuItem deleteToolStripMenuItem;
    private System.Windows.Forms.ToolStripMenuItem propertyToolStripMenuItem;
    private System.Windows.Forms.TableLayoutPanel tableLayoutPanelMain;
    private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
    private System.Windows.Forms.TableLayoutPanel tableLayoutPanelWhole;
    private System.Windows.Forms.Button btnImport;
    private System.Windows.Forms.Button btnClear;
    private System.Windows.Forms.Panel panel3;
    private TextBox textBoxConnection;
    private Button btnConnect;
    private Button btnReload;
    private Button btnLED;
    private Panel panelPorts;
    private Button btnReceive;
    private TextBox textBoxRetCode;
    private ToolTip toolTip1;
    private System.ComponentModel.IContainer components;

    /// <summary>
    /// Created in the constructor and used by every handler; Init is only called later, in
    /// FormMain_Load.
    /// </summary>
    LORVAVIA.Controller m_controller;
    /// <summary>
    /// Created on the first Connect click and reused, so the dialog keeps its state between
    /// openings.
    /// </summary>
    DlgOpen            m_dlgOpen;
    /// <summary>
    /// List index under the last mouse press, or -1 before any press or when the press was below
    /// the last item; listData_DragDrop restores it as the selection.
    /// </summary>
    int                m_pressedIndex = -1;

    /// <summary>
    /// Events are hooked here, before the form is shown. The connection and client-request events
    /// are handled with BeginInvoke; the other three update controls directly in the raising
    /// thread.
    /// </summary>
    public FormMain()
    {
      InitializeComponent();

      m_controller = new LORVAVIA.Controller();

      m_controller.OnConnectionChange       += new OnConnectionChangeHandler(this.OnConnectionChange);
      m_controller.OnCommandSelectionChange += new OnCommandSelectionChangeHandler(OnCommandSelectionChange);
      m_controller.OnOutPortSelectionChange += new OnOutPortSelectionChangeHandler(SetOutPort);
      m_controller.OnStatusTextChange       += new OnStatusTextChangeHandler(OnStatusTextChange);
      m_controller.OnClientRequest          += new OnClientRequestHandler(OnClientRequest);
    }

    /// <summary>
    /// Builds the layout: a connection row, then the command list with a button column, then the
    /// port selection and Send row, and a read-only status box at the bottom.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.btnLED = new System.Windows.Forms.Button();
      this.btnReceive = new System.Windows.Forms.Button();
      this.textBoxRetCode = new System.Windows.Forms.TextBox();
      this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
      this.listData = new System.Windows.Forms.ListBox();
      this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
      this.deleteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.propertyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.btnSend = new System.Windows.Forms.Button();
      this.radioOutPort1 = new System.Windows.Forms.RadioButton();
      this.radioOutPort2 = new System.Windows.Forms.RadioButton();
      this.radioOutPort3 = new System.Windows.Forms.RadioButton();
      this.radioOutPort4 = new System.Windows.Forms.RadioButton();
      this.panelPorts = new System.Windows.Forms.Panel();
      this.btnExport = new System.Windows.Forms.Button();
      this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
      this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
      this.tableLayoutPanelMain = new System.Windows.Forms.TableLayoutPanel();
      this.panel3 = new System.Windows.Forms.Panel();
      this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
      this.btnImport = new System.Windows.Forms.Button();
      this.btnClear = new System.Windows.Forms.Button();
      this.btnReload = new System.Windows.Forms.Button();
      this.textBoxConnection = new System.Windows.Forms.TextBox();
      this.btnConnect = new System.Windows.Forms.Button();
      this.tableLayoutPanelWhole = new System.Windows.Forms.TableLayoutPanel();
      this.contextMenuStrip1.SuspendLayout();
      this.panelPorts.SuspendLayout();
      this.tableLayoutPanelMain.SuspendLayout();
      this.panel3.SuspendLayout();
      this.flowLayoutPanel1.SuspendLayout();
      this.tableLayoutPanelWhole.SuspendLayout();
      this.SuspendLayout();
      // 
      // btnLED
      // 
      this.btnLED.Anchor = System.Windows.Forms.AnchorStyles.Left;
      this.btnLED.Location = new System.Drawing.Point(250, 206);
      this.btnLED.Name = "btnLED";
      this.btnLED.Size = new System.Drawing.Size(75, 23);
      this.btnLED.TabIndex = 0;
      this.btnLED.Text = "LED";
      this.btnLED.UseVisualStyleBackColor = true;
      this.btnLED.Click += new System.EventHandler(this.btnLED_Click);
      // 
      // btnReceive
      // 
      this.btnReceive.Enabled = false;
      this.btnReceive.Location = new System.Drawing.Point(3, 90);
      this.btnReceive.Name = "btnReceive";
      this.btnReceive.Size = new System.Drawing.Size(75, 32);
      this.btnReceive.TabIndex = 5;
      this.btnReceive.Text = "Receive";
      this.btnReceive.UseVisualStyleBackColor = true;
      this.btnReceive.Click += new System.EventHandler(this.btnReceive_Click);
      // 
      // textBoxRetCode
      // 
      this.textBoxRetCode.Dock = System.Windows.Forms.DockStyle.Bottom;
      this.textBoxRetCode.Location = new System.Drawing.Point(3, 251);
      this.textBoxRetCode.Name = "textBoxRetCode";
      this.textBoxRetCode.ReadOnly = true;
      this.textBoxRetCode.Size = new System.Drawing.Size(328, 19);
      this.textBoxRetCode.TabIndex = 7;
      // 
      // listData
      // 
      this.listData.AllowDrop = true;
      this.listData.ContextMenuStrip = this.contextMenuStrip1;
      this.listData.Dock = System.Windows.Forms.DockStyle.Fill;
      this.listData.HorizontalScrollbar = true;
      this.listData.ItemHeight = 12;
      this.listData.Location = new System.Drawing.Point(0, 34);
      this.listData.Margin = new System.Windows.Forms.Padding(0);
      this.listData.Name = "listData";
      this.listData.Size = new System.Drawing.Size(247, 160);
      this.listData.TabIndex = 13;
      this.listData.SelectedIndexChanged += new System.EventHandler(this.listData_SelectedIndexChanged);
      this.listData.DragDrop += new System.Windows.Forms.DragEventHandler(this.listData_DragDrop);
      this.listData.MouseMove += new System.Windows.Forms.MouseEventHandler(this.listData_MouseMove);
      this.listData.MouseDown += new System.Windows.Forms.MouseEventHandler(this.listData_MouseDown);
      this.listData.DragEnter += new System.Windows.Forms.DragEventHandler(this.listData_DragEnter);
      // 
      // contextMenuStrip1
      // 
      this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.deleteToolStripMenuItem,
            this.propertyToolStripMenuItem});
      this.contextMenuStrip1.Name = "contextMenuStrip1";
      this.contextMenuStrip1.Size = new System.Drawing.Size(127, 48);
      // 
      // deleteToolStripMenuItem
      // 
      this.deleteToolStripMenuItem.Name = "deleteToolStripMenuItem";
      this.deleteToolStripMenuItem.Size = new System.Drawing.Size(126, 22);
      this.deleteToolStripMenuItem.Text = "Delete";
      this.deleteToolStripMenuItem.Click += new System.EventHandler(this.deleteToolStripMenuItem_Click);
      // 
      // propertyToolStripMenuItem
      // 
      this.propertyToolStripMenuItem.Name = "propertyToolStripMenuItem";
      this.propertyToolStripMenuItem.Size = new System.Drawing.Size(126, 22);
      this.propertyToolStripMenuItem.Text = "Property";
      this.propertyToolStripMenuItem.Click += new System.EventHandler(this.propertyToolStripMenuItem_Click);
      // 
      // btnSend
      // 
      this.btnSend.Anchor = System.Windows.Forms.AnchorStyles.Left;
      this.btnSend.Enabled = false;
      this.btnSend.Location = new System.Drawing.Point(163, 6);
      this.btnSend.Name = "btnSend";
      this.btnSend.Size = new System.Drawing.Size(75, 31);
      this.btnSend.TabIndex = 14;
      this.btnSend.Text = "Send";
      this.btnSend.UseVisualStyleBackColor = true;
      this.btnSend.Click += new System.EventHandler(this.btnSend_Click);
      // 
      // radioOutPort1
      // 
      this.radioOutPort1.AutoSize = true;
      this.radioOutPort1.Checked = true;
      this.radioOutPort1.Location = new System.Drawing.Point(3, 3);
      this.radioOutPort1.Name = "radioOutPort1";
      this.radioOutPort1.Size = new System.Drawing.Size(29, 16);
      this.radioOutPort1.TabIndex = 15;
      this.radioOutPort1.TabStop = true;
      this.radioOutPort1.Text = "1";
      this.radioOutPort1.UseVisualStyleBackColor = true;
      // 
      // radioOutPort2
      // 
      this.radioOutPort2.AutoSize = true;
      this.radioOutPort2.Location = new System.Drawing.Point(38, 3);
      this.radioOutPort2.Name = "radioOutPort2";
      this.radioOutPort2.Size = new System.Drawing.Size(29, 16);
      this.radioOutPort2.TabIndex = 16;
      this.radioOutPort2.Text = "2";
      this.radioOutPort2.UseVisualStyleBackColor = true;
      // 
      // radioOutPort3
      // 
      this.radioOutPort3.AutoSize = true;
      this.radioOutPort3.Location = new System.Drawing.Point(73, 3);
      this.radioOutPort3.Name = "radioOutPort3";
      this.radioOutPort3.Size = new System.Drawing.Size(29, 16);
      this.radioOutPort3.TabIndex = 17;
      this.radioOutPort3.Text = "3";
      this.radioOutPort3.UseVisualStyleBackColor = true;
      // 
      // radioOutPort4
      // 
      this.radioOutPort4.AutoSize = true;
      this.radioOutPort4.Location = new System.Drawing.Point(108, 3);
      this.radioOutPort4.Name = "radioOutPort4";
      this.radioOutPort4.Size = new System.Drawing.Size(29, 16);
      this.radioOutPort4.TabIndex = 18;
      this.radioOutPort4.Text = "4";
      this.radioOutPort4.UseVisualStyleBackColor = true;
      // 
      // panelPorts
      // 
      this.panelPorts.AutoSize = true;
      this.panelPorts.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
      this.panelPorts.Controls.Add(this.radioOutPort1);
      this.panelPorts.Controls.Add(this.radioOutPort4);
      this.panelPorts.Controls.Add(this.radioOutPort2);
      this.panelPorts.Controls.Add(this.radioOutPort3);
      this.panelPorts.Dock = System.Windows.Forms.DockStyle.Left;
      this.panelPorts.Location = new System.Drawing.Point(0, 0);
      this.panelPorts.Name = "panelPorts";
      this.panelPorts.Size = new System.Drawing.Size(140, 43);
      this.panelPorts.TabIndex = 19;
      // 
      // btnExport
      // 
      this.btnExport.Location = new System.Drawing.Point(3, 3);
      this.btnExport.Name = "btnExport";
      this.btnExport.Size = new System.Drawing.Size(75, 23);
      this.btnExport.TabIndex = 20;
      this.btnExport.Text = "Export";
      this.btnExport.UseVisualStyleBackColor = true;
      this.btnExport.Click += new System.EventHandler(this.buttonExport_Click);
      // 
      // openFileDialog1
      // 
      this.openFileDialog1.DefaultExt = "xml";
      this.openFileDialog1.FileName = "RS-Command.xml";
      this.openFileDialog1.Filter = "RS-Command file (*.xml)|*.xml|All Files|*.*";
      // 
      // saveFileDialog1
      // 
      this.saveFileDialog1.DefaultExt = "xml";
      this.saveFileDialog1.FileName = "RS-Command.xml";
      this.saveFileDialog1.Filter = "RS-Command file (*.xml)|*.xml";
      // 
      // tableLayoutPanelMain
      // 
      this.tableLayoutPanelMain.ColumnCount = 2;
      this.tableLayoutPanelMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
      this.tableLayoutPanelMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 81F));
      this.tableLayoutPanelMain.Controls.Add(this.panel3, 0, 2);
      this.tableLayoutPanelMain.Controls.Add(this.flowLayoutPanel1, 1, 1);
      this.tableLayoutPanelMain.Controls.Add(this.listData, 0, 1);
      this.tableLayoutPanelMain.Controls.Add(this.textBoxConnection, 0, 0);
      this.tableLayoutPanelMain.Controls.Add(this.btnConnect, 1, 0);
      this.tableLayoutPanelMain.Controls.Add(this.btnLED, 1, 2);
      this.tableLayoutPanelMain.Dock = System.Windows.Forms.DockStyle.Fill;
      this.tableLayoutPanelMain.Location = new System.Drawing.Point(3, 3);
      this.tableLayoutPanelMain.Name = "tableLayoutPanelMain";
      this.tableLayoutPanelMain.RowCount = 3;
      this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
      this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
      this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 43F));
      this.tableLayoutPanelMain.Size = new System.Drawing.Size(328, 239);
      this.tableLayoutPanelMain.TabIndex = 22;
      // 
      // panel3
      // 
      this.panel3.Controls.Add(this.panelPorts);
      this.panel3.Controls.Add(this.btnSend);
      this.panel3.Dock = System.Windows.Forms.DockStyle.Fill;
      this.panel3.Location = new System.Drawing.Point(0, 196);
      this.panel3.Margin = new System.Windows.Forms.Padding(0);
      this.panel3.Name = "panel3";
      this.panel3.Size = new System.Drawing.Size(247, 43);
      this.panel3.TabIndex = 24;
      // 
      // flowLayoutPanel1
      // 
      this.flowLayoutPanel1.Controls.Add(this.btnExport);
      this.flowLayoutPanel1.Controls.Add(this.btnImport);
      this.flowLayoutPanel1.Controls.Add(this.btnClear);
      this.flowLayoutPanel1.Controls.Add(this.btnReceive);
      this.flowLayoutPanel1.Controls.Add(this.btnReload);
      this.flowLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
      this.flowLayoutPanel1.Location = new System.Drawing.Point(247, 34);
      this.flowLayoutPanel1.Margin = new System.Windows.Forms.Padding(0);
      this.flowLayoutPanel1.Name = "flowLayoutPanel1";
      this.flowLayoutPanel1.Size = new System.Drawing.Size(81, 162);
      this.flowLayoutPanel1.TabIndex = 23;
      // 
      // btnImport
      // 
      this.btnImport.Location = new System.Drawing.Point(3, 32);
      this.btnImport.Name = "btnImport";
      this.btnImport.Size = new System.Drawing.Size(75, 23);
      this.btnImport.TabIndex = 21;
      this.btnImport.Text = "Import";
      this.btnImport.UseVisualStyleBackColor = true;
      this.btnImport.Click += new System.EventHandler(this.buttonImport_Click);
      // 
      // btnClear
      // 
      this.btnClear.Location = new System.Drawing.Point(3, 61);
      this.btnClear.Name = "btnClear";
      this.btnClear.Size = new System.Drawing.Size(75, 23);
      this.btnClear.TabIndex = 22;
      this.btnClear.Text = "Clear";
      this.btnClear.UseVisualStyleBackColor = true;
      this.btnClear.Click += new System.EventHandler(this.buttonClear_Click);
      // 
      // btnReload
      // 
      this.btnReload.Location = new System.Drawing.Point(3, 128);
      this.btnReload.Name = "btnReload";
      this.btnReload.Size = new System.Drawing.Size(75, 23);
      this.btnReload.TabIndex = 22;
      this.btnReload.Text = "Reload";
      this.btnReload.UseVisualStyleBackColor = true;
      this.btnReload.Visible = false;
      this.btnReload.Click += new System.EventHandler(this.btnReload_Click);
      // 
      // textBoxConnection
      // 
      this.textBoxConnection.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
      this.textBoxConnection.Location = new System.Drawing.Point(3, 7);
      this.textBoxConnection.Name = "textBoxConnection";
      this.textBoxConnection.ReadOnly = true;
      this.textBoxConnection.Size = new System.Drawing.Size(241, 19);
      this.textBoxConnection.TabIndex = 26;
      this.textBoxConnection.Text = "Disconnected";
      // 
      // btnConnect
      // 
      this.btnConnect.Anchor = System.Windows.Forms.AnchorStyles.Left;
      this.btnConnect.Location = new System.Drawing.Point(250, 5);
      this.btnConnect.Name = "btnConnect";
      this.btnConnect.Size = new System.Drawing.Size(75, 23);
      this.btnConnect.TabIndex = 27;
      this.btnConnect.Text = "Connect";
      this.btnConnect.UseVisualStyleBackColor = true;
      this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
      // 
      // tableLayoutPanelWhole
      // 
      this.tableLayoutPanelWhole.ColumnCount = 1;
      this.tableLayoutPanelWhole.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
      this.tableLayoutPanelWhole.Controls.Add(this.textBoxRetCode, 0, 1);
      this.tableLayoutPanelWhole.Controls.Add(this.tableLayoutPanelMain, 0, 0);
      this.tableLayoutPanelWhole.Dock = System.Windows.Forms.DockStyle.Fill;
      this.tableLayoutPanelWhole.Location = new System.Drawing.Point(0, 0);
      this.tableLayoutPanelWhole.Name = "tableLayoutPanelWhole";
      this.tableLayoutPanelWhole.RowCount = 2;
      this.tableLayoutPanelWhole.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
      this.tableLayoutPanelWhole.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 28F));
      this.tableLayoutPanelWhole.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
      this.tableLayoutPanelWhole.Size = new System.Drawing.Size(334, 273);
      this.tableLayoutPanelWhole.TabIndex = 23;
      // 
      // FormMain
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(334, 273);
      this.Controls.Add(this.tableLayoutPanelWhole);
      this.KeyPreview = true;
      this.MinimumSize = new System.Drawing.Size(350, 310);
      this.Name = "FormMain";
      this.Text = "IXVETO-RS Controller";
      this.Load += new System.EventHandler(this.FormMain_Load);
      this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.FormMain_KeyPress);
      this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FormMain_KeyDown);
      this.contextMenuStrip1.ResumeLayout(false);
      this.panelPorts.ResumeLayout(false);
      this.panelPorts.PerformLayout();
      this.tableLayoutPanelMain.ResumeLayout(false);
      this.tableLayoutPanelMain.PerformLayout();
      this.panel3.ResumeLayout(false);
      this.panel3.PerformLayout();
      this.flowLayoutPanel1.ResumeLayout(false);
      this.tableLayoutPanelWhole.ResumeLayout(false);
      this.tableLayoutPanelWhole.PerformLayout();
      this.ResumeLayout(false);

    }

    private void radioPortOpen_Clicked(object sender, System.EventArgs e)
    {
    }

    private void FormMain_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
    {
      // KeyPreview is set, so the form receives key presses before the focused control and passes
      // every one of them to the controller's shortcut lookup.
      m_controller.ExecuteShortcutKey(e);
    }

    private void FormMain_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
    {
    }

    /// <summary>
    /// Runs on the UI thread. Client mode shows only Reload; the other modes show capture, clear,
    /// import, export and port selection instead. An empty remoteAddress in server mode means no
    /// client is attached yet.
    /// </summary>
    private void OnConnectionChangeInMain(string portName, string remoteAddress)
    {
      btnReload.Visible = m_controller.IsClient();

      bool b = !m_controller.IsClient();
      btnReceive.Visible = b;
      btnClear.Visible   = b;
      btnImport.Visible  = b;
      btnExport.Visible  = b;
      panelPorts.Visible  = b;

      setBtnSendEnabled();
      btnLED.Enabled     = m_controller.IsOpen();
      btnReceive.Enabled = m_controller.IsOpen();

      if (m_controller.IsServer() || m_controller.IsLocal()) {
        textBoxConnection.Text = String.Format("SerialPort:{0}", portName);
        if (m_controller.IsServer()) {
          if (remoteAddress == "") textBoxConnection.Text += " Waiting connection...";
          else                     textBoxConnection.Text += " Client:" + remoteAddress + " connected.";
          Text = "IXVETO-RS Controller - Server Mode -";
        } else {
          Text = "IXVETO-RS Controller - Local Mode -";
        }
      } else if (m_controller.IsClient()) {
        textBoxConnection.Text = String.Format("Connected to Server:{0}", remoteAddress);
        Text = "IXVETO-RS Controller - Client Mode -";
      } else {
        textBoxConnection.Text = "Disonnected";
        Text = "IXVETO-RS Controller";
      }
    }

    private void FormMain_Load(object sender, System.EventArgs e)
    {
      // Init runs before the data model is bound. The call with empty strings then sets the
      // initial visibility and enabled state from the controller's mode.
      m_controller.Init();
      listData.DataSource = m_controller.GetDataModel();
      OnConnectionChangeInMain("", "");
    }

    void setBtnSendEnabled()
    {
      // Send needs both an open connection and a selected row; SelectedIndex is -1 when nothing is
      // selected.
      btnSend.Enabled = (m_controller.IsOpen() && 0 <= listData.SelectedIndex);
    }

    /// <summary>
    /// Returns 1 when neither button 2, 3 nor 4 is checked, so a result outside 1 to 4 is never
    /// returned.
    /// </summary>
    int GetOutPort()
    {
      if      (radioOutPort2.Checked) return 2;
      else if (radioOutPort3.Checked) return 3;
      else if (radioOutPort4.Checked) return 4;
      return 1;
    }

    /// <summary>
    /// Values outside 1 to 4 change nothing, so the current radio selection stays.
    /// </summary>
    void SetOutPort(int idx)
    {
      if      (idx == 1) radioOutPort1.Checked = true;
      else if (idx == 2) radioOutPort2.Checked = true;
      else if (idx == 3) radioOutPort3.Checked = true;
      else if (idx == 4) radioOutPort4.Checked = true;
		}

    private void listData_SelectedIndexChanged(object sender, System.EventArgs e)
    {
      RSCommand cmd = null;
      DataModel dm = null;

      setBtnSendEnabled();
      int idx = listData.SelectedIndex;
      dm = (DataModel)listData.DataSource;
      if (idx < 0 || dm.Count <= idx) return;
			
      cmd = dm[idx];
      // A stored port of 0 means the command has no port of its own, so the user's current port
      // choice is kept.
      if (cmd.GetOutPort() != 0) SetOutPort(cmd.GetOutPort());
    }

    void setAllControlEnabled(bool enable)
    {
      btnLED.Enabled = enable;
      btnReceive.Enabled = enable;
      listData.Enabled = enable;
      panelPorts.Enabled = enable;
      // When controls are enabled again, Send is recomputed instead of set to true, so it stays
      // off without a connection or selection.
      if (enable) setBtnSendEnabled();
      else        btnSend.Enabled = false;
    }

    private void btnLED_Click(object sender, System.EventArgs e)
    {
      if (!m_controller.SendLED()) {
        MessageBox.Show("port read timeout");
      }
    }

    /// <summary>
    /// Captures one command from the device. It writes "r" and waits for "Y", then reads an 'S'
    /// byte, COMMAND_SIZE data bytes and an 'E' byte. The command gets a unique name and the
    /// current port, and is appended and selected.
    /// </summary>
    private void btnReceive_Click(object sender, System.EventArgs e)
    {
      SerialPort port = null;
      int i, timeout = 0;
      RSCommand cmd = null;
      string str = null, strname = null;
      DataModel dm = null;

      int data;
      if (!m_controller.IsServer() && !m_controller.IsLocal()) {
        Debug.Print("IxmeLin::FormMain::btnReceive_Click" + " Not Opened ");
        return;
      }
      port = m_controller.GetPort();

      port.Write("r");

      timeout = 0;
      str = "";
      // Polls about 100 times with a 1 ms sleep. Only the last byte read is kept, so the loop ends
      // as soon as any single byte is 'Y'.
      while (!str.Contains("Y")) {
        if (timeout++ >= 100) break;
        if (0 < port.BytesToRead) str = ((char)port.ReadByte()).ToString();
        Thread.Sleep(1);
      }
      if (!str.Contains("Y")) {
        MessageBox.Show("port read timeout");
        return;
      }

      // Controls stay disabled while the frame is read. Every early return below enables them
      // again.
      setAllControlEnabled(false);

      timeout = 0;
      str = "";

      data = port.ReadByte();
      if (data != 'S') {
        MessageBox.Show("Read Data S error");
        setAllControlEnabled(true);
        return;
      }
      cmd = new RSCommand();
      // Each data byte may take up to 1000 ms. The finally block puts the timeout back to infinite
      // even when a read throws.
      port.ReadTimeout = 1000;
      try {
        for (i = 0; i < RSCommand.COMMAND_SIZE; i++) {
          data = port.ReadByte();
          Debug.WriteLine("[" + i + "] " + data);
          if (data < 0) {
            MessageBox.Show("Read Data  error");
            setAllControlEnabled(true);
            return;
          }
          cmd.Push((byte)data);
        }

        data = port.ReadByte();
      } catch (TimeoutException) {
        MessageBox.Show("port read timeout");
        setAllControlEnabled(true);
        return;
      } finally {
        port.ReadTimeout = SerialPort.InfiniteTimeout;
      }
      if (data != 'E') {
        MessageBox.Show("Read Data S error");
        setAllControlEnabled(true);
        return;
      }

      setAllControlEnabled(true);

      dm = (DataModel)listData.DataSource;

      // With 3 commands the name tried first is command_3; if it is taken, command_3_0 to
      // command_3_99 follow. If all of them are taken, the loop ends with i equal to 100 and the
      // capture is discarded.
      strname = String.Format("command_{0}", dm.Count);
      if (m_controller.HasCommandName(strname)) {
        for (i = 0; i < 100; i++) {
          strname = String.Format("command_{0}_{1}", dm.Count, i);
          if (!m_controller.HasCommandName(strname)) break;
        }
        if (i == 100) {
          MessageBox.Show("Failed to assign command name");
          return;
        }
      }
      cmd.SetName(strname);
      cmd.SetOutPort(GetOutPort());
      dm.Add(cmd);
      listData.SetSelected(dm.Count-1, true);
    }

    void btnSend_Click(object sender, System.EventArgs e)
    {
      // With no row selected this passes -1; the button is disabled in that case.
      m_controller.Send(listData.SelectedIndex, GetOutPort());
    }

    private void buttonExport_Click(object sender, System.EventArgs e)
    {
      if (saveFileDialog1.ShowDialog(this) == DialogResult.OK) {
        m_controller.Export(saveFileDialog1.FileName);
      }
		}

    private void buttonImport_Click(object sender, System.EventArgs e)
    {
      if (openFileDialog1.ShowDialog(this) == DialogResult.OK) {
        Debug.WriteLine("FileName:" + openFileDialog1.FileName);
        m_controller.Import(openFileDialog1.FileName);
      }
    }

    private void deleteToolStripMenuItem_Click(object sender, System.EventArgs e)
    {
      int idx = 0;
      DataModel dm = null;

      idx = listData.SelectedIndex;
      Debug.WriteLine("index :" + idx);
      dm = (DataModel)listData.DataSource;
      // The index is checked against the model, since SelectedIndex is -1 when nothing is
      // selected.
      if (0 <= idx && idx < dm.Count) {
        dm.RemoveAt(idx);
      }
		}

    private void propertyToolStripMenuItem_Click(object sender, System.EventArgs e)
    {
      ShowCommandPropertyDialog();
    }

    void ShowCommandPropertyDialog()
    {
      int idx = 0;
      DlgCommandProperty dlg = null;

      idx = listData.SelectedIndex;
      Debug.WriteLine("index :" + idx);
      if (0 <= idx && idx < listData.Items.Count) {
        dlg = new DlgCommandProperty();
        // The dialog works on the controller's command at this index. The OK result is only
        // logged, and the dialog is disposed here because a form shown with ShowDialog is not
        // disposed when it closes.
        dlg.Init(m_controller, idx);
        if (dlg.ShowDialog(this) == DialogResult.OK) {
          Debug.WriteLine("prop;" + dlg.textName.Text);
        }
        dlg.Dispose();
      }
    }

    private void buttonClear_Click(object sender, System.EventArgs e)
    {
      if (MessageBox.Show("Delete all commands?", "", MessageBoxButtons.YesNo) == DialogResult.Yes) {
        m_controller.Clear();
      }
    }


    private void btnReload_Click(object sender, System.EventArgs e)
    {
      m_controller.Reload();
    }

    private void listData_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
    {
      // A left double-click with Alt alone opens the properties and with no modifier sends. This
      // uses the selection made by the first click, before the row under this press is selected
      // below.
      if (2 <= e.Clicks && e.Button == MouseButtons.Left) {
        if (ModifierKeys == Keys.Alt) {
          ShowCommandPropertyDialog();
        } else if (ModifierKeys == Keys.None) {
          m_controller.Send(listData.SelectedIndex, GetOutPort());
        }
      }

      Debug.Print("{0} {1} {2}", "IxmeLin::FormMain::listData_MouseDown", 
                   e.Button, e.Clicks);

      int idx;
      Point p = e.Location;
      // IndexFromPoint returns ListBox.NoMatches (-1) below the last item, so m_pressedIndex may
      // be -1.
      idx = listData.IndexFromPoint(p);
      m_pressedIndex = idx;
      if (0 <= idx && idx < listData.Items.Count) {
        listData.SetSelected(idx, true);
			}
      
    }

    private void OnConnectionChange(string portName, string remoteAddress)
    {
      // Raised by the controller, possibly off the UI thread. BeginInvoke queues the update and
      // returns without waiting.
      this.BeginInvoke(new OnConnectionChangeHandler(OnConnectionChangeInMain), portName, remoteAddress);
    }

    private void OnCommandSelectionChange(int idx)
    {
      if (0 <= idx && idx < listData.Items.Count) {
        listData.SetSelected(idx, true);
      }
    }
    
    private void OnStatusTextChange(string statusText) 
    {
      textBoxRetCode.Text = statusText;
    }

    /// <summary>
    /// Update repaints the status box at once, so the "..." text is visible while
    /// ProcessNetworkRequest runs and blocks the UI thread.
    /// </summary>
    private void ClientRequestInMain(string netReq)
    {
      textBoxRetCode.Text = "Request:" + netReq + " ...";
      textBoxRetCode.Update();

      m_controller.ProcessNetworkRequest(netReq);

      textBoxRetCode.Text = "Request:" + netReq + " ... done";
    }

    private void OnClientRequest(string netReq)
    {
      this.BeginInvoke(new OnClientRequestHandler(ClientRequestInMain), netReq);
    }

    private void listData_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
    {
      int idx = 0;
      string str = null;
      RSCommand cmd = null;
      DataModel dm = null;
      ListBox.SelectedObjectCollection col = null;

      // Moving with the left button held starts a drag of the selected items. With no button held,
      // the tooltip shows the hovered command's shortcut key, or nothing when it has none.
      if (e.Button == MouseButtons.Left) {
        col = listData.SelectedItems;
        if (0 < col.Count) {
          listData.DoDragDrop(listData.SelectedItems, DragDropEffects.All);
        }
        return;
      }

      Point p = new Point(e.X, e.Y);
      idx = listData.IndexFromPoint(p);
      dm = (DataModel)listData.DataSource;
		
      if (0 <= idx && idx < dm.Count) {
        cmd = dm[idx];
        str = (cmd.ShortcutKey != Keys.None) ? string.Format("{0}", cmd.ShortcutKey) : "";

				// The tooltip is set only when its text would change.
				if (toolTip1.GetToolTip(listData) != str) {
					toolTip1.SetToolTip(listData, str);
				}
      }
    }
    private void listData_DragEnter(object sender, System.Windows.Forms.DragEventArgs e)
    {
      Debug.WriteLine(e.Data.GetType());
      // Only list selections are accepted, so files or text dropped from outside show the no-drop
      // cursor.
      if (e.Data.GetDataPresent(typeof(ListBox.SelectedObjectCollection))) {
        e.Effect = DragDropEffects.Move;
      } else {
        e.Effect = DragDropEffects.None;
      }
    }

    private void listData_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
    {
      int idx = 0;
      IEnumerator enmIt = null;
      object obj = null;
      RSCommand cmd = null;
      DataModel dm = null;
      ListBox.SelectedObjectCollection col = null;

      if (e.Data.GetDataPresent(typeof(ListBox.SelectedObjectCollection))) {
        // Brings back the selection of the row pressed before the drag, so the comparison with the
        // target row uses the dragged row.
        if (0 <= m_pressedIndex && m_pressedIndex < listData.Items.Count) listData.SetSelected(m_pressedIndex, true);
        Point cp = new Point(e.X, e.Y);
        // DragEventArgs gives screen coordinates, which are converted to list coordinates before
        // the row lookup.
        Point mp = listData.PointToClient(cp);
        idx = listData.IndexFromPoint(mp);
				// Dropping outside the rows or onto the dragged row itself does nothing.
				if (0 <= idx && idx < listData.Items.Count && idx != listData.SelectedIndex) {
          int sidx = 0;
          dm = m_controller.GetDataModel();
          col = (ListBox.SelectedObjectCollection)e.Data.GetData(typeof(ListBox.SelectedObjectCollection));
          enmIt = col.GetEnumerator();
          while (enmIt.MoveNext()) {
            obj = enmIt.Current;
            Debug.WriteLine(listData.Items.IndexOf(obj));
            cmd = (RSCommand)obj;
            if (cmd != null) {
              // Each dragged command is removed and inserted at the target index. The scroll
              // position is saved and restored around the move so the view does not jump; the
              // default single selection means at most one item here.
              sidx = listData.TopIndex;
              dm.Remove(cmd);
              dm.Insert(idx, cmd);
              listData.SetSelected(idx, true);
              listData.TopIndex = sidx;
            }
          }
				}
			}
		}

    private void btnConnect_Click(object sender, EventArgs e)
    {
      if (m_dlgOpen == null) {
        m_dlgOpen = new DlgOpen();
        m_dlgOpen.Init(m_controller);
      }
      if (m_dlgOpen.ShowDialog(this) == DialogResult.OK) {
        Debug.WriteLine("prop;");
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing) {
        try {
          if (this.components != null) this.components.Dispose();
          // Closes the controller's connection together with the form. The finally block runs the
          // base disposal even if disposing the components or closing the connection throws.
          m_controller.CloseConnection();
        } finally {
          base.Dispose(true);
        }
      } else {
        base.Dispose(false);
      }
    }
  }
}
