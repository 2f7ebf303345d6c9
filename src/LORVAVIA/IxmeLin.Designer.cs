namespace LORVAVIA
{
    partial class IxmeLin
    {
        private System.Windows.Forms.Label comPortName;

        private void InitializeComponent()
        {
            this.comPortName = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // comPortName
            // 
            this.comPortName.AutoSize = true;
            this.comPortName.Location = new System.Drawing.Point(12, 9);
            this.comPortName.Name = "comPortName";
            this.comPortName.TabIndex = 0;
            // 
            // IxmeLin
            // 
            this.ClientSize = new System.Drawing.Size(284, 61);
            this.Controls.Add(this.comPortName);
            this.Name = "IxmeLin";
            this.Text = "IxmeLin";
            this.Load += new System.EventHandler(this.main_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
