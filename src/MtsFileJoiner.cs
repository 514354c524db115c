/*
 * A Windows Forms window that joins the user's chosen MTS/M2TS files into one file by running a
 * binary copy through cmd.exe, then lets them open the TsRemux window. Files picked in
 * btnAddFile_Click build up in a checked list, and the output folder box defaults to the first
 * listed file's directory unless btnSelectOutputFolder_Click replaces it. btnJoiner_Click passes
 * the checked paths, in list order, to FileJoinner, which builds one copy/b command and hands it
 * to ExecuteDosCommand. The join button is enabled only after files are added, and the TsRemux
 * button only after a join succeeds.
 */
namespace TsRemux
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;

    public class MtsFileJoiner : Form
    {
        /// <summary>
        /// Designer container; Dispose releases it only when it has been set.
        /// </summary>
        private IContainer components;

        private Button btnAddFile;

        private OpenFileDialog openFileDialog1;

        private CheckedListBox clistBoxNewFiles;

        private Button btnJoiner;

        private Label lblMessage;

        private FolderBrowserDialog openfolderBrowserDialog1;

        private TextBox txtOutputFolderPath;

        private Button btnSelectOutputFolder;

        private Label label1;

        private Label label2;

        private LinkLabel linkLabel_help;

        private Label label3;

        private Button btnRunTsRemux;

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and places the controls, and wires each button's Click and the form's Load to
        /// their handlers; layout is suspended while the controls are added.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MtsFileJoiner));
            this.btnAddFile = new Button();
            this.openFileDialog1 = new OpenFileDialog();
            this.clistBoxNewFiles = new CheckedListBox();
            this.btnJoiner = new Button();
            this.lblMessage = new Label();
            this.openfolderBrowserDialog1 = new FolderBrowserDialog();
            this.txtOutputFolderPath = new TextBox();
            this.btnSelectOutputFolder = new Button();
            this.label1 = new Label();
            this.label2 = new Label();
            this.linkLabel_help = new LinkLabel();
            this.label3 = new Label();
            this.btnRunTsRemux = new Button();
            base.SuspendLayout();
            this.btnAddFile.Location = new Point(17, 0x126);
            this.btnAddFile.Name = "btnAddFile";
            this.btnAddFile.Size = new Size(160, 0x17);
            this.btnAddFile.TabIndex = 0;
            this.btnAddFile.Text = "添加需要合并的MTS文件";
            this.btnAddFile.UseVisualStyleBackColor = true;
            this.btnAddFile.Click += new EventHandler(this.btnAddFile_Click);
            this.openFileDialog1.FileName = "openFileDialog1";
            this.openFileDialog1.Filter = "MTS文件|*.mts";
            this.openFileDialog1.Multiselect = true;
            this.clistBoxNewFiles.FormattingEnabled = true;
            this.clistBoxNewFiles.HorizontalScrollbar = true;
            this.clistBoxNewFiles.Location = new Point(0x15, 0x51);
            this.clistBoxNewFiles.Name = "clistBoxNewFiles";
            this.clistBoxNewFiles.Size = new Size(0x24c, 180);
            this.clistBoxNewFiles.TabIndex = 2;
            this.btnJoiner.Font = new Font("宋体", 10.5f, FontStyle.Regular, GraphicsUnit.Point, 134);
            this.btnJoiner.Location = new Point(0x1f1, 0x126);
            this.btnJoiner.Name = "btnJoiner";
            this.btnJoiner.Size = new Size(0x70, 0x41);
            this.btnJoiner.TabIndex = 3;
            this.btnJoiner.Text = "开始合并";
            this.btnJoiner.UseVisualStyleBackColor = true;
            this.btnJoiner.Click += new EventHandler(this.btnJoiner_Click);
            this.lblMessage.AutoSize = true;
            this.lblMessage.ForeColor = Color.Red;
            this.lblMessage.Location = new Point(0x13, 0x10d);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new Size(0x29, 12);
            this.lblMessage.TabIndex = 4;
            this.lblMessage.Text = "提示：";
            this.txtOutputFolderPath.Enabled = false;
            this.txtOutputFolderPath.Location = new Point(0xb9, 0x152);
            this.txtOutputFolderPath.Name = "txtOutputFolderPath";
            this.txtOutputFolderPath.Size = new Size(0x113, 0x15);
            this.txtOutputFolderPath.TabIndex = 5;
            this.btnSelectOutputFolder.Location = new Point(0x11, 0x150);
            this.btnSelectOutputFolder.Name = "btnSelectOutputFolder";
            this.btnSelectOutputFolder.Size = new Size(160, 0x17);
            this.btnSelectOutputFolder.TabIndex = 6;
            this.btnSelectOutputFolder.Text = "设置合并文件存储目录";
            this.btnSelectOutputFolder.UseVisualStyleBackColor = true;
            this.btnSelectOutputFolder.Click += new EventHandler(this.btnSelectOutputFolder_Click);
            this.label1.AutoSize = true;
            this.label1.Location = new Point(0x11, 12);
            this.label1.Name = "label1";
            this.label1.Size = new Size(0x1d9, 12);
            this.label1.TabIndex = 7;
            this.label1.Text = "按顺序选择待合并的MTS文件 -> 设置合并后文件存储目录  -> 开始合并 -> 纠正时间码";
            this.label2.AutoSize = true;
            this.label2.Location = new Point(15, 380);
            this.label2.Name = "label2";
            this.label2.Size = new Size(167, 12);
            this.label2.TabIndex = 0x2a;
            this.label2.Text = "魔法MTS格式转换软件免费支持";
            this.linkLabel_help.AutoSize = true;
            this.linkLabel_help.LinkBehavior = LinkBehavior.NeverUnderline;
            this.linkLabel_help.LinkColor = SystemColors.ActiveCaption;
            this.linkLabel_help.LinkVisited = true;
            this.linkLabel_help.Location = new Point(15, 0x18d);
            this.linkLabel_help.Name = "linkLabel_help";
            this.linkLabel_help.Size = new Size(0x95, 12);
            this.linkLabel_help.TabIndex = 0x29;
            this.linkLabel_help.TabStop = true;
            this.linkLabel_help.Tag = "";
            this.linkLabel_help.Text = "http://mts.videotools.example";
            this.linkLabel_help.VisitedLinkColor = SystemColors.ActiveCaption;
            this.linkLabel_help.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLabel_help_LinkClicked);
            this.label3.AutoSize = true;
            this.label3.ForeColor = SystemColors.Desktop;
            this.label3.Location = new Point(0x11, 0x20);
            this.label3.Name = "label3";
            this.label3.Size = new Size(0x221, 0x24);
            this.label3.TabIndex = 0x2b;
            this.label3.Text = "注意事项：\r\n此功能用cmd命令处理，文件名、文件路径请避免用中文、空格或者其他特殊符号。\r\n将待合并的MTS视频文件先移动到英文和数字命名的目录(例如:\"d:\\aa\\0001.mts\")后在进行以下操作。";
            this.btnRunTsRemux.Location = new Point(0x1f1, 0x178);
            this.btnRunTsRemux.Name = "btnRunTsRemux";
            this.btnRunTsRemux.Size = new Size(0x70, 0x1a);
            this.btnRunTsRemux.TabIndex = 0x2c;
            this.btnRunTsRemux.Text = "纠正时间码";
            this.btnRunTsRemux.UseVisualStyleBackColor = true;
            this.btnRunTsRemux.Click += new EventHandler(this.btnRunTsRemux_Click);
            base.AutoScaleDimensions = new SizeF(6f, 12f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.AutoSize = true;
            base.ClientSize = new Size(0x277, 0x19e);
            base.Controls.Add(this.btnRunTsRemux);
            base.Controls.Add(this.label3);
            base.Controls.Add(this.label2);
            base.Controls.Add(this.linkLabel_help);
            base.Controls.Add(this.label1);
            base.Controls.Add(this.btnSelectOutputFolder);
            base.Controls.Add(this.txtOutputFolderPath);
            base.Controls.Add(this.lblMessage);
            base.Controls.Add(this.btnJoiner);
            base.Controls.Add(this.clistBoxNewFiles);
            base.Controls.Add(this.btnAddFile);
            base.Icon = (Icon) resources.GetObject("$this.Icon");
            base.MaximizeBox = false;
            base.Name = "MtsFileJoiner";
            base.Load += new EventHandler(this.MtsFileJoiner_Load);
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        public MtsFileJoiner()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Clears the hint label and disables both action buttons, so a join cannot start before
        /// any files are listed.
        /// </summary>
        private void MtsFileJoiner_Load(object sender, EventArgs e)
        {
            this.Text = "魔法MTS文件合并软件 (免费版) v 0.22.406";
            this.lblMessage.Text = "";
            this.btnJoiner.Enabled = false;
            this.btnRunTsRemux.Enabled = false;
        }

        /// <summary>
        /// Each pick appends the chosen files as checked items, so picking a file again lists it
        /// twice. The output folder box is overwritten on every confirmed pick, which replaces any
        /// folder chosen earlier.
        /// </summary>
        private void btnAddFile_Click(object sender, EventArgs e)
        {
            string firstFile;
            this.openFileDialog1.Filter = "MTS格式文件(*.mts)|*.mts|M2TS格式文件(*.m2ts)|*.m2ts|所有文件(*.*)|*.*";
            this.openFileDialog1.Title = "选择要合并的文件";
            this.openFileDialog1.CheckFileExists = true;
            this.openFileDialog1.FileName = "";
            if (this.openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                foreach (string fileName in this.openFileDialog1.FileNames)
                {
                    this.clistBoxNewFiles.Items.Add(fileName, true);
                }
                this.btnJoiner.Enabled = true;
                firstFile = this.clistBoxNewFiles.Items[0].ToString();
                // The default output folder is the directory of the first item in the list, which
                // is everything before its last directory separator.
                this.txtOutputFolderPath.Text = firstFile.Remove(firstFile.LastIndexOf(Path.DirectorySeparatorChar));
            }
        }

        /// <summary>
        /// Returns true only when the cmd copy exits with code 0. On a failure it returns false and
        /// fills message, except for the space and length checks, which show their own message box
        /// and leave message empty.
        /// </summary>
        private bool FileJoinner(string[] filesPath, string outputPath, out string message)
        {
            string command = "";
            message = "";
            if (filesPath == null || filesPath.Length == 0)
            {
                message = "没有指定合并文件";
                return false;
            }
            if (string.IsNullOrEmpty(outputPath))
            {
                message = "没有指定输出目录";
                return false;
            }
            // The output base name is a fixed name inside outputPath, joined with a backslash
            // unless outputPath already ends in one.
            string outputFile = outputPath;
            if (outputFile.EndsWith(@"\"))
            {
                outputFile = outputFile + "MTS合并视频文件";
            }
            else
            {
                outputFile = outputFile + @"\MTS合并视频文件";
            }
            // If a .mts or .m2ts file with that base name exists, the current time as a Windows
            // file time is appended to make a new name.
            if (File.Exists(outputFile + ".mts") || File.Exists(outputFile + ".m2ts"))
            {
                outputFile = outputFile + DateTime.Now.ToFileTime().ToString();
            }
            // The output takes the extension of the first selected file's name, or none if it has none.
            outputFile = outputFile + Path.GetExtension(filesPath[0]);
            // Empty paths are skipped. For example, "d:\aa\1.mts" and "d:\aa\2.mts" into "d:\out"
            // build "d:\aa\1.mts"+"d:\aa\2.mts"= followed by the quoted output path, which copy/b
            // reads as: append the sources in order, as binary, into the target.
            for (int i = 0; i < filesPath.Length; i++)
            {
                if (!string.IsNullOrEmpty(filesPath[i]))
                {
                    command = command + "\"" + filesPath[i] + "\"+";
                }
            }
            // Drops the trailing + that follows the last source.
            command = command.Substring(0, command.Length - 1);
            command = command + string.Format("=\"{0}\"", outputFile);
            // A space anywhere in the command, including in the output folder, stops the join
            // before anything runs.
            if (command.Contains(" "))
            {
                MessageBox.Show("添加的文件或者文件路径有系统cmd命令不支持的字符（比如空格、中文字符等），采用简单字母或数字重命名后再进行操作。");
                return false;
            }
            // This keeps the command, plus the "copy/b " prefix and "/C ", under cmd.exe's
            // 8191-character command-line limit.
            if (command.Length > 8100)
            {
                MessageBox.Show("添加的文件过多。可以将所有文件统一放在一个简短命名的目录里边，然后放到分区根目录下重试。");
                return false;
            }
            command = "copy/b " + command;
            try
            {
                // The output folder is created if it is missing, before the copy runs.
                if (!Directory.Exists(outputPath))
                {
                    Directory.CreateDirectory(outputPath);
                }
                // A seconds value of 0 waits with no time limit for cmd to exit. A nonzero exit code
                // from the copy is thrown as a failure.
                ExecuteDosCommand(command, 0);
                return true;
            }
            catch (Exception exception)
            {
                // Errors from creating the folder or running the command become the returned
                // message.
                message = exception.Message;
            }
            return false;
        }

        /// <summary>
        /// Only checked items are joined, in their list order. With none checked, filesPath stays
        /// null and FileJoinner reports that no files were given. The wait notice is shown before
        /// any of these checks.
        /// </summary>
        private void btnJoiner_Click(object sender, EventArgs e)
        {
            string message;
            string outputPath = this.txtOutputFolderPath.Text;
            string[] filesPath = null;
            if (this.clistBoxNewFiles.CheckedItems.Count > 0)
            {
                filesPath = new string[this.clistBoxNewFiles.CheckedItems.Count];
                for (int i = 0; i < this.clistBoxNewFiles.CheckedItems.Count; i++)
                {
                    filesPath[i] = this.clistBoxNewFiles.CheckedItems[i].ToString();
                }
            }
            MessageBox.Show("如果添加文件过多，合并可能需要比较多的时间，请耐心等候。");
            if (this.FileJoinner(filesPath, outputPath, out message))
            {
                MessageBox.Show("合并完成！可继续启动“纠正时间码”功能处理合并后的视频。");
                this.btnRunTsRemux.Enabled = true;
            }
            else
            {
                MessageBox.Show("合并失败：" + message);
            }
        }

        /// <summary>
        /// Runs command under cmd.exe /C with no window and returns its captured standard output. A
        /// null or empty command, or a process that does not start, returns an empty string without
        /// waiting. Every exception inside, including the one for a nonzero exit code, is rethrown
        /// with a prefix, and the process is closed in every case.
        /// </summary>
        private static string ExecuteDosCommand(string command, int seconds)
        {
            string standardOutput = "";
            if ((command != null) && !command.Equals(""))
            {
                Process process = new Process();
                ProcessStartInfo info = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/C " + command,
                    UseShellExecute = false,
                    RedirectStandardInput = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                process.StartInfo = info;
                try
                {
                    if (process.Start())
                    {
                        // The output is read before the wait, so a full output pipe cannot block cmd.
                        standardOutput = process.StandardOutput.ReadToEnd();
                        if (seconds == 0)
                        {
                            process.WaitForExit();
                        }
                        else
                        {
                            process.WaitForExit(seconds);
                        }
                        if (process.ExitCode != 0)
                        {
                            throw new Exception("返回码 " + process.ExitCode + " " + standardOutput);
                        }
                    }
                }
                catch (Exception exception)
                {
                    throw new Exception("执行文件合并Dos命令失败：" + exception.Message);
                }
                finally
                {
                    if (process != null)
                    {
                        process.Close();
                    }
                }
            }
            return standardOutput;
        }

        /// <summary>
        /// A folder chosen here stays until the next confirmed file pick, which resets it to the
        /// first listed file's folder.
        /// </summary>
        private void btnSelectOutputFolder_Click(object sender, EventArgs e)
        {
            if (this.openfolderBrowserDialog1.ShowDialog() == DialogResult.OK)
            {
                this.txtOutputFolderPath.Text = this.openfolderBrowserDialog1.SelectedPath;
            }
        }

        /// <summary>
        /// Opens the help address through the shell's default handler.
        /// </summary>
        private void linkLabel_help_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start("http://mts.videotools.example/");
        }

        /// <summary>
        /// Opens a new, non-modal TsRemux window on each click; no file path is passed to it.
        /// </summary>
        private void btnRunTsRemux_Click(object sender, EventArgs e)
        {
            TsRemux remux = new TsRemux();
            remux.Show();
        }
    }
}
