/*
 * Runs a game launcher. Main builds its paths, loads the saved settings and lets an environment
 * variable replace the server address. The command-line switches "--install" and "--launch" then
 * run the matching worker without a window and set the exit code from LastError. Without them,
 * Main tries to start a local HTTP server on a background thread and opens LauncherForm. The
 * static App fields hold the settings and the progress, error and game-process state.
 * LauncherForm's timer and StatusJson read that state, and the form's buttons save the settings
 * before starting a worker thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Net;
using System.Windows.Forms;
namespace AlbeRia {
 internal static class App {
  /// <summary>
  /// Local port that the background HttpServer tries to bind in Main.
  /// </summary>
  public const int Port = 21890;
  public const string LauncherVersion = "1.4.2";
  /// <summary>
  /// Built-in default only: Main replaces it when ALBERIA_BASE_URL is set, and the config file
  /// never stores it.
  /// </summary>
  public static string BaseUrl = "https://launcher-host.example";
  /// <summary>
  /// Only InstallDir starts as "". AgentDir and ConfigPath stay null until Main sets them, so
  /// LoadConfig, SaveConfig and Log need that setup first; before it, Log writes nothing.
  /// </summary>
  public static string AgentDir, ConfigPath, InstallDir = "";
  /// <summary>
  /// Used when the config has no "ram" key; the form clamps it to 2048..32768 for display.
  /// </summary>
  public static int RamMB = 6144;
  public static string Nick = "";
  /// <summary>
  /// Busy flag for install and launch. The UI sets it before starting a worker, and RefreshStatus
  /// disables the buttons while it is true.
  /// </summary>
  public static bool Downloading = false;
  public static string Stage = "";
  /// <summary>
  /// File counts shown by the progress bar; a Total of 0 still gives the bar a maximum of 1.
  /// </summary>
  public static int Done = 0, Total = 0;
  public static long DownloadedBytes = 0, TotalBytes = 0;
  public static string LastError = "";
  /// <summary>
  /// Non-null and not exited means the game is running; StatusJson and RefreshStatus both test it
  /// this way.
  /// </summary>
  public static Process GameProc = null;
  public static Form MainWindow = null;
  [STAThread]
  public static void Main(string[] args) {
   // |= adds TLS 1.2 to the protocols already enabled; a failure here is ignored.
   try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
   // Folder of the running executable; debug.log is written there.
   AgentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
   string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"AlbeRia");
   Directory.CreateDirectory(dataDir);
   ConfigPath = Path.Combine(dataDir, "launcher-config.json");
   LoadConfig();
   // An unset variable yields null, so ?? keeps the built-in address.
   BaseUrl=Environment.GetEnvironmentVariable("ALBERIA_BASE_URL")??BaseUrl;
   // Headless install: no window or HTTP server, and exit code 1 if LastError is non-empty after
   // the run.
   if(args.Length > 0 && args[0] == "--install") { Installer.Run(BaseUrl, true); Environment.ExitCode = string.IsNullOrEmpty(LastError)?0:1; return; }
   // An optional second argument sets the nick for this run only, since nothing is saved. Polling
   // once a second keeps the process alive until the game exits; if Run leaves GameProc null, Main
   // returns at once.
   if(args.Length > 0 && args[0] == "--launch") { if(args.Length>1) Nick = args[1]; LaunchRunner.Run(true); while(GameProc!=null && !GameProc.HasExited) System.Threading.Thread.Sleep(1000); Environment.ExitCode=string.IsNullOrEmpty(LastError)?0:1; return; }
   // A launcher restarted by a self-update may start before the old one lets the port go, so the
   // bind is tried for ten seconds off the UI thread; a second launcher runs without the web API.
   new System.Threading.Thread(delegate(){ for(int i=1;;i++){ try { new HttpServer(Port).Start(); return; } catch(Exception ex) { if(i==20){ Log("HttpServer not started: "+ex.Message); return; } System.Threading.Thread.Sleep(500); } } }){IsBackground=true}.Start();
   // Blocks until the main window closes.
   Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new LauncherForm());
  }
  /// <summary>
  /// A missing or unreadable file leaves the defaults, and each key is optional. A "ram" value
  /// Convert.ToInt32 rejects throws and skips "nick". The fallback folder sits outside the try, so
  /// an empty path always becomes LocalApplicationData\AlbeRia\ATC8.
  /// </summary>
  public static void LoadConfig(){ try { if(File.Exists(ConfigPath)){ var c=Json.Parse(File.ReadAllText(ConfigPath)); if(c.ContainsKey("path")) InstallDir=c["path"] as string??""; if(c.ContainsKey("ram")) RamMB=Convert.ToInt32(c["ram"]); if(c.ContainsKey("nick")) Nick=c["nick"] as string??""; } } catch{} if(string.IsNullOrEmpty(InstallDir)) InstallDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"AlbeRia","ATC8"); }
  /// <summary>
  /// Writes the same three keys LoadConfig reads, building JSON by hand with Json.Str for strings.
  /// Write errors reach the caller.
  /// </summary>
  public static void SaveConfig(){ File.WriteAllText(ConfigPath, "{\"path\":"+Json.Str(InstallDir)+",\"ram\":"+RamMB+",\"nick\":"+Json.Str(Nick)+"}"); }
  /// <summary>
  /// Time-only stamp such as "14:03:07.512"; any write failure is swallowed.
  /// </summary>
  public static void Log(string msg) { try { File.AppendAllText(Path.Combine(AgentDir,"debug.log"), DateTime.Now.ToString("HH:mm:ss.fff")+" "+msg+"\r\n"); } catch {} }
  /// <summary>
  /// "installed" is true only if the NeoForge 21.1.244 version JSON exists under InstallDir, and
  /// "online" is always true.
  /// </summary>
  public static string StatusJson(){ bool installed=File.Exists(Path.Combine(InstallDir, ".minecraft", "versions", "neoforge-21.1.244", "neoforge-21.1.244.json")); return "{\"online\":true,\"installed\":"+B(installed)+",\"downloading\":"+B(Downloading)+",\"stage\":"+Json.Str(Stage)+",\"done\":"+Done+",\"total\":"+Total+",\"error\":"+Json.Str(LastError)+",\"launching\":"+B(GameProc!=null && !GameProc.HasExited)+",\"path\":"+Json.Str(InstallDir)+",\"ram\":"+RamMB+",\"nick\":"+Json.Str(Nick)+"}"; }
  /// <summary>
  /// JSON needs lowercase literals; bool.ToString would give "True".
  /// </summary>
  static string B(bool v){return v?"true":"false";}
 }
 /// <summary>
 /// Main window. The constructor builds the controls, LayoutUi sizes them to the window, and a
 /// timer mirrors App state into them.
 /// </summary>
 internal sealed class LauncherForm : Form {
  private readonly TextBox nick=new TextBox(), path=new TextBox();
  private readonly NumericUpDown ram=new NumericUpDown();
  private readonly CheckBox join=new CheckBox();
  private readonly ForgeButton browse=new ForgeButton(), install=new ForgeButton(), launch=new ForgeButton(), checkUpdate=new ForgeButton(), openMods=new ForgeButton(), openConsole=new ForgeButton();
  private readonly ForgeProgress progress=new ForgeProgress();
  private readonly Label status=new Label(), details=new Label(), progressText=new Label();
  private readonly Panel statusDot=new Panel();
  private readonly ForgePanel profile=new ForgePanel(), state=new ForgePanel();
  /// <summary>
  /// The WinForms Timer raises Tick on the UI thread, so RefreshStatus can set controls directly.
  /// </summary>
  private readonly Timer timer=new Timer();
  public LauncherForm() {
   App.MainWindow=this; Text="AlbeRia  |  All The Cat-astrophe 8";
   try { Icon=System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
   ClientSize=new System.Drawing.Size(900,620); MinimumSize=new System.Drawing.Size(780,659); StartPosition=FormStartPosition.CenterScreen;
   BackColor=System.Drawing.Color.FromArgb(9,13,15); ForeColor=System.Drawing.Color.FromArgb(231,236,232); Font=new System.Drawing.Font("Segoe UI",10f); DoubleBuffered=true;
   SetStyle(ControlStyles.ResizeRedraw,true);
   var logo=new Label{Text="MELSALIN  /  MINE GAMES",Font=new System.Drawing.Font("Segoe UI Semibold",9f),ForeColor=System.Drawing.Color.FromArgb(201,133,66),AutoSize=true,Location=new System.Drawing.Point(34,27)};
   var title=new Label{Text="ALL THE CAT-ASTROPHE 8",Font=new System.Drawing.Font("Segoe UI Semibold",26f),ForeColor=System.Drawing.Color.FromArgb(240,238,228),AutoSize=true,Location=new System.Drawing.Point(30,47)};
   var version=new Label{Text="MINECRAFT 1.21.1     NEOFORGE 21.1.244     CREATE 6.0.10",Font=new System.Drawing.Font("Segoe UI",8.5f),AutoSize=true,ForeColor=System.Drawing.Color.FromArgb(125,139,136),Location=new System.Drawing.Point(35,96)};
   // Anchored to the right edge instead of being placed by LayoutUi.
   var server=new ForgePanel{BackColor=System.Drawing.Color.FromArgb(14,22,22),BorderColor=System.Drawing.Color.FromArgb(39,66,58)}; server.SetBounds(681,31,187,68);
   server.Anchor=AnchorStyles.Top|AnchorStyles.Right;
   var serverDot=new Panel{BackColor=System.Drawing.Color.FromArgb(92,205,142),Location=new System.Drawing.Point(17,20),Size=new System.Drawing.Size(8,8)};
   var serverLabel=new Label{Text="СЕРВЕР В СЕТИ",Font=new System.Drawing.Font("Segoe UI Semibold",9f),ForeColor=System.Drawing.Color.FromArgb(208,235,218),AutoSize=true,Location=new System.Drawing.Point(34,14)};
   var host=new Label{Text="launcher-host.example",Font=new System.Drawing.Font("Segoe UI",8f),ForeColor=System.Drawing.Color.FromArgb(112,139,130),AutoSize=true,Location=new System.Drawing.Point(17,39)};
   server.Controls.Add(serverDot); server.Controls.Add(serverLabel); server.Controls.Add(host);
   Controls.Add(logo); Controls.Add(title); Controls.Add(version); Controls.Add(server);
   profile.BackColor=System.Drawing.Color.FromArgb(16,21,23); profile.BorderColor=System.Drawing.Color.FromArgb(43,51,52); Controls.Add(profile);
   var profileTitle=new Label{Text="ПРОФИЛЬ ЗАПУСКА",Font=new System.Drawing.Font("Segoe UI Semibold",8.5f),ForeColor=System.Drawing.Color.FromArgb(201,133,66),AutoSize=true,Location=new System.Drawing.Point(23,18)};
   profile.Controls.Add(profileTitle);
   AddLabel(profile,"ИМЯ ИГРОКА",23,52); nick.SetBounds(23,73,330,32); nick.Text=App.Nick; StyleInput(nick);
   // NumericUpDown rejects a Value outside Minimum..Maximum, so the saved value is clamped first;
   // a saved 1024 shows as 2048.
   AddLabel(profile,"ОПЕРАТИВНАЯ ПАМЯТЬ",375,52); ram.SetBounds(375,73,174,32); ram.Minimum=2048; ram.Maximum=32768; ram.Increment=512; ram.Value=Math.Max(ram.Minimum,Math.Min(ram.Maximum,App.RamMB)); ram.ThousandsSeparator=true; StyleInput(ram);
   var ramUnit=new Label{Text="МБ",AutoSize=true,Location=new System.Drawing.Point(557,80),ForeColor=System.Drawing.Color.FromArgb(115,126,124),Font=new System.Drawing.Font("Segoe UI Semibold",8f)};
   profile.Controls.Add(nick); profile.Controls.Add(ram); profile.Controls.Add(ramUnit);
   AddLabel(profile,"ПАПКА УСТАНОВКИ",23,125); path.SetBounds(23,146,716,32); path.Text=App.InstallDir; StyleInput(path);
   browse.Text="..."; browse.FillColor=System.Drawing.Color.FromArgb(29,36,38); browse.HoverColor=System.Drawing.Color.FromArgb(42,51,53); browse.BorderColor=System.Drawing.Color.FromArgb(63,73,74);
   // The dialog opens at the current text, and cancelling leaves the text unchanged.
   browse.Click += delegate { using (var dialog=new FolderBrowserDialog{SelectedPath=path.Text,Description="Папка для ATC8"}) { if(dialog.ShowDialog(this)==DialogResult.OK) path.Text=dialog.SelectedPath; } };
   profile.Controls.Add(path); profile.Controls.Add(browse);
   join.Text="Подключиться к серверу сразу после запуска"; join.Checked=true; join.AutoSize=true; join.Location=new System.Drawing.Point(23,190); join.ForeColor=System.Drawing.Color.FromArgb(184,193,188); join.FlatStyle=FlatStyle.Flat; join.Cursor=Cursors.Hand;
   profile.Controls.Add(join);
   openMods.Text="ПАПКА МОДОВ"; openMods.FillColor=System.Drawing.Color.FromArgb(20,27,28); openMods.HoverColor=System.Drawing.Color.FromArgb(31,39,40); openMods.BorderColor=System.Drawing.Color.FromArgb(48,59,59); openMods.Font=new System.Drawing.Font("Segoe UI Semibold",8f); openMods.Click += delegate { OpenModsFolder(); }; profile.Controls.Add(openMods);
   openConsole.Text="ОТКРЫТЬ ЛОГИ"; openConsole.FillColor=System.Drawing.Color.FromArgb(20,27,28); openConsole.HoverColor=System.Drawing.Color.FromArgb(31,39,40); openConsole.BorderColor=System.Drawing.Color.FromArgb(48,59,59); openConsole.Font=new System.Drawing.Font("Segoe UI Semibold",8f); openConsole.Click += delegate { GameConsoleForm.Open(this); }; profile.Controls.Add(openConsole);
   checkUpdate.Text="ОБНОВИТЬ ЛАУНЧЕР"; checkUpdate.FillColor=System.Drawing.Color.FromArgb(20,27,28); checkUpdate.HoverColor=System.Drawing.Color.FromArgb(31,39,40); checkUpdate.BorderColor=System.Drawing.Color.FromArgb(48,59,59); checkUpdate.Font=new System.Drawing.Font("Segoe UI Semibold",8f); checkUpdate.Click += delegate { if(!App.Downloading) SelfUpdate.CheckAsync(this,status,checkUpdate); }; profile.Controls.Add(checkUpdate);
   state.BackColor=System.Drawing.Color.FromArgb(14,20,21); state.BorderColor=System.Drawing.Color.FromArgb(38,48,48); Controls.Add(state);
   statusDot.BackColor=System.Drawing.Color.FromArgb(201,133,66); statusDot.SetBounds(23,20,8,8); state.Controls.Add(statusDot);
   status.SetBounds(43,12,350,23); status.Text="СИСТЕМА ГОТОВА"; status.Font=new System.Drawing.Font("Segoe UI Semibold",9f); status.ForeColor=System.Drawing.Color.FromArgb(224,228,222); state.Controls.Add(status);
   details.SetBounds(43,34,370,18); details.Font=new System.Drawing.Font("Segoe UI",8f); details.ForeColor=System.Drawing.Color.FromArgb(226,102,91); state.Controls.Add(details);
   progressText.SetBounds(424,10,370,18); progressText.TextAlign=System.Drawing.ContentAlignment.MiddleRight; progressText.Font=new System.Drawing.Font("Segoe UI",8f); progressText.ForeColor=System.Drawing.Color.FromArgb(112,126,123); state.Controls.Add(progressText);
   progress.SetBounds(424,33,370,8); state.Controls.Add(progress);
   install.Text="ПРОВЕРИТЬ ФАЙЛЫ"; install.FillColor=System.Drawing.Color.FromArgb(25,31,33); install.HoverColor=System.Drawing.Color.FromArgb(35,43,45); install.BorderColor=System.Drawing.Color.FromArgb(60,69,70);
   launch.Text="ИГРАТЬ"; launch.FillColor=System.Drawing.Color.FromArgb(184,111,48); launch.HoverColor=System.Drawing.Color.FromArgb(211,132,58); launch.BorderColor=System.Drawing.Color.FromArgb(224,151,79);
   // ApplySettings validates and saves first. Setting the flag on the UI thread before the worker
   // starts means a second click finds it set.
   install.Click += delegate { if(ApplySettings() && !App.Downloading) { App.Downloading=true; new System.Threading.Thread(delegate(){ Installer.Run(App.BaseUrl,true); }){IsBackground=true}.Start(); } };
   // As for install, the flag is set before the worker starts and LaunchRunner keeps it until the
   // game process exists, so a repeat click before the timer disables the button starts no second game.
   launch.Click += delegate { if(ApplySettings() && !App.Downloading && (App.GameProc==null || App.GameProc.HasExited)) { App.Downloading=true; new System.Threading.Thread(delegate(){ LaunchRunner.Run(join.Checked); }){IsBackground=true}.Start(); } };
   Controls.Add(install); Controls.Add(launch);
   // LayoutUi also runs once below, after every control exists.
   Resize += delegate { LayoutUi(); };
   LayoutUi();
   timer.Interval=300; timer.Tick += delegate { RefreshStatus(); }; timer.Start();
   SelfUpdate.CheckOnStartup(this);
  }
  protected override void OnPaint(PaintEventArgs e){
   base.OnPaint(e); e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
   // Starting at x = -Height lets lines that begin left of the window still cross its lower-left
   // area; lines are 56 px apart with alpha 18.
   using(var pen=new System.Drawing.Pen(System.Drawing.Color.FromArgb(18,201,133,66))) for(int x=-ClientSize.Height;x<ClientSize.Width;x+=56) e.Graphics.DrawLine(pen,x,ClientSize.Height,x+ClientSize.Height,0);
   using(var brush=new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(201,133,66))) e.Graphics.FillRectangle(brush,32,122,42,2);
   // 74 + (Width - 106) ends the rule at Width - 32, matching the 32 px side margin.
   using(var brush=new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(42,49,49))) e.Graphics.FillRectangle(brush,74,122,ClientSize.Width-106,1);
  }
  void LayoutUi() {
   // Width inside the 32 px margins; a 900 px client gives 836.
   int cw=ClientSize.Width-64;
   profile.SetBounds(32,142,cw,278);
   // At cw 836 the path box is 742 wide (minimum 350) and the browse button sits at x 778.
   path.Width=Math.Max(350,cw-94); browse.SetBounds(cw-58,143,35,37);
   // Three equal buttons inside 23 px insets with two 9 px gaps; cw 836 gives (836-46-18)/3 = 257.
   int utilityGap=9,utilityWidth=(cw-46-utilityGap*2)/3; openMods.SetBounds(23,226,utilityWidth,38); openConsole.SetBounds(23+utilityWidth+utilityGap,226,utilityWidth,38); checkUpdate.SetBounds(23+(utilityWidth+utilityGap)*2,226,utilityWidth,38);
   // The progress area is half the panel less 48 (minimum 245), right-aligned 22 px from the panel
   // edge; cw 836 gives width 370 at x 444.
   state.SetBounds(32,440,cw,64); int progressWidth=Math.Max(245,cw/2-48); progressText.SetBounds(cw-progressWidth-22,9,progressWidth,18); progress.SetBounds(cw-progressWidth-22,35,progressWidth,8);
   // Two action buttons split the width around a 14 px gap; cw 836 gives 411 each.
   int actionGap=14,actionWidth=(cw-actionGap)/2;
   install.SetBounds(32,526,actionWidth,56); launch.SetBounds(32+actionWidth+actionGap,526,actionWidth,56);
  }
  static void AddLabel(Control owner,string text,int x,int y) {
   owner.Controls.Add(new Label{Text=text,AutoSize=true,Location=new System.Drawing.Point(x,y),ForeColor=System.Drawing.Color.FromArgb(112,126,123),Font=new System.Drawing.Font("Segoe UI Semibold",8f)});
  }
  static void StyleInput(Control input) {
   input.BackColor=System.Drawing.Color.FromArgb(9,14,16); input.ForeColor=System.Drawing.Color.FromArgb(230,234,229); input.Font=new System.Drawing.Font("Segoe UI",10.5f);
   var textbox=input as TextBox; if(textbox!=null) textbox.BorderStyle=BorderStyle.FixedSingle;
  }
  /// <summary>
  /// A blank nick or path shows a warning and returns false, leaving App and the file untouched.
  /// Otherwise the values are trimmed (" Steve " becomes "Steve") and saved; a SaveConfig exception
  /// is not caught here.
  /// </summary>
  bool ApplySettings() {
   if(string.IsNullOrWhiteSpace(nick.Text)) { MessageBox.Show(this,"Введите ник игрока.",Text,MessageBoxButtons.OK,MessageBoxIcon.Warning); return false; }
   if(string.IsNullOrWhiteSpace(path.Text)) { MessageBox.Show(this,"Выберите папку установки.",Text,MessageBoxButtons.OK,MessageBoxIcon.Warning); return false; }
   App.Nick=nick.Text.Trim(); App.InstallDir=path.Text.Trim(); App.RamMB=decimal.ToInt32(ram.Value); App.SaveConfig(); return true;
  }
  void OpenModsFolder() {
   // Takes the typed path without ApplySettings, so nothing is saved and a blank box keeps the
   // last InstallDir.
   if(!string.IsNullOrWhiteSpace(path.Text)) App.InstallDir=path.Text.Trim();
   string modsPath=Path.Combine(App.InstallDir,".minecraft","mods"); Directory.CreateDirectory(modsPath);
   Process.Start(new ProcessStartInfo("explorer.exe",Quote(modsPath)){UseShellExecute=false});
   MessageBox.Show(this,"Добавляйте клиентские моды прямо в эту папку. Лаунчер больше не удаляет файлы, которые не устанавливал сам.","Пользовательские моды",MessageBoxButtons.OK,MessageBoxIcon.Information);
  }
  /// <summary>
  /// Wraps the value in double quotes and backslash-escapes inner quotes, so C:\a b becomes "C:\a
  /// b".
  /// </summary>
  internal static string Quote(string value) { return "\""+value.Replace("\"","\\\"")+"\""; }
  void RefreshStatus() {
   bool running=App.GameProc!=null && !App.GameProc.HasExited;
   // An empty Stage shows the ready text; any other stage is shown in upper case.
   status.Text=string.IsNullOrEmpty(App.Stage)?"СИСТЕМА ГОТОВА":App.Stage.ToUpperInvariant(); details.Text=App.LastError;
   // Maximum is set first and is at least 1, so the clamp uses the new range; Done 5 with Total 3
   // shows 3 of 3.
   progress.Maximum=Math.Max(1,App.Total); progress.Value=Math.Min(progress.Maximum,Math.Max(0,App.Done));
   install.Enabled=!App.Downloading; checkUpdate.Enabled=!App.Downloading; launch.Enabled=!App.Downloading&&!running;
   install.Text=App.Downloading?"ОБНОВЛЕНИЕ...":"ПРОВЕРИТЬ ФАЙЛЫ"; launch.Text=running?"ИГРА ЗАПУЩЕНА":"ИГРАТЬ";
   // An error wins over everything and shows red; otherwise green means running and orange means
   // idle.
   statusDot.BackColor=string.IsNullOrEmpty(App.LastError)?(running?System.Drawing.Color.FromArgb(92,205,142):System.Drawing.Color.FromArgb(201,133,66)):System.Drawing.Color.FromArgb(226,102,91);
   // The file counter shows only while busy with a known total; otherwise the text says whether
   // the game is running.
   if(App.Downloading && App.Total>0) progressText.Text=App.Done+" / "+App.Total+" ФАЙЛОВ"; else if(running) progressText.Text="MINECRAFT РАБОТАЕТ"; else progressText.Text="ГОТОВО К ЗАПУСКУ";
  }
 }
}
