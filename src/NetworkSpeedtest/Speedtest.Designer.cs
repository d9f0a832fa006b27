namespace Speedtest {
    partial class Speedtest {
        private System.Windows.Forms.Form MainForm;
        private System.Windows.Forms.GroupBox gbPort;
        private System.Windows.Forms.TextBox tbPort;
        private System.Windows.Forms.GroupBox gbRemoteIp;
        private System.Windows.Forms.TextBox tbRemoteIP;
        private System.Windows.Forms.TextBox tbLog;
        private System.Windows.Forms.Button btnStart;
        private System.Threading.Thread workerThread = null;
        private int Port = -1;
        private bool bThreadActive = false;
        private System.Net.Sockets.TcpListener listen = null;
        private System.Windows.Forms.CheckBox cbServer;
        private System.Windows.Forms.GroupBox gb50MB;
        private System.Windows.Forms.TextBox tbTime50MB;
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent() {
            this.gbPort = new System.Windows.Forms.GroupBox();
            this.tbPort = new System.Windows.Forms.TextBox();
            this.gbRemoteIp = new System.Windows.Forms.GroupBox();
            this.tbRemoteIP = new System.Windows.Forms.TextBox();
            this.tbLog = new System.Windows.Forms.TextBox();
            this.btnStart = new System.Windows.Forms.Button();
            this.cbServer = new System.Windows.Forms.CheckBox();
            this.gb50MB = new System.Windows.Forms.GroupBox();
            this.tbTime50MB = new System.Windows.Forms.TextBox();
            this.gbPort.SuspendLayout();
            this.gbRemoteIp.SuspendLayout();
            this.gb50MB.SuspendLayout();
            this.SuspendLayout();
            // 
            // gbPort
            // 
            this.gbPort.Controls.Add(this.tbPort);
            this.gbPort.Location = new System.Drawing.Point(14, 27);
            this.gbPort.Name = "gbPort";
            this.gbPort.Size = new System.Drawing.Size(98, 41);
            this.gbPort.TabIndex = 0;
            this.gbPort.TabStop = false;
            this.gbPort.Text = "Port";
            // 
            // tbPort
            // 
            this.tbPort.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tbPort.Location = new System.Drawing.Point(3, 16);
            this.tbPort.Name = "tbPort";
            this.tbPort.Size = new System.Drawing.Size(92, 20);
            this.tbPort.TabIndex = 0;
            // 
            // gbRemoteIp
            // 
            this.gbRemoteIp.Controls.Add(this.tbRemoteIP);
            this.gbRemoteIp.Location = new System.Drawing.Point(118, 27);
            this.gbRemoteIp.Name = "gbRemoteIp";
            this.gbRemoteIp.Size = new System.Drawing.Size(138, 41);
            this.gbRemoteIp.TabIndex = 1;
            this.gbRemoteIp.TabStop = false;
            this.gbRemoteIp.Text = "Remote IP address";
            // 
            // tbRemoteIP
            // 
            this.tbRemoteIP.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tbRemoteIP.Location = new System.Drawing.Point(3, 16);
            this.tbRemoteIP.Name = "tbRemoteIP";
            this.tbRemoteIP.Size = new System.Drawing.Size(132, 20);
            this.tbRemoteIP.TabIndex = 0;
            // 
            // tbLog
            // 
            this.tbLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.tbLog.Location = new System.Drawing.Point(4, 74);
            this.tbLog.Multiline = true;
            this.tbLog.Name = "tbLog";
            this.tbLog.ReadOnly = true;
            this.tbLog.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.tbLog.Size = new System.Drawing.Size(701, 253);
            this.tbLog.TabIndex = 1;
            this.tbLog.TabStop = false;
            // 
            // btnStart
            // 
            this.btnStart.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnStart.Location = new System.Drawing.Point(602, 34);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new System.Drawing.Size(103, 29);
            this.btnStart.TabIndex = 4;
            this.btnStart.Text = "Start";
            this.btnStart.UseVisualStyleBackColor = true;
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // cbServer
            // 
            this.cbServer.AutoSize = true;
            this.cbServer.Location = new System.Drawing.Point(17, 4);
            this.cbServer.Name = "cbServer";
            this.cbServer.Size = new System.Drawing.Size(86, 17);
            this.cbServer.TabIndex = 5;
            this.cbServer.Text = "Server mode";
            this.cbServer.UseVisualStyleBackColor = true;
            this.cbServer.CheckedChanged += new System.EventHandler(this.cbServer_CheckedChanged);
            // 
            // gb50MB
            // 
            this.gb50MB.Controls.Add(this.tbTime50MB);
            this.gb50MB.Location = new System.Drawing.Point(263, 27);
            this.gb50MB.Name = "gb50MB";
            this.gb50MB.Size = new System.Drawing.Size(139, 41);
            this.gb50MB.TabIndex = 6;
            this.gb50MB.TabStop = false;
            this.gb50MB.Text = "Seconds for first 50MB";
            // 
            // tbTime50MB
            // 
            this.tbTime50MB.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tbTime50MB.Location = new System.Drawing.Point(3, 16);
            this.tbTime50MB.Name = "tbTime50MB";
            this.tbTime50MB.Size = new System.Drawing.Size(133, 20);
            this.tbTime50MB.TabIndex = 1;
            // 
            // Speedtest
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(707, 347);
            this.Controls.Add(this.gb50MB);
            this.Controls.Add(this.cbServer);
            this.Controls.Add(this.btnStart);
            this.Controls.Add(this.tbLog);
            this.Controls.Add(this.gbRemoteIp);
            this.Controls.Add(this.gbPort);
            this.Name = "Speedtest";
            this.Text = "Speedtest";
            this.gbPort.ResumeLayout(false);
            this.gbPort.PerformLayout();
            this.gbRemoteIp.ResumeLayout(false);
            this.gbRemoteIp.PerformLayout();
            this.gb50MB.ResumeLayout(false);
            this.gb50MB.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
