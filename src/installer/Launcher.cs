/*
 * Builds a borderless WPF launcher window from an embedded XAML resource and drives it from three
 * pieces of state: the chosen client folder (engine), the fetched manifest and the busy flag. On
 * load it extracts tools, picks a client folder and runs Check, which fetches the manifest.
 * RefreshButtons then sets labels and which buttons are enabled by comparing the installed version
 * with the manifest version. Long work runs between StartOperation and EndOperation, which own the
 * CancellationTokenSource and the button states. Closing during work is put off until
 * EndOperation. Main keeps one instance per session with a named mutex, or renders a PNG preview
 * when given a flag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Path = System.IO.Path;

namespace SyleVo {
    public class Launcher : Window {
        /// <summary>
        /// busy is true from StartOperation to EndOperation. canCancel is cleared by Update's
        /// progress reports once cancelling is no longer offered. closing records a close request
        /// that EndOperation carries out.
        /// </summary>
        Grid surface; Engine engine; Manifest manifest; CancellationTokenSource operation; bool busy; bool canCancel; bool closing;
        DispatcherTimer petalsTimer; Canvas petals; string root;
        /// <summary>
        /// Names are resolved in the namescope of the loaded XAML. An unknown name returns null, so
        /// the cast or the next member access fails.
        /// </summary>
        T Find<T>(string name) where T : FrameworkElement { return (T)surface.FindName(name); }
        void Text(string n, string t) { Find<TextBlock>(n).Text = t; }
        void ContentOf(string n, string t) { Find<Button>(n).Content = t; }
        /// <summary>
        /// Throws an IOException that names the resource instead of returning null, so no caller
        /// has to check for null.
        /// </summary>
        static Stream Resource(string name) { Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name); if (s == null) throw new IOException("Thiếu tài nguyên: " + name); return s; }
        /// <summary>
        /// OnLoad caching reads the whole stream during EndInit, which lets the using block dispose
        /// it. Freeze makes the bitmap immutable and usable from any thread.
        /// </summary>
        static BitmapImage Bitmap(string name) { using (Stream s = Resource(name)) { BitmapImage b = new BitmapImage(); b.BeginInit(); b.CacheOption = BitmapCacheOption.OnLoad; b.StreamSource = s; b.EndInit(); b.Freeze(); return b; } }

        bool effects = true;
        /// <summary>
        /// Plain-text file holding the last client folder path. DetectRoot reads it and SetRoot
        /// writes it.
        /// </summary>
        readonly string preferences = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyleVo", "launcher-client.txt");
        string tools;
        public Launcher(bool preview = false) {
            Title = "Thiên Long Mạn Đà — Launcher"; WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.CanMinimize; Background = Brushes.Black;
            Width = 760; Height = 470; WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Shrinks the window to fit the work area less 40 px but never enlarges it. Example:
            // an 800x480 work area gives min(760/760, 440/470) = 0.936, so the window becomes
            // about 711x440. Any larger work area caps the scale at 1.0.
            double scale = Math.Min(1.0, Math.Min((SystemParameters.WorkArea.Width - 40) / 760.0, (SystemParameters.WorkArea.Height - 40) / 470.0));
            Width *= scale; Height *= scale;
            using (Stream xaml = Resource("Launcher.xaml")) surface = (Grid)XamlReader.Load(xaml);
            // The Viewbox scales the fixed 760x470 XAML layout uniformly into the scaled window,
            // keeping its aspect ratio.
            Content = new Viewbox { Child = surface, Stretch = Stretch.Uniform };
            UseLayoutRounding = true;
            Find<Image>("HeroTitle").Source = Bitmap("title.png");
            surface.Background = new ImageBrush(Bitmap("background.png")) { Stretch = Stretch.UniformToFill };
            using (Stream icon = Resource("launcher.ico")) Icon = BitmapFrame.Create(icon, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // Drags only when the press came from a Grid, Image or TextBlock, so clicks on buttons
            // in the bar don't start a drag. DragMove throws if the mouse button is no longer
            // down, and that exception is swallowed.
            Find<Grid>("DragBar").MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e){ if (e.OriginalSource is Grid || e.OriginalSource is Image || e.OriginalSource is TextBlock) try { DragMove(); } catch { } };
            Find<Button>("MinButton").Click += delegate { WindowState = WindowState.Minimized; };
            Find<Button>("CloseButton").Click += delegate { Close(); };
            Link("HomeButton", "https://sylevo.example/");
            Link("AccountButton", "https://sylevo.example/account");
            Link("RegisterButton", "https://sylevo.example/auth/register");
            Link("NewsButton", "https://sylevo.example/#tin-tuc");
            Link("HelpButton", "https://update.sylevo.example/");
            // While work is running and can be cancelled, this button cancels it. Otherwise it
            // starts a new Check.
            Find<Button>("CheckButton").Click += async delegate { if (busy && canCancel) { operation.Cancel(); } else await Check(); };
            Find<Button>("PlayButton").Click += async delegate { await MainAction(); };
            Find<Button>("RepairButton").Click += async delegate {
                // Repair needs both a client folder and a manifest. After confirmation it runs
                // Update with repair set to true.
                if (manifest == null || engine == null) return;
                if (MessageBox.Show(this, "Tải và cài lại các bản vá Thiên Long Mạn Đà?\nTính năng này sửa tệp đã có trong các bản vá, không tải lại bộ client đầy đủ.", "Sửa bản vá", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) await Update(true);
            };
            Find<Button>("FolderButton").Click += async delegate { if (SelectFolder()) await Check(); };
            // Turning effects off removes the current petals at once. The timer keeps running, but
            // its tick returns early.
            Find<Button>("EffectsButton").Click += delegate { effects = !effects; ContentOf("EffectsButton", "Ánh kim: " + (effects ? "Bật" : "Tắt")); if (!effects) petals.Children.Clear(); };
            // While busy, the close is cancelled and remembered. The running operation is
            // cancelled if it still can be. EndOperation later calls Close again, and that call
            // goes through because busy is false by then.
            Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e) { if (busy) { e.Cancel = true; closing = true; if (canCancel) operation.Cancel(); Text("ProgressText", canCancel ? "Đang hủy tải và đóng launcher…" : "Đang hoàn tất cài đặt, launcher sẽ đóng sau đó."); } };
            Closed += delegate { if (petalsTimer != null) petalsTimer.Stop(); };
            // Preview mode registers neither the petal timer nor the Loaded handler, so it does no
            // network or file work. On load, tools are extracted first because every Engine is
            // built with the tools path. DetectRoot and Check follow.
            petals = Find<Canvas>("Petals"); if (!preview) { SetupPetals(); Loaded += async delegate { try { tools = RuntimeAssets.EnsureTools(); DetectRoot(); await Check(); } catch (Exception ex) { ShowError(ex); } }; }
        }
        /// <summary>
        /// UseShellExecute lets the shell open the address with its default handler.
        /// </summary>
        void Link(string button, string url) { Find<Button>(button).Click += delegate { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception ex) { ShowError(ex); } }; }
        /// <summary>
        /// Prefers the launcher's own folder, then the saved preference. If neither is a valid
        /// client, it clears root and engine so RefreshButtons asks the user to choose a folder.
        /// </summary>
        void DetectRoot() {
            string adjacent = AppDomain.CurrentDomain.BaseDirectory;
            Engine candidate = new Engine(adjacent, tools);
            if (candidate.ValidClient) { SetRoot(adjacent); return; }
            if (File.Exists(preferences)) {
                string saved = File.ReadAllText(preferences).Trim();
                // Any exception while probing the saved path is swallowed, so a stale preference
                // leads to the no-client state.
                try { var e = new Engine(saved, tools); if (e.ValidClient) { SetRoot(saved); return; } } catch { }
            }
            root = null; engine = null;
        }
        void SetRoot(string path) {
            Engine candidate = new Engine(path, tools); if (!candidate.ValidClient) throw new IOException("Thư mục phải chứa Bin\\Game.exe, Data và Patch.");
            // RecoverWithLock runs before root and engine are assigned, so if it throws, the
            // previous selection stays. The path is then saved for the next start.
            candidate.RecoverWithLock(); root = candidate.Root; engine = candidate; Directory.CreateDirectory(Path.GetDirectoryName(preferences)); File.WriteAllText(preferences, root);
            ContentOf("FolderButton", "Thư mục client  ↗"); Find<Button>("FolderButton").ToolTip = root;
        }
        bool SelectFolder() {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
                dialog.Description = "Chọn thư mục client Thiên Long Mạn Đà chứa Bin, Data và Patch";
                // The dialog starts at the current client folder, or at the launcher's folder when
                // none is set.
                dialog.SelectedPath = root ?? AppDomain.CurrentDomain.BaseDirectory;
                dialog.ShowNewFolderButton = false;
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return false;
                // SetRoot errors are shown in the status line and false is returned, so callers
                // skip the follow-up Check.
                try { SetRoot(dialog.SelectedPath); return true; } catch (Exception ex) { ShowError(ex); return false; }
            }
        }
        /// <summary>
        /// Each operation gets a new token source. Play, Folder and Repair are disabled, and the
        /// check button becomes a cancel button.
        /// </summary>
        void StartOperation() {
            busy = true;
            canCancel = true;
            operation = new CancellationTokenSource();
            Find<Button>("PlayButton").IsEnabled = false;
            Find<Button>("FolderButton").IsEnabled = false;
            Find<Button>("RepairButton").IsEnabled = false;
            ContentOf("CheckButton", "Hủy tải");
            Find<Button>("CheckButton").IsEnabled = true;
        }
        /// <summary>
        /// Disposes and clears the token source. Then it either finishes a deferred close or
        /// recomputes the buttons from the current state.
        /// </summary>
        void EndOperation() {
            busy = false;
            canCancel = false;
            operation.Dispose();
            operation = null;
            Find<Button>("FolderButton").IsEnabled = true;
            Find<Button>("CheckButton").IsEnabled = true;
            ContentOf("CheckButton", "Kiểm tra lại");
            if (closing) Close();
            else RefreshButtons();
        }
        /// <summary>
        /// manifest is cleared up front, so any failure leaves it null and RefreshButtons offers to
        /// reconnect.
        /// </summary>
        async Task Check() {
            if (busy) return;
            StartOperation();
            manifest = null; Text("StatusText", "Đang kiểm tra bản cập nhật…"); Text("ProgressText", "Kết nối update.sylevo.example");
            Find<ProgressBar>("DownloadProgress").IsIndeterminate = true;
            try {
                // If the token was not cancelled, an OperationCanceledException is reported as a
                // timeout instead of a user cancel.
                manifest = await Engine.FetchManifest(operation.Token);
                // RecoverWithLock runs on the thread pool so the UI stays responsive.
                if (engine != null) await Task.Run(delegate { engine.RecoverWithLock(); });
                Text("Announcement", string.IsNullOrWhiteSpace(manifest.marqueeText) ? "Thiên Long Mạn Đà chào đón bạn!" : manifest.marqueeText);
                Text("ServerText", manifest.status == "online" ? "MẠN ĐÀ · SẴN SÀNG" : "MẠN ĐÀ · BẢO TRÌ");
                Find<Ellipse>("ServerDot").Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(manifest.status == "online" ? "#9AC9AB" : "#D6B583"));
            } catch (OperationCanceledException) { Text("StatusText", operation.IsCancellationRequested ? "Đã hủy kiểm tra." : "Kết nối quá lâu. Hãy thử lại."); Text("ProgressText", "Chưa thay đổi tệp game."); }
            catch (Exception ex) { manifest = null; ShowError(ex); }
            finally { Find<ProgressBar>("DownloadProgress").IsIndeterminate = false; EndOperation(); }
        }
        /// <summary>
        /// Has three outcomes: no manifest means a reconnect button, no client means a folder
        /// picker, and otherwise a version comparison.
        /// </summary>
        void RefreshButtons() {
            Find<Button>("RepairButton").IsEnabled = engine != null && manifest != null && manifest.status == "online";
            if (manifest == null) { ContentOf("PlayButton", "THỬ KẾT NỐI LẠI"); Find<Button>("PlayButton").IsEnabled = true; Text("ServerText", "CHƯA KẾT NỐI ĐƯỢC WEB"); return; }
            if (engine == null) { ContentOf("PlayButton", "CHỌN CLIENT GAME"); Find<Button>("PlayButton").IsEnabled = true; Text("StatusText", "Chọn thư mục chứa Bin, Data và Patch."); Text("VersionText", "Web " + manifest.version); Text("ProgressText", "Launcher dùng cùng bộ client hiện tại."); return; }
            try {
                // Example: installed "1.0.0" and manifest "1.0.1" give update true and ahead
                // false. The version text then shows "1.0.0  →  1.0.1" and Play offers the update.
                // "0.0.0" is shown as not yet updated. A string that Version cannot parse throws,
                // and the catch disables Play.
                string installed = engine.InstalledVersion; bool missing = installed == "0.0.0"; bool update = new Version(installed) < new Version(manifest.version); bool ahead = new Version(installed) > new Version(manifest.version);
                Text("VersionText", (missing ? "Chưa cập nhật" : installed) + (update ? "  →  " + manifest.version : ""));
                Text("StatusText", ahead ? "Client mới hơn bản phát hành trên web." : update ? "Có bản cập nhật dành cho client." : "Client đã sẵn sàng vào game.");
                Text("ProgressText", manifest.status != "online" ? "Máy chủ đang bảo trì. Vui lòng quay lại sau." : update ? "Tải bản vá, kiểm tra rồi vào game." : "Hẹn gặp bằng hữu trong giang hồ!");
                ContentOf("PlayButton", manifest.status != "online" ? "ĐANG BẢO TRÌ" : update ? "CẬP NHẬT GAME  ↓" : "VÀO GAME  →");
                // Play is disabled during maintenance and when the client is newer than the web
                // release.
                Find<Button>("PlayButton").IsEnabled = manifest.status == "online" && !ahead;
                Find<ProgressBar>("DownloadProgress").Value = update ? 0 : 100;
            } catch (Exception ex) { Find<Button>("PlayButton").IsEnabled = false; ShowError(ex); }
        }
        /// <summary>
        /// Order of precedence: fetch the manifest if missing, then pick a folder, then update when
        /// the installed version is older, otherwise launch.
        /// </summary>
        async Task MainAction() {
            if (busy) return;
            if (manifest == null) { await Check(); return; }
            if (engine == null) { if (SelectFolder()) await Check(); return; }
            if (new Version(engine.InstalledVersion) < new Version(manifest.version)) { await Update(false); return; }
            // Re-checks before launching so the status and version come from a fresh manifest. It
            // launches only when the installed version string equals the manifest version exactly.
            await Check();
            if (manifest == null || manifest.status != "online" || engine == null || engine.InstalledVersion != manifest.version) return;
            try { engine.LaunchGame(); Text("StatusText", "Đã mở client Thiên Long Mạn Đà."); WindowState = WindowState.Minimized; }
            catch (Exception ex) { ShowError(ex); }
        }
        /// <summary>
        /// Progress&lt;T&gt; runs its callback on the UI thread it was created on, so the handler
        /// can touch controls directly.
        /// </summary>
        async Task Update(bool repair) {
            if (busy || engine == null || manifest == null) return;
            StartOperation();
            string failure = null;
            Progress<UpdateProgress> progress = new Progress<UpdateProgress>(p => {
                // Once the engine reports that cancelling is no longer offered, the cancel button
                // is disabled. The Closing handler then waits instead of cancelling.
                canCancel = p.CanCancel;
                Find<Button>("CheckButton").IsEnabled = p.CanCancel;
                Text("StatusText", p.Text);
                Find<ProgressBar>("DownloadProgress").Value = p.Percent;
                Text("ProgressText", p.CanCancel ? "Có thể hủy tải trước khi cài đặt." : "Đang hoàn tất; vui lòng giữ launcher mở.");
            });
            try { await engine.Update(manifest, repair, progress, operation.Token); }
            catch (OperationCanceledException) { failure = operation.IsCancellationRequested ? "Đã hủy tải. Bạn có thể cập nhật lại." : "Kết nối quá lâu. Hãy thử lại."; }
            catch (Exception ex) {
                failure = Friendly(ex);
                Log(ex);
            }
            finally {
                // EndOperation runs first and may call RefreshButtons. The failure text is written
                // afterwards so it replaces the status RefreshButtons set.
                EndOperation();
                if (failure != null) {
                    Text("StatusText", failure);
                    Text("ProgressText", "Bấm Kiểm tra lại để thử kết nối hoặc cập nhật lại.");
                }
            }
        }
        /// <summary>
        /// Only HTTP and access-denied errors get custom text; every other exception shows its own
        /// message.
        /// </summary>
        static string Friendly(Exception ex) {
            if (ex is System.Net.Http.HttpRequestException) return "Không tải được từ web. Kiểm tra mạng rồi thử lại.";
            if (ex is UnauthorizedAccessException) return "Không ghi được vào client. Hãy đặt game trong thư mục bạn có quyền ghi.";
            return ex.Message;
        }
        void ShowError(Exception ex) {
            Text("StatusText", Friendly(ex));
            Text("ProgressText", "Chi tiết lỗi được lưu trong thư mục nhật ký.");
            Log(ex);
        }
        /// <summary>
        /// Appends a timestamp in sortable "s" format and the full exception text. Every logging
        /// error is swallowed so logging never hides the error being reported.
        /// </summary>
        static void Log(Exception ex) { try { string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyleVo"); Directory.CreateDirectory(folder); File.AppendAllText(Path.Combine(folder, "launcher.log"), DateTime.Now.ToString("s") + " " + ex + Environment.NewLine); } catch { } }
        void SetupPetals() {
            // The fixed seed produces the same petal sequence on each run.
            Random random = new Random(17);
            petalsTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2400) };
            petalsTimer.Tick += delegate {
                // Adds at most one petal per 2.4 s tick and keeps no more than five on screen.
                if (!effects || WindowState == WindowState.Minimized || petals.Children.Count >= 5) return;
                Ellipse leaf = new Ellipse { Width = random.Next(4,7), Height = random.Next(2,4), Fill = new SolidColorBrush(Color.FromArgb(62,220,178,100)), RenderTransform = new RotateTransform(random.Next(-45,45)) };
                double x = random.Next(0,335); Canvas.SetLeft(leaf,x); Canvas.SetTop(leaf,-10); petals.Children.Add(leaf);
                TimeSpan time = TimeSpan.FromSeconds(random.Next(9,13));
                // Each petal falls from -10 to 210 over 9 to 12 seconds, since the upper bound of
                // Next is exclusive. It is removed when the fall ends, which frees a slot under
                // the cap.
                DoubleAnimation fall = new DoubleAnimation(-10,210,time); fall.Completed += delegate { petals.Children.Remove(leaf); };
                leaf.BeginAnimation(Canvas.TopProperty, fall);
                // Horizontal drift to the right runs 15 to 39 px over the same duration.
                leaf.BeginAnimation(Canvas.LeftProperty, new DoubleAnimation(x,x+random.Next(15,40), time));
            };
            petalsTimer.Start();
        }
        /// <summary>
        /// Fills the surface with fixed sample values and lays it out at the 760x470 design size,
        /// independent of the window. It renders at 96 DPI and saves the result as a PNG.
        /// </summary>
        public void RenderPreview(string output) {
            Text("ServerText","MẠN ĐÀ · SẴN SÀNG"); Find<Ellipse>("ServerDot").Fill=new SolidColorBrush(Color.FromRgb(154,201,171));
            Text("VersionText","1.0.1"); Text("StatusText","Client đã sẵn sàng vào game."); Text("ProgressText","Hẹn gặp bằng hữu trong giang hồ!");
            ContentOf("PlayButton","VÀO GAME  →"); Find<Button>("PlayButton").IsEnabled=true; Find<ProgressBar>("DownloadProgress").Value=100;
            surface.Measure(new System.Windows.Size(760,470)); surface.Arrange(new Rect(0,0,760,470)); surface.UpdateLayout();
            RenderTargetBitmap bitmap = new RenderTargetBitmap(760,470,96,96,PixelFormats.Pbgra32);
            bitmap.Render(surface);
            BitmapEncoder encoder=new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); using(var file=File.Create(output)) encoder.Save(file);
        }
        [STAThread] public static int Main(string[] args) {
            try {
                // The preview path returns 0 without showing a window. Any other arguments return
                // exit code 2.
                if (args.Length==2 && args[0]=="--render-preview") { new System.Windows.Application(); new Launcher(true).RenderPreview(args[1]); return 0; }
                if (args.Length!=0) return 2;
                // The Local\ prefix makes the mutex per session. If another instance already owns
                // it, a message is shown and the process exits with 0.
                bool created; using (Mutex mutex=new Mutex(true,@"Local\SyleVoLauncher-1",out created)) {
                    if (!created) { MessageBox.Show("Launcher Thiên Long Mạn Đà đang mở.", "Thiên Long Mạn Đà"); return 0; }
                    System.Windows.Application app=new System.Windows.Application();
                    // Unhandled UI-thread exceptions are logged and shown, then marked handled so
                    // the launcher keeps running.
                    app.DispatcherUnhandledException += delegate(object s, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e){ Log(e.Exception); MessageBox.Show(Friendly(e.Exception), "Thiên Long Mạn Đà"); e.Handled=true; };
                    app.Run(new Launcher()); return 0;
                }
            } catch (Exception ex) { Log(ex); MessageBox.Show(Friendly(ex), "Thiên Long Mạn Đà Launcher"); return 1; }
        }
    }
}
