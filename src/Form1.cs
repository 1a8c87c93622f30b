/*
 * Receives framed packets from a serial port, decodes them, plots their samples as a scrolling
 * trace on a panel, and sends a wave-selection command back. Bytes read in
 * serialPortMonitor_DataReceived go one at a time through UnPackRcvData into a PackUnpack decoder.
 * Each checked packet is copied into a 2000-slot ring whose head and tail indices are guarded by
 * m_lockObj. The 30 ms timer drains the ring in DealRcvPackData, and AnalyzeData collects samples
 * that DrawDataWave then draws. Choosing a wave in the combo box packs a command through SendData
 * onto the same port.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;

namespace App
{
    public class Form1 : Form
    {
        #region  - 常量区
        /// <summary>
        /// Ring size in packets for m_arrPackAfterUnpack; a packet that arrives while the ring is
        /// full is dropped, not queued.
        /// </summary>
        public const int PACK_QUEUE_CNT = 2000;

        /// <summary>
        /// Panel size in pixels; the trace's x cursor wraps back to 0 when it reaches WAVE_X_SIZE.
        /// </summary>
        public const int WAVE_X_SIZE = 624;
        public const int WAVE_Y_SIZE = 210;
        #endregion

        #region  - 变量区
        //串口
        private List<byte> m_listUARTRecBuf = new List<byte>();

        // 解包后的数据包队列
        private List<byte> m_listPackAfterUnpack = new List<byte>();

        // 波形数据队列
        private List<UInt16> m_listDataWave = new List<UInt16>();

        // 波形画笔
        private System.Drawing.Pen m_penDataWave = new System.Drawing.Pen(System.Drawing.Color.Yellow, 1);

        //波形当前横坐标像素
        private float m_fDataXStep = 0;
        private UInt32 m_LastTick = 0;
        // Mono 不触发 DataReceived，由定时器读取串口
        private static readonly bool m_bReadOnTimer = Type.GetType("Mono.Runtime") != null;
        //GetTickCount() 获取Windows启动后经过的毫秒数
        [System.Runtime.InteropServices.DllImport("kernel32")]
        private static extern UInt32 GetTickCount();

        // 解包器
        private PackUnpack m_cPackUnpack = new PackUnpack();

        // 解包后的数据包环形缓冲及头尾指针
        private byte[][] m_arrPackAfterUnpack;
        /// <summary>
        /// Index of the slot written most recently, -1 until the first packet; only UnPackRcvData
        /// moves it.
        /// </summary>
        private int m_iPackHead = -1;
        /// <summary>
        /// Next slot DealRcvPackData will read, -1 until UnPackRcvData sets it to 0 on the first
        /// packet; after that only DealRcvPackData advances it.
        /// </summary>
        private int m_iPackTail = -1;
        /// <summary>
        /// Guards only the two indices; slot bytes are written outside the lock but before head
        /// moves, so the reader never reaches a slot still being filled.
        /// </summary>
        private object m_lockObj = new object();
        #endregion

        #region  - 组件区
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.labelUARTPortNum = new System.Windows.Forms.Label();
            this.labelUARTBaudRate = new System.Windows.Forms.Label();
            this.labelUARTDataBits = new System.Windows.Forms.Label();
            this.labelUARTStopBits = new System.Windows.Forms.Label();
            this.labelUARTParity = new System.Windows.Forms.Label();
            this.comboBoxUARTPortNum = new System.Windows.Forms.ComboBox();
            this.comboBoxUARTBaudRate = new System.Windows.Forms.ComboBox();
            this.comboBoxUARTDataBits = new System.Windows.Forms.ComboBox();
            this.comboBoxUARTStopBits = new System.Windows.Forms.ComboBox();
            this.comboBoxUARTParity = new System.Windows.Forms.ComboBox();
            this.buttonUARTScan = new System.Windows.Forms.Button();
            this.buttonUARTOpen = new System.Windows.Forms.Button();
            this.serialPortMonitor = new System.IO.Ports.SerialPort(this.components);
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabelUARTInfo = new System.Windows.Forms.ToolStripStatusLabel();
            this.comboBoxWave = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.timerOneSec = new System.Windows.Forms.Timer(this.components);
            this.panel = new System.Windows.Forms.Panel();
            this.statusStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // labelUARTPortNum
            // 
            this.labelUARTPortNum.AutoSize = true;
            this.labelUARTPortNum.Location = new System.Drawing.Point(11, 19);
            this.labelUARTPortNum.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelUARTPortNum.Name = "labelUARTPortNum";
            this.labelUARTPortNum.Size = new System.Drawing.Size(53, 12);
            this.labelUARTPortNum.TabIndex = 191;
            this.labelUARTPortNum.Text = "串口号：";
            // 
            // labelUARTBaudRate
            // 
            this.labelUARTBaudRate.AutoSize = true;
            this.labelUARTBaudRate.Location = new System.Drawing.Point(11, 47);
            this.labelUARTBaudRate.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelUARTBaudRate.Name = "labelUARTBaudRate";
            this.labelUARTBaudRate.Size = new System.Drawing.Size(53, 12);
            this.labelUARTBaudRate.TabIndex = 193;
            this.labelUARTBaudRate.Text = "波特率：";
            // 
            // labelUARTDataBits
            // 
            this.labelUARTDataBits.AutoSize = true;
            this.labelUARTDataBits.Location = new System.Drawing.Point(11, 75);
            this.labelUARTDataBits.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelUARTDataBits.Name = "labelUARTDataBits";
            this.labelUARTDataBits.Size = new System.Drawing.Size(53, 12);
            this.labelUARTDataBits.TabIndex = 195;
            this.labelUARTDataBits.Text = "数据位：";
            // 
            // labelUARTStopBits
            // 
            this.labelUARTStopBits.AutoSize = true;
            this.labelUARTStopBits.Location = new System.Drawing.Point(11, 103);
            this.labelUARTStopBits.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelUARTStopBits.Name = "labelUARTStopBits";
            this.labelUARTStopBits.Size = new System.Drawing.Size(53, 12);
            this.labelUARTStopBits.TabIndex = 197;
            this.labelUARTStopBits.Text = "停止位：";
            // 
            // labelUARTParity
            // 
            this.labelUARTParity.AutoSize = true;
            this.labelUARTParity.Location = new System.Drawing.Point(11, 131);
            this.labelUARTParity.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelUARTParity.Name = "labelUARTParity";
            this.labelUARTParity.Size = new System.Drawing.Size(53, 12);
            this.labelUARTParity.TabIndex = 199;
            this.labelUARTParity.Text = "校验位：";
            // 
            // comboBoxUARTPortNum
            // 
            this.comboBoxUARTPortNum.FormattingEnabled = true;
            this.comboBoxUARTPortNum.Location = new System.Drawing.Point(81, 17);
            this.comboBoxUARTPortNum.Margin = new System.Windows.Forms.Padding(4);
            this.comboBoxUARTPortNum.Name = "comboBoxUARTPortNum";
            this.comboBoxUARTPortNum.Size = new System.Drawing.Size(68, 20);
            this.comboBoxUARTPortNum.TabIndex = 200;
            this.comboBoxUARTPortNum.Text = "COM1";
            // 
            // comboBoxUARTBaudRate
            // 
            this.comboBoxUARTBaudRate.FormattingEnabled = true;
            this.comboBoxUARTBaudRate.Items.AddRange(new object[] {
            "4800",
            "9600",
            "14400",
            "19200",
            "38400",
            "57600",
            "76800",
            "115200"});
            this.comboBoxUARTBaudRate.Location = new System.Drawing.Point(81, 45);
            this.comboBoxUARTBaudRate.Margin = new System.Windows.Forms.Padding(4);
            this.comboBoxUARTBaudRate.Name = "comboBoxUARTBaudRate";
            this.comboBoxUARTBaudRate.Size = new System.Drawing.Size(68, 20);
            this.comboBoxUARTBaudRate.TabIndex = 201;
            this.comboBoxUARTBaudRate.Text = "115200";
            // 
            // comboBoxUARTDataBits
            // 
            this.comboBoxUARTDataBits.FormattingEnabled = true;
            this.comboBoxUARTDataBits.Items.AddRange(new object[] {
            "8"});
            this.comboBoxUARTDataBits.Location = new System.Drawing.Point(81, 73);
            this.comboBoxUARTDataBits.Margin = new System.Windows.Forms.Padding(4);
            this.comboBoxUARTDataBits.Name = "comboBoxUARTDataBits";
            this.comboBoxUARTDataBits.Size = new System.Drawing.Size(68, 20);
            this.comboBoxUARTDataBits.TabIndex = 202;
            this.comboBoxUARTDataBits.Text = "8";
            // 
            // comboBoxUARTStopBits
            // 
            this.comboBoxUARTStopBits.FormattingEnabled = true;
            this.comboBoxUARTStopBits.Items.AddRange(new object[] {
            "1",
            "2"});
            this.comboBoxUARTStopBits.Location = new System.Drawing.Point(81, 101);
            this.comboBoxUARTStopBits.Margin = new System.Windows.Forms.Padding(4);
            this.comboBoxUARTStopBits.Name = "comboBoxUARTStopBits";
            this.comboBoxUARTStopBits.Size = new System.Drawing.Size(68, 20);
            this.comboBoxUARTStopBits.TabIndex = 203;
            this.comboBoxUARTStopBits.Text = "1";
            // 
            // comboBoxUARTParity
            // 
            this.comboBoxUARTParity.FormattingEnabled = true;
            this.comboBoxUARTParity.Items.AddRange(new object[] {
            "NONE",
            "ODD",
            "EVEN"});
            this.comboBoxUARTParity.Location = new System.Drawing.Point(81, 129);
            this.comboBoxUARTParity.Margin = new System.Windows.Forms.Padding(4);
            this.comboBoxUARTParity.Name = "comboBoxUARTParity";
            this.comboBoxUARTParity.Size = new System.Drawing.Size(68, 20);
            this.comboBoxUARTParity.TabIndex = 204;
            this.comboBoxUARTParity.Text = "NONE";
            // 
            // buttonUARTScan
            // 
            this.buttonUARTScan.Location = new System.Drawing.Point(6, 157);
            this.buttonUARTScan.Margin = new System.Windows.Forms.Padding(4);
            this.buttonUARTScan.Name = "buttonUARTScan";
            this.buttonUARTScan.Size = new System.Drawing.Size(67, 28);
            this.buttonUARTScan.TabIndex = 205;
            this.buttonUARTScan.Text = "扫描";
            this.buttonUARTScan.UseVisualStyleBackColor = true;
            this.buttonUARTScan.Click += new System.EventHandler(this.buttonUARTScan_Click);
            // 
            // buttonUARTOpen
            // 
            this.buttonUARTOpen.Location = new System.Drawing.Point(80, 157);
            this.buttonUARTOpen.Margin = new System.Windows.Forms.Padding(4);
            this.buttonUARTOpen.Name = "buttonUARTOpen";
            this.buttonUARTOpen.Size = new System.Drawing.Size(69, 28);
            this.buttonUARTOpen.TabIndex = 206;
            this.buttonUARTOpen.Text = "打开";
            this.buttonUARTOpen.UseVisualStyleBackColor = true;
            this.buttonUARTOpen.Click += new System.EventHandler(this.buttonUARTOpen_Click);
            // 
            // serialPortMonitor
            // 
            this.serialPortMonitor.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(this.serialPortMonitor_DataReceived);
            // 
            // statusStrip
            // 
            this.statusStrip.Font = new System.Drawing.Font("Microsoft YaHei", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabelUARTInfo});
            this.statusStrip.Location = new System.Drawing.Point(0, 238);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new System.Drawing.Size(801, 25);
            this.statusStrip.TabIndex = 207;
            this.statusStrip.Text = "statusStrip";
            // 
            // toolStripStatusLabelUARTInfo
            // 
            this.toolStripStatusLabelUARTInfo.Font = new System.Drawing.Font("Microsoft YaHei", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.toolStripStatusLabelUARTInfo.Name = "toolStripStatusLabelUARTInfo";
            this.toolStripStatusLabelUARTInfo.Size = new System.Drawing.Size(79, 20);
            this.toolStripStatusLabelUARTInfo.Text = "串口已关闭";
            // 
            // comboBoxWave
            // 
            this.comboBoxWave.FormattingEnabled = true;
            this.comboBoxWave.Items.AddRange(new object[] {
            "正弦波",
            "三角波",
            "方波"});
            this.comboBoxWave.Location = new System.Drawing.Point(83, 203);
            this.comboBoxWave.Name = "comboBoxWave";
            this.comboBoxWave.Size = new System.Drawing.Size(68, 20);
            this.comboBoxWave.TabIndex = 0;
            this.comboBoxWave.Text = "正弦波";
            this.comboBoxWave.SelectedIndexChanged += new System.EventHandler(this.comboBoxWave_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(11, 206);
            this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(65, 12);
            this.label1.TabIndex = 209;
            this.label1.Text = "波形选择：";
            // 
            // timerOneSec
            // 
            this.timerOneSec.Enabled = true;
            this.timerOneSec.Interval = 30;
            this.timerOneSec.Tick += new System.EventHandler(this.timerOneSec_Tick);
            // 
            // panel
            // 
            this.panel.BackColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.panel.Location = new System.Drawing.Point(164, 17);
            this.panel.Margin = new System.Windows.Forms.Padding(4);
            this.panel.Name = "panel";
            this.panel.Size = new System.Drawing.Size(WAVE_X_SIZE, WAVE_Y_SIZE);
            this.panel.TabIndex = 208;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(801, 263);
            this.Controls.Add(this.panel);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.comboBoxWave);
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.buttonUARTOpen);
            this.Controls.Add(this.buttonUARTScan);
            this.Controls.Add(this.comboBoxUARTParity);
            this.Controls.Add(this.comboBoxUARTStopBits);
            this.Controls.Add(this.comboBoxUARTDataBits);
            this.Controls.Add(this.comboBoxUARTBaudRate);
            this.Controls.Add(this.comboBoxUARTPortNum);
            this.Controls.Add(this.labelUARTParity);
            this.Controls.Add(this.labelUARTStopBits);
            this.Controls.Add(this.labelUARTDataBits);
            this.Controls.Add(this.labelUARTBaudRate);
            this.Controls.Add(this.labelUARTPortNum);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Text = "信号采集工具.V1.0";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        private System.Windows.Forms.Label labelUARTPortNum;
        private System.Windows.Forms.Label labelUARTBaudRate;
        private System.Windows.Forms.Label labelUARTDataBits;
        private System.Windows.Forms.Label labelUARTStopBits;
        private System.Windows.Forms.Label labelUARTParity;
        private System.Windows.Forms.ComboBox comboBoxUARTPortNum;
        private System.Windows.Forms.ComboBox comboBoxUARTBaudRate;
        private System.Windows.Forms.ComboBox comboBoxUARTDataBits;
        private System.Windows.Forms.ComboBox comboBoxUARTStopBits;
        private System.Windows.Forms.ComboBox comboBoxUARTParity;
        private System.Windows.Forms.Button buttonUARTScan;
        private System.Windows.Forms.Button buttonUARTOpen;
        private System.IO.Ports.SerialPort serialPortMonitor;
        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabelUARTInfo;
        private System.Windows.Forms.ComboBox comboBoxWave;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Timer timerOneSec;
        public System.Windows.Forms.Panel panel;
        #endregion

        public Form1()
        {
            InitializeComponent();
            // Slots are allocated once and reused; each holds MAX_PACK_LEN bytes, though only the
            // first eight are filled.
            m_arrPackAfterUnpack = new byte[PACK_QUEUE_CNT][];
            for (int i = 0; i < PACK_QUEUE_CNT; i++)
            {
                m_arrPackAfterUnpack[i] = new byte[PackUnpack.MAX_PACK_LEN];
            }
            // Shares serialPortMonitor, so commands go out over whichever port is currently open.
            m_SendData = new SendData(serialPortMonitor);
        }

        #region  - 页面初始化函数区
        private void Form1_Load(object sender, EventArgs e)
        {
        }

        #endregion

        #region  - 串口模块
        /// <summary>
        /// Probes COM1 to COM19 by opening and closing each; names that open are listed, and any
        /// that throw, including ports held by another program, are skipped silently. The box text
        /// is set to the first name found, or left empty when none opened.
        /// </summary>
        void SearchAndAddSerialToComboBox(SerialPort serialPort, ComboBox comboBox)
        {
            string[] serialNameArray = new string[20];
            comboBox.Items.Clear();

            string serialName;
            int num = 0;
            for (int i = 1; i < 20; i++)
            {
                try
                {
                    serialName = "COM" + i.ToString();
                    serialPort.PortName = serialName; serialPort.Open();
                    serialNameArray[num] = serialName;
                    comboBox.Items.Add(serialName);
                    serialPort.Close();
                    num++;
                }
                catch { }
            }
            comboBox.Text = serialNameArray[0];
        }

        private void buttonUARTOpen_Click(object sender, EventArgs e)
        {
            string info;
            if (serialPortMonitor.IsOpen == false)
            {
                try
                {
                    serialPortMonitor.PortName = comboBoxUARTPortNum.Text;
                    serialPortMonitor.BaudRate = Convert.ToInt32(comboBoxUARTBaudRate.Text, 10);
                    serialPortMonitor.DataBits = Convert.ToInt32(comboBoxUARTDataBits.Text, 10);
                    // StopBits.One is 1 and StopBits.Two is 2, so list index 0 ("1") and 1 ("2")
                    // map by adding one.
                    serialPortMonitor.StopBits = (StopBits)comboBoxUARTStopBits.SelectedIndex + 1;
                    // Parity.None, Odd and Even are 0, 1 and 2, matching the list order NONE, ODD,
                    // EVEN.
                    serialPortMonitor.Parity = (Parity)comboBoxUARTParity.SelectedIndex;
                    serialPortMonitor.Open();
                    buttonUARTOpen.Text = "关闭";
                    info = serialPortMonitor.PortName + "已打开," + serialPortMonitor.BaudRate + "," + serialPortMonitor.DataBits + "," + serialPortMonitor.StopBits + "," + serialPortMonitor.Parity;
                }
                catch
                {
                    info = "串口打开异常";
                    MessageBox.Show("端口错误,请检查串口", "错误");
                }
            }
            else
            {
                try
                {
                    serialPortMonitor.Close();
                    buttonUARTOpen.Text = "打开";
                    // Samples received before the close would otherwise be drawn on the next timer
                    // tick.
                    m_listDataWave.Clear();
                    info = "串口已关闭";
                    m_listUARTRecBuf.Clear();
                }
                catch
                {
                    info = "串口关闭异常";
                }
            }
            toolStripStatusLabelUARTInfo.Text = info;
        }

        private void buttonUARTScan_Click(object sender, EventArgs e)
        {
            // 串口打开时不能改端口名，保留当前列表
            if (serialPortMonitor.IsOpen)
            {
                return;
            }
            SearchAndAddSerialToComboBox(serialPortMonitor, comboBoxUARTPortNum);
        }
        #endregion
        #region  - 解包操作
        /// <summary>
        /// Feeds one received byte to the decoder and returns whether a packet completed. A packet
        /// that completes with a good checksum is copied into the next ring slot and published by
        /// advancing the head; when the ring is full it is dropped. Runs where
        /// serialPortMonitor_DataReceived runs.
        /// </summary>
        private bool UnPackRcvData(byte recData)
        {
            int i;
            bool bHasFinish = false;

            // 输入串口读到的每个字节
            bHasFinish = m_cPackUnpack.UnPackData(recData);
            if (bHasFinish)
            {
                // This is the decoder's own list, not a copy, so its bytes are copied into a slot
                // below before the next packet overwrites them.
                m_listPackAfterUnpack = m_cPackUnpack.GetUnPackRslt();
                if (m_listPackAfterUnpack.Count > PackUnpack.MAX_PACK_LEN)
                {
                    MessageBox.Show("长度异常");
                }
                // Candidate slot for this packet; equal to the tail means the ring is full and the
                // packet is dropped, so unread slots are never overwritten. On the first packet
                // head -1 gives slot 0, which differs from tail -1.
                int tempPackHead = (m_iPackHead + 1) % PACK_QUEUE_CNT;
                int tempPackTail;
                lock (m_lockObj)
                {
                    tempPackTail = m_iPackTail;
                }
                if (tempPackHead == tempPackTail)
                {
                    MessageBox.Show("缓冲溢出。");
                    return bHasFinish;
                }
                // MAX_PACK_LEN - 2 = 8 bytes: the header and seven decoded data bytes. Bytes 8
                // and 9 are still in wire form and are not copied.
                for (i = 0; i < PackUnpack.MAX_PACK_LEN - 2; i++)
                {
                    m_arrPackAfterUnpack[tempPackHead][i] = m_listPackAfterUnpack[i];
                }
                lock (m_lockObj)
                {
                    // Head moves only after the copy is done; tail goes from -1 to 0 so the reader
                    // starts at slot 0.
                    m_iPackHead = (m_iPackHead + 1) % PACK_QUEUE_CNT;
                    if (m_iPackTail == -1)
                    {
                        m_iPackTail = 0;
                    }
                }
            }
            return bHasFinish;
        }
        #endregion
        #region  - 串口解包
        /// <summary>
        /// Runs on a SerialPort worker thread, or on Mono from the UI timer. It reads at most 100
        /// bytes per pass, and any exception, including one from decoding, is swallowed.
        /// </summary>
        private void serialPortMonitor_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            //空间换时间
            byte[] byteTemp = new byte[100];

            try
            {
                if (serialPortMonitor.BytesToRead != 0)
                {
                    // Read returns only the bytes available, up to 100; the rest wait for the next
                    // event or timer pass.
                    int count = serialPortMonitor.Read(byteTemp, 0, 100);
                    for (int i = 0; i < count; i++)
                    {
                        if (UnPackRcvData(byteTemp[i]))
                        {
                        }
                    }
                }
            }
            catch { }

        }
        #endregion

        /// <summary>
        /// Runs on the UI thread from the timer. It snapshots both indices, analyses slots from
        /// tail up to but not including head, then advances tail by that count. The head slot is
        /// left for a later pass, so the newest packet is handled only after another has arrived.
        /// </summary>
        private void DealRcvPackData()
        {
            //循环次数
            int iRecWhileCnt;
            int tempPackTail, tempPackHead;
            lock (m_lockObj)
            {
                tempPackHead = m_iPackHead;
                tempPackTail = m_iPackTail;
            }
            // Unwraps a head that has passed the end: tail 1998 and head 3 give head 2003, so
            // slots 1998, 1999, 0, 1 and 2 are read.
            if (tempPackHead < tempPackTail)
            {
                tempPackHead = tempPackHead + PACK_QUEUE_CNT;
            }
            iRecWhileCnt = tempPackHead - tempPackTail;

            for (int i = tempPackTail; i < tempPackHead; i++)
            {
                int iSlot = i % PACK_QUEUE_CNT;
                // Only packets with header byte 0x71 are analysed; others are skipped but still
                // consumed by the tail update.
                if (m_arrPackAfterUnpack[iSlot][0] == 0x71)
                {
                    AnalyzeData(m_arrPackAfterUnpack[iSlot]);
                }
            }

            // Tail advances by the snapshot count, not to the live head, so packets published
            // during this pass stay for the next tick.
            lock (m_lockObj)
            {
                //数据解析完成后更新尾指针
                m_iPackTail = (m_iPackTail + iRecWhileCnt) % PACK_QUEUE_CNT;
            }

            // DrawDataWave needs at least three samples, which make two segments.
            if (m_listDataWave.Count > 2)
            {
                DrawDataWave();
            }
        }

        #region 数据基本操作

        /// <summary>
        /// Slot layout after decoding: byte 0 header, byte 1 command, bytes 2 to 7 data. Command 1
        /// carries five samples in bytes 2 to 6, each 0 to 255; other commands are ignored.
        /// </summary>
        private void AnalyzeData(byte[] packAfterUnpack)
        {
            byte iCmd = packAfterUnpack[1];
            switch (iCmd)
            {
                case 1:
                    {
                        for (int i = 2; i < 7; i++)
                        {
                            m_listDataWave.Add(packAfterUnpack[i]);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Draws count = samples - 1 segments one pixel apart from m_fDataXStep, first blanking the
        /// strip ahead of the cursor plus ten pixels so the old trace is erased just ahead of the
        /// new one. The y value is 120 - value/2 with integer division, so 0 plots at 120 and 200
        /// at 20. All but the last sample are then removed, so the next call's first segment starts
        /// where this one ended.
        /// </summary>
        private void DrawDataWave()
        {
            int count = m_listDataWave.Count - 1;
            if (count < 2)
            {
                return;
            }
            System.Drawing.Graphics g_panel = System.Drawing.Graphics.FromHwnd(panel.Handle);
            System.Drawing.Brush br_BackColor = new SolidBrush(Color.Black);
            // The segments run past the right edge, so blank up to the edge and from the left edge
            // to the wrap point: cursor 620 with 10 segments blanks x 620 to 623 and 0 to 15.
            if (count > (WAVE_X_SIZE - m_fDataXStep))
            {
                System.Drawing.Rectangle rect_WaveOut1 = new System.Drawing.Rectangle((int)m_fDataXStep, 0, WAVE_X_SIZE - (int)m_fDataXStep, WAVE_Y_SIZE);
                g_panel.FillRectangle(br_BackColor, rect_WaveOut1);
                System.Drawing.Rectangle rect_WaveOut2 = new System.Drawing.Rectangle(0, 0, 10 + (int)(count + m_fDataXStep - WAVE_X_SIZE), WAVE_Y_SIZE);
                g_panel.FillRectangle(br_BackColor, rect_WaveOut2);
            }
            else
            {
                // Blank the next count + 10 pixels, cut off at the right edge.
                int iRect_Width = count + 10;
                if (iRect_Width > (WAVE_X_SIZE - m_fDataXStep))
                    iRect_Width = (int)(WAVE_X_SIZE - m_fDataXStep);
                System.Drawing.Rectangle rect = new System.Drawing.Rectangle((int)m_fDataXStep, 0, iRect_Width, WAVE_Y_SIZE);
                g_panel.FillRectangle(br_BackColor, rect);
            }

            for (int i = 0; i < count; i++)
            {
                // Each segment runs from x - 1 to x; after a wrap, the first starts one pixel left
                // of the panel.
                g_panel.DrawLine(m_penDataWave, m_fDataXStep - 1, -m_listDataWave[i] / 2 + 120, m_fDataXStep, -m_listDataWave[i + 1] / 2 + 120);
                m_fDataXStep += 1;
                if (m_fDataXStep >= WAVE_X_SIZE)
                {
                    m_fDataXStep = 0;
                }
            }
            br_BackColor.Dispose();
            g_panel.Dispose();
            m_listDataWave.RemoveRange(0, count);
        }

        #endregion
        //以一定的时间间隔循环扫描和解析接收到的数据
        private SendData m_SendData = null;
        /// <summary>
        /// Runs on the UI thread every 30 ms: on Mono it first polls the port through the receive
        /// handler, then drains the ring and draws.
        /// </summary>
        private void timerOneSec_Tick(object sender, EventArgs e)
        {
            if ((GetTickCount() - m_LastTick) > 1000)
            {
                m_LastTick = GetTickCount();
            }
            if (m_bReadOnTimer && serialPortMonitor.IsOpen)
            {
                serialPortMonitor_DataReceived(serialPortMonitor, null);
            }
            DealRcvPackData();
        }

        /// <summary>
        /// Sends command 0x71 with data 0x80 and the chosen list index. While the port is closed
        /// nothing is sent, and the box goes back to its first entry.
        /// </summary>
        private void comboBoxWave_SelectedIndexChanged(object sender, EventArgs e)
        {
            int iWave = comboBoxWave.SelectedIndex;
            if (iWave < 0)
            {
                return;
            }
            List<byte> datatemLst = new List<byte>();
            datatemLst.Add(0x80);

            datatemLst.Add((byte)iWave);

            if (!m_SendData.m_ComPort.IsOpen)
            {
                this.comboBoxWave.Text = "正弦波";
                return;
            }
            // SendCmdToMcu puts 0x71 in front, giving 0x71 0x80 index before packing; 0x71 is
            // below 0x80, as a header must be.
            m_SendData.SendCmdToMcu(datatemLst, 0x71);
        }
    }
}
