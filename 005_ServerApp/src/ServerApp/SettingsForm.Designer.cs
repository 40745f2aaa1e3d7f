namespace ServerApp
{
    partial class SettingsForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.label1 = new System.Windows.Forms.Label();
            this.tbPort = new System.Windows.Forms.TextBox();
            this.cbOuterPoints = new System.Windows.Forms.ComboBox();
            this.rbListenModeOuter = new System.Windows.Forms.RadioButton();
            this.rbListenModeLocal = new System.Windows.Forms.RadioButton();
            this.bApply = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.lbPorts = new System.Windows.Forms.ListBox();
            this.updateTimer = new System.Windows.Forms.Timer(this.components);
            this.cbStartup = new System.Windows.Forms.CheckBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.dgClients = new System.Windows.Forms.DataGridView();
            this.cAdr = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.cTime = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgClients)).BeginInit();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.tbPort);
            this.groupBox1.Controls.Add(this.cbOuterPoints);
            this.groupBox1.Controls.Add(this.rbListenModeOuter);
            this.groupBox1.Controls.Add(this.rbListenModeLocal);
            this.groupBox1.Controls.Add(this.bApply);
            this.groupBox1.Location = new System.Drawing.Point(12, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(287, 121);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Режим связи сервера с клиентом";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 71);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(35, 13);
            this.label1.TabIndex = 7;
            this.label1.Text = "Порт:";
            // 
            // tbPort
            // 
            this.tbPort.Cursor = System.Windows.Forms.Cursors.WaitCursor;
            this.tbPort.Location = new System.Drawing.Point(145, 68);
            this.tbPort.MaxLength = 5;
            this.tbPort.Name = "tbPort";
            this.tbPort.Size = new System.Drawing.Size(132, 20);
            this.tbPort.TabIndex = 6;
            this.tbPort.Text = "8084";
            this.tbPort.UseWaitCursor = true;
            this.tbPort.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbPort_KeyPress);
            // 
            // cbOuterPoints
            // 
            this.cbOuterPoints.FormattingEnabled = true;
            this.cbOuterPoints.Location = new System.Drawing.Point(145, 41);
            this.cbOuterPoints.Name = "cbOuterPoints";
            this.cbOuterPoints.Size = new System.Drawing.Size(132, 21);
            this.cbOuterPoints.TabIndex = 5;
            // 
            // rbListenModeOuter
            // 
            this.rbListenModeOuter.AutoSize = true;
            this.rbListenModeOuter.Location = new System.Drawing.Point(12, 42);
            this.rbListenModeOuter.Name = "rbListenModeOuter";
            this.rbListenModeOuter.Size = new System.Drawing.Size(70, 17);
            this.rbListenModeOuter.TabIndex = 4;
            this.rbListenModeOuter.Text = "Сетевой:";
            this.rbListenModeOuter.UseVisualStyleBackColor = true;
            this.rbListenModeOuter.CheckedChanged += new System.EventHandler(this.rbListenModeOuter_CheckedChanged);
            // 
            // rbListenModeLocal
            // 
            this.rbListenModeLocal.AutoSize = true;
            this.rbListenModeLocal.Checked = true;
            this.rbListenModeLocal.Location = new System.Drawing.Point(12, 19);
            this.rbListenModeLocal.Name = "rbListenModeLocal";
            this.rbListenModeLocal.Size = new System.Drawing.Size(83, 17);
            this.rbListenModeLocal.TabIndex = 3;
            this.rbListenModeLocal.TabStop = true;
            this.rbListenModeLocal.Text = "Локальный";
            this.rbListenModeLocal.UseVisualStyleBackColor = true;
            this.rbListenModeLocal.CheckedChanged += new System.EventHandler(this.rbListenModeLocal_CheckedChanged);
            // 
            // bApply
            // 
            this.bApply.Location = new System.Drawing.Point(203, 94);
            this.bApply.Name = "bApply";
            this.bApply.Size = new System.Drawing.Size(74, 20);
            this.bApply.TabIndex = 2;
            this.bApply.Text = "Применить";
            this.bApply.UseVisualStyleBackColor = true;
            this.bApply.Click += new System.EventHandler(this.bApply_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.lbPorts);
            this.groupBox2.Location = new System.Drawing.Point(570, 12);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(123, 121);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "COM порты";
            // 
            // lbPorts
            // 
            this.lbPorts.Enabled = false;
            this.lbPorts.FormattingEnabled = true;
            this.lbPorts.Location = new System.Drawing.Point(10, 16);
            this.lbPorts.Name = "lbPorts";
            this.lbPorts.Size = new System.Drawing.Size(102, 95);
            this.lbPorts.TabIndex = 0;
            // 
            // updateTimer
            // 
            this.updateTimer.Enabled = true;
            this.updateTimer.Interval = 5000;
            this.updateTimer.Tick += new System.EventHandler(this.updateTimer_Tick);
            // 
            // cbStartup
            // 
            this.cbStartup.AutoSize = true;
            this.cbStartup.Location = new System.Drawing.Point(12, 139);
            this.cbStartup.Name = "cbStartup";
            this.cbStartup.Size = new System.Drawing.Size(209, 17);
            this.cbStartup.TabIndex = 2;
            this.cbStartup.Text = "Запускать после загрузки системы";
            this.cbStartup.UseVisualStyleBackColor = true;
            this.cbStartup.CheckedChanged += new System.EventHandler(this.cbStartup_CheckedChanged);
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.dgClients);
            this.groupBox3.Location = new System.Drawing.Point(305, 12);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(259, 121);
            this.groupBox3.TabIndex = 2;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Клиенты";
            // 
            // dgClients
            // 
            this.dgClients.AllowUserToAddRows = false;
            this.dgClients.AllowUserToDeleteRows = false;
            this.dgClients.AllowUserToResizeColumns = false;
            this.dgClients.AllowUserToResizeRows = false;
            this.dgClients.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.AllHeaders;
            this.dgClients.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.None;
            this.dgClients.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgClients.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.cAdr,
            this.cTime});
            this.dgClients.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this.dgClients.Location = new System.Drawing.Point(6, 16);
            this.dgClients.MultiSelect = false;
            this.dgClients.Name = "dgClients";
            this.dgClients.ReadOnly = true;
            this.dgClients.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders;
            this.dgClients.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.dgClients.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgClients.ShowCellErrors = false;
            this.dgClients.ShowCellToolTips = false;
            this.dgClients.ShowEditingIcon = false;
            this.dgClients.ShowRowErrors = false;
            this.dgClients.Size = new System.Drawing.Size(247, 95);
            this.dgClients.TabIndex = 0;
            // 
            // cAdr
            // 
            this.cAdr.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            this.cAdr.Frozen = true;
            this.cAdr.HeaderText = "Адрес";
            this.cAdr.MaxInputLength = 22;
            this.cAdr.MinimumWidth = 20;
            this.cAdr.Name = "cAdr";
            this.cAdr.ReadOnly = true;
            this.cAdr.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.cAdr.Width = 110;
            // 
            // cTime
            // 
            this.cTime.Frozen = true;
            this.cTime.HeaderText = "Активность";
            this.cTime.MaxInputLength = 20;
            this.cTime.MinimumWidth = 20;
            this.cTime.Name = "cTime";
            this.cTime.ReadOnly = true;
            this.cTime.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Programmatic;
            this.cTime.Width = 120;
            // 
            // SettingsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(701, 163);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.cbStartup);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "SettingsForm";
            this.ShowIcon = false;
            this.Text = "Сервер конфигуратора RALDEVEX";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.SettingsForm_FormClosing);
            this.Resize += new System.EventHandler(this.SettingsForm_Resize);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgClients)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Timer updateTimer;
        private System.Windows.Forms.Button bApply;
        private System.Windows.Forms.CheckBox cbStartup;
        private System.Windows.Forms.ComboBox cbOuterPoints;
        private System.Windows.Forms.RadioButton rbListenModeOuter;
        private System.Windows.Forms.RadioButton rbListenModeLocal;
        private System.Windows.Forms.ListBox lbPorts;
        private System.Windows.Forms.TextBox tbPort;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.DataGridView dgClients;
        private System.Windows.Forms.DataGridViewTextBoxColumn cAdr;
        private System.Windows.Forms.DataGridViewTextBoxColumn cTime;
    }
}
