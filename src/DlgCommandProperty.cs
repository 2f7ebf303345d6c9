/*
 * A modal dialog for editing one command entry held in the data model of a LORVAVIA.Controller.
 * The caller builds the form and then calls Init with the controller and a command index, which
 * copies the name, output port and shortcut into the controls. OK, whether from the button or from
 * Enter in the name box, runs OnOK, which rejects duplicate names, writes name, port and shortcut
 * back, and closes with DialogResult.OK. The shortcut is split into three modifier check boxes and
 * a base key chosen from a fixed list bound to the combo box. Init must run before OnOK, because
 * OnOK uses the controller and index that Init stores.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using System.Diagnostics;

namespace IxmeLin
{
	public class DlgCommandProperty : Form
	{
        /// <summary>
        /// Data source for comboKey, so the order items are added here is the order they appear in
        /// the list. Keys.None comes first so a command can have no shortcut.
        /// </summary>
        private BindingList<Keys> shortcutKeyList;

        private Button btnOK;
		private Button btnCancel;
		public TextBox textName;
		private Label labelName;
        private Panel panel1;
        private RadioButton radioOutPort1;
        private RadioButton radioOutPort4;
        private RadioButton radioOutPort2;
        private RadioButton radioOutPort3;
        private Label label1;
        private Label label2;
        private ComboBox comboKey;
        private CheckedListBox chkListModifier;
        private Container components;
        /// <summary>
        /// Set only by Init. OnOK dereferences it without a check, so OK before Init throws.
        /// </summary>
        private LORVAVIA.Controller m_controller;
        private int m_commandIdx;

        public DlgCommandProperty()
		{
			try
			{
				InitializeComponent();

                // The list is filled completely before it is bound at the end of the constructor,
                // so the combo box receives every key in one step.
                shortcutKeyList = new BindingList<Keys>();
                shortcutKeyList.Add(Keys.None);
                shortcutKeyList.Add(Keys.A);
                shortcutKeyList.Add(Keys.B);
                shortcutKeyList.Add(Keys.C);
                shortcutKeyList.Add(Keys.D);
                shortcutKeyList.Add(Keys.E);
                shortcutKeyList.Add(Keys.F);
                shortcutKeyList.Add(Keys.G);
                shortcutKeyList.Add(Keys.H);
                shortcutKeyList.Add(Keys.I);
                shortcutKeyList.Add(Keys.J);
                shortcutKeyList.Add(Keys.K);
                shortcutKeyList.Add(Keys.L);
                shortcutKeyList.Add(Keys.M);
                shortcutKeyList.Add(Keys.N);
                shortcutKeyList.Add(Keys.O);
                shortcutKeyList.Add(Keys.P);
                shortcutKeyList.Add(Keys.Q);
                shortcutKeyList.Add(Keys.R);
                shortcutKeyList.Add(Keys.S);
                shortcutKeyList.Add(Keys.T);
                shortcutKeyList.Add(Keys.U);
                shortcutKeyList.Add(Keys.V);
                shortcutKeyList.Add(Keys.W);
                shortcutKeyList.Add(Keys.X);
                shortcutKeyList.Add(Keys.Y);
                shortcutKeyList.Add(Keys.Z);

                shortcutKeyList.Add(Keys.D0);
                shortcutKeyList.Add(Keys.D1);
                shortcutKeyList.Add(Keys.D2);
                shortcutKeyList.Add(Keys.D3);
                shortcutKeyList.Add(Keys.D4);
                shortcutKeyList.Add(Keys.D5);
                shortcutKeyList.Add(Keys.D6);
                shortcutKeyList.Add(Keys.D7);
                shortcutKeyList.Add(Keys.D8);
                shortcutKeyList.Add(Keys.D9);

                shortcutKeyList.Add(Keys.Up);
                shortcutKeyList.Add(Keys.Down);
                shortcutKeyList.Add(Keys.Left);
                shortcutKeyList.Add(Keys.Right);
                
                shortcutKeyList.Add(Keys.Back);
                shortcutKeyList.Add(Keys.Return);
                shortcutKeyList.Add(Keys.Insert);
                shortcutKeyList.Add(Keys.Delete);
                shortcutKeyList.Add(Keys.Home);
                shortcutKeyList.Add(Keys.End);
                shortcutKeyList.Add(Keys.PageUp);
                shortcutKeyList.Add(Keys.PageDown);
                shortcutKeyList.Add(Keys.Escape);
                shortcutKeyList.Add(Keys.Space);
                shortcutKeyList.Add(Keys.Tab);

                shortcutKeyList.Add(Keys.PrintScreen);
                shortcutKeyList.Add(Keys.Scroll);
                shortcutKeyList.Add(Keys.Pause);

                shortcutKeyList.Add(Keys.F1);
                shortcutKeyList.Add(Keys.F2);
                shortcutKeyList.Add(Keys.F3);
                shortcutKeyList.Add(Keys.F4);
                shortcutKeyList.Add(Keys.F5);
                shortcutKeyList.Add(Keys.F6);
                shortcutKeyList.Add(Keys.F7);
                shortcutKeyList.Add(Keys.F8);
                shortcutKeyList.Add(Keys.F9);
                shortcutKeyList.Add(Keys.F10);
                shortcutKeyList.Add(Keys.F11);
                shortcutKeyList.Add(Keys.F12);
                shortcutKeyList.Add(Keys.F13);
                shortcutKeyList.Add(Keys.F14);
                shortcutKeyList.Add(Keys.F15);
                shortcutKeyList.Add(Keys.F16);
                shortcutKeyList.Add(Keys.F17);
                shortcutKeyList.Add(Keys.F18);
                shortcutKeyList.Add(Keys.F19);
                shortcutKeyList.Add(Keys.F20);
                shortcutKeyList.Add(Keys.F21);
                shortcutKeyList.Add(Keys.F22);
                shortcutKeyList.Add(Keys.F23);
                shortcutKeyList.Add(Keys.F24);

                shortcutKeyList.Add(Keys.NumLock);
                shortcutKeyList.Add(Keys.Decimal);
                shortcutKeyList.Add(Keys.Subtract);
                shortcutKeyList.Add(Keys.Divide);
                shortcutKeyList.Add(Keys.Multiply);
                shortcutKeyList.Add(Keys.NumPad0);
                shortcutKeyList.Add(Keys.NumPad1);
                shortcutKeyList.Add(Keys.NumPad2);
                shortcutKeyList.Add(Keys.NumPad3);
                shortcutKeyList.Add(Keys.NumPad4);
                shortcutKeyList.Add(Keys.NumPad5);
                shortcutKeyList.Add(Keys.NumPad6);
                shortcutKeyList.Add(Keys.NumPad7);
                shortcutKeyList.Add(Keys.NumPad8);
                shortcutKeyList.Add(Keys.NumPad9);
                
                shortcutKeyList.Add(Keys.NumPad0);
                shortcutKeyList.Add(Keys.NumPad1);
                shortcutKeyList.Add(Keys.NumPad2);
                shortcutKeyList.Add(Keys.NumPad3);
                shortcutKeyList.Add(Keys.NumPad4);
                shortcutKeyList.Add(Keys.NumPad5);
                shortcutKeyList.Add(Keys.NumPad6);
                shortcutKeyList.Add(Keys.NumPad7);
                shortcutKeyList.Add(Keys.NumPad8);
                shortcutKeyList.Add(Keys.NumPad9);
                
                // Bound items are Keys values shown by their enum names. Init depends on this when
                // it searches the combo box for a key by its ToString text.
                comboKey.DataSource = shortcutKeyList;
			}
			catch
			{
				// If construction fails partway, the form is disposed to release controls that
				// were already created, and the exception is rethrown to the caller.
				Dispose();
				throw;
			}
		}

		/// <summary>
		/// base.Dispose is in finally so the form's own cleanup still runs if disposing the
		/// components container throws.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					if (components != null)
					{
						components.Dispose();
					}
					
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
        {
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.textName = new System.Windows.Forms.TextBox();
            this.labelName = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.radioOutPort1 = new System.Windows.Forms.RadioButton();
            this.radioOutPort4 = new System.Windows.Forms.RadioButton();
            this.radioOutPort2 = new System.Windows.Forms.RadioButton();
            this.radioOutPort3 = new System.Windows.Forms.RadioButton();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.comboKey = new System.Windows.Forms.ComboBox();
            this.chkListModifier = new System.Windows.Forms.CheckedListBox();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(112, 127);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(193, 127);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // textName
            // 
            this.textName.Location = new System.Drawing.Point(78, 9);
            this.textName.Name = "textName";
            this.textName.Size = new System.Drawing.Size(190, 19);
            this.textName.TabIndex = 0;
            this.textName.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textName_KeyDown);
            this.textName.KeyUp += new System.Windows.Forms.KeyEventHandler(this.textName_KeyUp);
            // 
            // labelName
            // 
            this.labelName.AutoSize = true;
            this.labelName.Location = new System.Drawing.Point(12, 12);
            this.labelName.Name = "labelName";
            this.labelName.Size = new System.Drawing.Size(34, 12);
            this.labelName.TabIndex = 3;
            this.labelName.Text = "Name";
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.radioOutPort1);
            this.panel1.Controls.Add(this.radioOutPort4);
            this.panel1.Controls.Add(this.radioOutPort2);
            this.panel1.Controls.Add(this.radioOutPort3);
            this.panel1.Location = new System.Drawing.Point(78, 34);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(190, 21);
            this.panel1.TabIndex = 20;
            // 
            // radioOutPort1
            // 
            this.radioOutPort1.AutoSize = true;
            this.radioOutPort1.Location = new System.Drawing.Point(3, 3);
            this.radioOutPort1.Name = "radioOutPort1";
            this.radioOutPort1.Size = new System.Drawing.Size(29, 16);
            this.radioOutPort1.TabIndex = 15;
            this.radioOutPort1.Text = "1";
            this.radioOutPort1.UseVisualStyleBackColor = true;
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
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 37);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(60, 12);
            this.label1.TabIndex = 21;
            this.label1.Text = "OutputPort";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 78);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(48, 12);
            this.label2.TabIndex = 22;
            this.label2.Text = "Shortcut";
            // 
            // comboKey
            // 
            this.comboKey.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboKey.FormattingEnabled = true;
            this.comboKey.Location = new System.Drawing.Point(151, 74);
            this.comboKey.Name = "comboKey";
            this.comboKey.Size = new System.Drawing.Size(115, 20);
            this.comboKey.TabIndex = 26;
            this.comboKey.SelectedIndexChanged += new System.EventHandler(this.comboKey_SelectedIndexChanged);
            // 
            // chkListModifier
            // 
            this.chkListModifier.CheckOnClick = true;
            this.chkListModifier.FormattingEnabled = true;
            this.chkListModifier.Items.AddRange(new object[] {
            "Alt",
            "Ctrl",
            "Shift"});
            this.chkListModifier.Location = new System.Drawing.Point(78, 61);
            this.chkListModifier.Name = "chkListModifier";
            this.chkListModifier.Size = new System.Drawing.Size(53, 46);
            this.chkListModifier.TabIndex = 27;
            // 
            // DlgCommandProperty
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 166);
            this.Controls.Add(this.chkListModifier);
            this.Controls.Add(this.comboKey);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.labelName);
            this.Controls.Add(this.textName);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DlgCommandProperty";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Property";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }


		#endregion

		private void btnCancel_Click(object sender, EventArgs e)
		{
			// Only closes the form. DialogResult is not set here, so a caller checking for OK sees
			// that nothing was committed.
			Close();
		}

		private void btnOK_Click(object sender, EventArgs e)
		{
			OnOK();
		}

		private void textName_KeyUp(object sender, KeyEventArgs e)
		{
		
		}

		private void textName_KeyDown(object sender, KeyEventArgs e)
		{
			// Enter in the name box commits exactly as the OK button does, including the
			// duplicate-name check.
			if(e.KeyCode == Keys.Enter)
			{
				OnOK();
			}
			if(e.KeyCode == Keys.Escape)
			{
				// Escape sets Cancel explicitly before closing.
				DialogResult = DialogResult.Cancel;
				Close();
			}
		}

		/// <summary>
		/// Loads command idx into the controls. Each modifier box is checked from one bit of
		/// ShortcutKey. For example, Control|Shift|F5 checks Ctrl and Shift, leaves Alt clear, and
		/// selects F5 in the combo box.
		/// </summary>
		internal void Init(LORVAVIA.Controller controller, int idx)
		{
			LORVAVIA.DataModel model = null;
			m_controller = controller;
			m_commandIdx = idx;

			model = m_controller.GetDataModel();
			textName.Text = model[idx].GetName();
			SetOutPort(model[idx].GetOutPort());
            this.chkListModifier.SetItemChecked(
                chkListModifier.Items.IndexOf("Alt"), (model[idx].ShortcutKey & Keys.Alt) != 0
                );
            this.chkListModifier.SetItemChecked(
                chkListModifier.Items.IndexOf("Ctrl"), (model[idx].ShortcutKey & Keys.Control) != 0
                );
            this.chkListModifier.SetItemChecked(
                chkListModifier.Items.IndexOf("Shift"), (model[idx].ShortcutKey & Keys.Shift) != 0
                );



            // Clears the three modifier bits so only the base key is left to match against the
            // combo box items.
            Keys keyWOModifier = model[idx].ShortcutKey
                & ~Keys.Alt
                & ~Keys.Control
                & ~Keys.Shift;
            
            // FindStringExact returns -1 when the key is not in the list. The range check then
            // leaves the combo box on its current selection.
            int normal_idx = this.comboKey.FindStringExact(keyWOModifier.ToString());
            if(0 <= normal_idx && normal_idx < this.comboKey.Items.Count)
                this.comboKey.SelectedIndex = normal_idx;

			// For a client, only the shortcut stays editable. The name and output port are locked.
			if(m_controller.IsClient())
			{
				textName.Enabled = false;
				radioOutPort1.Enabled = false;
				radioOutPort2.Enabled = false;
				radioOutPort3.Enabled = false;
				radioOutPort4.Enabled = false;
			}
		}

		/// <summary>
		/// The order of steps matters here. A duplicate name stops everything, so the dialog stays
		/// open with the name selected for correction. A failed rename only shows a message, and
		/// the port and shortcut are still saved after it.
		/// </summary>
		private void OnOK()
		{
			LORVAVIA.DataModel model = null;
			// The index is passed so the command's own current name does not count as a duplicate.
			if(m_controller.HasCommandName(textName.Text, m_commandIdx))
			{
				MessageBox.Show("Duplicated command name");
				textName.Focus();
				textName.SelectAll();
				return;
			}

			if( ! m_controller.SetCommandName(m_commandIdx, textName.Text))
			{
				MessageBox.Show("Failed to change command name.");
			}

			model = m_controller.GetDataModel();
			model[m_commandIdx].SetOutPort(GetOutPort());

            // Each modifier is looked up by its item text, so these strings must match the items
            // added in InitializeComponent.
            bool alt = chkListModifier.GetItemChecked(
                chkListModifier.Items.IndexOf("Alt")
            );
            bool ctrl = chkListModifier.GetItemChecked(
                chkListModifier.Items.IndexOf("Ctrl")
            );
            bool shift = chkListModifier.GetItemChecked(
                chkListModifier.Items.IndexOf("Shift")
            );
            // Debug.WriteLine is compiled only in DEBUG builds. It prints the three flags run
            // together, for example "ACS FalseTrueTrue".
            System.Diagnostics.Debug.WriteLine(
                "ACS " + alt + ctrl + shift
            );



            // The controller combines the three flags and the combo box text, which is the Keys
            // name such as "F5", into one Keys value.
            model[m_commandIdx].ShortcutKey = m_controller.ToKeys(
                    alt, ctrl, shift,
                    this.comboKey.Text
            );

			DialogResult = DialogResult.OK;

			Close();
		}

		private void SetOutPort(int outPort)
		{
			// Port 1 is checked first as the default. Any value other than 2, 3 or 4, such as 0 or
			// 7, ends up as port 1. The radios share panel1, so checking another one unchecks port
			// 1.
			radioOutPort1.Checked = true;

			if(2 == outPort)
			{
				radioOutPort2.Checked = true;
			}
			else if(3 == outPort)
			{
				radioOutPort3.Checked = true;
			}
			else if(4 == outPort)
			{
				radioOutPort4.Checked = true;
			}
		}

		/// <summary>
		/// The inverse of SetOutPort. If port 2, 3 or 4 is not checked, including when no radio is
		/// checked at all, it returns 1.
		/// </summary>
		private int GetOutPort()
		{
			if(radioOutPort2.Checked)
			{
				return 2;
			}
			else if(radioOutPort3.Checked)
			{
				return 3;
			}
			else if(radioOutPort4.Checked)
			{
				return 4;
			}
			else
			{
				return 1;
			}
		}

        /// <summary>
        /// Modifiers are disabled while the base key is None. The boxes keep their checked state,
        /// however, and OnOK still reads them.
        /// </summary>
        private void comboKey_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.chkListModifier.Enabled =
                this.comboKey.Text != Keys.None.ToString();
        }
    }
}
