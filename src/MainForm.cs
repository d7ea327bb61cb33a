/*
 * Shows a borderless, rounded installer window with three steps (runtime environment, anti-cheat
 * component, main program) and runs the install from the form's Load event. On load it ends
 * running client processes, fetches a JSON version index, and pulls the version, download
 * addresses and a thread count out of it with plain string searches. It then runs one of three
 * step sequences chosen by InstallMode. Each file goes through DownloadFileMultiThread, which
 * splits it into 10 MiB ranged requests worked by a pool of tasks and restarts as a single
 * WebClient download if anything fails. Worker threads send progress to the UI thread through
 * Invoke, and the speed-sampling fields are shared by both download paths and reset for each
 * download. If the version fetch fails or an exception reaches StartInstallProcess, an error box
 * is shown; in every case the application exits at the end.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace R0Installer
{
    /// <summary>
    /// Holds all UI state and the whole install workflow. The form is both the progress display and
    /// the controller, so every step method reports through the SetCurrentStep and Update helpers
    /// below.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Default version-index address. GetVersionInfo passes it to Program.Setting together with
        /// a setting key, and the parsed response supplies everything else the install needs.
        /// </summary>
        private const string API_URL = "https://api.arena-platform.example/v2/version/index";
        /// <summary>
        /// Runtime installer addresses used when the version index has no matching entry in its
        /// runtime block. GetVersionInfo substitutes each one separately for an empty parsed value.
        /// </summary>
        private const string DEFAULT_VC_REDISTRIB_X86_URL = "https://cdn.arena-platform.example/runtime/VC_redist.x86.exe";
        private const string DEFAULT_VC_REDISTRIB_X64_URL = "https://cdn.arena-platform.example/runtime/VC_redist.x64.exe";
        private const string DEFAULT_DOTNET_SDK_X64_URL = "https://cdn.arena-platform.example/runtime/windowsdesktop-runtime-8.0.21-win-x64.exe";
        private const string DEFAULT_DOTNET_SDK_X86_URL = "https://cdn.arena-platform.example/runtime/windowsdesktop-runtime-8.0.21-win-x86.exe";
        private const string DEFAULT_ASPNET_CORE_X64_URL = "https://cdn.arena-platform.example/runtime/aspnetcore-runtime-8.0.21-win-x64.exe";
        private const string DEFAULT_ASPNET_CORE_X86_URL = "https://cdn.arena-platform.example/runtime/aspnetcore-runtime-8.0.21-win-x86.exe";
        /// <summary>
        /// Bytes per ranged request: 10485760 is 10 × 1024 × 1024. A 25 MiB file (26214400 bytes)
        /// becomes three chunks, the last one 5 MiB.
        /// </summary>
        private const int CHUNK_SIZE = 10485760;
        /// <summary>
        /// Upper bound on concurrent chunk workers, unless the version index supplies a positive
        /// threads value.
        /// </summary>
        private const int DEFAULT_MAX_THREADS = 8;
        /// <summary>
        /// Sent as the User-Agent on the version request and on every download request, HEAD and
        /// ranged alike.
        /// </summary>
        private const string USER_AGENT = "r0_installer";
        private const bool INSTALL_VC_RUNTIME = true;
        private const bool INSTALL_DOTNET_RUNTIME = false;
        private const bool INSTALL_ASPNET_RUNTIME = false;
        
        /// <summary>
        /// Runtime addresses filled by GetVersionInfo. Each ends up either as the parsed value with
        /// escaped slashes undone, or as the matching default constant.
        /// </summary>
        private string vcRedistX86Url = "";
        private string vcRedistX64Url = "";
        private string dotnetSdkX64Url = "";
        private string dotnetSdkX86Url = "";
        private string aspnetCoreX64Url = "";
        private string aspnetCoreX86Url = "";
        /// <summary>
        /// Worker count for chunked downloads. Only a positive integer from the version index
        /// replaces it.
        /// </summary>
        private int maxThreads = DEFAULT_MAX_THREADS;
        /// <summary>
        /// Set by GetVersionInfo. The version also names the main installer's temp file and fills
        /// the version label.
        /// </summary>
        private string mainVersion = "";
        private string mainDownloadUrl = "";
        private string acDownloadUrl = "";
        
        /// <summary>
        /// Each bar is a dark Panel with a child fill Panel. The fill's Width is set to the given
        /// percentage of the bar's width.
        /// </summary>
        private Panel totalProgressBar;
        private Panel totalProgressFill;
        private Panel stepProgressBar;
        private Panel stepProgressFill;
        private Label titleLabel;
        private Label totalStatusLabel;
        private Label stepStatusLabel;
        private Label totalPercentLabel;
        private Label stepPercentLabel;
        private Label versionLabel;
        /// <summary>
        /// Parallel three-element arrays, one entry per install step, indexed the same way as
        /// currentStep.
        /// </summary>
        private Label[] stepLabels;
        private Panel[] stepIndicators;
        
        private InstallMode installMode;
        /// <summary>
        /// Drag state for the borderless window. dragStart is the mouse position in client
        /// coordinates at button-down.
        /// </summary>
        private bool isDragging = false;
        private Point dragStart;
        /// <summary>
        /// Index of the active step, 0 to 2. Indicators and connector lines before it draw as
        /// complete; the one equal to it draws as current.
        /// </summary>
        private int currentStep = 0;
        /// <summary>
        /// Speed-sampling state shared by both download paths and reset at the start of each
        /// download. Chunk workers touch it only under progressLock.
        /// </summary>
        private long lastDownloadedBytes = 0;
        private DateTime lastSpeedUpdateTime = DateTime.Now;
        private double currentSpeed = 0;
        
        private readonly Color primaryGreen = Color.FromArgb(76, 175, 80);
        private readonly Color brightGreen = Color.FromArgb(111, 255, 99);
        private readonly Color darkBg = Color.FromArgb(18, 18, 18);
        private readonly Color panelBg = Color.FromArgb(28, 28, 28);
        private readonly Color textGray = Color.FromArgb(180, 180, 180);
        private readonly Color textDark = Color.FromArgb(100, 100, 100);
        
        /// <summary>
        /// The parameterless constructor runs the full three-step install.
        /// </summary>
        public MainForm() : this(InstallMode.Full)
        {
        }
        
        /// <summary>
        /// The layout is built before Load is hooked, so the workflow starts only once all controls
        /// exist and the form is loading.
        /// </summary>
        public MainForm(InstallMode mode)
        {
            this.installMode = mode;
            InitializeComponent();
            SetupUI();
            Load += MainForm_Load;
        }
        
        /// <summary>
        /// async void because this is an event handler. StartInstallProcess wraps its work in a
        /// catch-all that shows the error and exits the application.
        /// </summary>
        private async void MainForm_Load(object sender, EventArgs e)
        {
            await StartInstallProcess();
        }
        
        /// <summary>
        /// Sets up a borderless, double-buffered 500×380 window; a failed icon extraction leaves
        /// the default icon. The Region is built from the Width and Height at this moment, which
        /// gives the window its rounded outline.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Text = "R0对战平台安装程序";
            this.Size = new Size(500, 380);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.None;
            this.BackColor = darkBg;
            this.DoubleBuffered = true;
            
            try
            {
                this.Icon = Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
            catch
            {
            }
            
            this.Region = CreateRoundedRegion(Width, Height, 12);
            
            this.MouseDown += Form_MouseDown;
            this.MouseMove += Form_MouseMove;
            this.MouseUp += Form_MouseUp;
            
            this.ResumeLayout(false);
        }
        
        /// <summary>
        /// Builds a closed outline from four quarter-circle arcs, one per corner, each inside a
        /// 2·radius square: 180–270° top-left, 270–360° top-right, 0–90° bottom-right, 90–180°
        /// bottom-left. CloseAllFigures joins them with straight edges. With radius 12 on the
        /// 500-px-wide form, the top-right arc's square starts at x = 500 − 24 = 476.
        /// </summary>
        private Region CreateRoundedRegion(int width, int height, int radius)
        {
            System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddArc(0, 0, radius * 2, radius * 2, 180, 90);
            path.AddArc(width - radius * 2, 0, radius * 2, radius * 2, 270, 90);
            path.AddArc(width - radius * 2, height - radius * 2, radius * 2, radius * 2, 0, 90);
            path.AddArc(0, height - radius * 2, radius * 2, radius * 2, 90, 90);
            path.CloseAllFigures();
            return new Region(path);
        }
        
        /// <summary>
        /// Creates every child control at fixed coordinates derived from the 500×380 size: close
        /// label, title, three step indicators with names, two progress bars with their labels, and
        /// the version label.
        /// </summary>
        private void SetupUI()
        {
            // The close control is a Label to match the flat look. Its click exits the whole
            // application, even mid-download.
            Label closeBtn = new Label();
            closeBtn.Text = "×";
            closeBtn.Font = new Font("Segoe UI", 14, FontStyle.Regular);
            closeBtn.ForeColor = textGray;
            closeBtn.Size = new Size(36, 36);
            closeBtn.Location = new Point(Width - 40, 4);
            closeBtn.TextAlign = ContentAlignment.MiddleCenter;
            closeBtn.Cursor = Cursors.Hand;
            closeBtn.Click += CloseBtn_Click;
            closeBtn.MouseEnter += CloseBtn_MouseEnter;
            closeBtn.MouseLeave += CloseBtn_MouseLeave;
            this.Controls.Add(closeBtn);
            
            titleLabel = new Label();
            titleLabel.Text = "R0对战平台安装程序";
            titleLabel.Font = new Font("Microsoft YaHei", 20, FontStyle.Bold);
            titleLabel.ForeColor = primaryGreen;
            titleLabel.AutoSize = true;
            titleLabel.BackColor = Color.Transparent;
            this.Controls.Add(titleLabel);
            // Centres on an assumed title width of 240 px: (500 − 240) / 2 = 130.
            titleLabel.Location = new Point((Width - 240) / 2, 40);
            
            int stepIndicatorY = 100;
            string[] stepNames = { "1. 环境检查", "2. 反作弊安装", "3. 主程序安装" };
            stepLabels = new Label[3];
            stepIndicators = new Panel[3];
            
            // Three 140-px columns centred on the form: startX = (500 − 420) / 2 = 40, so the
            // columns start at 40, 180 and 320.
            int stepWidth = 140;
            int startX = (Width - stepWidth * 3) / 2;
            
            for (int i = 0; i < 3; i++)
            {
                stepIndicators[i] = new Panel();
                stepIndicators[i].Size = new Size(24, 24);
                // Centres the 24-px indicator in its column. For step 0 that is 40 + 0 + (140 −
                // 24) / 2 = 98.
                stepIndicators[i].Location = new Point(startX + i * stepWidth + (stepWidth - 24) / 2, stepIndicatorY);
                stepIndicators[i].BackColor = Color.Transparent;
                // Tag carries the step index, so the shared paint handler knows which step it is
                // drawing.
                stepIndicators[i].Tag = i;
                stepIndicators[i].Paint += StepIndicator_Paint;
                this.Controls.Add(stepIndicators[i]);
                
                stepLabels[i] = new Label();
                stepLabels[i].Text = stepNames[i];
                stepLabels[i].Font = new Font("Microsoft YaHei", 9, FontStyle.Regular);
                stepLabels[i].ForeColor = textDark;
                stepLabels[i].AutoSize = true;
                stepLabels[i].BackColor = Color.Transparent;
                this.Controls.Add(stepLabels[i]);
                // Uses the label's auto-sized Width to centre the text in its column, 30 px below
                // the indicator's top.
                stepLabels[i].Location = new Point(startX + i * stepWidth + (stepWidth - stepLabels[i].Width) / 2, stepIndicatorY + 30);
            }
            
            // The form's own paint draws the connector lines between indicators and the faint
            // window border.
            this.Paint += MainForm_Paint;
            
            int progressSectionY = 180;
            totalStatusLabel = new Label();
            totalStatusLabel.Text = "总进度";
            totalStatusLabel.Font = new Font("Microsoft YaHei", 10, FontStyle.Regular);
            totalStatusLabel.ForeColor = textGray;
            totalStatusLabel.AutoSize = true;
            totalStatusLabel.Location = new Point(40, progressSectionY);
            this.Controls.Add(totalStatusLabel);
            
            totalPercentLabel = new Label();
            totalPercentLabel.Text = "0%";
            totalPercentLabel.Font = new Font("Microsoft YaHei", 10, FontStyle.Bold);
            totalPercentLabel.ForeColor = primaryGreen;
            totalPercentLabel.AutoSize = true;
            // Width − 80 = 420, which right-aligns the percent text near the bar's right end at x
            // 460.
            totalPercentLabel.Location = new Point(Width - 80, progressSectionY);
            this.Controls.Add(totalPercentLabel);
            
            totalProgressBar = new Panel();
            // The bar runs from x 40 to 460, 420 px in all, matching the side margins. Its fill
            // starts at zero width.
            totalProgressBar.Size = new Size(Width - 80, 8);
            totalProgressBar.Location = new Point(40, progressSectionY + 25);
            totalProgressBar.BackColor = panelBg;
            this.Controls.Add(totalProgressBar);
            
            totalProgressFill = new Panel();
            totalProgressFill.Size = new Size(0, 8);
            totalProgressFill.Location = new Point(0, 0);
            totalProgressFill.BackColor = primaryGreen;
            totalProgressBar.Controls.Add(totalProgressFill);
            
            int stepProgressY = progressSectionY + 60;
            stepStatusLabel = new Label();
            stepStatusLabel.Text = "正在初始化...";
            stepStatusLabel.Font = new Font("Microsoft YaHei", 9, FontStyle.Regular);
            stepStatusLabel.ForeColor = textGray;
            // Fixed 300-px width, so long download messages are clipped instead of growing into
            // the percent label at x 420.
            stepStatusLabel.AutoSize = false;
            stepStatusLabel.Size = new Size(300, 20);
            stepStatusLabel.Location = new Point(40, stepProgressY);
            this.Controls.Add(stepStatusLabel);
            
            stepPercentLabel = new Label();
            stepPercentLabel.Text = "";
            stepPercentLabel.Font = new Font("Microsoft YaHei", 9, FontStyle.Regular);
            stepPercentLabel.ForeColor = brightGreen;
            stepPercentLabel.AutoSize = true;
            stepPercentLabel.Location = new Point(Width - 80, stepProgressY);
            this.Controls.Add(stepPercentLabel);
            
            stepProgressBar = new Panel();
            stepProgressBar.Size = new Size(Width - 80, 4);
            stepProgressBar.Location = new Point(40, stepProgressY + 22);
            stepProgressBar.BackColor = panelBg;
            this.Controls.Add(stepProgressBar);
            
            stepProgressFill = new Panel();
            stepProgressFill.Size = new Size(0, 4);
            stepProgressFill.Location = new Point(0, 0);
            stepProgressFill.BackColor = brightGreen;
            stepProgressBar.Controls.Add(stepProgressFill);
            
            versionLabel = new Label();
            versionLabel.Text = "v1.0";
            versionLabel.Font = new Font("Segoe UI", 8, FontStyle.Regular);
            versionLabel.ForeColor = textDark;
            versionLabel.AutoSize = true;
            // Bottom-right corner. UpdateVersionLabel replaces the text once the version is known.
            versionLabel.Location = new Point(Width - 50, Height - 25);
            versionLabel.BackColor = Color.Transparent;
            this.Controls.Add(versionLabel);
        }
        
        /// <summary>
        /// Draws one step marker by comparing its Tag index with currentStep. Earlier steps get a
        /// filled green circle with a white check mark, the current step a green ring with an 8-px
        /// centre dot, and later steps a grey ring. The 20-px circle is inset 2 px so the 2-px pen
        /// isn't clipped by the 24-px panel.
        /// </summary>
        private void StepIndicator_Paint(object sender, PaintEventArgs e)
        {
            Panel indicator = sender as Panel;
            int stepIndex = (int)indicator.Tag;
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            
            Rectangle rect = new Rectangle(2, 2, 20, 20);
            
            if (stepIndex < currentStep)
            {
                using (SolidBrush brush = new SolidBrush(primaryGreen))
                {
                    g.FillEllipse(brush, rect);
                }
                using (Pen pen = new Pen(Color.White, 2))
                {
                    // Two strokes form the check mark: down-right from (7,12) to (10,15), then up
                    // to (16,8).
                    g.DrawLine(pen, 7, 12, 10, 15);
                    g.DrawLine(pen, 10, 15, 16, 8);
                }
            }
            else if (stepIndex == currentStep)
            {
                using (Pen pen = new Pen(primaryGreen, 2))
                {
                    g.DrawEllipse(pen, rect);
                }
                using (SolidBrush brush = new SolidBrush(primaryGreen))
                {
                    g.FillEllipse(brush, 8, 8, 8, 8);
                }
            }
            else
            {
                using (Pen pen = new Pen(textDark, 2))
                {
                    g.DrawEllipse(pen, rect);
                }
            }
        }
        
        /// <summary>
        /// Draws the two connectors at y 112, which is the indicators' top (100) plus half their
        /// 24-px height. Connector i runs from just right of indicator i to just left of indicator
        /// i+1; for i = 0, x1 = 40 + 82 = 122 and x2 = 40 + 140 + 58 = 238. A connector turns green
        /// once currentStep is greater than its index.
        /// </summary>
        private void MainForm_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            
            int stepIndicatorY = 112;
            int stepWidth = 140;
            int startX = (Width - stepWidth * 3) / 2;
            
            for (int i = 0; i < 2; i++)
            {
                int x1 = startX + i * stepWidth + (stepWidth + 24) / 2;
                int x2 = startX + (i + 1) * stepWidth + (stepWidth - 24) / 2;
                Color lineColor = (i < currentStep) ? primaryGreen : textDark;
                using (Pen pen = new Pen(lineColor, 2))
                {
                    g.DrawLine(pen, x1, stepIndicatorY, x2, stepIndicatorY);
                }
            }
            
            using (Pen borderPen = new Pen(Color.FromArgb(50, 255, 255, 255), 1))
            {
                // Width − 1 and Height − 1 keep the right and bottom strokes inside the window
                // region. The 50-alpha white gives a faint outline.
                Rectangle rect = new Rectangle(0, 0, Width - 1, Height - 1);
                using (System.Drawing.Drawing2D.GraphicsPath path = CreateRoundedPath(rect, 12))
                {
                    g.DrawPath(borderPen, path);
                }
            }
        }
        
        /// <summary>
        /// Same corner-arc construction as CreateRoundedRegion, but offset by the rectangle's
        /// origin and returned as a path for stroking. The caller disposes it.
        /// </summary>
        private System.Drawing.Drawing2D.GraphicsPath CreateRoundedPath(Rectangle rect, int radius)
        {
            System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddArc(rect.X, rect.Y, radius * 2, radius * 2, 180, 90);
            path.AddArc(rect.Right - radius * 2, rect.Y, radius * 2, radius * 2, 270, 90);
            path.AddArc(rect.Right - radius * 2, rect.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
            path.AddArc(rect.X, rect.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
            path.CloseAllFigures();
            return path;
        }
        
        private void CloseBtn_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }
        
        private void CloseBtn_MouseEnter(object sender, EventArgs e)
        {
            (sender as Label).ForeColor = Color.White;
        }
        
        private void CloseBtn_MouseLeave(object sender, EventArgs e)
        {
            (sender as Label).ForeColor = textGray;
        }
        
        /// <summary>
        /// Only the form surface starts a drag, because these handlers are attached to the form and
        /// not to its child controls.
        /// </summary>
        private void Form_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isDragging = true;
                dragStart = e.Location;
            }
        }
        
        private void Form_MouseMove(object sender, MouseEventArgs e)
        {
            if (isDragging)
            {
                // Both points are client coordinates. The form moves with the cursor after each
                // event, so the difference is the cursor's movement since the last move.
                Point offset = new Point(e.X - dragStart.X, e.Y - dragStart.Y);
                Location = new Point(this.Location.X + offset.X, this.Location.Y + offset.Y);
            }
        }
        
        private void Form_MouseUp(object sender, MouseEventArgs e)
        {
            isDragging = false;
        }
        
        /// <summary>
        /// From a worker thread this re-calls itself on the UI thread with a blocking Invoke. It
        /// then repaints every indicator, and the form too for the connector lines. Labels up to
        /// and including the current step turn green, so the active step's label is green while its
        /// indicator is still a ring.
        /// </summary>
        private void SetCurrentStep(int step)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<int>(SetCurrentStep), step);
                return;
            }
            
            currentStep = step;
            for (int i = 0; i < 3; i++)
            {
                stepIndicators[i].Invalidate();
                stepLabels[i].ForeColor = (i <= currentStep) ? primaryGreen : textDark;
            }
            this.Invalidate();
        }
        
        /// <summary>
        /// Fill width scales the bar's 420-px width. For example, 33 gives (int)(420 × 33 / 100.0)
        /// = (int)138.6 = 138.
        /// </summary>
        private void UpdateTotalProgress(int percent)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<int>(UpdateTotalProgress), percent);
                return;
            }
            
            int width = (int)(totalProgressBar.Width * percent / 100.0);
            totalProgressFill.Width = width;
            totalPercentLabel.Text = $"{percent}%";
        }
        
        /// <summary>
        /// Same marshalling as the other helpers. A null message keeps the current text, and a
        /// percent of 0 blanks the percent label instead of showing 0%. Chunk workers call this
        /// while holding progressLock, so each one waits until the UI thread has applied the
        /// update.
        /// </summary>
        private void UpdateStepProgress(int percent, string message)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<int, string>(UpdateStepProgress), percent, message);
                return;
            }
            
            int width = (int)(stepProgressBar.Width * percent / 100.0);
            stepProgressFill.Width = width;
            if (message != null)
            {
                stepStatusLabel.Text = message;
            }
            stepPercentLabel.Text = percent > 0 ? $"{percent}%" : "";
        }
        
        /// <summary>
        /// Changes only the status text and leaves the step bar and percent as they are.
        /// </summary>
        private void UpdateStepStatus(string message)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(UpdateStepStatus), message);
                return;
            }
            stepStatusLabel.Text = message;
        }
        
        /// <summary>
        /// Ends running processes with the two listed names, waiting up to 5 seconds for each to
        /// exit after Kill. Failures to list or end a process are swallowed, so this step never
        /// stops the install.
        /// </summary>
        private void CloseR0Processes()
        {
            string[] processNames = { "r0_arena", "R0对战平台" };
            foreach (string name in processNames)
            {
                try
                {
                    Process[] processes = Process.GetProcessesByName(name);
                    foreach (Process p in processes)
                    {
                        try
                        {
                            p.Kill();
                            p.WaitForExit(5000);
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            // Process objects from GetProcessesByName hold handles, so each is
                            // disposed whether or not Kill worked.
                            p.Dispose();
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        
        /// <summary>
        /// Runs the whole workflow through the UI thread's synchronization context, in order: close
        /// processes, fetch version info, show the version, run the mode's step sequence, then exit
        /// after 2 seconds. A failed version fetch, or an exception escaping a step, shows an error
        /// box and exits at once.
        /// </summary>
        private async Task StartInstallProcess()
        {
            try
            {
                UpdateStepStatus("正在关闭相关程序...");
                CloseR0Processes();
                await Task.Delay(500);
                
                UpdateStepStatus("正在获取版本信息...");
                bool success = await GetVersionInfo();
                if (!success)
                {
                    MessageBox.Show("无法获取版本信息，请检查网络连接", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Application.Exit();
                    return;
                }
                
                // After the awaits above, this continuation is already on the UI thread, where
                // Invoke simply calls the delegate.
                this.Invoke(new Action(UpdateVersionLabel));
                
                // An InstallMode value other than these three skips straight to the exit delay.
                if (installMode == InstallMode.Full)
                {
                    await InstallFull();
                }
                else if (installMode == InstallMode.ClientOnly)
                {
                    await InstallClientOnly();
                }
                else if (installMode == InstallMode.AcOnly)
                {
                    await InstallAcOnly();
                }
                
                await Task.Delay(2000);
                Application.Exit();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"安装过程中出错: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
            }
        }
        
        /// <summary>
        /// Three steps mapped onto total progress 0 → 33 → 66 → 100. The anti-cheat installer is
        /// run and awaited. The main installer is only launched, and the form exits 2 seconds later
        /// while that installer keeps running as its own process.
        /// </summary>
        private async Task InstallFull()
        {
            SetCurrentStep(0);
            UpdateTotalProgress(0);
            await CheckAndInstallRuntimeEnvironments();
            UpdateTotalProgress(33);
            
            SetCurrentStep(1);
            UpdateStepProgress(0, "正在下载反作弊程序...");
            // Fixed temp name, so a rerun replaces the previous download; DownloadFileMultiThread
            // deletes an existing file first.
            string acPath = Path.Combine(Path.GetTempPath(), "r0_guard.exe");
            await DownloadFileMultiThread(acDownloadUrl, acPath, "反作弊程序");
            UpdateStepProgress(100, "正在安装反作弊程序...");
            // false keeps the downloaded file after the installer has run.
            await RunInstaller(acPath, "反作弊程序", false);
            UpdateStepProgress(100, "反作弊安装完成");
            UpdateTotalProgress(66);
            
            SetCurrentStep(2);
            UpdateStepProgress(0, "正在下载主程序...");
            // The temp file name carries the parsed version; version 2.3.1 makes the name end with
            // _v2.3.1.exe.
            string mainPath = Path.Combine(Path.GetTempPath(), $"r0_arena_v{mainVersion}.exe");
            await DownloadFileMultiThread(mainDownloadUrl, mainPath, "主程序");
            UpdateStepProgress(100, "正在启动主程序安装...");
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = mainPath;
            // With UseShellExecute the shell starts the executable and applies its own elevation
            // handling. Process.Start returns without waiting.
            psi.UseShellExecute = true;
            Process.Start(psi);
            UpdateStepProgress(100, "主程序安装已启动");
            UpdateTotalProgress(100);
        }
        
        /// <summary>
        /// Shows the first two steps as skipped, with short pauses so the indicators still advance
        /// visibly. It then does the same main-program download and launch as InstallFull.
        /// </summary>
        private async Task InstallClientOnly()
        {
            SetCurrentStep(0);
            UpdateTotalProgress(0);
            UpdateStepProgress(100, "跳过环境检查...");
            await Task.Delay(300);
            
            UpdateTotalProgress(33);
            SetCurrentStep(1);
            UpdateStepProgress(100, "跳过反作弊安装...");
            await Task.Delay(300);
            
            UpdateTotalProgress(66);
            SetCurrentStep(2);
            UpdateStepProgress(0, "正在下载主程序...");
            string mainPath = Path.Combine(Path.GetTempPath(), $"r0_arena_v{mainVersion}.exe");
            await DownloadFileMultiThread(mainDownloadUrl, mainPath, "主程序");
            UpdateStepProgress(100, "正在启动主程序安装...");
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = mainPath;
            psi.UseShellExecute = true;
            Process.Start(psi);
            UpdateStepProgress(100, "主程序安装已启动");
            UpdateTotalProgress(100);
        }
        
        /// <summary>
        /// Same first two steps as InstallFull. The third step only shows a skip message before
        /// total progress reaches 100.
        /// </summary>
        private async Task InstallAcOnly()
        {
            SetCurrentStep(0);
            UpdateTotalProgress(0);
            await CheckAndInstallRuntimeEnvironments();
            UpdateTotalProgress(33);
            
            SetCurrentStep(1);
            UpdateStepProgress(0, "正在下载反作弊程序...");
            string acPath = Path.Combine(Path.GetTempPath(), "r0_guard.exe");
            await DownloadFileMultiThread(acDownloadUrl, acPath, "反作弊程序");
            UpdateStepProgress(100, "正在安装反作弊程序...");
            await RunInstaller(acPath, "反作弊程序", false);
            UpdateStepProgress(100, "反作弊安装完成");
            UpdateTotalProgress(66);
            
            SetCurrentStep(2);
            UpdateStepProgress(100, "跳过主程序安装...");
            await Task.Delay(300);
            UpdateTotalProgress(100);
        }
        
        /// <summary>
        /// Touches a control, so it must run on the UI thread; StartInstallProcess calls it through
        /// Invoke.
        /// </summary>
        private void UpdateVersionLabel()
        {
            versionLabel.Text = $"v{mainVersion}";
        }
        
        /// <summary>
        /// Downloads the version index as UTF-8 and extracts fields with ExtractJsonValue and
        /// ExtractNestedJsonValue rather than a JSON parser. Returns true only when the version,
        /// the main download address and the anti-cheat address are all non-empty. Any network or
        /// parsing exception returns false. Fields are assigned as they are parsed, so a false
        /// result can still leave some of them set.
        /// </summary>
        private async Task<bool> GetVersionInfo()
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("User-Agent", USER_AGENT);
                    string json = await client.DownloadStringTaskAsync(Program.Setting("R0_API_URL", API_URL));
                    
                    mainVersion = ExtractJsonValue(json, "version");
                    // JSON may escape forward slashes as \/ and the raw string extraction keeps
                    // escapes, so they are undone here.
                    mainDownloadUrl = ExtractJsonValue(json, "download_url_cdn").Replace("\\/", "/");
                    acDownloadUrl = ExtractJsonValue(json, "download_url_ac_cdn").Replace("\\/", "/");
                    
                    string threadsValue = ExtractJsonValue(json, "threads");
                    int threads;
                    // A missing, non-numeric, zero or negative value keeps the current maxThreads;
                    // for example, a threads value of 0 leaves it at 8.
                    if (!string.IsNullOrEmpty(threadsValue) && int.TryParse(threadsValue, out threads) && threads > 0)
                    {
                        maxThreads = threads;
                    }
                    
                    // Each runtime address is looked up only inside the runtime_download_url
                    // object. Below, an empty result falls back to its default constant.
                    vcRedistX86Url = ExtractNestedJsonValue(json, "runtime_download_url", "VC_REDISTRIB_X86_URL").Replace("\\/", "/");
                    vcRedistX64Url = ExtractNestedJsonValue(json, "runtime_download_url", "VC_REDISTRIB_X64_URL").Replace("\\/", "/");
                    dotnetSdkX64Url = ExtractNestedJsonValue(json, "runtime_download_url", "DOTNET_SDK_X64_URL").Replace("\\/", "/");
                    dotnetSdkX86Url = ExtractNestedJsonValue(json, "runtime_download_url", "DOTNET_SDK_X86_URL").Replace("\\/", "/");
                    aspnetCoreX64Url = ExtractNestedJsonValue(json, "runtime_download_url", "ASPNET_CORE_X64_URL").Replace("\\/", "/");
                    aspnetCoreX86Url = ExtractNestedJsonValue(json, "runtime_download_url", "ASPNET_CORE_X86_URL").Replace("\\/", "/");
                    
                    if (string.IsNullOrEmpty(vcRedistX86Url)) vcRedistX86Url = DEFAULT_VC_REDISTRIB_X86_URL;
                    if (string.IsNullOrEmpty(vcRedistX64Url)) vcRedistX64Url = DEFAULT_VC_REDISTRIB_X64_URL;
                    if (string.IsNullOrEmpty(dotnetSdkX64Url)) dotnetSdkX64Url = DEFAULT_DOTNET_SDK_X64_URL;
                    if (string.IsNullOrEmpty(dotnetSdkX86Url)) dotnetSdkX86Url = DEFAULT_DOTNET_SDK_X86_URL;
                    if (string.IsNullOrEmpty(aspnetCoreX64Url)) aspnetCoreX64Url = DEFAULT_ASPNET_CORE_X64_URL;
                    if (string.IsNullOrEmpty(aspnetCoreX86Url)) aspnetCoreX86Url = DEFAULT_ASPNET_CORE_X86_URL;
                    
                    return !string.IsNullOrEmpty(mainVersion) && !string.IsNullOrEmpty(mainDownloadUrl) && !string.IsNullOrEmpty(acDownloadUrl);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        /// <summary>
        /// Finds the first "parentKey": anywhere in the text, skips spaces and line breaks, and
        /// requires an opening brace there; otherwise it returns "". It counts braces to find the
        /// matching close and searches only that block for childKey, so a same-named key elsewhere
        /// in the document isn't picked up. If the braces never balance, the block runs to the end
        /// of the text.
        /// </summary>
        private string ExtractNestedJsonValue(string json, string parentKey, string childKey)
        {
            string parentSearch = $"\"{parentKey}\":";
            int parentIdx = json.IndexOf(parentSearch);
            if (parentIdx < 0) return "";
            
            parentIdx += parentSearch.Length;
            while (parentIdx < json.Length && (json[parentIdx] == ' ' || json[parentIdx] == '\n' || json[parentIdx] == '\r')) parentIdx++;
            
            if (parentIdx >= json.Length || json[parentIdx] != '{') return "";
            
            int braceCount = 1;
            int endIdx = parentIdx + 1;
            while (endIdx < json.Length && braceCount > 0)
            {
                if (json[endIdx] == '{') braceCount++;
                else if (json[endIdx] == '}') braceCount--;
                endIdx++;
            }
            
            // The substring includes both braces, because endIdx ends one past the closing brace.
            string parentBlock = json.Substring(parentIdx, endIdx - parentIdx);
            return ExtractJsonValue(parentBlock, childKey);
        }
        
        /// <summary>
        /// Returns the raw text after the first "key": occurrence, wherever it is nested, or ""
        /// when it is absent. Only spaces after the colon are skipped. A quoted value runs to the
        /// next double quote, with escapes left as they are. An unquoted value runs to the next
        /// comma or closing brace and is trimmed, so {"threads": 4} yields "4".
        /// </summary>
        private string ExtractJsonValue(string json, string key)
        {
            string search = $"\"{key}\":";
            int idx = json.IndexOf(search);
            if (idx < 0) return "";
            
            idx += search.Length;
            while (idx < json.Length && json[idx] == ' ') idx++;
            if (idx >= json.Length) return "";
            
            if (json[idx] == '"')
            {
                idx++;
                // Stops at the first quote character after the opening one.
                int endIdx = json.IndexOf('"', idx);
                if (endIdx < 0) return "";
                return json.Substring(idx, endIdx - idx);
            }
            else
            {
                int endIdx = idx;
                while (endIdx < json.Length && json[endIdx] != ',' && json[endIdx] != '}') endIdx++;
                return json.Substring(idx, endIdx - idx).Trim();
            }
        }
        
        /// <summary>
        /// Runs step one, which installs only the VC++ runtime; the step bar goes 5 → 20 → 65 →
        /// 100. A failed install is reported but doesn't stop the workflow, and a 2-second pause
        /// leaves the message readable.
        /// </summary>
        private async Task CheckAndInstallRuntimeEnvironments()
        {
            try
            {
                UpdateStepProgress(5, "正在检测运行环境...");
                bool anyInstalled = false;
                
                UpdateStepProgress(20, "正在安装VC++运行库...");
                bool vcSuccess = await InstallVCRedistributable();
                if (!vcSuccess)
                {
                    UpdateStepProgress(65, "VC++运行库安装失败，但程序将继续运行...");
                    await Task.Delay(2000);
                }
                else
                {
                    anyInstalled = true;
                    UpdateStepProgress(65, "VC++运行库安装完成");
                }
                
                UpdateStepProgress(100, anyInstalled ? "运行环境安装完成" : "运行环境检测完成");
                await Task.Delay(anyInstalled ? 1000 : 500);
            }
            catch (Exception)
            {
                UpdateStepProgress(100, "运行环境检测失败，程序将继续运行...");
                System.Threading.Thread.Sleep(2000);
            }
        }
        
        /// <summary>
        /// Picks the x64 or x86 package from the OS bitness, downloads it to a fixed temp name and
        /// runs it through InstallRuntime. A download failure, a refused elevation or a non-success
        /// exit code surfaces here as an exception and becomes false.
        /// </summary>
        private async Task<bool> InstallVCRedistributable()
        {
            try
            {
                string arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";
                string downloadUrl = Environment.Is64BitOperatingSystem ? vcRedistX64Url : vcRedistX86Url;
                string tempPath = Path.Combine(Path.GetTempPath(), $"VC_redist.{arch}.exe");
                
                await DownloadFileMultiThread(downloadUrl, tempPath, "VC++运行库");
                await InstallRuntime(tempPath, "VC++运行库");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        private bool CheckVCRedistributable()
        {
            string[] keys = {
                @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86",
                @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64",
                @"SOFTWARE\Microsoft\VisualStudio\15.0\VC\Runtimes\x86",
                @"SOFTWARE\Microsoft\VisualStudio\15.0\VC\Runtimes\x64",
                @"SOFTWARE\Microsoft\VisualStudio\16.0\VC\Runtimes\x86",
                @"SOFTWARE\Microsoft\VisualStudio\16.0\VC\Runtimes\x64",
                @"SOFTWARE\Microsoft\VisualStudio\17.0\VC\Runtimes\x86",
                @"SOFTWARE\Microsoft\VisualStudio\17.0\VC\Runtimes\x64"
            };
            
            foreach (string key in keys)
            {
                try
                {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(key))
                    {
                        if (rk != null)
                        {
                            object installed = rk.GetValue("Installed");
                            if (installed != null && (int)installed == 1)
                            {
                                return true;
                            }
                        }
                    }
                }
                catch { }
            }
            return false;
        }
        
        private async Task<bool> InstallDotNetRuntime()
        {
            try
            {
                string arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";
                string downloadUrl = Environment.Is64BitOperatingSystem ? dotnetSdkX64Url : dotnetSdkX86Url;
                string tempPath = Path.Combine(Path.GetTempPath(), $"windowsdesktop-runtime-8.0.21-win-{arch}.exe");
                
                await DownloadFileMultiThread(downloadUrl, tempPath, ".NET运行库");
                await InstallRuntime(tempPath, ".NET运行库");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        private async Task<bool> InstallAspNetCoreRuntime()
        {
            try
            {
                string arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";
                string downloadUrl = Environment.Is64BitOperatingSystem ? aspnetCoreX64Url : aspnetCoreX86Url;
                string tempPath = Path.Combine(Path.GetTempPath(), $"aspnetcore-runtime-8.0.21-win-{arch}.exe");
                
                await DownloadFileMultiThread(downloadUrl, tempPath, "ASP.NET Core运行库");
                await InstallRuntime(tempPath, "ASP.NET Core运行库");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        private bool CheckDotNetRuntime()
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "dotnet";
                psi.Arguments = "--list-runtimes";
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                
                using (Process process = Process.Start(psi))
                {
                    if (process == null) return false;
                    
                    string output = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    
                    if (!string.IsNullOrEmpty(error)) return false;
                    
                    string[] lines = output.Split('\n');
                    foreach (string line in lines)
                    {
                        if (line.Contains("Microsoft.WindowsDesktop.App") && line.Contains("8.0.21"))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
        
        private bool CheckAspNetCoreRuntime()
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "dotnet";
                psi.Arguments = "--list-runtimes";
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                
                using (Process process = Process.Start(psi))
                {
                    if (process == null) return false;
                    
                    string output = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    
                    if (!string.IsNullOrEmpty(error)) return false;
                    
                    string[] lines = output.Split('\n');
                    foreach (string line in lines)
                    {
                        if (line.Contains("Microsoft.AspNetCore.App") && line.Contains("8.0.21"))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
        
        /// <summary>
        /// Binary units with two decimals: 1536 gives 1.50 KB and 26214400 gives 25.00 MB. Below
        /// 1024 bytes the whole number is shown with B.
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            if (bytes >= 1073741824L)
                return $"{(bytes / 1073741824.0):F2} GB";
            else if (bytes >= 1048576L)
                return $"{(bytes / 1048576.0):F2} MB";
            else if (bytes >= 1024L)
                return $"{(bytes / 1024.0):F2} KB";
            else
                return $"{bytes} B";
        }
        
        /// <summary>
        /// Same thresholds for rates: 2621440 bytes/s gives 2.50 MB/s. Below 1024 the rate is
        /// rounded to whole bytes.
        /// </summary>
        private string FormatSpeed(double bytesPerSecond)
        {
            if (bytesPerSecond >= 1048576)
                return $"{(bytesPerSecond / 1048576.0):F2} MB/s";
            else if (bytesPerSecond >= 1024)
                return $"{(bytesPerSecond / 1024.0):F2} KB/s";
            else
                return $"{bytesPerSecond:F0} B/s";
        }
        
        /// <summary>
        /// Downloads url to savePath in parallel byte ranges when the server reports a length. A
        /// HEAD request gets the size; a non-positive length, such as −1 when the header is absent,
        /// goes straight to a single-stream download. Any exception restarts the whole file through
        /// DownloadFileSingleThread: a failed HEAD, a file error, or a chunk that has used up its
        /// retries.
        /// </summary>
        private async Task DownloadFileMultiThread(string url, string savePath, string displayName)
        {
            bool needFallback = false;
            // Resets the shared speed sampling, so the first sample measures only this download.
            lastDownloadedBytes = 0;
            lastSpeedUpdateTime = DateTime.Now;
            currentSpeed = 0;
            
            try
            {
                HttpWebRequest headRequest = (HttpWebRequest)WebRequest.Create(url);
                headRequest.Method = "HEAD";
                headRequest.Timeout = 15000;
                headRequest.UserAgent = USER_AGENT;
                
                long fileSize = 0;
                using (HttpWebResponse headResponse = (HttpWebResponse)(await Task.Factory.FromAsync(
                    headRequest.BeginGetResponse, headRequest.EndGetResponse, null)))
                {
                    fileSize = headResponse.ContentLength;
                }
                
                if (fileSize <= 0)
                {
                    await DownloadFileSingleThread(url, savePath, displayName, 0);
                    return;
                }
                
                // For example, 26214400 / 10485760 = 2.5, rounded up to 3 chunks.
                int chunkCount = (int)Math.Ceiling((double)fileSize / CHUNK_SIZE);
                System.Collections.Generic.Queue<ChunkInfo> chunkQueue = new System.Collections.Generic.Queue<ChunkInfo>();
                
                ChunkInfo[] allChunks = new ChunkInfo[chunkCount];
                for (int i = 0; i < chunkCount; i++)
                {
                    ChunkInfo chunk = new ChunkInfo();
                    chunk.Index = i;
                    chunk.StartPos = (long)i * CHUNK_SIZE;
                    // EndPos is inclusive and clamped to the last byte; chunk 2 of a 26214400-byte
                    // file covers 20971520 to 26214399.
                    chunk.EndPos = Math.Min(chunk.StartPos + CHUNK_SIZE - 1, fileSize - 1);
                    chunk.Downloaded = 0;
                    allChunks[i] = chunk;
                    chunkQueue.Enqueue(chunk);
                }
                
                // The file is created at full size first so each worker can open it and seek to
                // its own offset. FileShare.Write lets the workers' handles coexist.
                if (File.Exists(savePath)) File.Delete(savePath);
                using (FileStream fs = new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.Write))
                {
                    fs.SetLength(fileSize);
                }
                
                // progressLock serialises the progress totals and speed fields; queueLock guards
                // the shared chunk queue.
                object progressLock = new object();
                object queueLock = new object();
                
                // No more workers than chunks; 3 chunks with maxThreads 8 starts 3 workers.
                int threadCount = Math.Min(chunkCount, maxThreads);
                Task[] tasks = new Task[threadCount];
                
                for (int t = 0; t < threadCount; t++)
                {
                    // Each worker keeps taking the next chunk under queueLock until the queue is
                    // empty, so faster workers take more chunks. An exception from
                    // DownloadSingleChunk faults that worker's task.
                    tasks[t] = Task.Run(async () =>
                    {
                        while (true)
                        {
                            ChunkInfo chunk = null;
                            lock (queueLock)
                            {
                                if (chunkQueue.Count > 0)
                                {
                                    chunk = chunkQueue.Dequeue();
                                }
                            }
                            
                            if (chunk == null) break;
                            
                            await DownloadSingleChunk(url, savePath, chunk, allChunks, progressLock, fileSize, displayName);
                        }
                    });
                }
                
                // Waits for every worker. A failed worker's exception is rethrown here and lands
                // in the catch below, which triggers the single-stream fallback.
                await Task.WhenAll(tasks);
            }
            catch (Exception)
            {
                needFallback = true;
            }
            
            if (needFallback)
            {
                await DownloadFileSingleThread(url, savePath, displayName, 0);
            }
        }
        
        /// <summary>
        /// Fetches one inclusive byte range and writes it at the chunk's offset, with up to three
        /// attempts and a 1-second pause between them. A status other than 206 Partial Content, or
        /// a stream that ends before EndPos − StartPos + 1 bytes, counts as a failed attempt. After
        /// the last failure the final exception is rethrown to the worker.
        /// </summary>
        private async Task DownloadSingleChunk(string url, string savePath, ChunkInfo chunk, ChunkInfo[] allChunks, object progressLock, long totalSize, string displayName)
        {
            int retryCount = 3;
            Exception lastException = null;
            
            while (retryCount > 0)
            {
                // Cleared on each attempt, so a successful attempt leaves nothing to rethrow.
                lastException = null;
                HttpWebRequest request = null;
                HttpWebResponse response = null;
                Stream responseStream = null;
                FileStream fileStream = null;
                
                try
                {
                    request = (HttpWebRequest)WebRequest.Create(url);
                    // AddRange takes inclusive bounds, matching ChunkInfo's StartPos and EndPos.
                    request.AddRange(chunk.StartPos, chunk.EndPos);
                    request.Timeout = 30000;
                    request.ReadWriteTimeout = 30000;
                    // Sends Connection: close, so no connection is reused between range requests.
                    request.KeepAlive = false;
                    request.UserAgent = USER_AGENT;
                    
                    response = (HttpWebResponse)(await Task.Factory.FromAsync(
                        request.BeginGetResponse, request.EndGetResponse, null));
                    // A server that ignores the Range header answers 200 with the whole file.
                    // Treating that as a failure makes the attempts fail, and the caller then
                    // falls back to a single stream.
                    if (response.StatusCode != HttpStatusCode.PartialContent)
                    {
                        throw new WebException("服务器不支持分段下载");
                    }
                    
                    responseStream = response.GetResponseStream();
                    byte[] buffer = new byte[8192];
                    int bytesRead;
                    long currentPos = chunk.StartPos;
                    // Reset so a retry counts from this chunk's start instead of adding to the
                    // failed attempt's bytes.
                    chunk.Downloaded = 0;
                    
                    fileStream = new FileStream(savePath, FileMode.Open, FileAccess.Write, FileShare.Write);
                    fileStream.Seek(chunk.StartPos, SeekOrigin.Begin);
                    
                    while ((bytesRead = await ReadStreamAsync(responseStream, buffer, 0, buffer.Length)) > 0)
                    {
                        await WriteStreamAsync(fileStream, buffer, 0, bytesRead);
                        currentPos += bytesRead;
                        chunk.Downloaded = currentPos - chunk.StartPos;
                        
                        // Recomputes the overall total by summing every chunk's Downloaded, and
                        // updates the speed at most every 0.5 s. For example, 15728640 of 26214400
                        // bytes gives 15728640 × 100 / 26214400 = 60%.
                        lock (progressLock)
                        {
                            long totalDownloaded = 0;
                            foreach (ChunkInfo c in allChunks)
                            {
                                totalDownloaded += c.Downloaded;
                            }
                            
                            DateTime now = DateTime.Now;
                            double timeDiff = (now - lastSpeedUpdateTime).TotalSeconds;
                            if (timeDiff >= 0.5)
                            {
                                currentSpeed = (totalDownloaded - lastDownloadedBytes) / timeDiff;
                                lastDownloadedBytes = totalDownloaded;
                                lastSpeedUpdateTime = now;
                            }
                            
                            int overallPercent = (int)(totalDownloaded * 100 / totalSize);
                            string sizeInfo = $"{FormatFileSize(totalDownloaded)}/{FormatFileSize(totalSize)}";
                            string speedInfo = FormatSpeed(currentSpeed);
                            UpdateStepProgress(overallPercent, $"正在下载{displayName} {sizeInfo} {speedInfo}");
                        }
                    }
                    // The expected length is the inclusive range size: 10485760 for a full chunk,
                    // 5242880 for the last chunk of a 25 MiB file.
                    if (chunk.Downloaded < chunk.EndPos - chunk.StartPos + 1)
                    {
                        throw new IOException("下载不完整");
                    }
                    
                    break;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    retryCount--;
                    // Zeroing removes this chunk's partial bytes from the overall total, so the
                    // bar can move back until the retry catches up.
                    chunk.Downloaded = 0;
                }
                finally
                {
                    // Streams are closed on every attempt, success or failure, before any retry
                    // delay.
                    if (fileStream != null) { try { fileStream.Close(); fileStream.Dispose(); } catch { } }
                    if (responseStream != null) { try { responseStream.Close(); responseStream.Dispose(); } catch { } }
                    if (response != null) { try { response.Close(); } catch { } }
                }
                
                // Skips the pause after the final failed attempt.
                if (retryCount > 0)
                {
                    await Task.Delay(1000);
                }
            }
            
            if (lastException != null) throw lastException;
        }
        
        /// <summary>
        /// Turns the stream's BeginRead/EndRead pair into a Task. The result is the byte count, and
        /// 0 at the end of the stream ends the caller's copy loop.
        /// </summary>
        private async Task<int> ReadStreamAsync(Stream stream, byte[] buffer, int offset, int count)
        {
            return await Task.Factory.FromAsync(
                (callback, state) => stream.BeginRead(buffer, offset, count, callback, state),
                stream.EndRead,
                null);
        }
        
        /// <summary>
        /// Same Task wrapping for BeginWrite/EndWrite.
        /// </summary>
        private async Task WriteStreamAsync(Stream stream, byte[] buffer, int offset, int count)
        {
            await Task.Factory.FromAsync(
                (callback, state) => stream.BeginWrite(buffer, offset, count, callback, state),
                stream.EndWrite,
                null);
        }
        
        /// <summary>
        /// Handles the fallback and unknown-length cases with one WebClient download, taking
        /// progress from its DownloadProgressChanged event. knownFileSize fills the size text only
        /// when the response has no total; callers pass 0, so then only the downloaded amount is
        /// shown. The percentage is WebClient's own ProgressPercentage.
        /// </summary>
        private async Task DownloadFileSingleThread(string url, string savePath, string displayName, long knownFileSize)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers.Add("User-Agent", USER_AGENT);
                
                lastDownloadedBytes = 0;
                lastSpeedUpdateTime = DateTime.Now;
                currentSpeed = 0;
                
                DownloadProgressChangedEventHandler handler = (s, e) =>
                {
                    long totalBytes = e.TotalBytesToReceive > 0 ? e.TotalBytesToReceive : knownFileSize;
                    long downloadedBytes = e.BytesReceived;
                    
                    DateTime now = DateTime.Now;
                    // Same 0.5-second sampling as the chunked path. For example, 1572864 more
                    // bytes over 0.6 s gives 2621440 bytes/s, shown as 2.50 MB/s.
                    double timeDiff = (now - lastSpeedUpdateTime).TotalSeconds;
                    if (timeDiff >= 0.5)
                    {
                        currentSpeed = (downloadedBytes - lastDownloadedBytes) / timeDiff;
                        lastDownloadedBytes = downloadedBytes;
                        lastSpeedUpdateTime = now;
                    }
                    
                    int overallPercent = e.ProgressPercentage;
                    string sizeInfo = totalBytes > 0 
                        ? $"{FormatFileSize(downloadedBytes)}/{FormatFileSize(totalBytes)}" 
                        : FormatFileSize(downloadedBytes);
                    string speedInfo = FormatSpeed(currentSpeed);
                    UpdateStepProgress(overallPercent, $"正在下载{displayName} {sizeInfo} {speedInfo}");
                };
                
                client.DownloadProgressChanged += handler;
                // Writes to savePath, replacing whatever a failed chunked attempt left there.
                await client.DownloadFileTaskAsync(new Uri(url), savePath);
            }
        }
        
        /// <summary>
        /// Starts an installer through the shell with no arguments and waits for it on a
        /// thread-pool thread, so the UI keeps painting. Failures to start, including a declined
        /// elevation prompt, are shown in the status line with a 2-second pause instead of
        /// propagating. The installer's exit code is not checked.
        /// </summary>
        private async Task RunInstaller(string filePath, string name, bool deleteAfter)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = filePath;
                psi.UseShellExecute = true;
                
                using (Process process = Process.Start(psi))
                {
                    if (process != null)
                    {
                        await Task.Run(() => process.WaitForExit());
                    }
                }
                
                // The file is deleted only when deleteAfter is true, after a 500 ms wait so the
                // exited process can release it. A delete failure is ignored.
                if (deleteAfter && File.Exists(filePath))
                {
                    try { await Task.Delay(500); File.Delete(filePath); } catch { }
                }
            }
            catch (Exception)
            {
                UpdateStepStatus($"{name}安装失败，但程序将继续运行...");
                await Task.Delay(2000);
            }
        }
        
        /// <summary>
        /// Runs a runtime package elevated via the runas verb with /install /passive /norestart and
        /// waits for it to finish. Exit codes 0 and 3010 (success, restart required) count as
        /// success; any other code throws. A refused elevation prompt makes Process.Start throw.
        /// After a successful run the package file is deleted, and delete errors are ignored.
        /// </summary>
        private async Task InstallRuntime(string filePath, string name)
        {
            UpdateStepStatus($"正在安装{name}...");
            
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = filePath;
            psi.Arguments = "/install /passive /norestart";
            psi.UseShellExecute = true;
            psi.Verb = "runas";
            
            using (Process process = Process.Start(psi))
            {
                if (process != null)
                {
                    await Task.Run(() => process.WaitForExit());
                    int exitCode = process.ExitCode;
                    
                    if (exitCode != 0 && exitCode != 3010)
                    {
                        throw new Exception($"{name}安装失败，退出代码: {exitCode}");
                    }
                }
            }
            
            if (File.Exists(filePath))
            {
                try 
                { 
                    await Task.Delay(500);
                    File.Delete(filePath); 
                }
                catch { }
            }
        }
        
        /// <summary>
        /// One inclusive byte range of the target file. Downloaded holds the bytes written by the
        /// current attempt; every worker reads it when summing progress under progressLock.
        /// </summary>
        private class ChunkInfo
        {
            public int Index;
            public long StartPos;
            public long EndPos;
            public long Downloaded;
        }
    }
}
