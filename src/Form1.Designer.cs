namespace dornevel
{
    partial class Form1
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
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
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPageMain = new System.Windows.Forms.TabPage();
            this.tabPageUsb = new System.Windows.Forms.TabPage();
            this.label1 = new System.Windows.Forms.Label();
            this.comboBoxModel = new System.Windows.Forms.ComboBox();
            this.checkBoxImportModel = new System.Windows.Forms.CheckBox();
            this.labelProductCode = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.richTextBox4 = new System.Windows.Forms.RichTextBox();
            this.button30 = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.richTextBox11 = new System.Windows.Forms.RichTextBox();
            this.labelMesStatus = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.richTextBox3 = new System.Windows.Forms.RichTextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.richTextBox5 = new System.Windows.Forms.RichTextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.richTextBox6 = new System.Windows.Forms.RichTextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.richTextBox7 = new System.Windows.Forms.RichTextBox();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.checkBoxTelleRaSN = new System.Windows.Forms.CheckBox();
            this.checkBoxClearCycle = new System.Windows.Forms.CheckBox();
            this.checkBoxAutoCal = new System.Windows.Forms.CheckBox();
            this.chkAutoCalOnConnect = new System.Windows.Forms.CheckBox();
            this.checkBoxProdMode = new System.Windows.Forms.CheckBox();
            this.checkBoxEnableMES = new System.Windows.Forms.CheckBox();
            this.buttonRTC = new System.Windows.Forms.Button();
            this.buttonMesSettings = new System.Windows.Forms.Button();
            this.buttonForm2 = new System.Windows.Forms.Button();
            this.label8 = new System.Windows.Forms.Label();
            this.comboBoxSerialPort = new System.Windows.Forms.ComboBox();
            this.buttonSerialPort = new System.Windows.Forms.Button();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.richTextBox2 = new System.Windows.Forms.RichTextBox();
            this.richTextBox9 = new System.Windows.Forms.RichTextBox();
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.buttonUsbOff = new System.Windows.Forms.Button();
            this.buttonEraseErrors = new System.Windows.Forms.Button();
            this.buttonEraseData = new System.Windows.Forms.Button();
            this.buttonEraseBattery = new System.Windows.Forms.Button();
            this.label9 = new System.Windows.Forms.Label();
            this.txtCycleCount = new System.Windows.Forms.TextBox();
            this.buttonSetCycleCount = new System.Windows.Forms.Button();
            this.buttonReadCheckSum = new System.Windows.Forms.Button();
            this.txtCheckSum = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.txtSpecialValue = new System.Windows.Forms.TextBox();
            this.buttonSetSpecialValue = new System.Windows.Forms.Button();
            this.label11 = new System.Windows.Forms.Label();
            this.txtCalSampleCount = new System.Windows.Forms.TextBox();
            this.btnCalibrateVoltage = new System.Windows.Forms.Button();
            this.progressBar2 = new System.Windows.Forms.ProgressBar();
            this.richTextBox10 = new System.Windows.Forms.RichTextBox();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.timer2 = new System.Windows.Forms.Timer(this.components);
            this.SerialPort = new System.IO.Ports.SerialPort(this.components);
            this.tabControl1.SuspendLayout();
            this.tabPageMain.SuspendLayout();
            this.tabPageUsb.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPageMain);
            this.tabControl1.Controls.Add(this.tabPageUsb);
            this.tabControl1.Location = new System.Drawing.Point(8, 8);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.Size = new System.Drawing.Size(1084, 684);
            this.tabControl1.TabIndex = 0;
            // 
            // tabPageMain
            // 
            this.tabPageMain.Controls.Add(this.richTextBox1);
            this.tabPageMain.Controls.Add(this.richTextBox9);
            this.tabPageMain.Controls.Add(this.richTextBox2);
            this.tabPageMain.Controls.Add(this.progressBar1);
            this.tabPageMain.Controls.Add(this.buttonSerialPort);
            this.tabPageMain.Controls.Add(this.comboBoxSerialPort);
            this.tabPageMain.Controls.Add(this.label8);
            this.tabPageMain.Controls.Add(this.buttonForm2);
            this.tabPageMain.Controls.Add(this.buttonMesSettings);
            this.tabPageMain.Controls.Add(this.buttonRTC);
            this.tabPageMain.Controls.Add(this.checkBoxEnableMES);
            this.tabPageMain.Controls.Add(this.checkBoxProdMode);
            this.tabPageMain.Controls.Add(this.chkAutoCalOnConnect);
            this.tabPageMain.Controls.Add(this.checkBoxAutoCal);
            this.tabPageMain.Controls.Add(this.checkBoxClearCycle);
            this.tabPageMain.Controls.Add(this.checkBoxTelleRaSN);
            this.tabPageMain.Controls.Add(this.checkBox1);
            this.tabPageMain.Controls.Add(this.richTextBox7);
            this.tabPageMain.Controls.Add(this.label7);
            this.tabPageMain.Controls.Add(this.richTextBox6);
            this.tabPageMain.Controls.Add(this.label6);
            this.tabPageMain.Controls.Add(this.richTextBox5);
            this.tabPageMain.Controls.Add(this.label5);
            this.tabPageMain.Controls.Add(this.richTextBox3);
            this.tabPageMain.Controls.Add(this.label4);
            this.tabPageMain.Controls.Add(this.labelMesStatus);
            this.tabPageMain.Controls.Add(this.richTextBox11);
            this.tabPageMain.Controls.Add(this.label3);
            this.tabPageMain.Controls.Add(this.button30);
            this.tabPageMain.Controls.Add(this.richTextBox4);
            this.tabPageMain.Controls.Add(this.label2);
            this.tabPageMain.Controls.Add(this.labelProductCode);
            this.tabPageMain.Controls.Add(this.checkBoxImportModel);
            this.tabPageMain.Controls.Add(this.comboBoxModel);
            this.tabPageMain.Controls.Add(this.label1);
            this.tabPageMain.Location = new System.Drawing.Point(4, 25);
            this.tabPageMain.Name = "tabPageMain";
            this.tabPageMain.Size = new System.Drawing.Size(1076, 655);
            this.tabPageMain.UseVisualStyleBackColor = true;
            this.tabPageMain.Text = "烧写";
            // 
            // tabPageUsb
            // 
            this.tabPageUsb.Controls.Add(this.richTextBox10);
            this.tabPageUsb.Controls.Add(this.progressBar2);
            this.tabPageUsb.Controls.Add(this.btnCalibrateVoltage);
            this.tabPageUsb.Controls.Add(this.txtCalSampleCount);
            this.tabPageUsb.Controls.Add(this.label11);
            this.tabPageUsb.Controls.Add(this.buttonSetSpecialValue);
            this.tabPageUsb.Controls.Add(this.txtSpecialValue);
            this.tabPageUsb.Controls.Add(this.label10);
            this.tabPageUsb.Controls.Add(this.txtCheckSum);
            this.tabPageUsb.Controls.Add(this.buttonReadCheckSum);
            this.tabPageUsb.Controls.Add(this.buttonSetCycleCount);
            this.tabPageUsb.Controls.Add(this.txtCycleCount);
            this.tabPageUsb.Controls.Add(this.label9);
            this.tabPageUsb.Controls.Add(this.buttonEraseBattery);
            this.tabPageUsb.Controls.Add(this.buttonEraseData);
            this.tabPageUsb.Controls.Add(this.buttonEraseErrors);
            this.tabPageUsb.Controls.Add(this.buttonUsbOff);
            this.tabPageUsb.Location = new System.Drawing.Point(4, 25);
            this.tabPageUsb.Name = "tabPageUsb";
            this.tabPageUsb.Size = new System.Drawing.Size(1076, 655);
            this.tabPageUsb.UseVisualStyleBackColor = true;
            this.tabPageUsb.Text = "USB命令/电压校准";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(15, 18);
            this.label1.Name = "label1";
            this.label1.AutoSize = true;
            this.label1.TabIndex = 0;
            this.label1.Text = "电池型号：";
            // 
            // comboBoxModel
            // 
            this.comboBoxModel.Location = new System.Drawing.Point(100, 14);
            this.comboBoxModel.Name = "comboBoxModel";
            this.comboBoxModel.Size = new System.Drawing.Size(220, 24);
            this.comboBoxModel.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.comboBoxModel.FormattingEnabled = true;
            this.comboBoxModel.TabIndex = 1;
            this.comboBoxModel.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.comboBoxModel_DrawItem);
            this.comboBoxModel.SelectedIndexChanged += new System.EventHandler(this.comboBoxModel_SelectedIndexChanged);
            this.comboBoxModel.TextChanged += new System.EventHandler(this.comboBoxModel_TextChanged);
            // 
            // checkBoxImportModel
            // 
            this.checkBoxImportModel.Location = new System.Drawing.Point(330, 16);
            this.checkBoxImportModel.Name = "checkBoxImportModel";
            this.checkBoxImportModel.AutoSize = true;
            this.checkBoxImportModel.UseVisualStyleBackColor = true;
            this.checkBoxImportModel.TabIndex = 2;
            this.checkBoxImportModel.Text = "导入配置档";
            this.checkBoxImportModel.CheckedChanged += new System.EventHandler(this.checkBoxImportModel_CheckedChanged);
            // 
            // labelProductCode
            // 
            this.labelProductCode.Location = new System.Drawing.Point(440, 18);
            this.labelProductCode.Name = "labelProductCode";
            this.labelProductCode.AutoSize = true;
            this.labelProductCode.ForeColor = System.Drawing.Color.Red;
            this.labelProductCode.Visible = false;
            this.labelProductCode.TabIndex = 3;
            this.labelProductCode.Text = "—";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(15, 54);
            this.label2.Name = "label2";
            this.label2.AutoSize = true;
            this.label2.TabIndex = 4;
            this.label2.Text = "电池数量：";
            // 
            // richTextBox4
            // 
            this.richTextBox4.Location = new System.Drawing.Point(100, 50);
            this.richTextBox4.Name = "richTextBox4";
            this.richTextBox4.Size = new System.Drawing.Size(60, 26);
            this.richTextBox4.TabIndex = 5;
            this.richTextBox4.Text = "";
            // 
            // button30
            // 
            this.button30.Location = new System.Drawing.Point(175, 48);
            this.button30.Name = "button30";
            this.button30.Size = new System.Drawing.Size(80, 30);
            this.button30.UseVisualStyleBackColor = true;
            this.button30.TabIndex = 6;
            this.button30.Text = "设置";
            this.button30.Click += new System.EventHandler(this.button30_Click);
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(15, 94);
            this.label3.Name = "label3";
            this.label3.AutoSize = true;
            this.label3.TabIndex = 7;
            this.label3.Text = "整机SN：";
            // 
            // richTextBox11
            // 
            this.richTextBox11.Location = new System.Drawing.Point(100, 90);
            this.richTextBox11.Name = "richTextBox11";
            this.richTextBox11.Size = new System.Drawing.Size(240, 26);
            this.richTextBox11.TabIndex = 8;
            this.richTextBox11.Text = "";
            this.richTextBox11.KeyDown += new System.Windows.Forms.KeyEventHandler(this.richTextBox11_KeyDown);
            // 
            // labelMesStatus
            // 
            this.labelMesStatus.Location = new System.Drawing.Point(350, 94);
            this.labelMesStatus.Name = "labelMesStatus";
            this.labelMesStatus.AutoSize = true;
            this.labelMesStatus.TabIndex = 9;
            this.labelMesStatus.Text = "";
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(15, 134);
            this.label4.Name = "label4";
            this.label4.AutoSize = true;
            this.label4.TabIndex = 10;
            this.label4.Text = "1#电芯：";
            // 
            // richTextBox3
            // 
            this.richTextBox3.Location = new System.Drawing.Point(100, 130);
            this.richTextBox3.Name = "richTextBox3";
            this.richTextBox3.Size = new System.Drawing.Size(320, 26);
            this.richTextBox3.Enabled = false;
            this.richTextBox3.TabIndex = 11;
            this.richTextBox3.Text = "";
            this.richTextBox3.KeyDown += new System.Windows.Forms.KeyEventHandler(this.richTextBox3_KeyDown);
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(15, 169);
            this.label5.Name = "label5";
            this.label5.AutoSize = true;
            this.label5.TabIndex = 12;
            this.label5.Text = "2#电芯：";
            // 
            // richTextBox5
            // 
            this.richTextBox5.Location = new System.Drawing.Point(100, 165);
            this.richTextBox5.Name = "richTextBox5";
            this.richTextBox5.Size = new System.Drawing.Size(320, 26);
            this.richTextBox5.Enabled = false;
            this.richTextBox5.TabIndex = 13;
            this.richTextBox5.Text = "";
            this.richTextBox5.KeyDown += new System.Windows.Forms.KeyEventHandler(this.richTextBox5_KeyDown);
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(15, 204);
            this.label6.Name = "label6";
            this.label6.AutoSize = true;
            this.label6.TabIndex = 14;
            this.label6.Text = "3#电芯：";
            // 
            // richTextBox6
            // 
            this.richTextBox6.Location = new System.Drawing.Point(100, 200);
            this.richTextBox6.Name = "richTextBox6";
            this.richTextBox6.Size = new System.Drawing.Size(320, 26);
            this.richTextBox6.Enabled = false;
            this.richTextBox6.TabIndex = 15;
            this.richTextBox6.Text = "";
            this.richTextBox6.KeyDown += new System.Windows.Forms.KeyEventHandler(this.richTextBox6_KeyDown);
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(15, 239);
            this.label7.Name = "label7";
            this.label7.AutoSize = true;
            this.label7.TabIndex = 16;
            this.label7.Text = "4#电芯：";
            // 
            // richTextBox7
            // 
            this.richTextBox7.Location = new System.Drawing.Point(100, 235);
            this.richTextBox7.Name = "richTextBox7";
            this.richTextBox7.Size = new System.Drawing.Size(320, 26);
            this.richTextBox7.Enabled = false;
            this.richTextBox7.TabIndex = 17;
            this.richTextBox7.Text = "";
            this.richTextBox7.KeyDown += new System.Windows.Forms.KeyEventHandler(this.richTextBox7_KeyDown);
            // 
            // checkBox1
            // 
            this.checkBox1.Location = new System.Drawing.Point(15, 280);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.AutoSize = true;
            this.checkBox1.UseVisualStyleBackColor = true;
            this.checkBox1.TabIndex = 18;
            this.checkBox1.Text = "自动烧写";
            // 
            // checkBoxTelleRaSN
            // 
            this.checkBoxTelleRaSN.Location = new System.Drawing.Point(130, 280);
            this.checkBoxTelleRaSN.Name = "checkBoxTelleRaSN";
            this.checkBoxTelleRaSN.AutoSize = true;
            this.checkBoxTelleRaSN.UseVisualStyleBackColor = true;
            this.checkBoxTelleRaSN.TabIndex = 19;
            this.checkBoxTelleRaSN.Text = "产测SN";
            // 
            // checkBoxClearCycle
            // 
            this.checkBoxClearCycle.Location = new System.Drawing.Point(245, 280);
            this.checkBoxClearCycle.Name = "checkBoxClearCycle";
            this.checkBoxClearCycle.AutoSize = true;
            this.checkBoxClearCycle.UseVisualStyleBackColor = true;
            this.checkBoxClearCycle.TabIndex = 20;
            this.checkBoxClearCycle.Text = "清除循环次数";
            // 
            // checkBoxAutoCal
            // 
            this.checkBoxAutoCal.Location = new System.Drawing.Point(380, 280);
            this.checkBoxAutoCal.Name = "checkBoxAutoCal";
            this.checkBoxAutoCal.AutoSize = true;
            this.checkBoxAutoCal.UseVisualStyleBackColor = true;
            this.checkBoxAutoCal.TabIndex = 21;
            this.checkBoxAutoCal.Text = "自动校准";
            // 
            // chkAutoCalOnConnect
            // 
            this.chkAutoCalOnConnect.Location = new System.Drawing.Point(15, 310);
            this.chkAutoCalOnConnect.Name = "chkAutoCalOnConnect";
            this.chkAutoCalOnConnect.AutoSize = true;
            this.chkAutoCalOnConnect.UseVisualStyleBackColor = true;
            this.chkAutoCalOnConnect.TabIndex = 22;
            this.chkAutoCalOnConnect.Text = "连接后自动校准";
            // 
            // checkBoxProdMode
            // 
            this.checkBoxProdMode.Location = new System.Drawing.Point(160, 310);
            this.checkBoxProdMode.Name = "checkBoxProdMode";
            this.checkBoxProdMode.AutoSize = true;
            this.checkBoxProdMode.UseVisualStyleBackColor = true;
            this.checkBoxProdMode.TabIndex = 23;
            this.checkBoxProdMode.Text = "产测模式";
            // 
            // checkBoxEnableMES
            // 
            this.checkBoxEnableMES.Location = new System.Drawing.Point(275, 310);
            this.checkBoxEnableMES.Name = "checkBoxEnableMES";
            this.checkBoxEnableMES.AutoSize = true;
            this.checkBoxEnableMES.UseVisualStyleBackColor = true;
            this.checkBoxEnableMES.TabIndex = 24;
            this.checkBoxEnableMES.Text = "启用MES";
            this.checkBoxEnableMES.CheckedChanged += new System.EventHandler(this.checkBoxEnableMES_CheckedChanged);
            // 
            // buttonRTC
            // 
            this.buttonRTC.Location = new System.Drawing.Point(15, 345);
            this.buttonRTC.Name = "buttonRTC";
            this.buttonRTC.Size = new System.Drawing.Size(100, 32);
            this.buttonRTC.UseVisualStyleBackColor = true;
            this.buttonRTC.TabIndex = 25;
            this.buttonRTC.Text = "RTC同步";
            this.buttonRTC.Click += new System.EventHandler(this.buttonRTC_Click);
            // 
            // buttonMesSettings
            // 
            this.buttonMesSettings.Location = new System.Drawing.Point(125, 345);
            this.buttonMesSettings.Name = "buttonMesSettings";
            this.buttonMesSettings.Size = new System.Drawing.Size(100, 32);
            this.buttonMesSettings.UseVisualStyleBackColor = true;
            this.buttonMesSettings.TabIndex = 26;
            this.buttonMesSettings.Text = "MES设置";
            this.buttonMesSettings.Click += new System.EventHandler(this.buttonMesSettings_Click);
            // 
            // buttonForm2
            // 
            this.buttonForm2.Location = new System.Drawing.Point(235, 345);
            this.buttonForm2.Name = "buttonForm2";
            this.buttonForm2.Size = new System.Drawing.Size(100, 32);
            this.buttonForm2.UseVisualStyleBackColor = true;
            this.buttonForm2.TabIndex = 27;
            this.buttonForm2.Text = "曲线窗口";
            this.buttonForm2.Click += new System.EventHandler(this.buttonForm2_Click);
            // 
            // label8
            // 
            this.label8.Location = new System.Drawing.Point(15, 399);
            this.label8.Name = "label8";
            this.label8.AutoSize = true;
            this.label8.TabIndex = 28;
            this.label8.Text = "串口：";
            // 
            // comboBoxSerialPort
            // 
            this.comboBoxSerialPort.Location = new System.Drawing.Point(70, 395);
            this.comboBoxSerialPort.Name = "comboBoxSerialPort";
            this.comboBoxSerialPort.Size = new System.Drawing.Size(200, 24);
            this.comboBoxSerialPort.FormattingEnabled = true;
            this.comboBoxSerialPort.TabIndex = 29;
            // 
            // buttonSerialPort
            // 
            this.buttonSerialPort.Location = new System.Drawing.Point(280, 393);
            this.buttonSerialPort.Name = "buttonSerialPort";
            this.buttonSerialPort.Size = new System.Drawing.Size(100, 30);
            this.buttonSerialPort.UseVisualStyleBackColor = true;
            this.buttonSerialPort.TabIndex = 30;
            this.buttonSerialPort.Text = "打开串口";
            this.buttonSerialPort.Click += new System.EventHandler(this.buttonSerialPort_Click);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(15, 440);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(470, 24);
            this.progressBar1.TabIndex = 31;
            // 
            // richTextBox2
            // 
            this.richTextBox2.Location = new System.Drawing.Point(15, 475);
            this.richTextBox2.Name = "richTextBox2";
            this.richTextBox2.Size = new System.Drawing.Size(470, 170);
            this.richTextBox2.TabIndex = 32;
            this.richTextBox2.Text = "";
            // 
            // richTextBox9
            // 
            this.richTextBox9.Location = new System.Drawing.Point(500, 14);
            this.richTextBox9.Name = "richTextBox9";
            this.richTextBox9.Size = new System.Drawing.Size(560, 631);
            this.richTextBox9.TabIndex = 33;
            this.richTextBox9.Text = "";
            // 
            // richTextBox1
            // 
            this.richTextBox1.Location = new System.Drawing.Point(0, 0);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.Size = new System.Drawing.Size(10, 10);
            this.richTextBox1.Visible = false;
            this.richTextBox1.TabIndex = 34;
            this.richTextBox1.Text = "";
            // 
            // buttonUsbOff
            // 
            this.buttonUsbOff.Location = new System.Drawing.Point(15, 15);
            this.buttonUsbOff.Name = "buttonUsbOff";
            this.buttonUsbOff.Size = new System.Drawing.Size(160, 32);
            this.buttonUsbOff.Tag = "0";
            this.buttonUsbOff.UseVisualStyleBackColor = true;
            this.buttonUsbOff.TabIndex = 0;
            this.buttonUsbOff.Text = "关闭移动电源USB";
            this.buttonUsbOff.Click += new System.EventHandler(this.buttonUsbCmd_Click);
            // 
            // buttonEraseErrors
            // 
            this.buttonEraseErrors.Location = new System.Drawing.Point(185, 15);
            this.buttonEraseErrors.Name = "buttonEraseErrors";
            this.buttonEraseErrors.Size = new System.Drawing.Size(160, 32);
            this.buttonEraseErrors.Tag = "1";
            this.buttonEraseErrors.UseVisualStyleBackColor = true;
            this.buttonEraseErrors.TabIndex = 1;
            this.buttonEraseErrors.Text = "擦除所有异常记录";
            this.buttonEraseErrors.Click += new System.EventHandler(this.buttonUsbCmd_Click);
            // 
            // buttonEraseData
            // 
            this.buttonEraseData.Location = new System.Drawing.Point(355, 15);
            this.buttonEraseData.Name = "buttonEraseData";
            this.buttonEraseData.Size = new System.Drawing.Size(180, 32);
            this.buttonEraseData.Tag = "2";
            this.buttonEraseData.UseVisualStyleBackColor = true;
            this.buttonEraseData.TabIndex = 2;
            this.buttonEraseData.Text = "擦除重置所有通用数据";
            this.buttonEraseData.Click += new System.EventHandler(this.buttonUsbCmd_Click);
            // 
            // buttonEraseBattery
            // 
            this.buttonEraseBattery.Location = new System.Drawing.Point(545, 15);
            this.buttonEraseBattery.Name = "buttonEraseBattery";
            this.buttonEraseBattery.Size = new System.Drawing.Size(170, 32);
            this.buttonEraseBattery.Tag = "3";
            this.buttonEraseBattery.UseVisualStyleBackColor = true;
            this.buttonEraseBattery.TabIndex = 3;
            this.buttonEraseBattery.Text = "擦除写入的电池信息";
            this.buttonEraseBattery.Click += new System.EventHandler(this.buttonUsbCmd_Click);
            // 
            // label9
            // 
            this.label9.Location = new System.Drawing.Point(15, 66);
            this.label9.Name = "label9";
            this.label9.AutoSize = true;
            this.label9.TabIndex = 4;
            this.label9.Text = "循环次数：";
            // 
            // txtCycleCount
            // 
            this.txtCycleCount.Location = new System.Drawing.Point(100, 62);
            this.txtCycleCount.Name = "txtCycleCount";
            this.txtCycleCount.Size = new System.Drawing.Size(100, 24);
            this.txtCycleCount.TabIndex = 5;
            this.txtCycleCount.Text = "";
            // 
            // buttonSetCycleCount
            // 
            this.buttonSetCycleCount.Location = new System.Drawing.Point(210, 60);
            this.buttonSetCycleCount.Name = "buttonSetCycleCount";
            this.buttonSetCycleCount.Size = new System.Drawing.Size(140, 30);
            this.buttonSetCycleCount.Tag = "4";
            this.buttonSetCycleCount.UseVisualStyleBackColor = true;
            this.buttonSetCycleCount.TabIndex = 6;
            this.buttonSetCycleCount.Text = "设置循环次数";
            this.buttonSetCycleCount.Click += new System.EventHandler(this.buttonUsbCmd_Click);
            // 
            // buttonReadCheckSum
            // 
            this.buttonReadCheckSum.Location = new System.Drawing.Point(15, 100);
            this.buttonReadCheckSum.Name = "buttonReadCheckSum";
            this.buttonReadCheckSum.Size = new System.Drawing.Size(140, 30);
            this.buttonReadCheckSum.Tag = "7";
            this.buttonReadCheckSum.UseVisualStyleBackColor = true;
            this.buttonReadCheckSum.TabIndex = 7;
            this.buttonReadCheckSum.Text = "读取CheckSum";
            this.buttonReadCheckSum.Click += new System.EventHandler(this.buttonUsbCmd_Click);
            // 
            // txtCheckSum
            // 
            this.txtCheckSum.Location = new System.Drawing.Point(165, 103);
            this.txtCheckSum.Name = "txtCheckSum";
            this.txtCheckSum.Size = new System.Drawing.Size(150, 24);
            this.txtCheckSum.ReadOnly = true;
            this.txtCheckSum.TabIndex = 8;
            this.txtCheckSum.Text = "";
            // 
            // label10
            // 
            this.label10.Location = new System.Drawing.Point(15, 146);
            this.label10.Name = "label10";
            this.label10.AutoSize = true;
            this.label10.TabIndex = 9;
            this.label10.Text = "特殊协议值(HEX)：";
            // 
            // txtSpecialValue
            // 
            this.txtSpecialValue.Location = new System.Drawing.Point(160, 142);
            this.txtSpecialValue.Name = "txtSpecialValue";
            this.txtSpecialValue.Size = new System.Drawing.Size(60, 24);
            this.txtSpecialValue.TabIndex = 10;
            this.txtSpecialValue.Text = "";
            // 
            // buttonSetSpecialValue
            // 
            this.buttonSetSpecialValue.Location = new System.Drawing.Point(230, 140);
            this.buttonSetSpecialValue.Name = "buttonSetSpecialValue";
            this.buttonSetSpecialValue.Size = new System.Drawing.Size(140, 30);
            this.buttonSetSpecialValue.Tag = "8";
            this.buttonSetSpecialValue.UseVisualStyleBackColor = true;
            this.buttonSetSpecialValue.TabIndex = 11;
            this.buttonSetSpecialValue.Text = "设置特殊协议值";
            this.buttonSetSpecialValue.Click += new System.EventHandler(this.buttonUsbCmd_Click);
            // 
            // label11
            // 
            this.label11.Location = new System.Drawing.Point(15, 186);
            this.label11.Name = "label11";
            this.label11.AutoSize = true;
            this.label11.TabIndex = 12;
            this.label11.Text = "采样次数：";
            // 
            // txtCalSampleCount
            // 
            this.txtCalSampleCount.Location = new System.Drawing.Point(100, 182);
            this.txtCalSampleCount.Name = "txtCalSampleCount";
            this.txtCalSampleCount.Size = new System.Drawing.Size(60, 24);
            this.txtCalSampleCount.TabIndex = 13;
            this.txtCalSampleCount.Text = "10";
            // 
            // btnCalibrateVoltage
            // 
            this.btnCalibrateVoltage.Location = new System.Drawing.Point(170, 180);
            this.btnCalibrateVoltage.Name = "btnCalibrateVoltage";
            this.btnCalibrateVoltage.Size = new System.Drawing.Size(140, 30);
            this.btnCalibrateVoltage.UseVisualStyleBackColor = true;
            this.btnCalibrateVoltage.TabIndex = 14;
            this.btnCalibrateVoltage.Text = "电池电压校准";
            this.btnCalibrateVoltage.Click += new System.EventHandler(this.btnCalibrateVoltage_Click);
            // 
            // progressBar2
            // 
            this.progressBar2.Location = new System.Drawing.Point(15, 225);
            this.progressBar2.Name = "progressBar2";
            this.progressBar2.Size = new System.Drawing.Size(1040, 24);
            this.progressBar2.TabIndex = 15;
            // 
            // richTextBox10
            // 
            this.richTextBox10.Location = new System.Drawing.Point(15, 260);
            this.richTextBox10.Name = "richTextBox10";
            this.richTextBox10.Size = new System.Drawing.Size(1040, 385);
            this.richTextBox10.TabIndex = 16;
            this.richTextBox10.Text = "";
            // 
            // timer1
            // 
            this.timer1.Interval = 20;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // timer2
            // 
            this.timer2.Interval = 20;
            this.timer2.Tick += new System.EventHandler(this.timer2_Tick);
            // 
            // SerialPort
            // 
            this.SerialPort.BaudRate = 115200;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1100, 700);
            this.Controls.Add(this.tabControl1);
            this.Name = "Form1";
            this.Text = "移动电源电池编号烧写";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.tabControl1.ResumeLayout(false);
            this.tabPageMain.ResumeLayout(false);
            this.tabPageMain.PerformLayout();
            this.tabPageUsb.ResumeLayout(false);
            this.tabPageUsb.PerformLayout();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPageMain;
        private System.Windows.Forms.TabPage tabPageUsb;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox comboBoxModel;
        private System.Windows.Forms.CheckBox checkBoxImportModel;
        private System.Windows.Forms.Label labelProductCode;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.RichTextBox richTextBox4;
        private System.Windows.Forms.Button button30;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.RichTextBox richTextBox11;
        private System.Windows.Forms.Label labelMesStatus;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.RichTextBox richTextBox3;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.RichTextBox richTextBox5;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.RichTextBox richTextBox6;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.RichTextBox richTextBox7;
        private System.Windows.Forms.CheckBox checkBox1;
        private System.Windows.Forms.CheckBox checkBoxTelleRaSN;
        private System.Windows.Forms.CheckBox checkBoxClearCycle;
        private System.Windows.Forms.CheckBox checkBoxAutoCal;
        private System.Windows.Forms.CheckBox chkAutoCalOnConnect;
        private System.Windows.Forms.CheckBox checkBoxProdMode;
        private System.Windows.Forms.CheckBox checkBoxEnableMES;
        private System.Windows.Forms.Button buttonRTC;
        private System.Windows.Forms.Button buttonMesSettings;
        private System.Windows.Forms.Button buttonForm2;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.ComboBox comboBoxSerialPort;
        private System.Windows.Forms.Button buttonSerialPort;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.RichTextBox richTextBox2;
        private System.Windows.Forms.RichTextBox richTextBox9;
        private System.Windows.Forms.RichTextBox richTextBox1;
        private System.Windows.Forms.Button buttonUsbOff;
        private System.Windows.Forms.Button buttonEraseErrors;
        private System.Windows.Forms.Button buttonEraseData;
        private System.Windows.Forms.Button buttonEraseBattery;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.TextBox txtCycleCount;
        private System.Windows.Forms.Button buttonSetCycleCount;
        private System.Windows.Forms.Button buttonReadCheckSum;
        private System.Windows.Forms.TextBox txtCheckSum;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.TextBox txtSpecialValue;
        private System.Windows.Forms.Button buttonSetSpecialValue;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.TextBox txtCalSampleCount;
        private System.Windows.Forms.Button btnCalibrateVoltage;
        private System.Windows.Forms.ProgressBar progressBar2;
        private System.Windows.Forms.RichTextBox richTextBox10;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Timer timer2;
        private System.IO.Ports.SerialPort SerialPort;
    }
}
