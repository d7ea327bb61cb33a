/*
 * Runs one update pass in a borderless window and then ends the whole application. When the form
 * loads it asks UpdateManager for update info, closes the running processes for the current mode
 * and applies a full, incremental or multi-incremental update. After an incremental success it
 * relaunches the program. UpdateManager reports through the OnProgress and OnStatus callbacks,
 * which may run off the UI thread, so each UI update is marshalled with Invoke first. In
 * anti-cheat mode a marker file in the temp folder is created before processes are closed and is
 * removed on the incremental success, failure and exception paths.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace R0Installer
{
    public class UpdateForm : Form
    {
        /// <summary>
        /// Grey track panel; progressFill sits inside it and its width is set as a share of this
        /// panel's width.
        /// </summary>
        private Panel progressBar;
        private Panel progressFill;
        private Label titleLabel;
        private Label statusLabel;
        private Label percentLabel;
        private Label versionLabel;

        // 配色方案
        private readonly Color primaryGreen = Color.FromArgb(76, 175, 80);
        private readonly Color brightGreen = Color.FromArgb(111, 255, 99);
        private readonly Color darkBg = Color.FromArgb(18, 18, 18);
        private readonly Color panelBg = Color.FromArgb(28, 28, 28);
        private readonly Color textGray = Color.FromArgb(180, 180, 180);
        private readonly Color textDark = Color.FromArgb(100, 100, 100);

        /// <summary>
        /// Version string passed to CheckForUpdate and shown in versionLabel, first alone and later
        /// as "old → new".
        /// </summary>
        private string currentVersion;
        private UpdateManager updateManager;
        /// <summary>
        /// Set by a left mouse-down and cleared by any mouse-up; while true, mouse moves drag the
        /// window.
        /// </summary>
        private bool isDragging = false;
        /// <summary>
        /// Mouse-down point in client coordinates, used as the anchor for drag offsets.
        /// </summary>
        private Point dragStart;
        /// <summary>
        /// Folder of the running assembly; incremental updates are applied here and the relaunched
        /// executable is looked up here.
        /// </summary>
        private string installPath; // 主程序安装路径

        public UpdateForm(string version) : this(version, false, UpdateMode.MainProgram)
        {
        }

        public UpdateForm(string version, bool updateConfirmed) : this(version, updateConfirmed, UpdateMode.MainProgram)
        {
        }

        /// <summary>
        /// The mode and flag must be stored before InitializeComponent and SetupUI run, because
        /// both choose their title text from updateMode. The callbacks are wired before Load so
        /// that no report from UpdateManager is missed.
        /// </summary>
        public UpdateForm(string version, bool updateConfirmed, UpdateMode mode)
        {
            currentVersion = version;
            this.updateConfirmed = updateConfirmed;
            this.updateMode = mode;
            updateManager = new UpdateManager(mode);
            updateManager.OnProgress = OnProgressUpdate;
            updateManager.OnStatus = OnStatusUpdate;

            // 获取主程序安装路径（当前程序的目录）
            installPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            InitializeComponent();
            SetupUI();

            // The update starts only on Load, after every label exists, so progress callbacks
            // never find a null control.
            Load += UpdateForm_Load;
        }

        /// <summary>
        /// An async void handler; StartUpdateProcess catches its own exceptions, so none escapes
        /// onto the UI thread.
        /// </summary>
        private async void UpdateForm_Load(object sender, EventArgs e)
        {
            await StartUpdateProcess();
        }

        /// <summary>
        /// When true, the update runs even if the server reports has_update as false.
        /// </summary>
        private bool updateConfirmed = false;
        private UpdateMode updateMode = UpdateMode.MainProgram;

        /// <summary>
        /// Sets up the frameless 450x200 window. Its rounded Region and the client-area drag
        /// handlers replace the missing title bar.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();

            // 窗体设置 - 根据模式显示不同标题
            this.Text = updateMode == UpdateMode.AntiCheat ? "R0反作弊更新程序" : "R0对战平台更新程序";
            this.Size = new Size(450, 200);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.None;
            this.BackColor = darkBg;
            this.DoubleBuffered = true;

            // 设置图标
            try
            {
                this.Icon = Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
            catch { }

            // 圆角窗口
            this.Region = CreateRoundedRegion(this.Width, this.Height, 12);

            // 添加事件
            this.MouseDown += Form_MouseDown;
            this.MouseMove += Form_MouseMove;
            this.MouseUp += Form_MouseUp;

            this.ResumeLayout(false);
        }

        /// <summary>
        /// Builds the window clip shape from four quarter arcs of diameter 2*radius, going
        /// clockwise from the top-left corner, and CloseAllFigures joins them with straight edges.
        /// For 450x200 with radius 12, the 24x24 arcs sit at (0,0), (426,0), (426,176) and (0,176).
        /// The region is computed once from the size at that moment.
        /// </summary>
        private Region CreateRoundedRegion(int width, int height, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            path.AddArc(0, 0, radius * 2, radius * 2, 180, 90);
            path.AddArc(width - radius * 2, 0, radius * 2, radius * 2, 270, 90);
            path.AddArc(width - radius * 2, height - radius * 2, radius * 2, radius * 2, 0, 90);
            path.AddArc(0, height - radius * 2, radius * 2, radius * 2, 90, 90);
            path.CloseAllFigures();
            return new Region(path);
        }

        /// <summary>
        /// Positions are derived from the fixed width of 450: the close label sits at x 410, the
        /// percent label at 370, and the track spans x 40 to 410, leaving a 40 px margin on each
        /// side.
        /// </summary>
        private void SetupUI()
        {
            // 关闭按钮
            Label closeBtn = new Label();
            closeBtn.Text = "×";
            closeBtn.Font = new Font("Segoe UI", 14f, FontStyle.Regular);
            closeBtn.ForeColor = textGray;
            closeBtn.Size = new Size(36, 36);
            closeBtn.Location = new Point(this.Width - 40, 4);
            closeBtn.TextAlign = ContentAlignment.MiddleCenter;
            closeBtn.Cursor = Cursors.Hand;
            closeBtn.Click += CloseBtn_Click;
            closeBtn.MouseEnter += CloseBtn_MouseEnter;
            closeBtn.MouseLeave += CloseBtn_MouseLeave;
            this.Controls.Add(closeBtn);

            // 标题 - 根据模式显示不同标题
            titleLabel = new Label();
            titleLabel.Text = updateMode == UpdateMode.AntiCheat ? "R0反作弊更新" : "R0对战平台更新";
            titleLabel.Font = new Font("Microsoft YaHei", 16f, FontStyle.Bold);
            titleLabel.ForeColor = primaryGreen;
            titleLabel.AutoSize = true;
            titleLabel.BackColor = Color.Transparent;
            // Centres the title by assuming it is about 180 px wide: (450 - 180) / 2 = 135.
            titleLabel.Location = new Point((this.Width - 180) / 2, 30);
            this.Controls.Add(titleLabel);

            // 版本信息
            versionLabel = new Label();
            versionLabel.Text = $"当前版本: {currentVersion}";
            versionLabel.Font = new Font("Microsoft YaHei", 9f, FontStyle.Regular);
            versionLabel.ForeColor = textGray;
            versionLabel.AutoSize = true;
            versionLabel.Location = new Point(40, 75);
            this.Controls.Add(versionLabel);

            // 状态标签
            statusLabel = new Label();
            statusLabel.Text = "正在检查更新...";
            statusLabel.Font = new Font("Microsoft YaHei", 10f, FontStyle.Regular);
            statusLabel.ForeColor = textGray;
            statusLabel.AutoSize = false;
            statusLabel.Size = new Size(300, 25);
            statusLabel.Location = new Point(40, 110);
            this.Controls.Add(statusLabel);

            // 百分比标签
            percentLabel = new Label();
            percentLabel.Text = "";
            percentLabel.Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold);
            percentLabel.ForeColor = primaryGreen;
            percentLabel.AutoSize = true;
            percentLabel.Location = new Point(this.Width - 80, 110);
            this.Controls.Add(percentLabel);

            // 进度条背景
            progressBar = new Panel();
            progressBar.Size = new Size(this.Width - 80, 8);
            progressBar.Location = new Point(40, 140);
            progressBar.BackColor = panelBg;
            this.Controls.Add(progressBar);

            // 进度条填充
            progressFill = new Panel();
            // The fill starts empty and is a child of the track, so its coordinates are relative
            // to the track.
            progressFill.Size = new Size(0, 8);
            progressFill.Location = new Point(0, 0);
            progressFill.BackColor = primaryGreen;
            progressBar.Controls.Add(progressFill);

            // 绘制边框
            this.Paint += UpdateForm_Paint;
        }

        /// <summary>
        /// Draws a 1 px semi-transparent white outline. The rectangle is shrunk by one pixel so the
        /// right and bottom edges fall inside the clipped window, and radius 12 matches the region.
        /// </summary>
        private void UpdateForm_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen borderPen = new Pen(Color.FromArgb(50, 255, 255, 255), 1))
            {
                Rectangle borderRect = new Rectangle(0, 0, this.Width - 1, this.Height - 1);
                using (GraphicsPath path = CreateRoundedPath(borderRect, 12))
                {
                    g.DrawPath(borderPen, path);
                }
            }
        }

        /// <summary>
        /// Same arc layout as CreateRoundedRegion but offset by the rectangle's X and Y and bounded
        /// by Right and Bottom, returned as a path for drawing.
        /// </summary>
        private GraphicsPath CreateRoundedPath(Rectangle rect, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            path.AddArc(rect.X, rect.Y, radius * 2, radius * 2, 180, 90);
            path.AddArc(rect.Right - radius * 2, rect.Y, radius * 2, radius * 2, 270, 90);
            path.AddArc(rect.Right - radius * 2, rect.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
            path.AddArc(rect.X, rect.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
            path.CloseAllFigures();
            return path;
        }

        /// <summary>
        /// Application.Exit ends the whole application rather than just this form, even while an
        /// update is in progress.
        /// </summary>
        private void CloseBtn_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        private void CloseBtn_MouseEnter(object sender, EventArgs e)
        {
            ((Label)sender).ForeColor = Color.White;
        }

        private void CloseBtn_MouseLeave(object sender, EventArgs e)
        {
            ((Label)sender).ForeColor = textGray;
        }

        /// <summary>
        /// Only presses on the form's own surface start a drag; the child labels do not raise these
        /// events.
        /// </summary>
        private void Form_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isDragging = true;
                dragStart = e.Location;
            }
        }

        /// <summary>
        /// e is relative to the client area, which moves with the window, so the offset from
        /// dragStart is the move delta. Example: pressed at (100,50) and now at (110,45), the
        /// window shifts by +10 and -5.
        /// </summary>
        private void Form_MouseMove(object sender, MouseEventArgs e)
        {
            if (isDragging)
            {
                Point diff = new Point(e.X - dragStart.X, e.Y - dragStart.Y);
                this.Location = new Point(this.Location.X + diff.X, this.Location.Y + diff.Y);
            }
        }

        private void Form_MouseUp(object sender, MouseEventArgs e)
        {
            isDragging = false;
        }

        /// <summary>
        /// May be called from UpdateManager on a worker thread. Invoke re-enters on the UI thread
        /// and blocks the caller until the labels are updated.
        /// </summary>
        private void OnProgressUpdate(int percent, string message)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<int, string>(OnProgressUpdate), percent, message);
                return;
            }

            // Scales the track width by the percentage. With a 370 px track and 45%, 370 * 45 /
            // 100.0 = 166.5, which truncates to 166 px.
            int newWidth = (int)(progressBar.Width * percent / 100.0);
            progressFill.Width = newWidth;
            percentLabel.Text = $"{percent}%";
            // A null message updates only the bar and percentage and keeps the previous status
            // text.
            if (message != null)
            {
                statusLabel.Text = message;
            }
        }

        private void OnStatusUpdate(string message)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(OnStatusUpdate), message);
                return;
            }
            statusLabel.Text = message;
        }

        /// <summary>
        /// Thread-safe like the other update helpers. It replaces the current-version text with an
        /// arrow to the version being installed.
        /// </summary>
        private void UpdateVersionLabel(string newVersion)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(UpdateVersionLabel), newVersion);
                return;
            }
            versionLabel.Text = $"更新: {currentVersion} → {newVersion}";
        }

        /// <summary>
        /// Every path ends in Application.Exit. The error paths wait 3 to 5 s first so the message
        /// can be read, and "OK" or "ERROR" is written to the console on the early exits.
        /// </summary>
        private async Task StartUpdateProcess()
        {
            try
            {
                OnStatusUpdate("正在获取更新信息...");
                var updateInfo = await updateManager.CheckForUpdate(currentVersion);

                if (updateInfo == null)
                {
                    OnStatusUpdate("获取更新信息失败，请检查网络连接");
                    Console.WriteLine("ERROR");
                    await Task.Delay(3000);
                    Application.Exit();
                    return;
                }

                // 如果从对话框确认更新，直接执行更新
                if (!updateConfirmed && !updateInfo.has_update)
                {
                    OnStatusUpdate("当前已是最新版本");
                    Console.WriteLine("OK");
                    Application.Exit();
                    return;
                }

                // 反作弊更新：创建占位文件，防止反作弊程序误启动 R0对战平台
                if (updateMode == UpdateMode.AntiCheat)
                {
                    // Created before processes are closed, so the marker exists for the whole time
                    // files are replaced.
                    CreateHoldFile();
                }

                // 关闭相关进程
                OnStatusUpdate("正在关闭相关程序...");
                CloseR0Processes();
                // A short pause after the kills before files are touched.
                await Task.Delay(500);

                UpdateVersionLabel(updateInfo.latest_version);
                bool updateSuccess = false;

                // The server's update_type string picks the path; an unknown value leaves
                // updateSuccess false, so it also goes through the failure branch.
                switch (updateInfo.update_type)
                {
                    case "full":
                        OnStatusUpdate("正在准备全量更新...");
                        // A full update only shows 100% and pauses here; it does not relaunch or
                        // remove the marker file.
                        updateSuccess = await updateManager.PerformFullUpdate(updateInfo);
                        if (updateSuccess)
                        {
                            // 全量更新：安装器已启动，直接退出
                            OnProgressUpdate(100, "更新完成，正在启动安装程序...");
                            await Task.Delay(1000);
                        }
                        break;

                    case "incremental":
                        OnStatusUpdate("正在准备增量更新...");
                        // A single package applied from download_url into installPath.
                        updateSuccess = await updateManager.PerformIncrementalUpdate(
                            updateInfo.download_url, installPath);
                        if (updateSuccess)
                        {
                            OnProgressUpdate(100, "更新完成！");
                            await Task.Delay(1000);
                            if (updateMode == UpdateMode.AntiCheat)
                            {
                                DeleteHoldFile();
                            }
                            LaunchMainProgram();
                        }
                        break;

                    case "multi_incremental":
                        OnStatusUpdate("正在准备增量更新...");
                        // Applies the incremental_updates list in one call; as with the single
                        // package, the marker is removed before relaunch.
                        updateSuccess = await updateManager.PerformMultiIncrementalUpdate(
                            updateInfo.incremental_updates, installPath);
                        if (updateSuccess)
                        {
                            OnProgressUpdate(100, "更新完成！");
                            await Task.Delay(1000);
                            if (updateMode == UpdateMode.AntiCheat)
                            {
                                DeleteHoldFile();
                            }
                            LaunchMainProgram();
                        }
                        break;

                    default:
                        OnStatusUpdate("未知的更新类型: " + updateInfo.update_type);
                        await Task.Delay(3000);
                        break;
                }

                // Reached after a failed update or an unknown type; the marker is removed so it is
                // not left behind.
                if (!updateSuccess)
                {
                    OnStatusUpdate("更新失败，请稍后重试");
                    if (updateMode == UpdateMode.AntiCheat)
                    {
                        DeleteHoldFile();
                    }
                    await Task.Delay(3000);
                }

                Application.Exit();
            }
            catch (Exception ex)
            {
                OnStatusUpdate($"更新出错: {ex.Message}");
                Console.WriteLine($"ERROR: {ex.Message}");
                if (updateMode == UpdateMode.AntiCheat)
                {
                    DeleteHoldFile();
                }
                await Task.Delay(5000);
                Application.Exit();
            }
        }

        /// <summary>
        /// 关闭相关进程（根据更新模式）
        /// </summary>
        private void CloseR0Processes()
        {
            // 根据更新模式确定要关闭的进程
            string[] processNames;
            // Names are given without ".exe", as Process.GetProcessesByName expects. Anti-cheat
            // mode targets one process and the main mode targets two.
            if (updateMode == UpdateMode.AntiCheat)
            {
                // 反作弊更新：只关闭 R0Guard.exe
                processNames = new[] { "R0Guard" };
            }
            else
            {
                // 主程序更新：关闭 r0_arena.exe 和 R0对战平台.exe
                processNames = new[] { "r0_arena", "R0对战平台" };
            }

            foreach (var processName in processNames)
            {
                try
                {
                    var processes = Process.GetProcessesByName(processName);
                    foreach (var proc in processes)
                    {
                        try
                        {
                            // Kill is followed by a wait of up to 5 s per process, so the file
                            // handles are released before the update writes files. Errors on one
                            // process are ignored and the loop moves on.
                            proc.Kill();
                            // Wait for process to fully exit to release file handles
                            proc.WaitForExit(5000);
                        }
                        catch (Exception)
                        {
                            // Process may have already exited
                        }
                        finally
                        {
                            // Each Process object is disposed even when Kill throws.
                            proc.Dispose();
                        }
                    }
                }
                catch (Exception)
                {
                    // Process may not be running
                }
            }
        }

        /// <summary>
        /// 获取占位文件路径（ac.hold_install）
        /// </summary>
        private string GetHoldFilePath()
        {
            // The name is fixed and the file lives in the current user's temp folder, so the
            // create and delete calls always hit the same file.
            return Path.Combine(Path.GetTempPath(), "ac.hold_install");
        }

        /// <summary>
        /// 创建占位文件，告诉反作弊程序正在安装，不要启动对战平台
        /// </summary>
        private void CreateHoldFile()
        {
            try
            {
                string holdFile = GetHoldFilePath();
                // WriteAllText overwrites any leftover file; the content is only the local time of
                // creation.
                File.WriteAllText(holdFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            catch (Exception)
            {
                // 写入失败不影响更新流程
            }
        }

        /// <summary>
        /// 删除占位文件
        /// </summary>
        private void DeleteHoldFile()
        {
            try
            {
                string holdFile = GetHoldFilePath();
                // Failures are swallowed, so a locked file stays in place without stopping the
                // update.
                if (File.Exists(holdFile))
                {
                    File.Delete(holdFile);
                }
            }
            catch (Exception)
            {
                // 清理失败不影响主流程
            }
        }

        /// <summary>
        /// 启动主程序（对战平台或反作弊）
        /// </summary>
        private void LaunchMainProgram()
        {
            try
            {
                // 反作弊模式启动 R0Guard.exe，主程序模式启动 R0对战平台.exe
                string exeName = updateMode == UpdateMode.AntiCheat ? "R0Guard.exe" : "R0对战平台.exe";
                string exePath = Path.Combine(installPath, exeName);
                if (File.Exists(exePath))
                {
                    // UseShellExecute starts it through the shell, and WorkingDirectory makes
                    // relative paths in the started program resolve to the install folder.
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = exePath,
                        UseShellExecute = true,
                        WorkingDirectory = installPath
                    };
                    Process.Start(startInfo);
                }
            }
            catch (Exception)
            {
                // 启动失败不影响
            }
        }
    }
}
