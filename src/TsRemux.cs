namespace TsRemux
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;

    public class TsRemux : Form
    {
        // Timestamps are 33-bit values of a 90 kHz clock; a new clip is one whose PCR falls back or
        // leaps more than one second (90000) past the last written PCR.
        private const long TimestampMask = 0x1ffffffffL;

        private const long MaxPcrStep = 90000;

        private TextBox txtInputFile;

        private Button btnSelectInputFile;

        private TextBox txtOutputFile;

        private Button btnSelectOutputFile;

        private Button btnRemux;

        private OpenFileDialog openFileDialog1;

        private SaveFileDialog saveFileDialog1;

        /// <summary>
        /// Added modulo 2^33 to every PCR, PTS and DTS; it changes only when a new clip is found.
        /// </summary>
        private long pcrOffset;

        /// <summary>
        /// Last PCR written out; -1 means none yet, so the first PCR of a file is never taken for a
        /// jump.
        /// </summary>
        private long lastPcr;

        /// <summary>
        /// Step between the last two written PCRs. It stays 0 until two are written, so a jump at
        /// the second PCR is written equal to the first.
        /// </summary>
        private long pcrInterval;

        private void InitializeComponent()
        {
            this.txtInputFile = new TextBox();
            this.btnSelectInputFile = new Button();
            this.txtOutputFile = new TextBox();
            this.btnSelectOutputFile = new Button();
            this.btnRemux = new Button();
            this.openFileDialog1 = new OpenFileDialog();
            this.saveFileDialog1 = new SaveFileDialog();
            base.SuspendLayout();
            this.txtInputFile.Location = new Point(12, 14);
            this.txtInputFile.Name = "txtInputFile";
            this.txtInputFile.ReadOnly = true;
            this.txtInputFile.Size = new Size(330, 21);
            this.txtInputFile.TabIndex = 0;
            this.btnSelectInputFile.Location = new Point(350, 12);
            this.btnSelectInputFile.Name = "btnSelectInputFile";
            this.btnSelectInputFile.Size = new Size(120, 23);
            this.btnSelectInputFile.TabIndex = 1;
            this.btnSelectInputFile.Text = "选择合并后的视频";
            this.btnSelectInputFile.UseVisualStyleBackColor = true;
            this.btnSelectInputFile.Click += new EventHandler(this.btnSelectInputFile_Click);
            this.txtOutputFile.Location = new Point(12, 45);
            this.txtOutputFile.Name = "txtOutputFile";
            this.txtOutputFile.ReadOnly = true;
            this.txtOutputFile.Size = new Size(330, 21);
            this.txtOutputFile.TabIndex = 2;
            this.btnSelectOutputFile.Location = new Point(350, 43);
            this.btnSelectOutputFile.Name = "btnSelectOutputFile";
            this.btnSelectOutputFile.Size = new Size(120, 23);
            this.btnSelectOutputFile.TabIndex = 3;
            this.btnSelectOutputFile.Text = "设置输出文件";
            this.btnSelectOutputFile.UseVisualStyleBackColor = true;
            this.btnSelectOutputFile.Click += new EventHandler(this.btnSelectOutputFile_Click);
            this.btnRemux.Location = new Point(350, 78);
            this.btnRemux.Name = "btnRemux";
            this.btnRemux.Size = new Size(120, 30);
            this.btnRemux.TabIndex = 4;
            this.btnRemux.Text = "开始纠正时间码";
            this.btnRemux.UseVisualStyleBackColor = true;
            this.btnRemux.Click += new EventHandler(this.btnRemux_Click);
            this.openFileDialog1.Filter = "MTS格式文件(*.mts)|*.mts|M2TS格式文件(*.m2ts)|*.m2ts|所有文件(*.*)|*.*";
            this.openFileDialog1.Title = "选择合并后的视频文件";
            this.saveFileDialog1.Title = "设置纠正时间码后的视频文件";
            base.AutoScaleDimensions = new SizeF(6f, 12f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(484, 120);
            base.Controls.Add(this.btnRemux);
            base.Controls.Add(this.btnSelectOutputFile);
            base.Controls.Add(this.txtOutputFile);
            base.Controls.Add(this.btnSelectInputFile);
            base.Controls.Add(this.txtInputFile);
            base.MaximizeBox = false;
            base.Name = "TsRemux";
            this.Text = "纠正时间码";
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        public TsRemux()
        {
            this.InitializeComponent();
        }

        private void btnSelectInputFile_Click(object sender, EventArgs e)
        {
            if (this.openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                this.txtInputFile.Text = this.openFileDialog1.FileName;
            }
        }

        private void btnSelectOutputFile_Click(object sender, EventArgs e)
        {
            if (this.saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                this.txtOutputFile.Text = this.saveFileDialog1.FileName;
            }
        }

        private void btnRemux_Click(object sender, EventArgs e)
        {
            string message;
            if (this.RemuxFile(this.txtInputFile.Text, this.txtOutputFile.Text, out message))
            {
                MessageBox.Show("纠正时间码完成！");
            }
            else
            {
                MessageBox.Show("纠正时间码失败：" + message);
            }
        }

        private bool RemuxFile(string inputPath, string outputPath, out string message)
        {
            message = "";
            if (string.IsNullOrEmpty(inputPath))
            {
                message = "没有指定输入文件";
                return false;
            }
            if (string.IsNullOrEmpty(outputPath))
            {
                message = "没有指定输出文件";
                return false;
            }
            // Reset per file so one run's offset does not carry into the next.
            this.pcrOffset = 0;
            this.lastPcr = -1;
            this.pcrInterval = 0;
            try
            {
                using (FileStream input = new FileStream(inputPath, FileMode.Open, FileAccess.Read))
                {
                    // .mts/.m2ts put a 4-byte arrival-time prefix before each 188-byte packet.
                    byte[] packet = new byte[192];
                    int length = input.Read(packet, 0, 5);
                    // The 0x47 sync byte at byte 0 means 188-byte packets, at byte 4 192-byte
                    // ones; anything else, including a file under five bytes without it, is
                    // refused.
                    int packetSize = (length > 0 && packet[0] == 0x47) ? 188 : ((length > 4 && packet[4] == 0x47) ? 192 : 0);
                    if (packetSize == 0)
                    {
                        message = "输入文件不是MTS/M2TS/TS格式的视频文件";
                        return false;
                    }
                    // The probe consumed five bytes; rewind so the first packet is copied whole.
                    input.Position = 0;
                    // FileMode.Create truncates an existing output; a failure part-way leaves what
                    // was already written.
                    using (FileStream output = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
                    {
                        while (true)
                        {
                            int read = 1;
                            // Read may return fewer bytes than asked, so keep reading until the
                            // packet is full or the stream ends.
                            for (length = 0; length < packetSize && read > 0; length += read)
                            {
                                read = input.Read(packet, length, packetSize - length);
                            }
                            if (length == 0)
                            {
                                break;
                            }
                            // A trailing piece shorter than a packet is written unchanged.
                            if (length == packetSize)
                            {
                                // start is 0 or 4, skipping the arrival-time prefix, which is
                                // copied unchanged.
                                this.RemuxPacket(packet, packetSize - 188);
                            }
                            output.Write(packet, 0, length);
                        }
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                message = exception.Message;
            }
            return false;
        }

        private void RemuxPacket(byte[] packet, int start)
        {
            int end = start + 188;
            int pos = start + 4;
            // Packets without the sync byte are copied unchanged.
            if (packet[start] != 0x47)
            {
                return;
            }
            // 0x20 marks an adaptation field. Its first byte is its length, which must be nonzero
            // for the flags byte to exist; 0x10 in the flags is the PCR flag.
            if ((packet[start + 3] & 0x20) != 0)
            {
                // The PCR base is the first 33 bits of the 6 bytes after the adaptation flags; its
                // reserved bits and 9-bit extension follow in the last 7 bits of byte 4 and byte 5.
                if (packet[pos] > 0 && (packet[pos + 1] & 0x10) != 0)
                {
                    int i = pos + 2;
                    long pcr = ((long) packet[i] << 25) | ((long) packet[i + 1] << 17) | ((long) packet[i + 2] << 9) | ((long) packet[i + 3] << 1) | ((long) packet[i + 4] >> 7);
                    long written = (pcr + this.pcrOffset) & TimestampMask;
                    if (this.lastPcr >= 0)
                    {
                        // The difference is taken modulo 2^33, so a PCR that falls back shows as a
                        // huge step, while a wrap from 0x1ffffffff to 5 is a step of 6.
                        if (((written - this.lastPcr) & TimestampMask) > MaxPcrStep)
                        {
                            // The new clip's first PCR is placed one previous interval after the
                            // last, and the offset is recomputed so its later timestamps move with
                            // it. With PCRs at P and P+3600, a clip restarting at P is written at
                            // P+7200, offset 7200.
                            written = (this.lastPcr + this.pcrInterval) & TimestampMask;
                            this.pcrOffset = (written - pcr) & TimestampMask;
                        }
                        // After a jump this keeps the old interval, since written was set from it.
                        this.pcrInterval = (written - this.lastPcr) & TimestampMask;
                    }
                    this.lastPcr = written;
                    packet[i] = (byte) (written >> 25);
                    packet[i + 1] = (byte) (written >> 17);
                    packet[i + 2] = (byte) (written >> 9);
                    packet[i + 3] = (byte) (written >> 1);
                    // The low 7 bits hold the reserved bits and the extension's top bit; the
                    // extension is left as it was.
                    packet[i + 4] = (byte) ((packet[i + 4] & 0x7f) | ((written & 1) << 7));
                }
                // Skip the length byte and the field; a length of 183 lands on end, leaving no
                // room for a PES header.
                pos += 1 + packet[pos];
            }
            // A PES header starts 00 00 01 in a payload that begins a unit; its PTS_DTS_flags are
            // '10' for a PTS at byte 9 and '11' for a PTS and a DTS at bytes 9 and 14.
            if ((packet[start + 1] & 0x40) != 0 && (packet[start + 3] & 0x10) != 0 && pos + 14 <= end
                && packet[pos] == 0 && packet[pos + 1] == 0 && packet[pos + 2] == 1 && (packet[pos + 6] & 0xc0) == 0x80)
            {
                // PES timestamps use whatever offset the last PCR set, so a header before its
                // clip's first PCR gets the previous clip's offset.
                int flags = packet[pos + 7] >> 6;
                if (flags >= 2)
                {
                    this.ShiftTimestamp(packet, pos + 9);
                }
                // The DTS ends at byte 19, which must also fit in the packet.
                if (flags == 3 && pos + 19 <= end)
                {
                    this.ShiftTimestamp(packet, pos + 14);
                }
            }
        }

        // A PES timestamp is 5 bytes: 4 prefix bits, then bits 32..30, 29..15 and 14..0 of the
        // value, each group followed by a marker bit.
        private void ShiftTimestamp(byte[] packet, int i)
        {
            long value = (((long) (packet[i] >> 1) & 7) << 30) | ((long) packet[i + 1] << 22) | ((long) (packet[i + 2] >> 1) << 15) | ((long) packet[i + 3] << 7) | ((long) packet[i + 4] >> 1);
            value = (value + this.pcrOffset) & TimestampMask;
            // Only value bits are replaced; the prefix nibble and the marker bits are kept as
            // read, never checked or reset.
            packet[i] = (byte) ((packet[i] & 0xf1) | ((value >> 29) & 0x0e));
            packet[i + 1] = (byte) (value >> 22);
            packet[i + 2] = (byte) ((packet[i + 2] & 1) | ((value >> 14) & 0xfe));
            packet[i + 3] = (byte) (value >> 7);
            packet[i + 4] = (byte) ((packet[i + 4] & 1) | ((value << 1) & 0xfe));
        }
    }
}
