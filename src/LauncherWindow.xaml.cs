/*
 * Runs the launcher's main window: an animated countdown backdrop, a tray icon, a maximize-size
 * hook, interface scaling, and the update flow, which first replaces the launcher executable and
 * then checks the game files through Downloader. The constructor builds the skin, registers the
 * message hook, creates the tray icon and starts removing leftovers from a previous self-update;
 * Window_Loaded then runs the first check. CheckForUpdates is the single entry point for checks,
 * and _isCheckingForUpdates turns overlapping calls into one later rerun. Self-update attempts are
 * stored through SelfUpdateGuard so a failed swap is not retried on every start. A successful
 * check lets Play start the game directly for the next ten minutes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Net;
using Newtonsoft.Json;
using Drasavex.Classes;
using Drasavex.New_Controls;
using Drasavex.Properties;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using Screen = System.Windows.Forms.Screen;

namespace Drasavex
{
    public partial class LauncherWindow : Window
    {
        // === Visual skin ===
        private static readonly DateTimeOffset LaunchMoment = new DateTimeOffset(2026, 11, 27, 18, 0, 0, TimeSpan.FromHours(-3)); // 18h Brasília em BRT
        /// <summary>
        /// DateTimeOffset.DateTime keeps the clock time at the -3 offset, so the date shown in the
        /// eyebrow text is the same whatever the user's own time zone is.
        /// </summary>
        private static readonly DateTime LaunchDate = LaunchMoment.DateTime;
        /// <summary>
        /// Indexed by Month - 1 because DateTime months run from 1 to 12.
        /// </summary>
        private static readonly string[] Meses = new[] { "JAN", "FEV", "MAR", "ABR", "MAI", "JUN", "JUL", "AGO", "SET", "OUT", "NOV", "DEZ" };
        /// <summary>
        /// Each entry is a pair: index 0 goes to the bold run and index 1 to the rest of the ticker
        /// line. StartTicker cycles through the entries in this order.
        /// </summary>
        private static readonly string[][] TickerPhrases = new[]
        {
            new[] { "Abertura", "27 de novembro" },
            new[] { "Grand Opening", "novo servidor" },
            new[] { "Shine Maker", "a classe que o Essence LATAM nunca teve" }
        };
        /// <summary>
        /// Created only while the launch moment is still ahead, and stopped by UpdateCountdown once
        /// it has passed.
        /// </summary>
        DispatcherTimer _countdownTimer;
        DispatcherTimer _tickerTimer;
        /// <summary>
        /// Position in TickerPhrases. It only advances inside the fade-out completion handler, so
        /// the text never changes while it is visible.
        /// </summary>
        int _tickerIndex;

        public const bool ENABLE_TRAY_MINIMIZE = false;
        public const bool ENABLE_VERSION_CHECK = true;


        /// <summary>
        /// Called once from the constructor, after InitializeComponent, because every step writes
        /// to named controls from the XAML.
        /// </summary>
        void InitAscensionSkin()
        {
             FillDates();
             BuildEmbers();
             BuildGrain();
             BuildEqualizer();
             StartTicker();
        }
        void FillDates()
        {
            AscText.SetText(TxtEyebrowDate, $"{LaunchDate.Day:00} {Meses[LaunchDate.Month - 1]} {LaunchDate.Year} · 18H (GMT-3)");
            // The first update runs immediately so the countdown text is filled before the first
            // timer tick, one second later.
            UpdateCountdown();
            // When the window opens after the launch moment, no timer is created. The single
            // UpdateCountdown call above has already written the final text.
            if (_countdownTimer == null && DateTimeOffset.UtcNow < LaunchMoment)
            {
                _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _countdownTimer.Tick += (s, e) => UpdateCountdown();
                _countdownTimer.Start();
            }
        }
        void UpdateCountdown()
        {
            // Both operands are DateTimeOffset values, so the difference is exact regardless of
            // the local zone. A negative result means the moment has passed.
            var remaining = LaunchMoment - DateTimeOffset.UtcNow;
            AscText.SetText(TxtTag, remaining > TimeSpan.Zero ? "EM BREVE" : "NO AR");
            string value;
            // Example: 2 days, 3 h, 4 min and 5 s remaining gives "FALTAM 2D 03:04:05". Under one
            // day the day part is dropped ("FALTAM 03:04:05"). At zero or below, the timer is
            // stopped so it stops firing every second.
            if (remaining <= TimeSpan.Zero) { value = "SERVIDOR ABERTO"; _countdownTimer?.Stop(); }
            else if (remaining.TotalDays >= 1) value = $"FALTAM {(int)remaining.TotalDays}D {remaining.Hours:00}:{remaining.Minutes:00}:{remaining.Seconds:00}";
            else value = $"FALTAM {remaining.Hours:00}:{remaining.Minutes:00}:{remaining.Seconds:00}";
            AscText.SetText(TxtCountdown, value);
        }
        // Emissor de brasas: subida + deriva + encolhimento, em loop.
        void BuildEmbers()
        {
            // Clearing first keeps repeated calls from stacking a second set of 26 particles on
            // the canvas.
            Embers.Children.Clear();
            string[] colors = { "#0BF2E0", "#02B693", "#F1CC33", "#FFD78D" };
            for (int i = 0; i < 26; i++)
            {
                // The colors cycle every four particles, so particle i takes colors[i % 4].
                var c = (Color)ColorConverter.ConvertFromString(colors[i % 4]);
                // A center of (1.5, 1.5) is the middle of the 3x3 ellipse, so the shrink animation
                // contracts the dot around its own center.
                var scale = new ScaleTransform(1, 1, 1.5, 1.5);
                var translate = new TranslateTransform();
                var group = new TransformGroup();
                group.Children.Add(scale);
                group.Children.Add(translate);
                var e = new Ellipse
                {
                    Width = 3,
                    Height = 3,
                    Fill = new SolidColorBrush(c),
                    Opacity = 0,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = c,
                        BlurRadius = 7,
                        ShadowDepth = 0,
                        Opacity = 1
                    },
                    RenderTransform = group
                };
                // Multiplication and modulo run before the addition, so the left edge is 520 plus
                // (i*73 mod 680). Example: i = 10 gives 730 mod 680 = 50, so x = 570. The stride
                // of 73 scatters neighbouring particles across a 680-pixel band.
                Canvas.SetLeft(e, 520 + i * 73 % 680);
                // Start heights step down 8 pixels at a time in a cycle of five. Example: i = 3
                // gives 420 - 24 = 396.
                Canvas.SetTop(e, 420 - i % 5 * 8);
                Embers.Children.Add(e);
                // Durations range from 7 to 12 seconds, so the particles drift out of phase with
                // each other.
                var duration = TimeSpan.FromSeconds(7 + i % 6);
                // A negative BeginTime starts the animation already part-way through its cycle.
                // Example: i = 10 gives 17 mod 12 = 5, so the particle appears 5 s into its rise
                // instead of all particles starting at the bottom together.
                var begin = TimeSpan.FromSeconds(-(i * 1.7 % 12));
                // The horizontal drift ranges from -42 to +42 pixels in steps of 14. Example: i %
                // 7 = 3 gives no drift.
                double drift = (i % 7 - 3) * 14;
                // All four animations share the same duration and begin offset, so rise, sway,
                // shrink and fade stay in step within each particle.
                var rise = new DoubleAnimation(0, -420, duration) { BeginTime = begin, RepeatBehavior = RepeatBehavior.Forever };
                var sway = new DoubleAnimation(0, drift, duration) { BeginTime = begin, RepeatBehavior = RepeatBehavior.Forever };
                var shrink = new DoubleAnimation(1, 0.4, duration) { BeginTime = begin, RepeatBehavior = RepeatBehavior.Forever };
                var fade = new DoubleAnimationUsingKeyFrames { Duration = duration, BeginTime = begin, RepeatBehavior = RepeatBehavior.Forever };
                // The dot fades in quickly to 0.9 by 12% of the cycle, dims to 0.5 by 70%, and is
                // invisible again at the end. This hides the jump when the repeating rise snaps
                // back to its start.
                fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
                fade.KeyFrames.Add(new LinearDoubleKeyFrame(0.9, KeyTime.FromPercent(0.12)));
                fade.KeyFrames.Add(new LinearDoubleKeyFrame(0.5, KeyTime.FromPercent(0.7)));
                fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
                translate.BeginAnimation(TranslateTransform.YProperty, rise);
                translate.BeginAnimation(TranslateTransform.XProperty, sway);
                // The same animation instance drives both axes so the dot shrinks uniformly.
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, shrink);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, shrink);
                e.BeginAnimation(OpacityProperty, fade);
            }
        }
        void BuildGrain()
        {
            // The buffer holds four bytes per pixel in Bgra32 order (blue, green, red, alpha) for
            // a 160x160 tile.
            byte[] pixels = new byte[160 * 160 * 4];
            // A fixed seed makes the noise pattern identical on every run.
            var r = new System.Random(1337);
            // The same random value goes into blue, green and red, which gives grey noise. Alpha
            // is always 255, so any transparency comes from the Grain element itself.
            for (int i = 0; i < 160 * 160; i++) { byte v = (byte)r.Next(256); pixels[i * 4] = v; pixels[i * 4 + 1] = v; pixels[i * 4 + 2] = v; pixels[i * 4 + 3] = 255; }
            // The stride is the byte length of one row: 160 pixels times 4 bytes.
            var bmp = BitmapSource.Create(160, 160, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, 160 * 4);
            // The bitmap and the brush are frozen because they never change after this point,
            // which makes them read-only.
            bmp.Freeze();
            // An absolute 160x160 viewport with Tile mode repeats the tile at its native size
            // instead of stretching one copy over the element.
            var brush = new ImageBrush(bmp) { TileMode = TileMode.Tile, Viewport = new System.Windows.Rect(0, 0, 160, 160), ViewportUnits = BrushMappingMode.Absolute, Stretch = Stretch.None };
            brush.Freeze();
            Grain.Fill = brush;
        }
        void BuildEqualizer()
        {
            // Clearing first keeps repeated calls from adding a second set of bars.
            Equalizer.Children.Clear();
            string[] colors = { "#0BF2E0", "#02B693", "#0BF2E0", "#F1CC33", "#0BF2E0" };
            for (int i = 0; i < colors.Length; i++)
            {
                // Bars start at 35% height, which is the low end of the animation range.
                var scale = new ScaleTransform(1, .35);
                // With the render origin at (0.5, 1) the bar scales from its bottom edge, so it
                // grows upward. Every bar except the first gets a 3-pixel left gap.
                var bar = new Rectangle { Width = 3, Height = 16, Margin = new Thickness(i == 0 ? 0 : 3, 0, 0, 0), Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[i])), RenderTransformOrigin = new System.Windows.Point(.5, 1), RenderTransform = scale };
                Equalizer.Children.Add(bar);
                // Each bar starts 0.17 s further into the cycle, which gives a running wave across
                // the five bars. AutoReverse brings it back down over another 0.5 s.
                var animation = new DoubleAnimation(.35, 1, TimeSpan.FromSeconds(.5)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromSeconds(-i * .17), EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
            }
        }
        /// <summary>
        /// Shows the first phrase at once, then rotates every five seconds with a 250 ms fade-out,
        /// a text swap and a 250 ms fade-in.
        /// </summary>
        void StartTicker()
        {
            ShowTicker(0);
            _tickerTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _tickerTimer.Tick += (s, e) =>
            {
                var fadeOut = new DoubleAnimation(0, TimeSpan.FromMilliseconds(250));
                fadeOut.Completed += (s2, e2) =>
                {
                    // The modulo wraps the index back to the start. With three phrases the order
                    // is 0, 1, 2, 0, and so on.
                    _tickerIndex = (_tickerIndex + 1) % TickerPhrases.Length;
                    ShowTicker(_tickerIndex);
                    // A new BeginAnimation on the same property replaces the fade-out, which has
                    // just finished, and brings the panel back to full opacity.
                    TickerPanel.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(250)));
                };
                // The phrase is swapped only in the Completed handler above, so the change happens
                // while the panel is fully transparent.
                TickerPanel.BeginAnimation(OpacityProperty, fadeOut);
            };
            _tickerTimer.Start();
        }
        void ShowTicker(int i)
        {
            AscText.SetText(TickerBold, TickerPhrases[i][0]);
            AscText.SetText(TickerRest, TickerPhrases[i][1]);
        }
        /// <summary>
        /// Goes through CheckForUpdates, so a click during a running check becomes a rerun request
        /// instead of a second concurrent check.
        /// </summary>
        void BtnCheckUpdates_Click(object sender, RoutedEventArgs e) => CheckForUpdates();
        #region P/Invoke declarations and structures

        // --- Added for Taskbar Restore Fix ---

        // Imports for getting screen work area information
        [DllImport("User32", EntryPoint = "MonitorFromWindow")]
        internal static extern IntPtr MonitorFromWindow(IntPtr handle, int flags);

        /// <summary>
        /// MONITORINFO is a class, so it is passed by reference and the native call fills its
        /// fields in place.
        /// </summary>
        [DllImport("user32", EntryPoint = "GetMonitorInfo")]
        internal static extern bool GetMonitorInfo(IntPtr hMonitor, MONITORINFO lpmi);

        // WindowProc hook procedure to handle window messages, specifically WM_GETMINMAXINFO
        private static IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Only WM_GETMINMAXINFO is handled. Every other message is left unhandled and
            // continues to normal WPF processing.
            switch (msg)
            {
                // WM_GETMINMAXINFO is sent when Windows needs info about the window's size and position.
                case 0x0024: /* WM_GETMINMAXINFO */
                    WmGetMinMaxInfo(hwnd, lParam);
                    // Marks the message as consumed so the values written by WmGetMinMaxInfo are
                    // the ones Windows uses.
                    handled = true;
                    break;
            }

            return IntPtr.Zero;
        }

        // Handles the WM_GETMINMAXINFO message to tell Windows the correct maximized size and position
        private static void WmGetMinMaxInfo(IntPtr hwnd, IntPtr lParam)
        {
            // Cast the lParam to a MINMAXINFO structure
            MINMAXINFO mmi = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO))!;

            // Get the monitor that the window is currently on
            int MONITOR_DEFAULTTONEAREST = 0x00000002;
            // MONITOR_DEFAULTTONEAREST always yields a monitor, even when the window sits
            // off-screen. The zero check below guards the case where the call still fails, in
            // which case the structure goes back unchanged.
            IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            if (monitor != IntPtr.Zero)
            {
                // Get the monitor's information
                MONITORINFO monitorInfo = new MONITORINFO();
                // GetMonitorInfo reads cbSize to know the structure size, which is why MONITORINFO
                // sets it in its field initializer.
                GetMonitorInfo(monitor, monitorInfo);
                RECT rcWorkArea = monitorInfo.rcWork;
                RECT rcMonitorArea = monitorInfo.rcMonitor;

                // Set the maximized position and size based on the monitor's working area.
                // The working area excludes system elements like the taskbar.
                mmi.ptMaxPosition.x = Math.Abs(rcWorkArea.left - rcMonitorArea.left);
                // The maximized position is relative to the monitor's own origin. Example: a
                // 48-pixel taskbar on the left gives a work-area left of 48 and a monitor left of
                // 0, so the window is maximized starting at x = 48.
                mmi.ptMaxPosition.y = Math.Abs(rcWorkArea.top - rcMonitorArea.top);
                // The maximized size is the work area, which excludes the taskbar, so a maximized
                // borderless window does not cover it.
                mmi.ptMaxSize.x = Math.Abs(rcWorkArea.right - rcWorkArea.left);
                mmi.ptMaxSize.y = Math.Abs(rcWorkArea.bottom - rcWorkArea.top);
            }

            // Marshal the modified structure back to unmanaged memory
            Marshal.StructureToPtr(mmi, lParam, true);
        }

        // Structures for getting screen/monitor information
        public struct POINT
        {
            /// <summary>
            /// Laid out as two consecutive ints, which matches the native POINT that MINMAXINFO
            /// embeds five times.
            /// </summary>
            public int x;
            public int y;

            public POINT(int x, int y)
            {
                this.x = x;
                this.y = y;
            }
        }

        /// <summary>
        /// Sequential layout keeps the fields in declaration order, which PtrToStructure and
        /// StructureToPtr need in order to match the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MINMAXINFO
        {
            public POINT ptReserved;
            /// <summary>
            /// ptMaxSize and ptMaxPosition are the only members WmGetMinMaxInfo writes. The others
            /// pass through unchanged.
            /// </summary>
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public class MONITORINFO
        {
            /// <summary>
            /// Initialized to the marshaled size of this class, not the managed size, because that
            /// is what GetMonitorInfo checks.
            /// </summary>
            public int cbSize = Marshal.SizeOf(typeof(MONITORINFO));
            /// <summary>
            /// Monitor bounds in device pixels. rcWork below is the same monitor minus taskbars and
            /// docked bars.
            /// </summary>
            public RECT rcMonitor;
            public RECT rcWork;
            public int dwFlags = 0;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 0)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;

            /// <summary>
            /// Never assigned, so it is the all-zero RECT. ToString compares against it.
            /// </summary>
            public static readonly RECT Empty;

            public int Width
            {
                // Width is always non-negative because of Math.Abs. Height below is not, and goes
                // negative when bottom is above top.
                get { return Math.Abs(right - left); }
            }

            public int Height
            {
                get { return bottom - top; }
            }

            public RECT(int left, int top, int right, int bottom)
            {
                this.left = left;
                this.top = top;
                this.right = right;
                this.bottom = bottom;
            }

            public RECT(RECT rcSrc)
            {
                this.left = rcSrc.left;
                this.top = rcSrc.top;
                this.right = rcSrc.right;
                this.bottom = rcSrc.bottom;
            }

            /// <summary>
            /// A rect whose right edge is not past its left edge, or whose bottom is not below its
            /// top, counts as empty, including inverted rects.
            /// </summary>
            public bool IsEmpty
            {
                get
                {
                    return left >= right || top >= bottom;
                }
            }
            public override string ToString()
            {
                // Uses the == operator below, which compares all four fields.
                if (this == Empty)
                {
                    return "RECT {Empty}";
                }
                return "RECT { left : " + left + " / top : " + top + " / right : " + right + " / bottom : " + bottom + " }";
            }

            public override bool Equals(object? obj)
            {
                // Anything that is not a boxed RECT, including null, is unequal.
                if (!(obj is RECT))
                {
                    return false;
                }
                return this == (RECT)obj;
            }
            public override int GetHashCode()
            {
                // Equal rects always give equal sums, which is all that hashing requires.
                // Different rects can also collide.
                return left.GetHashCode() + top.GetHashCode() + right.GetHashCode() + bottom.GetHashCode();
            }
            public static bool operator ==(RECT rect1, RECT rect2)
            {
                return (rect1.left == rect2.left && rect1.top == rect2.top && rect1.right == rect2.right && rect1.bottom == rect2.bottom);
            }

            public static bool operator !=(RECT rect1, RECT rect2)
            {
                return !(rect1 == rect2);
            }

        }
        #endregion

        private void OnApplicationExit(object sender, ExitEventArgs e)
        {
        }

        /// <summary>
        /// Created in InitializeNotifyIcon and disposed and set to null in CleanupResources, so a
        /// second cleanup pass skips it.
        /// </summary>
        private NotifyIcon? _notifyIcon;
        /// <summary>
        /// Kept as a field because the menu needs its own Dispose call. The icon does not dispose
        /// the menu for it.
        /// </summary>
        private ContextMenuStrip? _contextMenu; // Store reference for disposal
        private bool _isExplicitClose = false;
        /// <summary>
        /// Cancelled first and disposed last in CleanupResources. After cleanup it is null, which
        /// the null-conditional Cancel call tolerates.
        /// </summary>
        private CancellationTokenSource _mainCts = new CancellationTokenSource();

        public LauncherWindow()
        {
            // InitializeComponent must run first: every later step uses controls named in the
            // XAML.
            InitializeComponent();
            // Dev-only controls are removed before anything else can select or focus them.
            RemoveDevOnlyUi();
            // Passing recenter: false is needed because the window has no handle or size yet.
            // CurrentWorkArea falls back to the primary monitor here.
            ApplyUiScale(Settings.Default.UiScale, recenter: false); // centering happens once the window is loaded

            // Forçar prioridade dos links de produção: o perfil do usuário (%AppData%) tinha URLs de teste salvas.
            foreach (var key in new[] { "DiscordUrl", "DownloadsUrl", "ForumUrl" })
            {
                // DefaultValue is the value compiled into the settings schema. Writing it back
                // overrides any URL saved in the user's profile for these three keys. This is not
                // saved here; the next Settings.Default.Save writes the defaults into the profile.
                var def = Settings.Default.Properties[key]?.DefaultValue as string;
                // Keys with no string default are left as they are.
                if (def != null) Settings.Default[key] = def;
            }

            Application.Current.Exit += OnApplicationExit;

            // Initialize "Selected" state for the main server
            app_selected.Text = "Selected: Ascension";

            // Set the main server as the default selected server option
            Play_Main.IsSelected = true;

            // Visual Ascension
            InitAscensionSkin();

            // ---- Inicialização para correção do Taskbar Item Fantasma ----
            // Registra o hook de mensagens na janela assim que a fonte da janela estiver disponível
            this.SourceInitialized += (s, e) =>
            {
                // The HWND only exists once SourceInitialized fires, which is why the hook is
                // registered here and not directly in the constructor.
                HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(new HwndSourceHook(WindowProc));
            };
            // ------------------------------------------------------------

            InitializeNotifyIcon();

            // Limpa artefatos da auto-atualização (.old do launcher e helper órfãos)
            CleanupAfterSelfUpdate();
        }

        private void InitializeNotifyIcon()
        {
            // The tray icon is extracted from the running executable, so it always matches the
            // launcher's own icon. It is visible as soon as the window is constructed.
            _notifyIcon = new NotifyIcon
            {
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule!.FileName),
                Visible = true,
                Text = "Drasavex Launcher"
            };

            _notifyIcon.DoubleClick += (s, e) => ShowWindow();
            // Only left clicks restore the window. Right clicks are left to the context menu
            // below.
            _notifyIcon.MouseClick += (s, e) =>
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                    ShowWindow();
            };

            _contextMenu = new ContextMenuStrip(); // Store the created menu
            _contextMenu.Items.Add("Open", null, (s, e) => ShowWindow());
            // Close in the tray menu goes through the full exit path, which disposes the icon
            // before the window closes.
            _contextMenu.Items.Add("Close", null, (s, e) => ExitApplication());
            _notifyIcon.ContextMenuStrip = _contextMenu;
        }

        // --- Added for Taskbar Restore Fix ---
        public void BringToFront()
        {
            // Public entry so other code can raise the window; it uses the same restore sequence
            // as the tray icon.
            ShowWindow(); // Reutiliza a lógica existente de restauração/ativação
        }
        // -------------------------------------

        private void ShowWindow()
        {
            // Garante que a janela esteja visível sobre outros aplicativos
            System.Diagnostics.Debug.WriteLine("ShowWindow called");
            // Show comes before the state change so that a window hidden to the tray becomes
            // visible before it is restored.
            this.Show();
            System.Diagnostics.Debug.WriteLine("Window Show() completed");

            // Restaura se estiver minimizada
            this.WindowState = WindowState.Normal;
            System.Diagnostics.Debug.WriteLine("WindowState set to Normal");

            // Traz para frente e ativa
            this.Activate();
            System.Diagnostics.Debug.WriteLine("Window Activate() completed");

            // Lógica reforçada para trazer para frente (funciona na maioria das vezes)
            this.Topmost = true;
            // Switching Topmost on and then off pushes the window above other applications without
            // leaving it pinned on top.
            System.Diagnostics.Debug.WriteLine("Topmost set to true");
            this.Topmost = false;
            System.Diagnostics.Debug.WriteLine("Topmost set to false");
        }

        private async void ExitApplication()
        {
            // Set before Close, so code that checks it during closing can tell a deliberate exit
            // from other close paths.
            _isExplicitClose = true;
            // Cleanup runs here, and again from OnClosing when Close is called below. The second
            // pass finds the icon, menu and token source already null and skips them.
            CleanupResources();

            // Settings are saved after cleanup. A save failure is swallowed so the window still
            // closes.
            try
            {
                // Salva configurações se necessário
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                if (debug)
                {
                    // Ignora erros durante o fechamento
                    Console.WriteLine("[DEBUG] Error during final notification: " + ex.Message);
                }
            }

            // This Close call triggers OnClosing, which finishes the shutdown.
            this.Close();
        }

        /// <summary>
        /// Releases what the window owns in a fixed order: cancel pending async work, detach the
        /// application exit handler, remove the tray icon, dispose the menu, then dispose the token
        /// source.
        /// </summary>
        private void CleanupResources()
        {
            // Primeiro, cancele qualquer operação assíncrona
            _mainCts?.Cancel();

            // Remove event handlers
            Application.Current.Exit -= OnApplicationExit;

            // Libera explicitamente o NotifyIcon
            if (_notifyIcon != null)
            {
                // Hiding the icon before Dispose clears it from the notification area right away.
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                _notifyIcon = null;
            }

            // Dispose the context menu
            if (_contextMenu != null)
            {
                _contextMenu.Dispose();
                _contextMenu = null;
            }

            // Libera o CancellationTokenSource por último
            if (_mainCts != null)
            {
                try
                {
                    _mainCts.Dispose();
                }
                catch
                {
                    // Ignora erros ao dispose
                }
                // Setting the field to null lets later cleanup passes and the null-conditional
                // Cancel above skip the disposed source.
                _mainCts = null;
            }
        }

        private async void ExitApplicationBtn()
        {
            // Chama o método original de fechamento
            ExitApplication();
        }



        protected override void OnClosing(CancelEventArgs e)
        {
            // Runs on every close path, including the title-bar button and the system menu, so the
            // tray icon never outlives the window.
            CleanupResources();

            base.OnClosing(e);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs the first check once the window is loaded, so the status controls it writes
            // already exist.
            CheckForUpdates();
        }

        /// <summary>
        /// Checks the server's version manifest and, if the launcher itself is outdated,
        /// downloads the new executable, swaps it in, and relaunches. Returns true when a
        /// swap was performed (the caller should then skip the game file check).
        /// </summary>
        public async Task<bool> CheckAndUpdateSelfAsync()
        {
            // The version shown is the running assembly's, so after a successful swap the
            // relaunched process shows the new number.
            app_version.Text = "Version: Drasavex Updater " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string versionText = "Version: Drasavex Updater " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

            string latestVersion;
            try
            {
                using var client = new WebClient();
                // The manifest URL comes from settings. The JSON must carry a "version" member; if
                // it is missing or empty, the method returns false and the game check continues.
                var json = await client.DownloadStringTaskAsync(Settings.Default.LauncherVer);
                dynamic data = JsonConvert.DeserializeObject(json)!;
                latestVersion = data.version;
                if (string.IsNullOrEmpty(latestVersion)) return false;
            }
            catch (Exception)
            {
                // Network and parse errors take the same path as "no update", so an offline
                // launcher can still check and start the game.
                return false; // Version manifest unreachable: don't block the game update flow
            }

            string downloadUrl = Settings.Default.LauncherNew;
            string currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // Earlier attempts are read back from disk. They can come from a previous process that
            // swapped the exe and relaunched.
            var state = SelfUpdateGuard.Load();
            // When the stored target has been reached by the running version, the record has
            // served its purpose. It is cleared and a fresh state replaces it before the decision
            // below.
            if (state.Target.Length > 0 && state.ReachedBy(currentVersion))
            {
                if (state.Applied > 0)
                    LogInfo("Launcher self-update to " + state.Target + ": in place");
                SelfUpdateGuard.Clear(); // the swap (or fix) did its job
                state = new SelfUpdateState();
            }
            // Decide weighs the running version, the manifest version, the stored attempts and the
            // current UTC time. The three cases listed below stop here; any other decision
            // continues to the download.
            switch (state.Decide(currentVersion, latestVersion, DateTime.UtcNow))
            {
                case SelfUpdateDecision.UpToDate:
                    return false;

                case SelfUpdateDecision.SkipAfterFailures:
                    // After repeated failures the launcher keeps running its current version and
                    // tells the user to download it manually.
                    app_version.Text = versionText + " (update to " + latestVersion + " failed: download the launcher again from the site)";
                    return false;

                case SelfUpdateDecision.BlockedAppliedButStillOld:
                    app_version.Text = versionText + " (update to " + latestVersion + " did not take effect: download the launcher again from the site)";
                    // _updateBlockedShown is static, so the stop message appears once per process
                    // even though CheckForUpdates runs many times.
                    if (!_updateBlockedShown)
                    {
                        _updateBlockedShown = true;
                        LogInfo($"Launcher self-update to {latestVersion}: applied {state.Applied} time(s) but " +
                            $"{currentVersion} is still running ({Process.GetCurrentProcess().MainModule!.FileName}); not updating again");
                        // Texto bilíngue com a mesma voz informativa do resto do launcher
                        App.ShowStopMessage(PlayerText.UpdateDidNotApply(PlayerText.Lang(), currentVersion, latestVersion));
                    }
                    return false;
            }

            string exeDir = AppDomain.CurrentDomain.BaseDirectory;

            // Ensure the folder is writable before downloading (Program Files is read-only)
            string tempFile = Path.Combine(exeDir, "Drasavex_new.exe");
            // Checked before downloading so an unwritable install folder is recorded as a failure
            // without a wasted download.
            if (!CanWriteTo(exeDir, out var writeError))
            {
                LogInfo("Launcher self-update to " + latestVersion + ": the launcher folder is not writable (" + writeError + ")");
                // Failures count toward the SkipAfterFailures decision on later runs.
                SelfUpdateGuard.RecordFailure(latestVersion);
                app_version.Text = versionText + " (update to " + latestVersion + " needs a writable folder: move the game out of Program Files)";
                return false;
            }

            app_version.Text = versionText + " Last version: " + latestVersion + "... Downloading...";

            try
            {
                using (var client = new WebClient())
                {
                    // The no-cache header asks caches along the way for a fresh copy, so a stale
                    // executable is not served after the manifest has moved on.
                    client.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                    await client.DownloadFileTaskAsync(downloadUrl, tempFile);
                }

                // Sanity check: the downloaded file must be a PE whose version matches the manifest
                var downloadedVersion = System.Reflection.AssemblyName.GetAssemblyName(tempFile).Version!.ToString();
                // GetAssemblyName throws for a file that is not a managed assembly, and the
                // mismatch check throws for a different version. Either way the catch below
                // records a failure and deletes the download.
                if (!SelfUpdateState.SameVersion(downloadedVersion, latestVersion))
                    throw new InvalidDataException("downloaded launcher is " + downloadedVersion + ", expected " + latestVersion);
            }
            catch (Exception ex)
            {
                LogError("Launcher self-update to " + latestVersion + ": download failed", ex);
                SelfUpdateGuard.RecordFailure(latestVersion);
                // The partial or wrong file is removed so it cannot be mistaken for a good
                // download later.
                try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
                app_version.Text = versionText;
                // Segue com o launcher atual
                return false;
            }

            // The path of the running executable is both the move source for the backup and the
            // target for the new file.
            string exePath = Process.GetCurrentProcess().MainModule!.FileName;
            string backupPath = exePath + ".old";

            try
            {
                // Backup do executável atual; o .old só é apagado no boot seguinte,
                // quando já não estamos rodando a imagem antiga
                if (File.Exists(backupPath))
                {
                    // If an old backup cannot be deleted, a tick-stamped name is used instead, so
                    // the move below does not collide. CleanupAfterSelfUpdate's "*.old" pattern
                    // also matches these names.
                    try { File.SetAttributes(backupPath, FileAttributes.Normal); File.Delete(backupPath); }
                    catch { backupPath = exePath + "." + DateTime.Now.Ticks + ".old"; }
                }
                // The running executable is moved aside rather than overwritten. This frees its
                // path for the new file while the backup stays available for a rollback.
                File.Move(exePath, backupPath);

                try
                {
                    File.Move(tempFile, exePath);
                }
                catch
                {
                    // O novo launcher não entrou: restaura o antigo para não quebrar a instalação
                    File.Move(backupPath, exePath);
                    // After the rollback, rethrowing sends control to the outer catch, which
                    // records the failure like any other swap error.
                    throw;
                }
            }
            catch (Exception ex)
            {
                LogError("Launcher self-update to " + latestVersion + ": could not replace " + exePath, ex);
                SelfUpdateGuard.RecordFailure(latestVersion);
                try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
                app_version.Text = versionText;
                return false; // Segue com o launcher atual
            }

            // Anotado antes do relançamento: se a nova imagem cair no boot, a próxima execução
            // já sabe quantas vezes essa imagem tentou (ver SelfUpdateState)
            var previous = SelfUpdateState.Parse(state.Format());
            // Parse(Format()) makes an independent copy of the state before RecordApplied changes
            // it. If the relaunch fails, that copy is written back so the attempt is not counted
            // as applied.
            state.RecordApplied(latestVersion, DateTime.UtcNow);
            // Saved before the new process starts, so the new image can read how many times this
            // target has been applied.
            SelfUpdateGuard.Save(state);
            LogInfo($"Launcher self-update to {latestVersion}: swapped in ({state.Applied}), starting it");

            // Relança a partir do caminho original (sempre o mais recente após o swap)
            try
            {
                // Released first so the new process does not find this one still holding the
                // single-instance lock and stop.
                App.ReleaseSingleInstance(); // a nova instância não pode esbarrar no instance check desta
                // The new file now sits at the original path. The "--updated" argument is passed
                // to the new process.
                Process.Start(new ProcessStartInfo { FileName = exePath, Arguments = "--updated", WorkingDirectory = Path.GetDirectoryName(exePath), UseShellExecute = false });
            }
            catch (Exception ex)
            {
                LogError($"Launcher self-update to {latestVersion}: the new launcher did not start", ex);
                // The pre-swap state is restored, then a failure is recorded on top of it.
                SelfUpdateGuard.Save(previous);
                SelfUpdateGuard.RecordFailure(latestVersion);
                // Volta a colocar o antigo no lugar
                try { File.Delete(exePath); File.Move(backupPath, exePath); }
                catch (Exception ex2) { LogError("Launcher self-update: restoring the previous launcher failed", ex2); }
                // Taken back because this process keeps running as the active launcher.
                App.ReacquireSingleInstance();

                app_version.Text = versionText;
                return false;
            }
            // Shutdown only requests exit. The true result tells CheckForUpdates to exit at once,
            // before it checks any game files.
            Application.Current.Shutdown();
            return true;
        }

        // --- Cleanup pós auto-atualização ---
        // Remove os restos da auto-atualização (.old, helper e marcadores antigos) assim que
        // estiverem desbloqueados, tentando uma vez por segundo por até 15 tentativas.
        private static void CleanupAfterSelfUpdate()
        {
            // Runs on a thread-pool task so the retries and one-second delays never block the UI
            // thread. The task is fire-and-forget.
            _ = Task.Run(async () =>
            {
                string exePath = Process.GetCurrentProcess().MainModule!.FileName;
                string exeDir = Path.GetDirectoryName(exePath)!;

                // Up to 15 passes one second apart. Files still held by the exiting old process
                // are retried until they are released or the passes run out.
                for (int attempt = 0; attempt < 15; attempt++)
                {
                    bool locked = false;
                    try
                    {
                        // The pattern is the executable's own file name followed by anything and
                        // ".old". It matches the plain backup and the tick-stamped ones the swap
                        // creates.
                        var targets = new List<string>(Directory.GetFiles(exeDir, Path.GetFileName(exePath) + "*.old"))
                        {
                            Path.Combine(exeDir, "DrasavexUpdaterHelper.exe"),
                            Path.Combine(exeDir, "DrasavexUpdaterHelper.exe.download")
                        };
                        // Orphan of the old helper: only once the state lives in local app data,
                        // since otherwise it is SelfUpdateGuard's fallback state file.
                        if (SelfUpdateGuard.AppDataPath is string appDataPath && File.Exists(appDataPath))
                            targets.Add(Path.Combine(exeDir, "launcher_selfupdate.txt"));
                        // Sobra de download antigo: só é removida na primeira passada
                        if (attempt == 0)
                            targets.Add(Path.Combine(exeDir, "Drasavex_new.exe"));

                        // Missing files are skipped, so a pass where every file is already gone
                        // ends the loop without setting locked.
                        foreach (string file in targets)
                        {
                            if (!File.Exists(file)) continue;
                            try
                            {
                                // Clears attributes such as read-only that would make File.Delete
                                // fail.
                                File.SetAttributes(file, FileAttributes.Normal);
                                File.Delete(file);
                            }
                            catch { locked = true; }
                        }
                    }
                    catch { }

                    // Stops as soon as a pass has no failed deletion. An error listing the folder
                    // also ends up here with locked still false, so it stops too.
                    if (!locked) return;
                    await Task.Delay(1000);
                }
            });
        }

        /// <summary>
        /// Probes write, rename and delete, the three operations the exe swap needs. A folder that
        /// only allows some of them fails the probe.
        /// </summary>
        private static bool CanWriteTo(string dir, out string? error)
        {
            error = null;
            string probe = Path.Combine(dir, "launcher_write_test.tmp");
            try
            {
                File.WriteAllText(probe, "x");
                File.Move(probe, probe + "2");
                File.Delete(probe + "2");
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                // Either probe name may remain depending on which step failed, so both are
                // removed; failures here are ignored.
                try { if (File.Exists(probe)) File.Delete(probe); } catch { }
                try { if (File.Exists(probe + "2")) File.Delete(probe + "2"); } catch { }
                return false;
            }
        }

        // Persists the self-update attempts, preferring the user's local app data
        // and falling back to the launcher folder.
        private static class SelfUpdateGuard
        {
            /// <summary>
            /// File name inside the local app data folder. The fallback file in the launcher folder
            /// uses a different name, launcher_selfupdate.txt.
            /// </summary>
            private const string FileName = "selfupdate.txt";

            public static string? AppDataPath
            {
                get
                {
                    try
                    {
                        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                        // Null means no local app data path is available. Load, Save and Clear
                        // then use only the launcher folder.
                        return string.IsNullOrEmpty(localAppData) ? null : Path.Combine(localAppData, "Drasavex Launcher", FileName);
                    }
                    catch
                    {
                        return null;
                    }
                }
            }

            private static string ExeDirPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher_selfupdate.txt");

            /// <summary>
            /// Reads the app data file first and the launcher folder second. An unreadable file
            /// falls through to the next one, and when neither exists a fresh state is returned.
            /// </summary>
            public static SelfUpdateState Load()
            {
                foreach (string? path in new[] { AppDataPath, ExeDirPath })
                {
                    try
                    {
                        // The first existing file wins, so a stale fallback copy is ignored while
                        // the app data copy exists.
                        if (path != null && File.Exists(path))
                            return SelfUpdateState.Parse(File.ReadAllText(path));
                    }
                    catch { }
                }
                return new SelfUpdateState();
            }

            public static void Save(SelfUpdateState state)
            {
                string text = state.Format();
                try
                {
                    string? appDataPath = AppDataPath;
                    if (appDataPath != null)
                    {
                        // Creates the launcher's folder under local app data on first use.
                        Directory.CreateDirectory(Path.GetDirectoryName(appDataPath)!);
                        File.WriteAllText(appDataPath, text);
                        // After a successful app data write, the fallback copy is removed so the
                        // two locations never hold different records.
                        try { if (File.Exists(ExeDirPath)) File.Delete(ExeDirPath); } catch { }
                        return;
                    }
                }
                catch { }

                // Reached only when the app data write failed or no app data path exists. A
                // failure here is ignored too, and the attempt is then not persisted.
                try { File.WriteAllText(ExeDirPath, text); } catch { }
            }

            public static void Clear()
            {
                // Removes both copies, so a later Load returns a fresh state.
                foreach (string? path in new[] { AppDataPath, ExeDirPath })
                {
                    try
                    {
                        if (path != null && File.Exists(path))
                            File.Delete(path);
                    }
                    catch { }
                }
            }

            /// <summary>
            /// Read-modify-write against disk, so failures recorded by earlier processes are
            /// counted too.
            /// </summary>
            public static void RecordFailure(string target)
            {
                var state = Load();
                int failures = state.RecordFailure(target, DateTime.UtcNow);
                Save(state);
                // Example: the second failure for the same target logs a pause of RetryAfter
                // hours. The pause itself is enforced by Decide on later runs.
                if (failures >= 2)
                    LogInfo($"Launcher self-update to {target} failed {failures} times: not retrying for {SelfUpdateState.RetryAfter.TotalHours:0} h");
            }
        }

        #region Window Controls

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down. This handler only runs on a left-button
            // press.
            DragMove();
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Routes through the same exit path as the tray menu, so the icon is disposed and settings
        /// are saved.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e) => ExitApplicationBtn();

        #endregion

        #region Update Logic

        // Static variables
        public static string exeRun = Downloader.GetGameExeRelativePath();
        /// <summary>
        /// Holds an expiry in Unix milliseconds, not the time of the last check. Zero means
        /// expired, so Play runs a check.
        /// </summary>
        public static long lastCheckedForUpdates = 0;
        /// <summary>
        /// Static so the blocked-update message stays suppressed for the whole process, not per
        /// window instance.
        /// </summary>
        private static bool _updateBlockedShown = false;
        /// <summary>
        /// Marker file read and written by CheckForceDeleteAsync.
        /// </summary>
        private static string FORCE_DELETE_CHECK_FILE = AppDomain.CurrentDomain.BaseDirectory + "/extra.json";

        // Check for update & start or repair donwload
        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A value ahead of now means the last successful check was less than ten minutes
                // ago, so the game starts without another check.
                if (lastCheckedForUpdates > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                {
                    // If the game executable is missing, even right after a check, a new check
                    // runs instead of a failed start.
                    if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeRun)))
                    {
                        CheckForUpdates();
                        return;
                    }

                    Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeRun));
                    // The launcher minimizes once the game process has started.
                    this.WindowState = WindowState.Minimized;
                }
                else CheckForUpdates();
            }
            catch
            {
                // Any exception from the start path ends here, so the message names the configured
                // relative path.
                MessageBox.Show("The executable at \"" + exeRun + "\" was not found.");
                return;
            }
        }

        // Update button click event
        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A new Downloader is built for every click. It fills the list of files to fetch
                // and then downloads it, in that order.
                var downloader = new Downloader(this);
                await downloader.CreateDownloadList();
                await downloader.DownloadUpdatesAsync();
            }
            catch (Exception)
            {
            }
        }

        public async void PerformRepair()
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

            // Only the folder of the currently selected server is deleted; other servers' files
            // stay.
            string[] foldersToDelete = new string[]
            {
                System.IO.Path.Combine(baseDirectory, Downloader.CurrentSystemFolder)
            };

            foreach (var folderPath in foldersToDelete)
            {
                try
                {
                    if (Directory.Exists(folderPath))
                    {
                        // Recursive delete removes the whole file tree, so the check that follows
                        // finds everything missing and downloads it again.
                        Directory.Delete(folderPath, recursive: true);
                    }
                }
                catch (Exception ex)
                {
                    // One failed folder is reported and the rest continue.
                    MessageBox.Show($"Failed to delete folder {folderPath}: {ex.Message}");
                }
            }

            // Queued on the dispatcher. If a check is still running when it fires, the guard turns
            // it into a rerun after that check finishes.
            await this.Dispatcher.InvokeAsync(CheckForUpdates);

        }

        public void PerformFullCheck()
        {
            // Sets a static flag on Downloader before the check, so the next check that builds a
            // Downloader sees it.
            Downloader.FullCheckRequested = true;
            DL_TextPlaceholder.Text = "Verifying game files...";
            CheckForUpdates();
        }

        // "Unzipping ..." animation while extracting a big pack
        private DispatcherTimer? _unzipDotsTimer;
        /// <summary>
        /// Dot count shown after "Unzipping", always from 1 to 3.
        /// </summary>
        private int _unzipDots;
        public void StartUnzipDots()
        {
            // Clears the file name so only the unzipping label is visible during extraction.
            DL_FileName.Text = "";
            _unzipDots = 1;
            DL_FileNamePreFix.Text = "Unzipping .";
            // The timer is created once and reused on later calls, so repeated calls never attach
            // a second Tick handler.
            if (_unzipDotsTimer == null)
            {
                _unzipDotsTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
                _unzipDotsTimer.Tick += (s, e) =>
                {
                    // Cycles 1, 2, 3, 1. Joining the characters with spaces gives "Unzipping .",
                    // "Unzipping . ." and "Unzipping . . .".
                    _unzipDots = (_unzipDots % 3) + 1;
                    DL_FileNamePreFix.Text = "Unzipping " + string.Join(" ", new string('.', _unzipDots).ToCharArray());
                };
            }
            _unzipDotsTimer.Start();
        }
        /// <summary>
        /// Stops the dots without resetting the text, so the caller sets the next label.
        /// </summary>
        public void StopUnzipDots() => _unzipDotsTimer?.Stop();

        // Check for updates
        private bool _isCheckingForUpdates = false;
        /// <summary>
        /// Set when a check is requested while another is running. The finally block then schedules
        /// exactly one rerun, however many requests arrived.
        /// </summary>
        private bool _recheckRequested = false;
        private async void CheckForUpdates()
        {
            // Guard against concurrent checks (double-click on Play while the first check
            // is still using the shared downloader).
            if (_isCheckingForUpdates) { _recheckRequested = true; return; }
            // Set before the first await, so a second call arriving during any later await sees
            // it.
            _isCheckingForUpdates = true;

            try
            {
                // A true result means a new launcher process has started, so this process exits
                // without touching the game files.
                if (await CheckAndUpdateSelfAsync())
                {
                    Environment.Exit(0);
                    return;
                }

                // Check for Force Delete
                await CheckForceDeleteAsync();

                // Starting is disabled for the whole check, so the game cannot start while files
                // are being compared.
                StartButton.IsEnabled = false;
                var downloader = new Downloader(this);
                SPDLPlaceholder.Visibility = Visibility.Visible;
                DL_TextPlaceholder.Text = "Checking for new updates.";
                UpdateButton.Visibility = Visibility.Hidden;
                StartButton.Visibility = Visibility.Hidden;
                // Keeps the "checking" message on screen for at least a second before the server
                // buttons are disabled.
                await Task.Delay(1000);
                Play_Main.IsEnabled = false;
                Play_Test.IsEnabled = false;

                // When updates are found, Update replaces Start. Otherwise Start is shown. Both
                // branches re-enable the server buttons disabled above.
                if (await downloader.IsNewUpdateAvailableAsync())
                {
                    StartButton.IsEnabled = false;
                    StartButton.Visibility = Visibility.Hidden;
                    UpdateButton.IsEnabled = true;
                    UpdateButton.Visibility = Visibility.Visible;
                    Play_Main.IsEnabled = true;
                    Play_Test.IsEnabled = true;
                    DL_TextPlaceholder.Text = "Updates are available!";
                }
                else
                {
                    StartButton.IsEnabled = true;
                    StartButton.Visibility = Visibility.Visible;
                    UpdateButton.IsEnabled = false;
                    UpdateButton.Visibility = Visibility.Hidden;
                    Play_Main.IsEnabled = true;
                    Play_Test.IsEnabled = true;
                    DL_TextPlaceholder.Text = "Your game is up to date. You can now start the game.";
                }

                // Sets the expiry 600000 ms ahead, which is ten minutes. Play uses it to skip a
                // new check within that window.
                lastCheckedForUpdates = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 600000;
            }
            catch (Exception ex)
            {
                // Full exception text goes to launcher.log. The UI shows only the innermost
                // message.
                LogError("Update check failed", ex);

                // Start is re-enabled on failure, so the user can still press Play, which checks
                // again because of the reset below.
                StartButton.IsEnabled = true;
                StartButton.Visibility = Visibility.Visible;
                UpdateButton.IsEnabled = false;
                UpdateButton.Visibility = Visibility.Hidden;
                Play_Main.IsEnabled = true;
                Play_Test.IsEnabled = true;
                DL_TextPlaceholder.Text = "Could not reach the update server (" + RootMessage(ex) + "). Press Play to try again.";

                // A failed check must not count as a recent one: Play checks again.
                lastCheckedForUpdates = 0;
            }
            finally
            {
                // Cleared in finally so an exception cannot leave checks blocked. The rerun is
                // queued with BeginInvoke, which runs after this call has returned.
                _isCheckingForUpdates = false;
                if (_recheckRequested)
                {
                    _recheckRequested = false;
                    Dispatcher.BeginInvoke(new Action(CheckForUpdates));
                }
            }
        }

        /// <summary>
        /// Walks to the innermost exception, which usually names the real network or IO cause.
        /// </summary>
        private static string RootMessage(Exception ex)
        {
            while (ex.InnerException != null) ex = ex.InnerException;
            // Trailing periods are removed because the message is placed inside parentheses
            // followed by ". " in the status text.
            return ex.Message.Trim().TrimEnd('.');
        }

        // Diary of the things that went wrong, so users can be told to mail this file
        internal static void LogError(string what, Exception ex) =>
            LogInfo(what + ": " + ex.ToString() + "\r\n");

        /// <summary>
        /// Each entry gets a timestamp and the running assembly version, so lines from before and
        /// after a self-update can be told apart.
        /// </summary>
        internal static void LogInfo(string line)
        {
            try
            {
                // The log is in the launcher folder. In a read-only folder the write fails and the
                // entry is lost without an error.
                File.AppendAllText(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] v{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version} {line}\r\n");
            }
            catch
            {
                // The log exists to explain other failures: it must never add one of its own
            }
        }
   
        /// <summary>
        /// Returns true when a repair was started. A missing marker file, or a marker whose flag is
        /// not true, triggers PerformRepair and then sets the flag, so this happens once per
        /// install.
        /// </summary>
        private async Task<bool> CheckForceDeleteAsync()
        {
            try
            {
                if (File.Exists(FORCE_DELETE_CHECK_FILE))
                {
                    // The file is read on a thread-pool task so the UI thread is not blocked.
                    string json = await Task.Run(() => File.ReadAllText(FORCE_DELETE_CHECK_FILE));

                    dynamic data = JsonConvert.DeserializeObject(json)!;

                    // An absent force_deleted member counts as false, which triggers the repair.
                    bool forceDeleted = data.force_deleted ?? false;
                    if (!forceDeleted)
                    {
                        // PerformRepair is not awaited. Its folder deletion runs synchronously up
                        // to its first await, then it queues a new check.
                        PerformRepair();
                        await UpdateForceDeleteStatusAsync(true);
                        return true;
                    }
                }
                else
                {
                    PerformRepair();
                    await UpdateForceDeleteStatusAsync(true);
                    return true;
                }
            }
            catch (Exception)
            {
            }

            // Parse or IO errors end here, so an unreadable marker file is left alone and no
            // repair starts.
            return false;
        }

        private async Task UpdateForceDeleteStatusAsync(bool status)
        {
            try
            {
                // Writes a small JSON object with only the flag, replacing whatever the file held
                // before.
                var data = new { force_deleted = status };
                string jsonData = JsonConvert.SerializeObject(data);

                await Task.Run(() => File.WriteAllText(FORCE_DELETE_CHECK_FILE, jsonData));
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Initialize UI

        /// <summary>
        /// Only read in ExitApplication to decide whether a settings save error is written to the
        /// console.
        /// </summary>
        private static bool debug = false;

        #endregion

        #region Click
        /// <summary>
        /// Every link button opens a URL from the application settings through Process.Start.
        /// Errors are ignored so a missing or unopenable link does nothing.
        /// </summary>
        private void BtnHome_Click(object sender, RoutedEventArgs e)
        {
            try { System.Diagnostics.Process.Start(Properties.Settings.Default.HomeUrl); } catch { }
        }

        private void BtnDownloads_Click(object sender, RoutedEventArgs e)
        {
            try { System.Diagnostics.Process.Start(Properties.Settings.Default.DownloadsUrl); } catch { }
        }
        
		private void BtnStreamers_Click(object sender, RoutedEventArgs e)
        {
            try { System.Diagnostics.Process.Start(Properties.Settings.Default.StreamersUrl); } catch { }
        }
        private void BtnSupport_Click(object sender, RoutedEventArgs e)
        {
            try { System.Diagnostics.Process.Start(Properties.Settings.Default.HomeUrl); } catch { }
        }

        private void BtnForum_Click(object sender, RoutedEventArgs e)
        {
            try { System.Diagnostics.Process.Start(Properties.Settings.Default.ForumUrl); } catch { }
        }

        private void BtnStore_Click(object sender, RoutedEventArgs e)
        {
            try { System.Diagnostics.Process.Start(Properties.Settings.Default.StoreUrl); } catch { }
        }

        private void BtnDiscord_Click(object sender, RoutedEventArgs e)
        {
            try { System.Diagnostics.Process.Start(Properties.Settings.Default.DiscordUrl); } catch { }
        }

        private void BtnInstagram_Click(object sender, RoutedEventArgs e)
        {
            try { System.Diagnostics.Process.Start(Properties.Settings.Default.InstagramUrl); } catch { }
        }

        private void BtnFacebook_Click(object sender, RoutedEventArgs e)
        {
            try { System.Diagnostics.Process.Start(Properties.Settings.Default.FacebookUrl); } catch { }
        }

        private void BtnWhatsapp_Click(object sender, RoutedEventArgs e)
        {
            try { System.Diagnostics.Process.Start(Properties.Settings.Default.WhatsappUrl); } catch { }
        }

        private void BtnTelegram_Click(object sender, RoutedEventArgs e)
        {
            try { System.Diagnostics.Process.Start(Properties.Settings.Default.TelegramUrl); } catch { }
        }

        private void BtnTwitch_Click(object sender, RoutedEventArgs e)
        {
            try { System.Diagnostics.Process.Start(Properties.Settings.Default.TwitchUrl); } catch { }
        }

        private void BtnYoutube_Click(object sender, RoutedEventArgs e)
        {
            try { System.Diagnostics.Process.Start(Properties.Settings.Default.YoutubeUrl); } catch { }
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens with the current thread count and the stored scale setting, which
            // may be 0 for auto.
            var settingsWindow = new SettingsWindow(Downloader.MAX_THREADS, Settings.Default.UiScale);
            settingsWindow.Owner = this;
            // Changes apply only when the dialog returns true. Cancel leaves both values
            // untouched.
            if (settingsWindow.ShowDialog() == true)
            {
                Downloader.MAX_THREADS = settingsWindow.SelectedThreads;
                // The scale is saved only if it changed by more than 0.001, which avoids a
                // needless save and recenter on floating-point noise.
                if (Math.Abs(settingsWindow.SelectedUiScale - Settings.Default.UiScale) > 0.001)
                    SaveUiScale(settingsWindow.SelectedUiScale);
            }
        }

        private void Play_Origins_Click(object sender, RoutedEventArgs e)
        { }

        // ---------------------------------------------------------------- //

        private async void Play_Main_Click(object sender, RoutedEventArgs e)
        {
            // The server status is refreshed before the selection and download settings change.
            await Play_Main.RefreshServerStatus();
            // Update the visual selection state
            Play_Main.IsSelected = true;
            Play_Test.IsSelected = false;
            Play_Origins.IsSelected = false;
            Play_Local.IsSelected = false;
            Play_Local2.IsSelected = false;

            // Selects the file list, game folder and executable path for this server. These must
            // be set together, before the check below uses them.
            JSONLib.api_type_key = "gamefiles_list_s3";
            Downloader.CurrentSystemFolder = Downloader.SYSTEM_FOLDER_MAIN;
            exeRun = Downloader.GetGameExeRelativePath();
            app_selected.Text = "Selected: Ascension";

            // New empty lists drop anything collected for a previously selected server.
            Downloader.DownloadData.DownloadList = new List<KeyValuePair<string, string>>();
            Downloader.DownloadData.ModifiedTimeList = new List<KeyValuePair<string, long>>();

            // Sets the base URL for game files, derived from the API URL in settings.
            Downloader.GameFilesFolderUrl = Settings.Default.LauncherAPIUrl + "/gamefilesS3";
            CheckForUpdates();
        }       

        /// <summary>
        /// Only the selection and its label change here. Download settings and the game path stay
        /// as they were.
        /// </summary>
        private void Play_Test_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Connecting to Test Server...");
            Play_Main.IsSelected = false;
            Play_Test.IsSelected = true;
            Play_Origins.IsSelected = false;
            Play_Local.IsSelected = false;
            Play_Local2.IsSelected = false;
            app_selected.Text = "Selected: Test";
        }

        // ---------------------------------------------------------------- //

        private void Play_Local_Click(object sender, RoutedEventArgs e)
        { }

        private void Play_Local2_Click(object sender, RoutedEventArgs e)
        { }

        #endregion

        #region UI Scale

        // Reference size of the interface and the space kept free around it
        private const double DESIGN_W = 1280;
        /// <summary>
        /// Design size of the interface in device-independent units. A scale of 1.0 shows it at
        /// 1280x720.
        /// </summary>
        private const double DESIGN_H = 720;
        /// <summary>
        /// Total space kept free across the work area, subtracted before dividing by the design
        /// size.
        /// </summary>
        private const double SCREEN_MARGIN = 24;

        // Scale steps for Ctrl+/-, shared with the settings picker
        public static readonly double[] UI_SCALE_STEPS = { 0.60, 0.70, 0.80, 0.90, 1.00, 1.10, 1.25 };

        // Work area of the MONITOR the window is on (multi-monitor aware, per-monitor-DPI aware).
        // SystemParameters.WorkArea is scoped to the PRIMARY monitor, which made the window jump
        // around when stepping the scale on a display that is not the primary one.
        private System.Windows.Rect CurrentWorkArea()
        {
            // The primary monitor's work area is the fallback whenever the window's handle or
            // composition target is not available yet.
            var area = System.Windows.SystemParameters.WorkArea;
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                var src  = PresentationSource.FromVisual(this);
                if (hwnd != IntPtr.Zero && src?.CompositionTarget != null)
                {
                    var wa  = Screen.FromHandle(hwnd).WorkingArea; // device pixels, monitor metadata
                    // TransformFromDevice converts device pixels into WPF units. Example: at 150%
                    // DPI, M11 is 1/1.5, so a 2560-pixel-wide working area becomes about 1706.7
                    // units.
                    var mtx = src.CompositionTarget.TransformFromDevice;
                    area = new System.Windows.Rect(wa.Left * mtx.M11, wa.Top * mtx.M22,
                                                   wa.Width * mtx.M11, wa.Height * mtx.M22);
                }
            }
            catch { /* GDI/WPF metadata not ready yet: keep the primary-monitor work area */ }
            return area;
        }

        // Current interface scale. ApplyUiScale caps the chosen scale (0 = auto) so the
        // whole interface stays visible on the current screen, never below 50%.
        public double CurrentUiScale => UiScale.ScaleX;

        /// <summary>
        /// A setting of 0 or less means auto: the interface uses full size (1.0) when the screen
        /// fits it, and shrinks otherwise.
        /// </summary>
        public void ApplyUiScale(double setting, bool recenter = true)
        {
            var area = CurrentWorkArea();
            // Example: a 1920x1040 work area gives min(1896/1280, 1016/720) = min(1.481, 1.411) =
            // 1.411. A 1366x728 area gives min(1.048, 0.978) = 0.978.
            double ceiling = Math.Min((area.Width  - SCREEN_MARGIN) / DESIGN_W,
                                      (area.Height - SCREEN_MARGIN) / DESIGN_H);
            // A manual setting is capped at the ceiling. Example: 1.25 on the 1366x728 screen
            // becomes 0.978, while auto there also gives 0.978.
            double scale = setting <= 0 ? Math.Min(1.0, ceiling) : Math.Min(setting, ceiling);
            // The 0.5 floor applies even when the ceiling is lower, so on very small screens part
            // of the interface can go past the edge.
            scale = Math.Max(0.5, scale);

            UiScale.ScaleX = scale;
            UiScale.ScaleY = scale;

            // Re-center on the actual work area
            if (recenter && IsLoaded)
            {
                // Deferred to Loaded priority so the layout pass for the new scale has finished
                // and ActualWidth and ActualHeight reflect it.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    var a = CurrentWorkArea();
                    // Centers the window in the current monitor's work area. Math.Max pins it to
                    // the top-left when the window is larger than the area.
                    Left = a.Left + Math.Max(0, (a.Width  - ActualWidth)  / 2);
                    Top  = a.Top  + Math.Max(0, (a.Height - ActualHeight) / 2);
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Saves the requested setting, not the capped scale, so a larger screen later can use the
        /// full requested value.
        /// </summary>
        public void SaveUiScale(double setting)
        {
            Settings.Default.UiScale = setting;
            Settings.Default.Save();
            ApplyUiScale(setting);
        }

        private void StepUiScale(int dir)
        {
            // Steps from the scale actually applied, which may be a capped value between two
            // entries of UI_SCALE_STEPS.
            double current = CurrentUiScale;
            double next = current;
            // Up takes the first larger step and down the first smaller one, with a 0.001
            // tolerance. Example: from 0.978, up gives 1.00 and down gives 0.90. At 1.25, up finds
            // nothing and nothing is saved.
            if (dir > 0) { foreach (var s in UI_SCALE_STEPS) if (s > current + 0.001) { next = s; break; } }
            else { for (int i = UI_SCALE_STEPS.Length - 1; i >= 0; i--) if (UI_SCALE_STEPS[i] < current - 0.001) { next = UI_SCALE_STEPS[i]; break; } }
            if (Math.Abs(next - current) > 0.001) SaveUiScale(next);
        }

        private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only wheel turns with Ctrl held change the scale. Other wheel events pass on
            // unhandled.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control) return;
            StepUiScale(e.Delta > 0 ? 1 : -1);
            // Marked handled so the scroll does not also reach controls under the pointer.
            e.Handled = true;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Ctrl by itself counts. Adding Alt or Shift leaves the key to normal handling.
            if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift))
                == ModifierKeys.Control)
            {
                if (e.Key == Key.OemPlus || e.Key == Key.Add) { StepUiScale(1); e.Handled = true; return; }
                if (e.Key == Key.OemMinus || e.Key == Key.Subtract) { StepUiScale(-1); e.Handled = true; return; }
                // Ctrl+0 saves 0, the auto setting, which ApplyUiScale resolves to at most 1.0.
                if (e.Key == Key.D0 || e.Key == Key.NumPad0) { SaveUiScale(0); e.Handled = true; return; } // 0 = auto
            }
        }

        #endregion

        #region Dev-only UI removal
        // Dev-only controls are taken out of the visual tree, so they cannot be reached
        // by mouse or keyboard focus in the shipped launcher.
        private void RemoveDevOnlyUi()
        {
            try
            {
                // Handles both kinds of parent this control can have: a panel with a Children
                // list, or a decorator with a single Child.
                if (Play_Local.Parent is System.Windows.Controls.Panel panel)
                    panel.Children.Remove(Play_Local);
                else if (Play_Local.Parent is System.Windows.Controls.Decorator decorator)
                    decorator.Child = null;

                // The picker is removed only when its parent is a panel; otherwise it stays in
                // place.
                if (DevServerPicker.Parent is System.Windows.Controls.Panel pickerPanel)
                    pickerPanel.Children.Remove(DevServerPicker);
            }
            catch { }
        }
        #endregion

        #region Window Drag

        void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is pressed, as it requires.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        #endregion
    }
}
