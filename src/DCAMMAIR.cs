/*
 * Runs a tray-resident Windows Forms app that hosts a gRPC server and a network discovery listener
 * inside a generic host on a worker thread. The Form1 constructor first ends the process if
 * another copy is already running. It then checks a stored version and machine mode in the current
 * user's registry, starts the host, and builds the tray icon, its menu and an about window that
 * stays hidden until asked for. The host sits in a static field shared by the UI handlers and the
 * worker thread. Picking a mode stores it and restarts the host, and exiting stops the host before
 * the process ends. GrpcServiceWorker is the hosted service the host runs; it pairs the gRPC
 * server's task with the discovery task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CommandLine;
using Grpc.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;
using Microsoft.Win32;
using LanlaZa.CAMair.Api.Protocol;
using LanlaZa.CAMair.Api.Protocol.V1;

namespace DCAMair
{
    public class Form1 : System.Windows.Forms.Form
    {

        // 시스템 트레이 아이콘
        private System.Windows.Forms.NotifyIcon notifyIcon;
        /// <summary>
        /// Both check state and click handling are set up in the constructor; the checked state
        /// mirrors whether the Run registry entry named by appName exists.
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem startWithWindowsMenuItem;
        /// <summary>
        /// The two mode items behave as a radio pair: ModeMenu_Clicked clears both and re-checks
        /// the clicked one, so exactly one stays checked after any click.
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem modeSeldanixM1;
        private System.Windows.Forms.ToolStripMenuItem modeRaymillC;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Value name used under the current user's Run key, so removing or renaming it changes
        /// which entry IsStartWithWindowsEnabled and SetStartWithWindows look at.
        /// </summary>
        private string appName = "DCAMAIR_AUTO";
        private string eMailAddr = "support@vendor.example";

        /// <summary>
        /// VERSION is only display text for the about window, while NO_VERSION is the value
        /// compared with the stored CAM_AIR_VERSION in _nowVerCheck.
        /// </summary>
        private string VERSION = "ver 0.0.1";
        private string NO_VERSION = "0.0.1";
        /// <summary>
        /// These strings are the values written to and compared with the registry value "mode", so
        /// changing them makes previously stored modes unrecognised by startModeCheck.
        /// </summary>
        private string DEF_SELDANIX_M1 = "nexodm1";
        private string DEF_RayMill_C = "raymillc";

        // 윈도우 서비스 런타임 host
        private static IHost _host;

        /// <summary>
        /// Order matters: the instance check runs before anything touches the registry or starts a
        /// host, and _init runs before StartBackgroundTask so an accepted update exits before a
        /// server is started.
        /// </summary>
        public Form1(string[] args)
        {
            // When another process with the same name is running, ExitSequence finds notifyIcon
            // and _host still null and goes straight to Environment.Exit, so nothing below runs.
            if (!_CheckSameProgram())
            {
                ExitSequence();
            }
            _init();

            // Not awaited by the constructor: the host starts on a pool thread while the form and
            // tray icon are still being built.
            StartBackgroundTask(args);

            InitializeComponent();


            // 시스템 트레이 아이콘 설정
            notifyIcon = new System.Windows.Forms.NotifyIcon();
            // The icon file is expected beside the executable; a missing file makes the Icon
            // constructor below throw and the form is never shown.
            string iconPath = GetExeDirectory() + "\\dcam.ico"; // Form Icon not Other

            notifyIcon.Icon = new System.Drawing.Icon(iconPath); // 적절한 아이콘 경로
            notifyIcon.Visible = true;
            notifyIcon.Text = "D+CAM air"; // 시스템 트레이에 표시될 툴팁

            // 더블 클릭 시 폼 표시
            notifyIcon.DoubleClick += NotifyIcon_DoubleClick;

            // 윈도우 시작 시 시작 프로그램으로 변경

            startWithWindowsMenuItem = new System.Windows.Forms.ToolStripMenuItem("Windows startup");
            startWithWindowsMenuItem.CheckOnClick = true;  // 클릭 시 자동으로 체크 상태 변경
            // Read before the handler is attached, so setting the initial state does not fire
            // CheckedChanged and rewrite the registry; _init has already written the Run entry, so
            // this normally reads true.
            startWithWindowsMenuItem.Checked = IsStartWithWindowsEnabled(); // 실시간
            startWithWindowsMenuItem.CheckedChanged += StartWithWindowsMenuItem_CheckedChanged;

            modeSeldanixM1 = new System.Windows.Forms.ToolStripMenuItem("MODE SELDANIX M1");
            modeSeldanixM1.CheckOnClick = true;
            modeSeldanixM1.Checked = startModeCheck(DEF_SELDANIX_M1); // 실시간
            // The lambda captures the startup args so a mode change can rebuild the host with the
            // same command line.
            modeSeldanixM1.Click += (sender, e) => ModeMenu_Clicked(sender, e, args);

            modeRaymillC = new System.Windows.Forms.ToolStripMenuItem("MODE RAYMill C");
            modeRaymillC.CheckOnClick = true;
            modeRaymillC.Checked = startModeCheck(DEF_RayMill_C); // 실시간
            modeRaymillC.Click += (sender, e) => ModeMenu_Clicked(sender, e, args);


            // 시스템 트레이 아이콘에 컨텍스트 메뉴 추가
            var contextMenu = new System.Windows.Forms.ContextMenuStrip();
            // "Info" reuses the double-click handler, which centres and shows the about window.
            contextMenu.Items.Add("Info", null, NotifyIcon_DoubleClick);
            contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            contextMenu.Items.Add(modeSeldanixM1);
            contextMenu.Items.Add(modeRaymillC);
            contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            // 윈도우 시작 시 시작 프로그램으로 변경
            contextMenu.Items.Add(startWithWindowsMenuItem); // Add Run on windows start program
            contextMenu.Items.Add("Exit", null, Exit_Click);
            notifyIcon.ContextMenuStrip = contextMenu;

            _formSetting();
        }

        /// <summary>
        /// Runs once at startup: a version prompt first, then the default mode, then the Windows
        /// startup entry is forced on, so each launch re-registers the executable in the Run key.
        /// </summary>
        private void _init()
        {
            
            // _nowVerCheck is false only when a version value exists and differs from NO_VERSION;
            // for example a stored "0.0.2" leads to this prompt, while "0.0.1" or no value skips
            // it.
            if (! _nowVerCheck())
            {
                if (MessageBox.Show("A new version of \"D+CAM Air\" has been found.\nDo you want to update?\r\n", "Update", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    DCAMAIR.Updater upd = new DCAMAIR.Updater();
                    // On a successful update start the process ends here, before any host or UI
                    // exists; on failure startup simply continues with the current version.
                    if (upd.updateEXEStart())
                    {
                        Environment.Exit(0);
                    }
                    else
                    {
                        MessageBox.Show("Update Fail.");
                    }
                }
            }

            _defaultMachineSetting();
            SetStartWithWindows(true);
            
        }
        /// <summary>
        /// Counts processes by the name "DCAMair", which includes the current one, so exactly one
        /// match means this is the only copy; a renamed executable would not be counted.
        /// </summary>
        private bool _CheckSameProgram()
        {
            bool AssemblyFlag = false;
            //실행 파일 이름으로 확인해야함
            if (Process.GetProcessesByName("DCAMair").Length == 1)
            {
                AssemblyFlag = true;
            }
            else
            {
                Console.WriteLine("OVER EXE IS Impossible!");
            }

            return AssemblyFlag;
        }

        private void _formSetting()
        {
            // PictureBox 추가 (왼쪽 로고)
            PictureBox pictureBox = new PictureBox
            {
                Image = Image.FromFile(Path.Combine(GetExeDirectory(), "dcam.ico")), // 로고 이미지 (실행 파일과 같은 폴더에 있어야 함)
                SizeMode = PictureBoxSizeMode.StretchImage,
                Size = new Size(60, 60) // 이미지 크기 설정
            };
            // With the 60x60 logo this places it at (30, 30), half its size in from the corner.
            pictureBox.Location = new Point(pictureBox.Width - (pictureBox.Width / 2), pictureBox.Height - (pictureBox.Height / 2)); // 왼쪽 하단 배치
            
            Label lblTitle = new Label
            {
                Text = "D+CAM AIR",
                Font = new Font("Arial", 15, FontStyle.Bold),
                AutoSize = true,
                ForeColor = Color.Black,
                TextAlign = ContentAlignment.MiddleLeft
            };

            Label lblVersion = new Label
            {
                Text = VERSION, // 버전 정보
                Font = new Font("Arial", 13, FontStyle.Regular),
                AutoSize = true,
                ForeColor = Color.Black,
                TextAlign = ContentAlignment.MiddleLeft
            };

            // 🌍 홈페이지 링크 텍스트
            Label lblWebsite = new Label
            {
                Text = "🏠 Homepage :",
                Font = new Font("Arial", 10, FontStyle.Regular),
                AutoSize = true,
                ForeColor = Color.Black,
                TextAlign = ContentAlignment.MiddleLeft
            };

            // 🌍 홈페이지 주소
            Label linkLabel = new Label
            {
                Text = "https://www.vendor.example",
                Font = new Font("Arial", 10, FontStyle.Underline),
                AutoSize = true,
                ForeColor = Color.Blue,
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleLeft
            };

            // ✉️ 이메일 주소 텍스트
            Label lblEmail = new Label
            {
                Text = "✉️ Email :",
                Font = new Font("Arial", 10, FontStyle.Regular),
                AutoSize = true,
                ForeColor = Color.Black,
                TextAlign = ContentAlignment.MiddleLeft
            };

            // Clicking this label opens a mailto link built from eMailAddr in LblEmail_Click; the
            // suffix added here appears only on screen.
            Label emailLabel = new Label
            {
                Text = eMailAddr + "(임시)",
                Font = new Font("Arial", 10, FontStyle.Underline),
                AutoSize = true,
                ForeColor = Color.Blue,
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleLeft
            };
            // 🌐 Open Source Licenses 텍스트
            Label lblOpenSourceLicense = new Label
            {
                Text = "🌐 Open Source License :",
                Font = new Font("Arial", 10, FontStyle.Regular),
                AutoSize = true,
                ForeColor = Color.Black,
                TextAlign = ContentAlignment.MiddleLeft
            };
            // 🌐 Open Source Licenses 텍스트
            Label openSourceLabel = new Label
            {
                Text = "View",
                Font = new Font("Arial", 10, FontStyle.Underline),
                AutoSize = true,
                ForeColor = Color.Blue,
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleLeft
            };

            // Positioned later from the form height rather than from the labels above it, so it
            // stays near the bottom if the column grows.
            Label lblCopyright = new Label
            {
                Text = "(C) WELDAVIK Inc. 2025, All rights reserved.", // 저작권 정보
                Font = new Font("Arial", 10, FontStyle.Regular),
                AutoSize = true,
                ForeColor = Color.Gray,
                TextAlign = ContentAlignment.MiddleLeft
            };

            // 이메일, URL 정보가 클릭했을때 mail 포멧에 맞게 들아가는 이벤트
            linkLabel.Click += LinkLabel_Click;
            // Each clickable label hands its target to the shell with UseShellExecute, so the
            // system's default browser, viewer or mail program opens it.
            emailLabel.Click += LblEmail_Click;
            openSourceLabel.Click += OpenSourceLabel_Click;

            // 타이틀 label
            lblTitle.Location = new Point(pictureBox.Width + 45, pictureBox.Height - (pictureBox.Height / 2) + 7);
            // 버전 label
            lblVersion.Location = new Point(pictureBox.Width + 45, lblTitle.Location.Y + lblTitle.Height + 5);

            // hompage   
            lblWebsite.Location = new Point(pictureBox.Width + 45, lblVersion.Location.Y + lblVersion.Height + 10);
            // Sits on the same row as lblWebsite, shifted right by that label's width so the two
            // read as one line.
            linkLabel.Location = new Point(pictureBox.Width + 45 + lblWebsite.Width, lblVersion.Location.Y + lblVersion.Height + 10);

            // mail
            lblEmail.Location = new Point(pictureBox.Width + 45, lblWebsite.Location.Y + lblWebsite.Height + 3);
            emailLabel.Location = new Point(pictureBox.Width + 45 + lblEmail.Width, lblWebsite.Location.Y + lblWebsite.Height + 3);

            // open source
            lblOpenSourceLicense.Location = new Point(pictureBox.Width + 45, lblEmail.Location.Y + lblEmail.Height + 3);
            // The file opened by this label is ossnotice.html in the executable's folder (see
            // OpenSourceLabel_Click).
            openSourceLabel.Location = new Point(pictureBox.Width + 115 + lblOpenSourceLicense.Width, lblEmail.Location.Y + lblEmail.Height + 3);

            // copyright
            lblCopyright.Location = new Point(pictureBox.Width - (pictureBox.Width / 2), this.Height - lblCopyright.Height - 50); // 좌측 하단 배치

            // 폼에 컨트롤 추가
            this.Controls.Add(pictureBox); // 로고 이미지
            // Controls are added only after every Location has been computed from the sizes of the
            // labels above them.
            this.Controls.Add(lblTitle);
            this.Controls.Add(lblVersion);
            this.Controls.Add(lblWebsite);
            this.Controls.Add(linkLabel);
            this.Controls.Add(lblEmail);
            this.Controls.Add(emailLabel);
            this.Controls.Add(lblOpenSourceLicense);
            this.Controls.Add(openSourceLabel);
            this.Controls.Add(lblCopyright);

}


        // 웹사이트 URL을 열기 위한 함수
        private void LinkLabel_Click(object sender, EventArgs e)
        {
            string url = "https://www.vendor.example";
            // UseShellExecute is needed for a URL to open in the default browser; without it
            // Process.Start would try to run the string as an executable.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }

        private void OpenSourceLabel_Click(object sender, EventArgs e)
        {
            // An HTML file beside the executable, opened by whatever program the shell associates
            // with .html.
            string url = Path.Combine(GetExeDirectory(), "ossnotice.html");
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        private void LblEmail_Click(object sender, EventArgs e)
        {
            string recipient = eMailAddr;  // 수신자 이메일 주소
            string subject = "Subject Here";  // 이메일 제목
            string body = "Hello, this is a test email.";  // 이메일 본문

            // Subject and body are percent-encoded so spaces and punctuation survive inside the
            // mailto URI.
            string mailtoLink = $"mailto:{recipient}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";

            Process.Start(new ProcessStartInfo { FileName = mailtoLink, UseShellExecute = true });
        }


        // 시스템 트레이를 위해서 서비스 옵션을 실행하는 함수
        private async void StartBackgroundTask(string[] args)
        {
            // The inner lambda only launches DoWork and returns, so this await finishes almost at
            // once without waiting for the host; DoWork keeps blocking its own pool thread in
            // _host.Run.
            await Task.Run(async () =>
            {
                _ = Task.Run(() => DoWork(args));
            });
            Console.WriteLine("HIDE MAIN SYSTEM");
            // Hides the about window once the host has been launched; the same runs again after
            // every mode change.
            this.Hide();
        }

        private void _automaticHide()
        {
            this.Hide();
        }

        /// <summary>
        /// Centres within the working area's width and height only; for example a 1920-wide area
        /// and a 560-wide form give x = 680. Needed because InitializeComponent parks the form
        /// off-screen.
        /// </summary>
        private void MainFormCenterLoad(object sender, EventArgs e)
        {
            // 폼 크기 조정
            Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;

            // 폼의 위치를 작업 영역 중앙으로 설정
            this.Location = new Point(
                (workingArea.Width - this.Width) / 2,
                (workingArea.Height - this.Height) / 2);
        }

        // 트레이 더블 클릭 이벤트
        private void NotifyIcon_DoubleClick(object sender, EventArgs e)
        {
            // Repositioning before Show moves the window from its off-screen start point to the
            // screen centre.
            MainFormCenterLoad(sender, e);
            this.Show();
            this.WindowState = FormWindowState.Normal;
            this.Activate();  // 폼을 다시 활성화
        }


        // 트레이 오른쪽 메뉴 exit 클릭
        private void Exit_Click(object sender, EventArgs e)
        {
            // The tray Exit item is the only shown path that ends the process on purpose, since
            // closing the window only hides it.
            ExitSequence();
        }
        
        private void ExitSequence()
        {
            // Disposing the tray icon removes it from the notification area right away instead of
            // leaving a stale icon after the process ends.
            notifyIcon?.Dispose();
            if (_host != null)
            {
                // The host must have stopped before Environment.Exit: under Mono, Exit waits forever
                // while the gRPC server is still shutting down.
                _host.StopAsync().Wait();
                _host.Dispose();
            }
            // 폼 종료

            Environment.Exit(0);
        }

        /// <summary>
        /// Only a user close (the X button) is cancelled and turned into hiding; other close
        /// reasons, such as Windows shutting down, go ahead normally.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // 폼을 닫으려 할 때, X 버튼을 누르면 폼을 숨기고, 프로그램은 종료되지 않음
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            this.Hide(); // X 버튼을 누르면 숨기기
        }

        // 기존 작업 실행
        private void DoWork(string[] args)
        {
            // If the arguments do not parse, WithParsed is skipped and no host is built or run;
            // the parser's default instance prints its own error text.
            Parser.Default.ParseArguments<CommandLineOptions>(args)
                .WithParsed(options =>
                {
                    // The new host replaces the static _host, which ExitSequence and modeChange
                    // later stop and dispose from the UI thread.
                    _host = CreateWindowsService(args, options).Build(); // 재시작용


                    // Lets a console user stop the host with a key press; it only has an effect
                    // when a console is attached.
                    Task.Run(async () =>
                    {
                        Console.WriteLine("Press any key to stop the service...");
                        Console.ReadKey();
                        await _host.StopAsync();
                    });

                    // Blocks this pool thread until the host stops, whether through the console
                    // key, ExitSequence or modeChange.
                    _host.Run();
                });
        }
 
        /// <summary>
        /// Builds a generic host with command-line configuration, one hosted GrpcServiceWorker
        /// listening on the parsed port, Event Log settings, and Windows service integration, which
        /// only takes effect when the process runs as a service.
        /// </summary>
        private IHostBuilder CreateWindowsService(string[] args, CommandLineOptions options) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureAppConfiguration(a => a.AddCommandLine(args))
                .ConfigureServices((hostContext, services) =>
                {
                    // A factory is used so the port from the parsed options can be passed
                    // alongside the logger taken from the container.
                    services
                        .AddHostedService(
                            serviceProvider => new GrpcServiceWorker(
                                serviceProvider.GetService<ILogger<GrpcServiceWorker>>(),
                                options.Port)).Configure<EventLogSettings>(
                            logConfig =>
                            {
                                // Log name and source come from ServiceConstants; the filter below
                                // passes only Information and higher to the Event Log provider.
                                logConfig.LogName = ServiceConstants.ServiceLogName;
                                logConfig.SourceName = ServiceConstants.ServiceLogSourceName;
                            });
                })
                .ConfigureLogging(e => e.AddFilter<EventLogLoggerProvider>(level => level >= LogLevel.Information))
                .UseWindowsService();

        /// <summary>
        /// Fires after CheckOnClick has already flipped the state, so Checked is the new choice:
        /// true writes the Run entry and false removes it.
        /// </summary>
        private void StartWithWindowsMenuItem_CheckedChanged(object sender, EventArgs e)
        {
            if (startWithWindowsMenuItem.Checked)
            {
                // 자동 시작 활성화
                SetStartWithWindows(true);
            }
            else
            {
                // 자동 시작 비활성화
                SetStartWithWindows(false);
            }
        }

        /// <summary>
        /// The clicked item's previous state is ignored: both items are cleared and the clicked one
        /// is forced on, so clicking the already selected mode still rewrites the registry and
        /// restarts the host.
        /// </summary>
        private void ModeMenu_Clicked(object sender, EventArgs e, string[] args)
        {
            ToolStripMenuItem clickedItem = sender as ToolStripMenuItem;

            // 모든 메뉴 체크 비활성화
            modeSeldanixM1.Checked = false;
            modeRaymillC.Checked = false;

            clickedItem.Checked = true;

            if (clickedItem == modeSeldanixM1)
            {
                // The mode is stored first, so the restarted host starts only after the new value
                // is in the registry.
                writeRegi("mode", DEF_SELDANIX_M1, 1);
                modeChange(args, DEF_SELDANIX_M1);
            }
            else if (clickedItem == modeRaymillC)
            {
                writeRegi("mode", DEF_RayMill_C, 1);
                modeChange(args, DEF_RayMill_C);
            }
        }

        /// <summary>
        /// Stops the running host synchronously, which ends its blocking Run call in DoWork, then
        /// starts a fresh host through the same path used at startup.
        /// </summary>
        private void modeChange(string[] args, string _val)
        {
            if (_host != null)
            {
                _host.StopAsync().Wait();
                _host.Dispose();
            }
            StartBackgroundTask(args);
        }

        /// <summary>
        /// Matches the stored mode string exactly; a missing value reads as "null" and matches
        /// neither mode, leaving both menu items unchecked.
        /// </summary>
        private bool startModeCheck(string _val)
        {
            if(defReadRegi("mode")==_val)
            {
                return true;
            }
            return false;
        }
        
        // 자동 시작 여부를 체크
        private bool IsStartWithWindowsEnabled()
        {
            // Opens the Run key read-only and treats any value under appName as enabled, whatever
            // path it holds.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
            {
                return key.GetValue(appName) != null;
            }
        }

        // 레지스트리에 프로그램 등록
        private void SetStartWithWindows(bool enabled)
        {
            // CreateSubKey opens the key for writing, or creates it if absent, so this works on a
            // profile where the Run key does not exist yet.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
            {
                if (enabled)
                {
                    // Quoting the executable path keeps the Run entry working when the install
                    // folder contains spaces.
                    string appPath = "\"" + Application.ExecutablePath + "\"";
                    key.SetValue(appName, appPath);
                }
                else
                {
                    key.DeleteValue(appName, false); // false는 지정된 값이 존재하지 않을 때 예외를 방지
                }
            }
        }


        // route dir setting
        private string GetExeDirectory()
        {
            // Uses the running assembly's location, so the icon, logo and license file are looked
            // up beside the executable, whatever the working directory.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Writes the default mode only when the key or the "mode" value is missing; an existing
        /// mode is left untouched so the user's earlier choice survives restarts.
        /// </summary>
        private void _defaultMachineSetting()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\camair"))
            {
                if (key != null)
                {
                    var keyValue = key.GetValue("mode");
                    if (keyValue == null)
                    {
                        // writeRegi creates the key if needed, so both branches end with the same
                        // stored default.
                        writeRegi("mode", DEF_RayMill_C, 1);
                        Console.WriteLine("no regi machine info insert def machine 1");
                    }
                    else
                    {
                        Console.WriteLine($"now set {keyValue}");
                    }
                }
                else
                {
                    writeRegi("mode", DEF_RayMill_C, 1);
                    Console.WriteLine("no regi machine info insert def machine 2");
                }
            }
        }


        /// <summary>
        /// Returns true (no update prompt) when the stored version equals NO_VERSION or when no
        /// version is stored, because defReadRegi reports a missing value as the string "null".
        /// </summary>
        private bool _nowVerCheck()
        {
            bool _regiFlag = false;
            string _valULName = "CAM_AIR_VERSION";
            if (defReadRegi(_valULName)== NO_VERSION)
            {
                _regiFlag= true;
            }
            else if (defReadRegi(_valULName) == "null")
            {
                _regiFlag = true;
            }

            return _regiFlag;
        }
        /// <summary>
        /// Returns the value as text, or the string "null" when either the key or the value is
        /// missing, so callers compare with "null" rather than checking for a null reference.
        /// </summary>
        private string defReadRegi(string _valName)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\camair"))
            {
                if (key != null)
                {
                    var keyValue = key.GetValue(_valName);
                    if (keyValue != null)
                        return keyValue.ToString();
                    else
                        return "null";
                }
            }
            return "null";
        }
        private string readRegi(string registryPath, string valueName)
        {
            try
            {
                string safePath = Regex.Replace(registryPath ?? "", "['\u2018\u2019\u201A\u201B]", "$0$0");
                string safeName = Regex.Replace(valueName ?? "", "['\u2018\u2019\u201A\u201B]", "$0$0");

                // PowerShell 실행을 위한 ProcessStartInfo 설정
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "powershell";
                psi.Arguments = $"\"-Command\" \"Get-ItemProperty -Path '{safePath}' -Name '{safeName}' | Select-Object -ExpandProperty '{safeName}'\"";
                psi.RedirectStandardOutput = true;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;

                // PowerShell 실행
                using (Process process = Process.Start(psi))
                using (StreamReader reader = process.StandardOutput)
                {
                    return reader.ReadToEnd().Trim();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                return null;
            }
        }


        // Real Registry R&W
        private static void writeRegi(string setName,string setValue,int _setAndDel)
        {
            // Registry key names are case-insensitive, so this path names the same key that
            // defReadRegi opens as SOFTWARE\camair.
            string registryPath = @"SOFTWARE\CamAir"; // HKCU에서의 경로

            // Opens the 64-bit view of HKEY_CURRENT_USER explicitly, whatever the process's
            // bitness.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            using (RegistryKey subKey = baseKey.CreateSubKey(registryPath, true))
            {
                if (subKey == null)
                {
                    Console.WriteLine("레지스트리 키를 열 수 없습니다.");
                    return;
                }
                // 1 stores setValue as a string and 0 deletes setName if present; any other flag
                // opens the key and does nothing.
                if(_setAndDel == 1)
                {
                    subKey.SetValue(setName, setValue, RegistryValueKind.String);
                    Console.WriteLine($"레지스트리에 값 저장: {setName} = {setValue}");
                }
                else if(_setAndDel == 0)
                {
                    if (subKey.GetValue(setName) != null)
                    {
                        subKey.DeleteValue(setName);
                        Console.WriteLine($"레지스트리 값 삭제: {setName}");
                    }
                    else
                    {
                        Console.WriteLine($"레지스트리 값이 존재하지 않음: {setName}");
                    }
                }
            }
        }

        /// <summary>
        /// Disposes the designer container along with the form; the tray icon is not part of it and
        /// is disposed in ExitSequence instead.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The form starts with a manual position far off-screen, so any brief Show before hiding
        /// stays invisible until MainFormCenterLoad moves it into view.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.AutoScaleMode = AutoScaleMode.Font;
            this.StartPosition = FormStartPosition.Manual;
            this.Location = new Point(-10000, -10000);
            this.ClientSize = new Size(540, 340);
            this.Text = "D+CAM Air";
            string iconPath = GetExeDirectory() + "\\dcam.ico";
            this.Icon = new System.Drawing.Icon(iconPath);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
        }
    }
    /// <summary>
    /// Hosted service whose run ends only when both the gRPC server and the discovery listener have
    /// finished.
    /// </summary>
    public class GrpcServiceWorker : BackgroundService
    {
        private readonly ILogger<GrpcServiceWorker> _logger;

        private readonly int _port;

        public GrpcServiceWorker(ILogger<GrpcServiceWorker> logger, int port)
        {
            _logger = logger;
            _port = port;
        }


        /// <summary>
        /// Both tasks receive the host's stopping token, so stopping the host shuts down the server
        /// and cancels discovery together.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            return Task.WhenAll(
                GetGrpcServerExecutionTask(stoppingToken),
                GetNetworkDiscoveryExecutionTask(stoppingToken));
        }

        /// <summary>
        /// Starts the server at once and returns its ShutdownTask, which completes only after the
        /// server has shut down, tying this task's lifetime to the server's.
        /// </summary>
        private Task GetGrpcServerExecutionTask(CancellationToken cancellationToken)
        {
            var options = new List<ChannelOption>
            {
                // 75 MB
                new ChannelOption("grpc.max_receive_message_length", ServiceConstants.MaxMessageLength) ,
            };

            var server = new Server(options)
            {
                Services =
                        {
                            CAMairIntegration.BindService(new CAMairIntegrationGrpcServer(new JobManager((string s) =>
                            {
                                _logger.LogInformation(s);
                            }))),
                            CAMairMajorVersionCheck.BindService(new CAMairMajorVersionCheckGrpcServer())
                        },
                Ports = { new ServerPort("0.0.0.0", _port, ServerCredentials.Insecure) }
            };
            server.Start();

            _logger.LogInformation("Server started at: {time} Port:{port}", DateTimeOffset.Now, _port);

            // Cancellation starts the shutdown without awaiting it here; completion is observed
            // through the ShutdownTask returned below.
            cancellationToken.Register(() =>
            {
                _logger.LogInformation("Server stopping at: {time} Port:{port}", DateTimeOffset.Now, _port);
                server.ShutdownAsync();
            });

            return server.ShutdownTask;
        }


        private Task GetNetworkDiscoveryExecutionTask(CancellationToken cancellationToken)
        {
            // The discovery server shares the gRPC port number and the stopping token, so both
            // listeners stop when the host stops.
            var networkBroadcastServer = new PartnerComponentDiscoveryServer(_logger);
            return networkBroadcastServer.Start(_port, cancellationToken);
        }
    }
}
