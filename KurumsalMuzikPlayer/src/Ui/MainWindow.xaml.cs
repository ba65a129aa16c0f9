/*
 * Renders a separate playback engine's state and sends the user's commands back to it, over the
 * JSON messages carried by `_link`. `OnMessage` moves each message onto the Dispatcher.
 * `ApplyState` is the main path: it keeps the snapshot in `_state`, chooses the login, expired or
 * player screen, and then fills the store header, the now-playing panel, the day strip, the side
 * cards and any open side page. Strip, recent list and pages are rebuilt only when a string key
 * built from their JSON changes, so repeated identical snapshots cost little. Volume and the
 * updates checkbox keep timestamps so that an incoming state does not undo a user change the
 * engine has not yet reflected. Closing hides the window to the tray unless `Quit` was called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Calsalor.Core;
using Newtonsoft.Json.Linq;

namespace KurumsalMuzikPlayer.Ui;

public partial class MainWindow : Window
{
    /// <summary>
    /// Culture used for the weekday and month names in the date header and for upper-casing
    /// announcement plan labels.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Turkish = new("tr-TR");

    /// <summary>
    /// Carries all engine traffic; `OnMessage` queues each UI action onto the Dispatcher rather
    /// than touching controls where the message arrives.
    /// </summary>
    private readonly EngineLink _link = new();
    /// <summary>
    /// True only while `ApplyNow` writes `VolumeSlider`, so `Volume_ValueChanged` does not send the
    /// engine's own value back as a user command.
    /// </summary>
    private bool _applyingState;
    /// <summary>
    /// Set only by `Quit`; the `Closing` handler lets the window really close only when this is
    /// true and otherwise hides it.
    /// </summary>
    private bool _quitting;
    /// <summary>
    /// Time of the last user slider move; `ApplyNow` ignores the engine's volume for two seconds
    /// after it.
    /// </summary>
    private DateTime _lastUserVolume = DateTime.MinValue;

    // Gizliyken gelen en son motor durumu; pencere açılınca bu çizilir
    private JObject? _hiddenState;

    // İlerleme çubuğu için çalma konumu ve süresi
    private double _pos, _dur;

    // Anlık ekran durumu: sol kolon, şeritte şimdi çizgisi ve çalanlar sayfası için
    private string _page = "now";
    /// <summary>
    /// Last snapshot passed to `ApplyState`; `RenderPage` reads it when the user switches pages
    /// between state messages.
    /// </summary>
    private JObject? _state;
    /// <summary>
    /// Serialized slots plus the current hour; `ApplyStrip` rebuilds the strip only when this
    /// changes.
    /// </summary>
    private string _stripKey = "";
    /// <summary>
    /// Minute of the day from the last state, used by `DrawNowMark` to place the now line.
    /// </summary>
    private int _stripMinute;
    /// <summary>
    /// Hour ranges of the columns actually drawn in the strip; the first entry's start hour is the
    /// left edge `DrawNowMark` measures from.
    /// </summary>
    private readonly List<(int hour, int end)> _stripSlots = [];
    /// <summary>
    /// Serialized first two history entries last shown in the recent card.
    /// </summary>
    private string _recentKey = "";
    /// <summary>
    /// Page name plus that page's serialized data; lets `RenderPage` skip a rebuild when nothing it
    /// shows has changed.
    /// </summary>
    private string _pageKey = "";
    /// <summary>
    /// Row of the flow page marked as playing, scrolled into view after a forced render.
    /// </summary>
    private FrameworkElement? _flowNowRow;

    /// <summary>
    /// Sets static texts, restores placement and size, wires window events, then starts the engine
    /// link last so that handlers are in place before messages arrive.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        foreach (var tb in new[] { RailBy, LoginBy, ExpiredBy })
            tb.Text = Visuals.Tracked("BY") + "  ";
        foreach (var tb in new[] { RailQuaveria, LoginQuaveria, ExpiredQuaveria })
            tb.Text = Visuals.Tracked("DALGA SES");
        StoreEyebrow.Text = Visuals.Tracked("MAĞAZA");
        AnnCardEyebrow.Text = Visuals.Tracked("SIRADAKİ ANONS");
        RecentEyebrow.Text = Visuals.Tracked("SON ÇALANLAR");
        LoginEyebrow.Text = Visuals.Tracked("KURUMSAL MÜZİK PLAYER");
        LiveTagText.Text = Visuals.Tracked("CANLI");
        LogoutEyebrow.Text = Visuals.Tracked("HESAPTAN ÇIKIŞ");
        CoverGrain.Fill = Visuals.Grain;
        LoginGrain.Fill = Visuals.Grain;

        VersionText.Text = AppInfo.Version;
        LoginVersion.Text = $"Kurumsal Müzik Player {AppInfo.Version}";
        DateText.Text = DateTime.Now.ToString("dddd, d MMMM", Turkish);

        // The restored scale sets an explicit `Scaler` size, so the first layout sizes the window
        // around it. For example, a scale of 1.25 gives 1300×762.5.
        var scale = WindowPlacement.Restore(this);
        // 1040×610 is the design size in the XAML. The scale is the ratio to it, and the same
        // ratio is saved from Scaler.ActualWidth / DesignWidth.
        Scaler.Width = WindowFrame.DesignWidth * scale;
        Scaler.Height = WindowFrame.DesignHeight * scale;

        // `WindowFrame` needs the native window handle, which exists once `SourceInitialized` is
        // raised.
        SourceInitialized += (_, _) => WindowFrame.Attach(this);

        // Runs its body once: after the first render it switches to manual sizing and releases
        // `Scaler`'s fixed size, so it then stretches with the window the user resizes.
        ContentRendered += delegate
        {
            if (SizeToContent == SizeToContent.Manual) return;
            SizeToContent = SizeToContent.Manual;

            Scaler.Width = Scaler.Height = double.NaN;
        };

        // Debounce timer: every move or resize restarts it, so the placement is saved one second
        // after the last change rather than on every pixel.
        var placement = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        placement.Tick += (_, _) => { placement.Stop(); WindowPlacement.Save(this, Scaler.ActualWidth / WindowFrame.DesignWidth); };
        LocationChanged += (_, _) => { placement.Stop(); placement.Start(); };
        SizeChanged += (_, _) => { placement.Stop(); placement.Start(); };
        // Saves the placement immediately, because a pending debounce tick would not run after a
        // real close.
        Closing += (_, e) =>
        {
            WindowPlacement.Save(this, Scaler.ActualWidth / WindowFrame.DesignWidth);
            if (_quitting) return;
            // Cancelling keeps the window object alive so the tray can show it again; only `Quit`
            // skips this.
            e.Cancel = true;
            Hide();
            Log.Info("Pencere gizlendi (tepside)");
        };

        // On becoming visible, `Restored` is queued at Background priority so it runs after
        // layout, and any state cached while hidden is drawn.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible) return;
            Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(() => Restored("açıldı")));
            // The cached state is taken and cleared before applying, so it is drawn only once.
            if (_hiddenState == null) return;
            var state = _hiddenState;
            _hiddenState = null;
            ApplyState(state);
        };
        StateChanged += (_, _) =>
        {
            Log.Info($"Pencere durumu: {WindowState}");
            // Restoring from minimized also re-checks the screen position and repaints the frame,
            // after layout.
            if (WindowState == WindowState.Normal)
                Dispatcher.BeginInvoke(DispatcherPriority.Background,
                    new Action(() => Restored("geri geldi")));
        };
        // The now mark and the progress fill are computed from `ActualWidth`, so they are redrawn
        // whenever their host resizes.
        Strip.SizeChanged += (_, _) => DrawNowMark();
        ProgressTrack.SizeChanged += (_, _) => DrawProgress();

        _link.MessageReceived += OnMessage;
        // Connection changes are queued onto the Dispatcher, as `ShowConnection` touches controls.
        _link.ConnectionChanged += c => Dispatcher.BeginInvoke(new Action(() => ShowConnection(c)));
        _link.Start();
        // Starts in the disconnected look until the engine sends its first state.
        ShowConnection(false);

        Closed += (_, _) => _link.Close();
    }

    // ----- motordan gelenler -----
    private void OnMessage(JObject m)
    {
        // Dispatches on the message type `t`; unknown or missing types are ignored.
        switch ((string?)m["t"])
        {
            case "ping":
                // The counter `n` is echoed back so the engine can match pong to ping; a missing
                // counter is answered as 0.
                var n = (int?)m["n"] ?? 0;
                // The reply reports whether the window is minimized or hidden, read on the UI
                // thread inside the queued action.
                Dispatcher.BeginInvoke(() => _link.Send(new JObject
                {
                    ["t"] = "pong", ["n"] = n,
                    ["min"] = WindowState == WindowState.Minimized || !IsVisible
                }));
                return;
            case "state":
                // While hidden only the latest state is kept, as each new one overwrites
                // `_hiddenState`; the IsVisibleChanged handler draws it when the window is shown.
                Dispatcher.BeginInvoke(() =>
                {
                    if (IsVisible) ApplyState(m);
                    else _hiddenState = m;
                });
                return;
            case "show":
                Dispatcher.BeginInvoke(BringToFront);
                return;
            case "login-result":
                Dispatcher.BeginInvoke(() => OnLoginResult(m));
                return;
            case "close":
                // The link is closed right away on the receiving side, and the window shutdown is
                // queued to the UI thread.
                _link.Close();
                Dispatcher.BeginInvoke(Quit);
                return;
        }
    }

    private void ApplyState(JObject s)
    {
        _state = s;
        // A snapshot without `screen` is treated as the player screen.
        var screen = (string?)s["screen"] ?? "player";
        ShowScreen(screen);

        var notice = (string?)s["notice"];
        LoginNotice.Text = notice ?? "";
        // The notice box is visible only on the login screen and only when the state carries a
        // notice.
        LoginNoticeBox.Visibility = screen == "login" && notice != null ? Visibility.Visible : Visibility.Collapsed;

        // The expired screen shows the same notice when present, otherwise a fixed service-ended
        // text.
        ExpiredText.Text = notice ?? "Hizmet süreniz doldu. Uzatmak için Dalga Ses ile iletişime geçin.";

        // Login and expired states stop here and leave the player controls as they were.
        if (screen != "player") return;

        // Refreshed on each player state so the header date rolls over past midnight without a
        // restart.
        DateText.Text = DateTime.Now.ToString("dddd, d MMMM", Turkish);

        ApplyStore(s);
        ApplyNow(s);
        ApplyStrip(s);
        ApplyCards(s);
        // Not forced: the open page is rebuilt only if its data key changed.
        if (_page != "now") RenderPage(force: false);
    }

    private void ApplyStore(JObject s)
    {
        AccountText.Text = (string?)s["account"] ?? "";
        BranchRun.Text = (string?)s["branch"] ?? "";
        // The code is appended only when it is a JSON string; a number, null or missing value
        // leaves it empty.
        CodeRun.Text = s["code"]?.Type == JTokenType.String ? " · " + (string?)s["code"] : "";

        var gate = (string?)s["gate"];
        // Online unless the engine explicitly says false, so a missing field counts as online.
        var online = (bool?)s["online"] != false;
        var daysLeft = (int?)s["offlineDaysLeft"] ?? 0;
        // Pill precedence: a gate message first, then online with its check time, then offline
        // with the remaining days.
        if (gate != null) SetPill("Yayın durdu", (Brush)FindResource("Vm"));
        else if (online) SetPill($"Çevrimiçi · {(string?)s["checkedAt"] ?? "—"}", (Brush)FindResource("Ok"));
        else SetPill($"İnternetsiz · {daysLeft} gün daha", (Brush)FindResource("Warn"));

        var serviceEnds = (string?)s["serviceEnds"];
        ServiceChip.Visibility = serviceEnds != null ? Visibility.Visible : Visibility.Collapsed;
        // Set even when `serviceEnds` is null; the chip is collapsed in that case.
        ServiceText.Text = $"Hizmet {serviceEnds} tarihine kadar";

        var library = s["library"] as JObject;
        var total = (int?)library?["total"] ?? 0;
        var done = (int?)library?["done"] ?? 0;
        // Integer percent: done 37 of 150 gives 3700/150 = 24; a total of 0 gives 0 instead of
        // dividing.
        var percent = total > 0 ? 100 * done / total : 0;
        var libState = (string?)library?["state"];
        // The chip is shown only for these three states. In the text switch, the fallback arm
        // covers "offline" and any other state.
        DownloadChip.Visibility = libState is "downloading" or "offline" or "disk-full" ? Visibility.Visible : Visibility.Collapsed;
        DownloadText.Text = libState switch
        {
            "downloading" => $"Yeni müzikler iniyor %{percent}",
            "disk-full" => "Diskte yer yok",
            _ => $"İndirme bekliyor %{percent}",
        };
        DownloadText.Foreground = libState == "downloading" ? (Brush)FindResource("Fg") : (Brush)FindResource("Warn");
        // The mini bar is 46 units wide at 100%; at 24% it is 11.04.
        DownloadFill.Width = 46 * percent / 100.0;

        NavArchiveBadge.Text = libState == "downloading" ? $"%{percent}" : "";

        var info = (string?)s["notice"];
        var pending = (string?)s["updateReady"];
        // An engine notice takes priority over the pending-update message.
        info ??= pending != null ? $"Yeni sürüm hazır ({pending}); program yeniden açılınca kurulur" : null;
        NoticeChip.Visibility = info != null ? Visibility.Visible : Visibility.Collapsed;
        NoticeText.Text = info ?? "";
        NoticeText.ToolTip = info;

        // For three seconds after the user clicks the checkbox, incoming states do not set it, so
        // an older state cannot flip it back; a missing flag counts as on.
        if (DateTime.Now - _lastUpdatesClick > TimeSpan.FromSeconds(3))
            UpdatesBox.IsChecked = (bool?)library?["updates"] ?? true;
    }

    /// <summary>
    /// Colors the status text and dot, and gives the border the same solid color at alpha 0x4D; a
    /// brush that is not solid is used unchanged for the border.
    /// </summary>
    private void SetPill(string text, Brush color)
    {
        StatusPillText.Text = text;
        StatusPillText.Foreground = color;
        StatusDot.Fill = color;
        StatusPill.BorderBrush = color is SolidColorBrush sb
            ? new SolidColorBrush(Color.FromArgb(0x4D, sb.Color.R, sb.Color.G, sb.Color.B))
            : color;
    }

    /// <summary>
    /// Fills the large now-playing panel and the bottom bar from one snapshot, giving a gate first
    /// priority, then an announcement, then paused, then an audio problem.
    /// </summary>
    private void ApplyNow(JObject s)
    {
        var breakTitle = (string?)s["breakTitle"];
        var gate = (string?)s["gate"];
        var genre = (string?)s["genre"];
        var genreColors = s["genreColors"] as JObject;
        var slotHour = (int?)s["slotHour"];

        var title = (string?)s["title"] ?? "—";
        var sub = (string?)s["sub"] ?? "";
        var status = (string?)s["status"] ?? "";
        // A gate overrides paused and audio-problem display, so those flags count only while
        // broadcasting is allowed.
        var paused = (bool?)s["paused"] == true && gate == null;
        var audioIssue = s["audioIssue"]?.Type == JTokenType.String && gate == null;

        // Eyebrow precedence: gate, announcement, paused, audio problem, genre slot, then
        // preparing. For example, `slotHour` 9 shows 09:00.
        LiveEyebrow.Text = Visuals.Tracked(gate != null ? "YAYIN DURDU" : breakTitle != null ? "ANONS ÇALIYOR"
            : paused ? "DURAKLATILDI" : audioIssue ? "SES ÇIKIŞI YOK"
            : genre != null ? $"ŞU AN ÇALIYOR · {slotHour:00}:00 DİLİMİ" : "YAYIN HAZIRLANIYOR");
        // An announcement still counts as live; only a gate, pause or audio problem greys the dot
        // and hides the halo.
        var live = gate == null && !paused && !audioIssue;
        LiveEyebrow.Foreground = live ? (Brush)FindResource("Vm") : (Brush)FindResource("Fg3");
        LiveDot.Fill = live ? (Brush)FindResource("Vm") : (Brush)FindResource("Fg3");
        LiveHalo.Visibility = live ? Visibility.Visible : Visibility.Collapsed;

        GenreTitle.Text = breakTitle != null ? "ANONS" : Visuals.Upper(genre ?? "Kurumsal Müzik");
        SongRun.Text = breakTitle ?? title;
        AlbumRun.Text = breakTitle != null ? " · müzik anons bitince kaldığı yerden sürer"
            : sub.Length > 0 ? " · " + sub : "";
        // Only the exact status "Çalıyor" shows the next-slot line; any other status text is shown
        // as a warning instead.
        if (gate != null) { NextText.Text = gate; NextText.Foreground = (Brush)FindResource("Warn"); }
        else if (paused) { NextText.Text = "Duraklatıldı. Devam ettiğinizde şarkı kaldığı saniyeden sürer."; NextText.Foreground = (Brush)FindResource("Warn"); }
        else if (status != "Çalıyor") { NextText.Text = status; NextText.Foreground = (Brush)FindResource("Warn"); }
        else { NextText.Text = NextSlotText(s); NextText.Foreground = (Brush)FindResource("Fg2"); }

        // Announcements show no cover, so the genre gradient fallback appears with the word for
        // announcement.
        var cover = breakTitle == null ? (string?)s["cover"] : null;
        var coverSource = Visuals.Image(cover, 400);
        CoverImage.Source = coverSource;
        CoverFallback.Background = Visuals.Gradient((string?)genreColors?["from"], (string?)genreColors?["to"]);
        CoverFallbackText.Text = coverSource == null ? Visuals.Upper(breakTitle != null ? "Anons" : genre) : "";
        CoverFallbackText.Foreground = Visuals.Solid((string?)genreColors?["ink"]) ?? Brushes.White;
        Ambient.Source = Visuals.Ambient(cover);

        BarThumb.Source = Visuals.Image(cover, 96);
        BarThumbFallback.Background = Visuals.Gradient((string?)genreColors?["from"], (string?)genreColors?["to"]);
        BarTitle.Text = breakTitle != null ? "Anons: " + breakTitle : title;
        BarSub.Text = gate ?? (paused ? "Duraklatıldı"
            : genre != null ? $"{genre} · {slotHour:00}:00 dilimi" : status);

        // Position and duration are zeroed during an announcement, so the bar is empty and both
        // times read 0:00.
        _pos = breakTitle != null ? 0 : (double?)s["pos"] ?? 0;
        _dur = breakTitle != null ? 0 : (double?)s["dur"] ?? 0;
        PosText.Text = Format(_pos);
        DurText.Text = Format(_dur);
        DrawProgress();

        var skipWait = (int?)s["skipWaitMs"] ?? 0;
        // Skip is allowed only during normal music, with a genre, not paused, not gated, and with
        // no remaining skip wait.
        NextButton.IsEnabled = breakTitle == null && skipWait == 0 && gate == null && genre != null && !paused;
        // Synced from the engine on each state so `PlayPause_Click` toggles from the engine's
        // view, not a stale local one.
        _paused = paused;
        // Play/pause is usable to resume when paused, or to pause when a real title (not missing
        // or "—") is playing; gates and announcements disable it.
        PlayButton.IsEnabled = gate == null && breakTitle == null && (paused || (genre != null && (string?)s["title"] != null && (string?)s["title"] != "—"));
        PlayIcon.Data = (Geometry)FindResource(paused ? "IconPlay" : "IconPause");
        PlayIcon.Margin = new Thickness(paused ? 3 : 0, 0, 0, 0);
        PlayButton.ToolTip = paused ? "Devam et (kaldığı yerden)" : "Duraklat";
        // Milliseconds rounded up to whole seconds: 1 and 1000 both show 1, 1001 shows 2.
        SkipWait.Text = skipWait > 0 ? ((skipWait + 999) / 1000).ToString() : "";

        LiveTagText.Text = Visuals.Tracked(gate != null ? "DURDU" : paused ? "DURAKLATILDI"
            : audioIssue ? "SES YOK" : breakTitle != null ? "ANONS" : "CANLI");
        var tagBrush = gate != null || paused || audioIssue ? (Brush)FindResource("Fg3") : (Brush)FindResource("Vm");
        LiveTagText.Foreground = tagBrush;
        LiveTag.BorderBrush = tagBrush;

        // Kullanıcının kendi ses ayarıyla geri-bildirim döngüsünü kır
        var volume = (int?)s["vol"] ?? 0;
        // The engine's volume is applied only if the user has not moved the slider in the last two
        // seconds and it differs by more than half a step.
        if (DateTime.Now - _lastUserVolume > TimeSpan.FromSeconds(2) && Math.Abs(VolumeSlider.Value - volume) > 0.5)
        {
            // The flag brackets the write so the resulting ValueChanged is not sent back to the
            // engine.
            _applyingState = true;
            VolumeSlider.Value = volume;
            _applyingState = false;
        }
    }

    // ----- ekran durumu: sol kolon, şerit işaretleyicisi, anons kartı, çalanlar -----
    private static string NextSlotText(JObject s)
    {
        // Sorts slots by start hour and picks the first one starting strictly after the current
        // minute. With slots at 9, 12 and 18 and minute 610 (10:10), it shows the 12:00 slot.
        var slots = (s["slots"] as JArray)?.OfType<JObject>().OrderBy(o => (int?)o["hour"] ?? 0).ToList() ?? [];
        if (slots.Count == 0) return "";
        var minute = (int?)s["minute"] ?? 0;
        var next = slots.FirstOrDefault(o => ((int?)o["hour"] ?? 0) * 60 > minute);
        // After the last slot has started there is no next one, so the text says the last slot
        // runs overnight and the flow restarts at the first slot's hour.
        return next != null ? $"Sıradaki: {(string?)next["name"]} · {(int?)next["hour"]:00}:00"
            : $"{(string?)slots.Last()["name"]} gece boyunca sürer · akış {(int?)slots[0]["hour"]:00}:00'de baştan başlar";
    }

    // Şerit yalnızca dilimler ya da saat değişince yeniden kurulur
    private void ApplyStrip(JObject s)
    {
        // Same sort as `NextSlotText`, so the columns run in time order.
        var slots = (s["slots"] as JArray)?.OfType<JObject>().OrderBy(o => (int?)o["hour"] ?? 0).ToList() ?? [];
        var minute = (int?)s["minute"] ?? 0;
        // The key includes the hour (minute / 60), so the strip is also rebuilt hourly to update
        // which tiles are shaded as past.
        var key = string.Join("|", slots.Select(o => o.ToString(Newtonsoft.Json.Formatting.None))) + "#" + minute / 60;
        if (key != _stripKey)
        {
            _stripKey = key;
            Strip.Children.Clear();
            Strip.ColumnDefinitions.Clear();
            StripHours.Children.Clear();
            StripHours.ColumnDefinitions.Clear();
            _stripSlots.Clear();
            for (int i = 0; i < slots.Count; i++)
            {
                var hour = (int?)slots[i]["hour"] ?? 0;
                // A slot ends where the next one starts, and the last one at 24. Slots whose end
                // is not after their start, such as duplicate hours, are skipped.
                var end = i + 1 < slots.Count ? (int?)slots[i + 1]["hour"] ?? 24 : 24;
                if (end <= hour) continue;
                _stripSlots.Add((hour, end));

                var column = Strip.ColumnDefinitions.Count;
                // Star widths are the slot's length in hours, and `StripHours` gets identical
                // columns so each hour label sits under its tile.
                Strip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(end - hour, GridUnitType.Star) });
                StripHours.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(end - hour, GridUnitType.Star) });

                // Past once the current minute reaches the slot end. For example, minute 780
                // (13:00) shades a 9–12 slot, which ends at 720.
                var past = minute >= end * 60;
                var tile = GenreTile((string?)slots[i]["name"], (string?)slots[i]["from"],
                    (string?)slots[i]["to"], (string?)slots[i]["ink"], 11.5, past);
                tile.Margin = new Thickness(0, 0, 3, 0);
                tile.ToolTip = $"{hour:00}:00–{end:00}:00 · {(string?)slots[i]["name"]}";
                Grid.SetColumn(tile, column);
                Strip.Children.Add(tile);

                var label = new TextBlock { Text = $"{hour:00}", Style = (Style)FindResource("MonoText"), FontSize = 10 };
                Grid.SetColumn(label, column);
                StripHours.Children.Add(label);
            }
        }
        // Updated even without a rebuild, so the now mark moves every state.
        _stripMinute = minute;
        DrawNowMark();
    }

    /// <summary>
    /// The strip spans from the first drawn slot's start to midnight. With a start of 9 (540),
    /// minute 780 and width 600, the mark sits at 600×240/900 = 160. Before the first slot starts,
    /// nothing is drawn.
    /// </summary>
    private void DrawNowMark()
    {
        StripMarkLayer.Children.Clear();
        StripLabelLayer.Children.Clear();

        if (_stripSlots.Count == 0 || Strip.ActualWidth <= 0) return;
        var firstMinute = _stripSlots[0].hour * 60;
        if (_stripMinute < firstMinute) return;
        var left = Strip.ActualWidth * (_stripMinute - firstMinute) / (1440 - firstMinute);

        var mark = new Rectangle
        {
            Width = 2, Height = 70, Fill = Brushes.White, RadiusX = 1, RadiusY = 1
        };
        // Clamped so the 2-wide mark stays inside the right edge.
        Canvas.SetLeft(mark, Math.Min(Strip.ActualWidth - 2, left));
        Canvas.SetTop(mark, -6);

        var tag = new Border
        {
            Background = (Brush)FindResource("Vm"), CornerRadius = new CornerRadius(3),
            Padding = new Thickness(5, 1, 5, 1),
            Child = new TextBlock
            {
                Text = $"{_stripMinute / 60:00}:{_stripMinute % 60:00}",
                FontFamily = (FontFamily)FindResource("Mono"), FontWeight = FontWeights.SemiBold, FontSize = 10,
                Foreground = Brushes.White
            }
        };
        // The time tag is centred on the mark by shifting it 20 left, and kept between 0 and width
        // − 42 so it is not cut off at either end.
        Canvas.SetLeft(tag, Math.Max(0, Math.Min(Strip.ActualWidth - 42, left - 20)));
        Canvas.SetTop(tag, 4);

        StripMarkLayer.Children.Add(mark);
        StripLabelLayer.Children.Add(tag);
    }

    /// <summary>
    /// Stacks a gradient, a grain overlay and the upper-cased name, and adds a dark translucent
    /// cover on top for past slots.
    /// </summary>
    private FrameworkElement GenreTile(string? name, string? from, string? to, string? ink,
        double fontSize, bool past)
    {
        var grid = new Grid { ClipToBounds = true };
        grid.Children.Add(new Border { Background = Visuals.Gradient(from, to), CornerRadius = new CornerRadius(4) });
        grid.Children.Add(new Rectangle { Fill = Visuals.Grain, Opacity = 0.45, RadiusX = 4, RadiusY = 4 });
        grid.Children.Add(new TextBlock
        {
            Text = Visuals.Upper(name), FontFamily = (FontFamily)FindResource("Wide"),
            FontStretch = FontStretches.Expanded, FontWeight = FontWeights.ExtraBold, FontSize = fontSize,
            Foreground = Visuals.Solid(ink) ?? Brushes.White, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(8, 0, 6, 7), TextTrimming = TextTrimming.CharacterEllipsis
        });
        if (past) grid.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x9E, 12, 11, 10)), CornerRadius = new CornerRadius(4)
        });
        return grid;
    }

    /// <summary>
    /// A missing schedule means it has not arrived yet, while a schedule with no `next` means there
    /// is no announcement, so the two get different texts.
    /// </summary>
    private void ApplyCards(JObject s)
    {
        var schedule = s["schedule"] as JObject;
        var next = (string?)schedule?["next"];
        NextAnnTime.Text = next ?? "—";
        NextAnnWhat.Text = schedule == null ? "Anons listesi bekleniyor"
            : next != null ? (string?)schedule["nextWhat"] ?? "" : "Yayında anons yok";
        NavAnnBadge.Text = next ?? "";

        // Only the first two history entries are shown; the card is rebuilt only when their
        // serialized form changes.
        var recent = (s["history"] as JArray)?.OfType<JObject>().Take(2).ToList() ?? [];
        var recentKey = string.Join("|", recent.Select(h => h.ToString(Newtonsoft.Json.Formatting.None)));
        if (recentKey == _recentKey) return;
        _recentKey = recentKey;
        RecentList.Items.Clear();
        foreach (var h in recent) RecentList.Items.Add(HistoryRow(h, 30, compact: true));
        // Placeholder row when there is no history yet.
        if (recent.Count == 0)
            RecentList.Items.Add(new TextBlock { Text = "Henüz çalan yok", FontSize = 12.5, Foreground = (Brush)FindResource("Fg3") });
    }

    /// <summary>
    /// Builds one history row: thumbnail column of the given size, title and subtitle, and time.
    /// `compact` shrinks spacing and fonts for the side card.
    /// </summary>
    private FrameworkElement HistoryRow(JObject h, double thumb, bool compact)
    {
        var ann = (string?)h["kind"] == "anons";
        var grid = new Grid
        {
            Margin = new Thickness(0, 0, 0, compact ? 7 : 10),
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(thumb) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            }
        };
        var cover = Visuals.Image((string?)h["cover"], 96);
        // Without a cover image the thumbnail is a plain tile, tinted differently for
        // announcements.
        FrameworkElement icon = cover == null
            ? new Border { CornerRadius = new CornerRadius(3), Background = (Brush)FindResource(ann ? "VmSoft" : "Bg3"), Width = thumb, Height = thumb }
            : new Border
            {
                CornerRadius = new CornerRadius(3), ClipToBounds = true, Width = thumb, Height = thumb,
                Child = new Image { Source = cover, Stretch = Stretch.UniformToFill }
            };
        grid.Children.Add(icon);

        var texts = new StackPanel { Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock { FontWeight = FontWeights.SemiBold, FontSize = compact ? 12.5 : 14, TextTrimming = TextTrimming.CharacterEllipsis };
        if (ann) title.Inlines.Add(new Run(Visuals.Tracked("ANONS") + "  ")
        {
            Foreground = (Brush)FindResource("Vm"), FontFamily = (FontFamily)FindResource("Mono"), FontSize = 9.5
        });
        title.Inlines.Add(new Run((string?)h["title"] ?? ""));
        texts.Children.Add(title);
        texts.Children.Add(new TextBlock { Text = (string?)h["sub"] ?? "", FontSize = compact ? 11.5 : 12, Foreground = (Brush)FindResource("Fg3"), TextTrimming = TextTrimming.CharacterEllipsis });
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        var time = (string?)h["at"] ?? "";
        // In compact mode only the last five characters of `at` are kept, so an eight-character
        // value shows just its final five.
        var clock = new TextBlock { Text = compact && time.Length > 5 ? time.Substring(time.Length - 5) : time, Style = (Style)FindResource("MonoText"), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(clock, 2);
        grid.Children.Add(clock);
        return grid;
    }

    /// <summary>
    /// Maps the checked nav button to a page name; any other sender means the now view. It is
    /// forced so the page is rebuilt and scrolled even if its data key is unchanged.
    /// </summary>
    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // Returns while the window is not initialized, as Checked can be raised while the XAML is
        // still loading.
        if (!IsInitialized) return;
        _page = sender == NavFlow ? "flow" : sender == NavAnn ? "ann" : sender == NavHistory ? "history"
            : sender == NavArchive ? "archive" : "now";
        NowView.Visibility = _page == "now" ? Visibility.Visible : Visibility.Collapsed;
        PageView.Visibility = _page == "now" ? Visibility.Collapsed : Visibility.Visible;
        Ambient.Visibility = _page == "now" ? Visibility.Visible : Visibility.Collapsed;
        RenderPage(force: true);
    }

    /// <summary>
    /// Builds a key from only the data the open page shows. The flow page includes minute / 15, so
    /// it also refreshes every quarter hour to move its playing tag.
    /// </summary>
    private void RenderPage(bool force)
    {
        if (_state == null || _page == "now") return;
        var data = _page switch
        {
            "flow" => new JArray { _state["slots"] ?? new JArray(), _state["archive"] ?? new JObject(),
                ((int?)_state["minute"] ?? 0) / 15 },
            "ann" => _state["schedule"],
            "history" => _state["history"],
            _ => new JArray { _state["archive"] ?? new JObject(), _state["library"] ?? new JObject() },
        };
        var key = _page + data?.ToString(Newtonsoft.Json.Formatting.None);
        if (!force && key == _pageKey) return;
        _pageKey = key;

        PageBody.Children.Clear();
        switch (_page)
        {
            case "flow": RenderFlow(_state); break;
            case "ann": RenderAnn(_state); break;
            case "history": RenderHistory(_state); break;
            default: RenderArchive(_state); break;
        }
        // A forced render (navigation) starts at the top. If a playing row was recorded, it is
        // then scrolled to 120 above that row at ContextIdle, after layout has placed it.
        if (force) PageScroll.ScrollToTop();
        if (!force || _flowNowRow == null) return;
        var row = _flowNowRow;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            PageScroll.UpdateLayout();
            // Measures the row's offset inside `PageBody` only after `UpdateLayout`, as before
            // that the position would not be final.
            var y = row.TranslatePoint(new Point(0, 0), PageBody).Y;
            PageScroll.ScrollToVerticalOffset(Math.Max(0, y - 120));
        }), DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Sets the shared page header; an empty subtitle collapses its line.
    /// </summary>
    private void Header(string eyebrow, string title, string sub)
    {
        PageEyebrow.Text = Visuals.Tracked(eyebrow);
        PageTitle.Text = title;
        PageSub.Text = sub;
        PageSub.Visibility = sub.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RenderFlow(JObject s)
    {
        // Cleared first so a render with no playing slot leaves nothing to scroll to.
        _flowNowRow = null;
        Header("AKIŞ", "Yayın akışı", "Her gün bu akış çalar. Web sitesinden düzenlenir (soldaki \"Akışı düzenle\"); değişiklik en geç bir saatte buraya gelir.");
        var slots = (s["slots"] as JArray)?.OfType<JObject>().OrderBy(o => (int?)o["hour"] ?? 0).ToList() ?? [];
        var archive = s["archive"] as JObject;
        var genreCounts = new Dictionary<string, JObject>();
        // Genre download counts indexed by name; if names repeat, the last entry wins.
        foreach (var g in (archive?["genres"] as JArray)?.OfType<JObject>() ?? [])
            genreCounts[(string?)g["name"] ?? ""] = g;
        var minute = (int?)s["minute"] ?? 0;
        // Before the first slot starts, the previous day's last slot is still running, so the last
        // row is tagged playing and all others upcoming.
        var beforeFirst = slots.Count > 0 && minute < ((int?)slots[0]["hour"] ?? 0) * 60;

        for (int i = 0; i < slots.Count; i++)
        {
            var hour = (int?)slots[i]["hour"] ?? 0;
            var end = i + 1 < slots.Count ? (int?)slots[i + 1]["hour"] ?? 24 : 24;
            var name = (string?)slots[i]["name"] ?? "";
            // For example, with slots 9, 12 and 18 at minute 300 the 18 row plays; at minute 780
            // the 9 row is done, 12 plays and 18 is upcoming.
            var status = beforeFirst ? (i == slots.Count - 1 ? "ÇALIYOR" : "SIRADA")
                : minute >= end * 60 ? "ÇALDI" : minute >= hour * 60 ? "ÇALIYOR" : "SIRADA";

            // Finished slots are dimmed.
            var row = new Grid { Margin = new Thickness(0, 0, 0, 10), Opacity = status == "ÇALDI" ? 0.55 : 1 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var timebox = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            timebox.Children.Add(new TextBlock
            {
                Text = $"{hour:00}:00", FontFamily = (FontFamily)FindResource("Mono"), FontSize = 18,
                FontWeight = FontWeights.Medium,
                Foreground = status == "ÇALIYOR" ? (Brush)FindResource("Fg") : (Brush)FindResource("Fg2")
            });
            timebox.Children.Add(new TextBlock { Text = $"→ {end:00}:00", Style = (Style)FindResource("MonoText") });
            row.Children.Add(timebox);

            var tile = GenreTile("", (string?)slots[i]["from"], (string?)slots[i]["to"], null, 9, false);
            tile.Width = 44;
            tile.Height = 44;
            tile.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetColumn(tile, 1);
            row.Children.Add(tile);

            var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            texts.Children.Add(new TextBlock { Text = name, FontSize = 16, FontWeight = FontWeights.SemiBold });
            var count = genreCounts.TryGetValue(name, out var g) ? g : null;
            texts.Children.Add(new TextBlock
            {
                Text = count == null ? "Tarz modu · karışık"
                    : $"Tarz modu · karışık · {(int?)count["ready"]}/{(int?)count["total"]} şarkı inmiş",
                FontSize = 12, Foreground = (Brush)FindResource("Fg3")
            });
            Grid.SetColumn(texts, 2);
            row.Children.Add(texts);

            var tag = MakeTag(status, filled: status == "ÇALIYOR");
            Grid.SetColumn(tag, 3);
            row.Children.Add(tag);

            PageBody.Children.Add(row);
            PageBody.Children.Add(new Border { Height = 1, Background = (Brush)FindResource("Line"), Margin = new Thickness(0, 0, 0, 10) });
            // The playing row is recorded for the scroll in `RenderPage`.
            if (status == "ÇALIYOR") _flowNowRow = row;
        }
        // Footnote that the hours before the first slot keep the last slot playing, matching the
        // strip and `NextSlotText`.
        if (slots.Count > 0)
            PageBody.Children.Add(new TextBlock
            {
                Text = $"00:00–{(int?)slots[0]["hour"]:00}:00 arası son dilim çalmaya devam eder.",
                FontSize = 12, Foreground = (Brush)FindResource("Fg3")
            });
    }

    /// <summary>
    /// Small outlined label, or filled with the accent color when `filled`, used for slot status
    /// and downloading items.
    /// </summary>
    private Border MakeTag(string text, bool filled) => new()
    {
        VerticalAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(3), Padding = new Thickness(6, 2, 6, 2),
        Background = filled ? (Brush)FindResource("Vm") : Brushes.Transparent,
        BorderBrush = filled ? (Brush)FindResource("Vm") : (Brush)FindResource("Line"), BorderThickness = new Thickness(1),
        Child = new TextBlock
        {
            Text = Visuals.Tracked(text), FontFamily = (FontFamily)FindResource("Mono"), FontWeight = FontWeights.SemiBold,
            FontSize = 9.5, Foreground = filled ? Brushes.White : (Brush)FindResource("Fg3")
        }
    };

    /// <summary>
    /// Lists each announcement plan with its items, then the upcoming ones; the header uses the
    /// same missing-schedule and no-next wording as the side card.
    /// </summary>
    private void RenderAnn(JObject s)
    {
        var schedule = s["schedule"] as JObject;
        var next = (string?)schedule?["next"];
        Header("ANONSLAR", next != null ? "Sıradaki kuşak " + next : "Anonslar",
            schedule == null ? "Anons listesi bekleniyor."
            : next == null ? "Yayında anons yok."
            : (string?)schedule["nextWhat"] ?? "");

        foreach (var plan in (schedule?["plans"] as JArray)?.OfType<JObject>() ?? [])
        {
            PageBody.Children.Add(new TextBlock
            {
                Text = Visuals.Tracked(((string?)plan["label"] ?? "").ToUpper(Turkish)),
                Style = (Style)FindResource("Eyebrow"), Foreground = (Brush)FindResource("Vm"),
                Margin = new Thickness(0, 6, 0, 8)
            });
            foreach (var it in (plan["items"] as JArray)?.OfType<JObject>() ?? [])
            {
                var item = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
                // The downloading tag appears only when `ready` is explicitly false. It is added
                // before the caption so it docks right and the caption fills the rest.
                if ((bool?)it["ready"] == false)
                {
                    var tag = MakeTag("İNİYOR", false);
                    DockPanel.SetDock(tag, Dock.Right);
                    item.Children.Add(tag);
                }
                var ends = (string?)it["ends"];
                var caption = new TextBlock { FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis };
                caption.Inlines.Add(new Run((string?)it["title"] ?? "") { FontWeight = FontWeights.SemiBold });
                if (ends != null)
                    caption.Inlines.Add(new Run($"  ·  {ends} tarihine kadar")
                        { Foreground = (Brush)FindResource("Fg3"), FontSize = 12 });
                item.Children.Add(caption);
                PageBody.Children.Add(item);
            }
            PageBody.Children.Add(new Border { Height = 1, Background = (Brush)FindResource("Line"), Margin = new Thickness(0, 6, 0, 8) });
        }

        // The "starting soon" section appears only when there are upcoming entries.
        var upcoming = (schedule?["upcoming"] as JArray)?.OfType<JObject>().ToList() ?? [];
        if (upcoming.Count > 0)
        {
            PageBody.Children.Add(new TextBlock
            {
                Text = Visuals.Tracked("BAŞLAYACAK"), Style = (Style)FindResource("Eyebrow"), Margin = new Thickness(0, 6, 0, 8)
            });
            foreach (var u in upcoming)
                PageBody.Children.Add(new TextBlock
                {
                    Text = $"{(string?)u["starts"]}  ·  {(string?)u["title"]}  ·  {(string?)u["plan"]}",
                    FontSize = 13, Foreground = (Brush)FindResource("Fg2"), Margin = new Thickness(0, 0, 0, 6)
                });
        }
    }

    /// <summary>
    /// Full history with larger 40-unit thumbnails and non-compact rows showing the whole time
    /// text.
    /// </summary>
    private void RenderHistory(JObject s)
    {
        Header("GEÇMİŞ", "Son çalanlar", "Bu bilgisayarda son 7 gün: mağazada ne çaldığını buradan görebilirsiniz.");
        var history = (s["history"] as JArray)?.OfType<JObject>().ToList() ?? [];
        if (history.Count == 0)
            PageBody.Children.Add(new TextBlock { Text = "Henüz çalan yok.", Foreground = (Brush)FindResource("Fg3") });
        foreach (var h in history) PageBody.Children.Add(HistoryRow(h, 40, compact: false));
    }

    private void RenderArchive(JObject s)
    {
        var library = s["library"] as JObject;
        var archive = s["archive"] as JObject;
        var total = (int?)library?["total"] ?? 0;
        var done = (int?)library?["done"] ?? 0;
        // Same integer percent as the store chip, so both agree.
        var percent = total > 0 ? 100 * done / total : 0;
        var state = (string?)library?["state"];
        var bytes = (long?)archive?["bytes"] ?? 0;

        // Bytes shown in GiB with one decimal: 5368709120 gives 5.0.
        Header("ARŞİV", $"%{percent}  ·  {bytes / 1024.0 / 1024 / 1024:0.0} GB",
            state switch
            {
                "ready" => "Arşiv tamam. Son kontrol " + ((string?)library?["checkedAt"] ?? "—") + ".",
                "downloading" => $"Yeni müzikler iniyor. Yayın etkilenmez; en fazla {((int?)library?["speedKbps"] ?? 6000) / 1000} Mbps kullanılır.",
                _ => (string?)library?["message"] ?? "Arşiv açılıyor…"
            });

        foreach (var g in (archive?["genres"] as JArray)?.OfType<JObject>() ?? [])
        {
            var ready = (int?)g["ready"] ?? 0;
            // A total of at least 1 keeps the ratio from dividing by zero; a missing total counts
            // as 1.
            var max = Math.Max(1, (int?)g["total"] ?? 1);

            var row = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });

            var tile = GenreTile("", (string?)g["from"], (string?)g["to"], null, 9, false);
            tile.Width = tile.Height = 26;
            tile.HorizontalAlignment = HorizontalAlignment.Left;
            row.Children.Add(tile);

            var name = new TextBlock { Text = (string?)g["name"], FontSize = 14, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(name, 1);
            row.Children.Add(name);

            var bar = new Grid { Height = 4, VerticalAlignment = VerticalAlignment.Center };
            bar.Children.Add(new Border { Background = (Brush)FindResource("Track"), CornerRadius = new CornerRadius(2) });
            var fill = new Border
            {
                Background = Visuals.Gradient((string?)g["from"], (string?)g["to"]),
                CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left, Width = 0
            };
            bar.Children.Add(fill);
            var ratio = ready / (double)max;
            // The bar's width is not known when it is built, so the fill is sized from its
            // `ActualWidth` on each resize.
            bar.SizeChanged += (_, _) => fill.Width = bar.ActualWidth * ratio;
            Grid.SetColumn(bar, 2);
            row.Children.Add(bar);

            var count = new TextBlock { Text = $"{ready}/{max} şarkı", Style = (Style)FindResource("MonoText"),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(count, 3);
            row.Children.Add(count);

            PageBody.Children.Add(row);
        }

        var nextUpdate = (string?)library?["nextUpdate"];
        // A missing flag counts as on, matching the store header checkbox.
        var updates = (bool?)library?["updates"] ?? true;
        PageBody.Children.Add(new Border { Height = 1, Background = (Brush)FindResource("Line"), Margin = new Thickness(0, 6, 0, 12) });
        PageBody.Children.Add(new TextBlock
        {
            Text = updates
                ? "Aylık yeni müzik açık: albümlerin bir kısmı (en fazla 5) ayda bir yenilenir" + (nextUpdate != null ? $"; sıradaki {nextUpdate}" : "") + "."
                : "Aylık yeni müzik kapalı: albüm listesi sabit kalır (akışa eklenen yeni tarz yine iner).",
            FontSize = 12.5, Foreground = (Brush)FindResource("Fg2"), TextWrapping = TextWrapping.Wrap
        });
        PageBody.Children.Add(new TextBlock
        {
            Text = $"{(int?)archive?["albums"] ?? 0} albüm · {(int?)archive?["tracks"] ?? 0} şarkı · arşiv bu bilgisayara özel şifreli",
            Style = (Style)FindResource("MonoText"), Margin = new Thickness(0, 10, 0, 0)
        });
    }

    /// <summary>
    /// Shows one of the three screens and closes the logout confirmation off the player screen.
    /// </summary>
    private void ShowScreen(string screen)
    {
        var alreadyLogin = LoginScreen.Visibility == Visibility.Visible;
        PlayerScreen.Visibility = screen == "player" ? Visibility.Visible : Visibility.Collapsed;
        LoginScreen.Visibility = screen == "login" ? Visibility.Visible : Visibility.Collapsed;
        ExpiredScreen.Visibility = screen == "expired" ? Visibility.Visible : Visibility.Collapsed;
        if (screen != "player") LogoutConfirm.Visibility = Visibility.Collapsed;
        // Only on entering the login screen is the button re-enabled and focus moved: to the user
        // box if it is empty, else to the password.
        if (screen == "login" && !alreadyLogin)
        {
            LoginButton.IsEnabled = true;
            (UserBox.Text.Length == 0 ? (UIElement)UserBox : PassBox).Focus();
        }
    }

    /// <summary>
    /// A reconnect changes nothing here and the next state redraws. A loss forces the player screen
    /// into a connecting look with both transport buttons disabled.
    /// </summary>
    private void ShowConnection(bool connected)
    {
        if (connected) return;
        ShowScreen("player");
        LiveEyebrow.Text = Visuals.Tracked("MOTORA BAĞLANILIYOR");
        NextButton.IsEnabled = false;
        PlayButton.IsEnabled = false;
    }

    // ----- giriş formu -----
    private void Login_Click(object sender, RoutedEventArgs e)
    {
        // User and branch are trimmed; the password is sent as typed, and the branch needs at
        // least two characters.
        var user = UserBox.Text.Trim();
        var branch = BranchBox.Text.Trim();
        if (user.Length == 0 || PassBox.Password.Length == 0 || branch.Length < 2)
        {
            LoginError.Text = "Kullanıcı adı, şifre ve şube adını (en az 2 harf) yazın.";
            return;
        }

        LoginError.Text = "Giriş yapılıyor…";
        // Disabling the button blocks repeat submits until `OnLoginResult` or the guard re-enables
        // it.
        LoginButton.IsEnabled = false;
        _link.Send(new JObject { ["t"] = "login", ["username"] = user, ["password"] = PassBox.Password, ["branch"] = branch });

        // If no result arrives within 30 seconds, the guard re-enables the button and asks to try
        // again; it does nothing if a result already re-enabled it.
        var guard = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        guard.Tick += (_, _) => { guard.Stop(); if (!LoginButton.IsEnabled) { LoginButton.IsEnabled = true; LoginError.Text = "Cevap alınamadı. Tekrar deneyin."; } };
        guard.Start();
    }

    /// <summary>
    /// Re-enables the button. On success it clears the password and message, since the next state
    /// moves the window off the login screen; on failure it shows the engine's error or a fallback.
    /// </summary>
    private void OnLoginResult(JObject r)
    {
        LoginButton.IsEnabled = true;
        if ((bool?)r["ok"] == true)
        {
            PassBox.Clear();
            LoginError.Text = "";
            return;
        }
        LoginError.Text = (string?)r["error"] ?? "Giriş yapılamadı.";
    }

    // ----- motor paneli -----
    private void DrawProgress()
    {
        // Fraction clamped to 0–1, and 0 when the duration is 0. For example, 90 of 180 on a
        // 400-wide track fills 200.
        var fraction = _dur > 0 ? Math.Max(0, Math.Min(1, _pos / _dur)) : 0;
        ProgressFill.Width = ProgressTrack.ActualWidth * fraction;
    }

    /// <summary>
    /// The only path that really closes the window; the flag makes the `Closing` handler let it
    /// through.
    /// </summary>
    public void Quit()
    {
        _quitting = true;
        Close();
    }

    private void Restored(string how)
    {
        // Acts only on a visible, normal window; `EnsureOnScreen` reports whether it had to move
        // the window back onto a screen.
        if (!IsVisible || WindowState != WindowState.Normal) return;
        var moved = WindowPlacement.EnsureOnScreen(this);
        WindowFrame.Repaint(this);
        Log.Info($"Pencere {how}: konum {Left:0},{Top:0}, boyut {ActualWidth:0}×{ActualHeight:0}{(moved ? ", ekran dışındaydı, ortaya alındı" : "")}");
    }

    private void BringToFront()
    {
        Log.Info($"Pencere öne getiriliyor (durum {WindowState}, görünür {IsVisible})");
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Show();
        Activate();
        // Setting Topmost on and then off raises the window above others without leaving it
        // pinned.
        Topmost = true;
        Topmost = false;
    }

    /// <summary>
    /// Durations under an hour show as m:ss and longer ones as h:mm:ss: 75 gives 1:15 and 3725
    /// gives 1:02:05. Zero, negative and NaN give 0:00.
    /// </summary>
    private static string Format(double seconds)
    {
        if (seconds <= 0 || double.IsNaN(seconds)) return "0:00";
        var t = TimeSpan.FromSeconds(seconds);
        return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : $"{(int)t.TotalMinutes}:{t.Seconds:00}";
    }

    private void Volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignores changes made by `ApplyNow` and any raised before the window is loaded.
        if (_applyingState || !IsLoaded) return;
        _lastUserVolume = DateTime.Now;
        // The value is truncated to an integer, so 42.7 is sent as 42.
        _link.Send(new JObject { ["t"] = "volume", ["v"] = (int)e.NewValue });
    }

    private void Next_Click(object sender, RoutedEventArgs e) =>
        _link.Send(new JObject { ["t"] = "next" });

    // Etkin durumunu _paused'da hatırlıyor
    private bool _paused;

    /// <summary>
    /// Flips the icon at once for feedback and sends the new state; the next engine state overrides
    /// it if the engine disagrees.
    /// </summary>
    private void PlayPause_Click(object sender, RoutedEventArgs e)
    {
        _paused = !_paused;
        PlayIcon.Data = (Geometry)FindResource(_paused ? "IconPlay" : "IconPause");
        PlayIcon.Margin = new Thickness(_paused ? 3 : 0, 0, 0, 0);
        _link.Send(new JObject { ["t"] = "pause", ["on"] = _paused });
    }

    private void Quaveria_Click(object sender, RoutedEventArgs e)
    {
        // Opens the page in the default browser through the shell; any failure is logged, not
        // shown.
        try { Process.Start(new ProcessStartInfo("https://dalgases.example") { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { Log.Warn("Tarayıcı açılamadı: " + ex.Message); }
    }

    private void Support_Click(object sender, RoutedEventArgs e)
    {
        // Same shell launch as above, for the support path under `ServerApi.BaseUrl`.
        try { Process.Start(new ProcessStartInfo(ServerApi.BaseUrl + "/destek") { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { Log.Warn("Tarayıcı açılamadı: " + ex.Message); }
    }

    private void Logout_Click(object sender, RoutedEventArgs e) =>
        LogoutConfirm.Visibility = Visibility.Visible;

    private void LogoutCancel_Click(object sender, RoutedEventArgs e) =>
        LogoutConfirm.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Hides the confirmation and asks the engine to log out; the screen changes when its next
    /// state arrives.
    /// </summary>
    private void LogoutConfirm_Click(object sender, RoutedEventArgs e)
    {
        LogoutConfirm.Visibility = Visibility.Collapsed;
        _link.Send(new JObject { ["t"] = "logout" });
    }

    /// <summary>
    /// Time of the last updates checkbox click, read by `ApplyStore` to hold off state updates for
    /// three seconds.
    /// </summary>
    private DateTime _lastUpdatesClick = DateTime.MinValue;

    private void Updates_Click(object sender, RoutedEventArgs e)
    {
        _lastUpdatesClick = DateTime.Now;
        // Sends the checkbox state as the user left it; a null checked state counts as off.
        _link.Send(new JObject { ["t"] = "updates", ["on"] = UpdatesBox.IsChecked == true });
    }

    private void FlowEdit_Click(object sender, RoutedEventArgs e)
    {
        // Opens the login page in the browser, then tells the engine the flow is being edited,
        // even if the browser failed to open.
        try { Process.Start(new ProcessStartInfo(ServerApi.BaseUrl + "/giris") { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { Log.Warn("Tarayıcı açılamadı: " + ex.Message); }
        _link.Send(new JObject { ["t"] = "flow-edit" });
    }
}
