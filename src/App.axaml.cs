/*
 * Runs a tray-only desktop app that counts down to the next prayer time, plays adhan and dua
 * sounds, opens an idle screensaver, and stages and applies updates. After the config loads, a
 * one-second DispatcherTimer drives TickAsync. Each tick reloads the day's times when the date
 * changes, fetches the next prayer, and pushes text into the tray menu and any open windows, then
 * checks idle time and updates. Menu toggles write into the shared ConfigService config and save
 * it. Choices that change which item is checked rebuild the whole tray through RefreshMenu. The
 * window fields hold at most one home, screensaver and city picker; their Closed handlers clear
 * them, and the idle and update checks read them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using EzanVakti.Models;
using EzanVakti.Platform;
using EzanVakti.Services;
using EzanVakti.Views;

namespace EzanVakti;

/// <summary>
/// Menü-bar uygulaması: tray simgesi, geri sayım menüsü, ezan/dua sesleri,
/// boşta ekran koruyucu ve güncellemeler.
/// </summary>
public class App : Application
{
    private TrayIcon? _tray;
    private DispatcherTimer? _timer;
    /// <summary>
    /// Re-entry guard for TickAsync: the timer keeps firing every second while an earlier tick may
    /// still be awaiting a service call, so overlapping ticks return at once.
    /// </summary>
    private bool _ticking;

    // Önbellek
    private NextPrayerInfo? _next;
    private PrayerTimes? _today;
    /// <summary>
    /// The date _today was fetched for. MinValue never matches a real date, so the first tick
    /// always loads the times.
    /// </summary>
    private DateTime _timesLoadedFor = DateTime.MinValue;

    // Pencereler (en fazla birer tane)
    private HomeWindow? _home;
    private ScreensaverWindow? _screensaver;
    private CityPickerWindow? _cityPicker;

    // Tray menüsü elemanları
    private NativeMenuItem? _countdownItem;
    private NativeMenuItem? _locationItem;
    private NativeMenuItem? _adhanItem;
    private NativeMenuItem? _reminderItem;
    private NativeMenuItem? _startupItem;
    private NativeMenuItem? _screensaverItem;
    private NativeMenu? _timesMenu;
    private DateTime _lastUpdateCheck = DateTime.MinValue;
    /// <summary>
    /// UTC moment before which CheckIdle will not open the screensaver. It is pushed 20 seconds
    /// ahead whenever a screensaver window closes.
    /// </summary>
    private DateTime _screensaverBlockedUntil = DateTime.MinValue;
    private NativeMenuItem? _updateItem;
    /// <summary>
    /// Minimum gap between automatic update checks in CheckUpdates. A manual check also resets the
    /// gap.
    /// </summary>
    private static readonly TimeSpan UpdateInterval = TimeSpan.FromHours(6);

    public static App? Instance => Current as App;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Sadece tray ikonu var — son pencere kapanınca çıkma;
        // NativeMenu'den "Çıkış" ile çık.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        // None of the start paths is awaited, so the base call runs while StartAsync is still
        // loading the config.
        if (Preview.UpdateTest) Preview.RunUpdateTestAsync();
        else if (Preview.Enabled) Preview.RunAsync();
        else StartAsync();
        base.OnFrameworkInitializationCompleted();
    }

    private async Task StartAsync()
    {
        // The config must be loaded before BuildTray, because the menu reads each item's initial
        // checked state and the location label from it.
        await ConfigService.Instance.LoadAsync();
        AdhanService.Instance.EnsureFolders();
        MediaService.EnsureFolder();

        BuildTray();

        // The timer is started after the tray exists, so SetMenuBar has a tray to write into from
        // the first tick.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => _ = TickAsync();
        _timer.Start();

        // With no location saved, only the city picker opens. Timer ticks meanwhile show "Şehir
        // seçilmedi", and closing the picker runs a tick of its own.
        if (!ConfigService.Instance.HasLocation)
            OpenCityPicker();
        else
            await TickAsync();
    }

    // ---------------- Tray ----------------

    private void BuildTray()
    {
        // These disabled items only act as labels. SetMenuBar rewrites their headers on every
        // tick.
        _countdownItem = new NativeMenuItem("Vakitler yükleniyor…") { IsEnabled = false };
        _locationItem = new NativeMenuItem(ConfigService.Instance.GetLocationDisplay()) { IsEnabled = false };

        _timesMenu = new NativeMenu();
        var timesItem = new NativeMenuItem("Bugünün Vakitleri") { Menu = _timesMenu };

        var homeItem = new NativeMenuItem("🕌 Ana Ekran");
        homeItem.Click += (_, _) => ShowHome();

        var cityItem = new NativeMenuItem("📍 Şehir Seç…");
        cityItem.Click += (_, _) => OpenCityPicker();

        // Turning the adhan off also stops any sound that is playing, and tells an open home
        // window to redraw its adhan state.
        _adhanItem = Toggle("🔊 Ezan Sesi", ConfigService.Instance.Config.AdhanEnabled, async v =>
        {
            ConfigService.Instance.Config.AdhanEnabled = v;
            if (!v) AdhanService.Instance.Stop();
            await ConfigService.Instance.SaveAsync();
            _home?.RefreshAdhanState();
        });

        var stopItem = new NativeMenuItem("⏹ Ezanı Durdur");
        stopItem.Click += (_, _) => AdhanService.Instance.Stop();

        _reminderItem = Toggle("⏰ Vakit Çıkış Uyarısı", ConfigService.Instance.Config.ReminderEnabled, async v =>
        {
            ConfigService.Instance.Config.ReminderEnabled = v;
            await ConfigService.Instance.SaveAsync();
        });

        // The initial check state comes from the login item itself, not from the config. The
        // config flag is only kept in step with it.
        _startupItem = Toggle("🚀 Girişte Başlat", MacLoginItem.IsEnabled, async v =>
        {
            MacLoginItem.Set(v);
            ConfigService.Instance.Config.StartWithWindows = v;
            await ConfigService.Instance.SaveAsync();
        });

        var duaItem = BuildDuaMenu();
        var chooseItem = BuildAdhanChooseMenu();

        var imgPacksItem = new NativeMenuItem("⬇ Görsel Paketi İndir…");
        imgPacksItem.Click += (_, _) => OpenPacks(PackKind.Image);
        var adhanPacksItem = new NativeMenuItem("⬇ Hazır Ezan İndir…");
        adhanPacksItem.Click += (_, _) => OpenPacks(PackKind.Adhan);

        // Shows the running version with three components. RefreshUpdateItem later replaces this
        // header with progress, staged or error text.
        _updateItem = new NativeMenuItem($"🔄 Güncellemeleri Denetle  (v{UpdateService.Current.ToString(3)})");
        _updateItem.Click += (_, _) => OnUpdateClicked();

        var quitItem = new NativeMenuItem("Çıkış");
        quitItem.Click += (_, _) => Quit();

        var menu = new NativeMenu
        {
            Items =
            {
                _countdownItem,
                _locationItem,
                new NativeMenuItemSeparator(),
                homeItem,
                timesItem,
                cityItem,
                new NativeMenuItemSeparator(),
                _adhanItem,
                chooseItem,
                duaItem,
                stopItem,
                _reminderItem,
                BuildScreensaverMenu(),
                new NativeMenuItemSeparator(),
                imgPacksItem,
                adhanPacksItem,
                _startupItem,
                _updateItem,
                new NativeMenuItemSeparator(),
                quitItem,
            },
        };

        _tray = new TrayIcon
        {
            Icon = MenuBarIcon.Current(),
            ToolTipText = "Ezan Vakti",
            Menu = menu,
            IsVisible = true,
        };
    }

    /// <summary>Menü elemanlarını yeniden kur (ses seçimi değişince).</summary>
    private void RefreshMenu()
    {
        // Disposes the old tray and builds a new one, so every menu-item field is reassigned. The
        // countdown header shows the loading text until the next tick rewrites it. Exceptions are
        // swallowed so a failed rebuild does not escape into the click handler that called it.
        try
        {
            _tray?.Dispose();
            BuildTray();
        }
        catch { }
    }

    private NativeMenuItem BuildDuaMenu()
    {
        var cfg = ConfigService.Instance.Config;
        var menu = new NativeMenu();
        // Each row gives the sound folder, the menu label, and getter/setter closures over the
        // shared config object.
        var items = new (string folder, string label, Func<bool> get, Action<bool> set)[]
        {
            ("Dua", "Ezan Duası (ezandan sonra)", () => cfg.DuaEnabled, v => cfg.DuaEnabled = v),
            ("Sabah-Duasi", "Sabah Duası (sabah ezanından sonra)", () => cfg.SabahDuasiEnabled, v => cfg.SabahDuasiEnabled = v),
            ("Aksam-Duasi", "Akşam Duası (akşam ezanından sonra)", () => cfg.AksamDuasiEnabled, v => cfg.AksamDuasiEnabled = v),
            ("Tesbihat", "Tesbihat (vakitten sonra)", () => cfg.TesbihatEnabled, v => cfg.TesbihatEnabled = v),
        };
        foreach (var (folder, label, get, set) in items)
        {
            // When a folder has no sound file, its toggle still shows the saved setting but is
            // disabled and marked "(ses yok)".
            var has = HasAny(folder);
            var item = Toggle(has ? label : label + "  (ses yok)",
                              get(), async v =>
            {
                set(v);
                await ConfigService.Instance.SaveAsync();
            });
            item.IsEnabled = has;
            menu.Items.Add(item);
        }
        // Tesbihat gecikmesi
        var delayMenu = new NativeMenu();
        // Toggle only flips the item that was clicked, so this group would end up with several
        // checks. The handler ignores the flipped value, stores this option's minutes, and
        // rebuilds the tray so that only the saved value is checked.
        foreach (int value in new[] { 5, 10, 15, 20, 30, 45 })
        {
            var mi = Toggle($"Vakitten {value} dk sonra", cfg.TesbihatDelayMinutes == value, async _ =>
            {
                cfg.TesbihatDelayMinutes = value;
                await ConfigService.Instance.SaveAsync();
                RefreshMenu();
            });
            delayMenu.Items.Add(mi);
        }
        menu.Items.Add(new NativeMenuItem("⏱ Tesbihat Süresi") { Menu = delayMenu });
        menu.Items.Add(new NativeMenuItemSeparator());
        foreach (var (folder, label, _, _) in items)
        {
            if (!HasAny(folder)) continue;
            // The label is cut at the first parenthesis: "Ezan Duası (ezandan sonra)" becomes "▶
            // Ezan Duası Dinle". Only folders that have a sound get a play item.
            var play = new NativeMenuItem("▶ " + label.Split('(')[0].Trim() + " Dinle");
            play.Click += (_, _) => AdhanService.Instance.PlayNow(folder);
            menu.Items.Add(play);
        }
        return new NativeMenuItem("🤲 Dualar") { Menu = menu };
    }

    private NativeMenuItem BuildAdhanChooseMenu()
    {
        var cfg = ConfigService.Instance.Config;
        var menu = new NativeMenu();
        bool any = false;
        // Prayers with no sound choices get no submenu. If none has any, the root item is
        // disabled.
        foreach (var prayer in AdhanService.PrayersWithAdhan)
        {
            var choices = AdhanService.Instance.GetChoices(prayer);
            if (choices.Count == 0) continue;
            any = true;
            var folder = AdhanService.FolderOf(prayer);
            var selected = cfg.AdhanChoice.TryGetValue(folder, out var s) ? s : null;

            var prayerMenu = new NativeMenu();
            for (int i = 0; i < choices.Count; i++)
            {
                var path = choices[i];
                var fileName = Path.GetFileName(path);
                // A saved choice is matched by file name, ignoring case. With nothing saved, the
                // first file is shown as selected; for example, with choices [a.mp3, b.mp3] and no
                // entry, a.mp3 is checked.
                bool isSel = selected != null
                    ? string.Equals(fileName, selected, StringComparison.OrdinalIgnoreCase)
                    : i == 0;
                var item = Toggle(Path.GetFileNameWithoutExtension(path), isSel, async _ =>
                {
                    // Only the file name is stored, keyed by the prayer's folder. The file is
                    // previewed at once, and the tray is rebuilt so the check mark moves to this
                    // file.
                    cfg.AdhanChoice[folder] = fileName;
                    await ConfigService.Instance.SaveAsync();
                    AdhanService.Instance.PreviewFile(path);
                    RefreshMenu();
                });
                prayerMenu.Items.Add(item);
            }
            menu.Items.Add(new NativeMenuItem(prayer.GetDisplayName()) { Menu = prayerMenu });
        }
        var root = new NativeMenuItem("🎵 Ezan Seç") { Menu = menu };
        root.IsEnabled = any;
        return root;
    }

    private NativeMenuItem BuildScreensaverMenu()
    {
        var cfg = ConfigService.Instance.Config;
        var menu = new NativeMenu();

        _screensaverItem = Toggle("Açık", cfg.ScreensaverEnabled, async v =>
        {
            cfg.ScreensaverEnabled = v;
            await ConfigService.Instance.SaveAsync();
        });
        menu.Items.Add(_screensaverItem);

        // Boşta kalma süresi
        var delays = new NativeMenu();
        // These items do not use Toggle. After saving, the handler sets every sibling's check by
        // comparing its header with this value's text, so exactly the chosen delay stays checked
        // without a rebuild.
        foreach (int value in new[] { 3, 5, 10, 15, 30 })
        {
            var item = new NativeMenuItem($"{value} dakika")
            {
                ToggleType = NativeMenuItemToggleType.CheckBox,
                IsChecked = cfg.ScreensaverIdleMinutes == value,
            };
            item.Click += async (_, _) =>
            {
                cfg.ScreensaverIdleMinutes = value;
                await ConfigService.Instance.SaveAsync();
                foreach (var i in delays.Items.OfType<NativeMenuItem>())
                    i.IsChecked = i.Header == $"{value} dakika";
            };
            delays.Items.Add(item);
        }
        menu.Items.Add(new NativeMenuItem("Boşta kalma süresi") { Menu = delays });

        // Görsel süresi
        var slides = new NativeMenu();
        // Same one-checked pattern as the idle delays, with headers matched on "{value} saniye".
        foreach (int value in new[] { 5, 8, 12, 20, 30, 60 })
        {
            var item = new NativeMenuItem($"{value} saniye")
            {
                ToggleType = NativeMenuItemToggleType.CheckBox,
                IsChecked = cfg.ScreensaverSlideSeconds == value,
            };
            item.Click += async (_, _) =>
            {
                cfg.ScreensaverSlideSeconds = value;
                await ConfigService.Instance.SaveAsync();
                foreach (var i in slides.Items.OfType<NativeMenuItem>())
                    i.IsChecked = i.Header == $"{value} saniye";
            };
            slides.Items.Add(item);
        }
        menu.Items.Add(new NativeMenuItem("Görsel süresi") { Menu = slides });

        menu.Items.Add(Toggle("Karışık sıra", cfg.ScreensaverShuffle, async v =>
        {
            cfg.ScreensaverShuffle = v;
            await ConfigService.Instance.SaveAsync();
        }));

        var startItem = new NativeMenuItem("▶ Şimdi Başlat");
        startItem.Click += (_, _) => ShowScreensaver(manual: true);
        menu.Items.Add(startItem);

        var folderItem = new NativeMenuItem("📂 Görsel Klasörü");
        folderItem.Click += (_, _) => OpenInFinder(AppPaths.Slides);
        menu.Items.Add(folderItem);

        return new NativeMenuItem("🖼️ Ekran Koruyucu") { Menu = menu };
    }

    /// <summary>
    /// Flips the item's own check first and then passes the new state to the callback. Each item is
    /// handled alone, so groups where only one item may be checked need RefreshMenu or manual
    /// unchecking.
    /// </summary>
    private static NativeMenuItem Toggle(string header, bool initial, Func<bool, Task> onChanged)
    {
        var item = new NativeMenuItem(header)
        {
            ToggleType = NativeMenuItemToggleType.CheckBox,
            IsChecked = initial,
        };
        item.Click += async (_, _) =>
        {
            item.IsChecked = !item.IsChecked;
            await onChanged(item.IsChecked);
        };
        return item;
    }

    // ---------------- Döngü ----------------

    private async Task TickAsync()
    {
        if (_ticking) return;
        _ticking = true;
        try
        {
            if (!ConfigService.Instance.HasLocation)
            {
                SetMenuBar("Şehir seçilmedi");
                return;
            }

            var now = AppTime.Now;
            // On the first tick or after midnight, the day's times are reloaded. _next is cleared
            // so the next prayer is worked out again against the new day.
            if (_today == null || _timesLoadedFor != now.Date)
            {
                _today = await PrayerService.Instance.GetTodayPrayerTimesAsync();
                _timesLoadedFor = now.Date;
                _next = null;
            }
            if (_next == null)
                _next = await PrayerService.Instance.GetNextPrayerAsync();

            // A null result leaves _next null, so the next tick asks the service again.
            if (_next == null)
            {
                SetMenuBar("Vakitler alınamadı");
                return;
            }

            var remaining = _next.PrayerTime - now;
            // The prayer moment has come. The adhan service is notified, and both caches are
            // cleared so the next tick loads fresh times and the following prayer. Returning early
            // skips the UI refresh for this second.
            if (remaining <= TimeSpan.Zero)
            {
                // Vakit geldi: ezanı (ve varsa duayı) çal, önbelleği temizle
                AdhanService.Instance.OnPrayerTime(_next.Prayer);
                PrayerService.Instance.ClearCache();
                _next = null;
                _today = null;
                return;
            }

            // Stored on the cached object, so the windows updated below read the current remaining
            // time from it.
            _next.TimeRemaining = remaining;
            ReminderService.Instance.OnTick(_next.Prayer, remaining);

            // Gives text such as "Öğle — 12:45  (1:05 kaldı)". It is used for both the tooltip and
            // the countdown item.
            SetMenuBar($"{_next.PrayerName} — {_next.PrayerTime:HH:mm}  ({Format(remaining)} kaldı)");

            _home?.Update(_today, _next);
            _screensaver?.Update(_today, _next);
            UpdateTimesMenu();
            // The idle and update checks run only on ticks that reach this point. They do not run
            // while no city is set, when times could not be fetched, or on the tick that fires a
            // prayer.
            CheckIdle();
            CheckUpdates();
        }
        catch { /* bir sonraki tikte tekrar dener */ }
        finally
        {
            // Reset in finally, so a failed or early-returning tick never blocks later ticks.
            _ticking = false;
        }
    }

    private void SetMenuBar(string menuText)
    {
        if (_tray == null) return;

        // Simge her tikte yeniden çizilir.
        try { _tray.Icon = MenuBarIcon.Current(); } catch { }

        _tray.ToolTipText = menuText;
        if (_countdownItem != null)
            _countdownItem.Header = menuText;
        if (_locationItem != null)
            _locationItem.Header = "📍 " + ConfigService.Instance.GetLocationDisplay();
    }

    private void UpdateTimesMenu()
    {
        if (_timesMenu == null || _today == null) return;
        var all = _today.GetAllPrayers();
        var nextPrayer = _next?.Prayer;

        // Items are recreated only when the number of prayers changes. Otherwise the existing
        // items are reused and only their headers are rewritten on each tick.
        if (_timesMenu.Items.Count != all.Count)
        {
            _timesMenu.Items.Clear();
            foreach (var kv in all)
                _timesMenu.Items.Add(new NativeMenuItem { IsEnabled = false });
        }
        int i = 0;
        foreach (var (prayer, time) in all)
        {
            if (_timesMenu.Items[i] is NativeMenuItem item)
            {
                var mark = prayer == nextPrayer ? "▸ " : "   ";
                // The next prayer gets "▸ " and the others get three spaces. The name is
                // left-aligned and padded to 8 characters, and the colon in the time format is
                // escaped so it stays a literal colon.
                item.Header = $"{mark}{prayer.GetDisplayName(),-8} {time:HH\\:mm}";
            }
            i++;
        }
    }

    private void CheckIdle()
    {
        var cfg = ConfigService.Instance.Config;
        if (!cfg.ScreensaverEnabled) return;
        if (_screensaver != null) return;
        if (DateTime.UtcNow < _screensaverBlockedUntil) return;
        // A stored idle time of zero or less is raised to one minute. For example, 0 means the
        // screensaver waits for one minute of idle time.
        if (MacIdle.IdleTime < TimeSpan.FromMinutes(Math.Max(1, cfg.ScreensaverIdleMinutes))) return;
        // Ekran açık (ör.: Sunshine yayını) — ekran koruyucu yayın görüntüsünü
        // siyaha boyardı, cihaz da yayının bittiğini sanırdı.
        if (MacIdle.DisplaySleepPrevented()) return;
        ShowScreensaver(manual: false);
    }

    /// <summary>
    /// Güncelleme akışı. Normalde tik üzerinden belirli aralıklarla; kullanıcı
    /// "şimdi denetle" dediyse hemen. Arka planda hazırlanır, sonra yalnızca
    /// boşta ve ezan çalmıyorken sessizce değiştirilip yeniden başlatılır.
    /// </summary>
    private void CheckUpdates()
    {
        // First phase: with nothing staged and no check running, a background staging check starts
        // at most once per UpdateInterval. The timestamp is set before the task starts, so the
        // following ticks do not launch a second check.
        if (UpdateService.Instance.StagedVersion == null)
        {
            if (UpdateService.Instance.IsBusy) return;
            if (DateTime.UtcNow - _lastUpdateCheck < UpdateInterval) return;
            _lastUpdateCheck = DateTime.UtcNow;
            _ = StageUpdateAsync();
            return;
        }

        // Hazır: ezan anı, ekran, koruyucu veya etkin kullanım varsa
        // sökülmez — bir sonraki turda yeniden denenir.
        if (AdhanService.Instance.IsPlaying) return;
        // An open home window, screensaver or city picker, or fewer than two idle minutes, defers
        // the swap to a later tick.
        if (_home?.IsVisible == true || _screensaver != null || _cityPicker != null) return;
        if (MacIdle.IdleTime < TimeSpan.FromMinutes(2)) return;
        ApplyUpdate();
    }

    private async Task StageUpdateAsync()
    {
        var version = await UpdateService.Instance.CheckAndStageAsync();
        // When nothing was staged, null is passed, and RefreshUpdateItem falls back to the
        // staged-version or default header.
        RefreshUpdateItem(version == null ? null : $"🔄 v{version} hazır — Yeniden Başlat");
    }

    private void RefreshUpdateItem(string? header = null)
    {
        if (_updateItem == null) return;
        // An explicit header wins. Otherwise the header reflects whether a version is staged.
        _updateItem.Header = header
            ?? (UpdateService.Instance.StagedVersion is string v
                ? $"🔄 v{v} hazır — Yeniden Başlat"
                : $"🔄 Güncellemeleri Denetle  (v{UpdateService.Current.ToString(3)})");
    }

    /// <summary>Menüden "Güncellemeleri Denetle".</summary>
    private void OnUpdateClicked()
    {
        // A staged update is applied right away on click, skipping the idle and window checks that
        // the timer path uses.
        if (UpdateService.Instance.StagedVersion != null)
        {
            ApplyUpdate();
            return;
        }
        // Also restarts the six-hour wait for the automatic check.
        _lastUpdateCheck = DateTime.UtcNow;
        RefreshUpdateItem("⬇ Denetleniyor…");
        // The check runs on the thread pool. Its result is posted back to the UI thread before the
        // menu header is touched, and it shows the staged version, the service's last error, or an
        // up-to-date note.
        _ = Task.Run(async () =>
        {
            var version = await UpdateService.Instance.CheckAndStageAsync();
            Dispatcher.UIThread.Post(() =>
                RefreshUpdateItem(version != null ? $"🔄 v{version} hazır — Yeniden Başlat"
                    : (UpdateService.Instance.LastError is { } err ? $"⚠ {err}" : "✓ En güncel sürüm")));
        });
    }

    /// <summary>Hazır güncellemeyi uygular ve uygulamayı yeniden başlatır.</summary>
    private void ApplyUpdate()
    {
        // Sound is stopped before the swap. If ApplyAndRestart returns false, the app keeps
        // running and the menu shows the error instead of quitting.
        AdhanService.Instance.Stop();
        if (UpdateService.Instance.ApplyAndRestart())
        {
            Quit();
            return;
        }
        RefreshUpdateItem("⚠ " + (UpdateService.Instance.LastError ?? "Güncelleme uygulanamadı"));
    }

    // ---------------- Pencereler ----------------

    public void ShowHome()
    {
        if (_home == null)
        {
            _home = new HomeWindow();
            // Clearing the field on close makes the next ShowHome create a fresh window.
            _home.Closed += (_, _) => _home = null;
        }
        // _today and _next may still be null here, for example before the first successful tick.
        _home.Update(_today, _next);
        _home.Show();
        _home.Activate();
    }

    public void OpenCityPicker()
    {
        if (_cityPicker != null)
        {
            _cityPicker.Activate();
            return;
        }
        _cityPicker = new CityPickerWindow();
        // After the picker closes, the cached times are dropped and a tick runs at once, so the
        // new city's countdown appears without waiting for the timer.
        _cityPicker.Closed += async (_, _) =>
        {
            _cityPicker = null;
            PrayerService.Instance.ClearCache();
            _today = null;
            _next = null;
            await TickAsync();
        };
        _cityPicker.Show();
        _cityPicker.Activate();
    }

    public void OpenPacks(PackKind kind)
    {
        // Pack windows are not tracked, so each click opens another one.
        var w = new PackWindow(kind);
        w.Show();
        w.Activate();
    }

    public void ShowScreensaver(bool manual)
    {
        if (_screensaver != null) return;
        // The home window is hidden rather than closed, so its instance and field survive and it
        // can be shown again later.
        _home?.Hide();
        _screensaver = new ScreensaverWindow();
        _screensaver.Closed += (_, _) =>
        {
            _screensaver = null;
            // Elle başlatıldıysa o sırada mouse hâlâ hareketsizdir — hemen
            // yeniden açılmasın.
            _screensaverBlockedUntil = DateTime.UtcNow.AddSeconds(20);
        };
        _screensaver.Update(_today, _next);
        _screensaver.Show();
        _screensaver.Activate();
    }

    public static void OpenInFinder(string path)
    {
        try
        {
            // Runs the macOS open command with the path as a single argument and no shell. Any
            // failure is ignored.
            var psi = new System.Diagnostics.ProcessStartInfo("/usr/bin/open")
            {
                UseShellExecute = false,
            };
            psi.ArgumentList.Add(path);
            System.Diagnostics.Process.Start(psi);
        }
        catch { }
    }

    private void Quit()
    {
        // Sound and the timer are stopped before the tray is disposed, so no later tick writes
        // into the disposed tray.
        AdhanService.Instance.Stop();
        MediaService.Instance.Stop();
        _timer?.Stop();
        if (_tray != null)
        {
            _tray.IsVisible = false;
            _tray.Dispose();
        }
        // Without a classic desktop lifetime, the process is ended directly.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown();
        else
            Environment.Exit(0);
    }

    // ---------------- Yardımcılar ----------------

    private static string ShortName(PrayerType prayer) => prayer switch
    {
        PrayerType.Fajr => "İMSAK",
        PrayerType.Sunrise => "GÜNEŞ",
        PrayerType.Dhuhr => "ÖĞLE",
        PrayerType.Asr => "İKİNDİ",
        PrayerType.Maghrib => "AKŞAM",
        PrayerType.Isha => "YATSI",
        _ => prayer.ToString(),
    };

    private static string Format(TimeSpan remaining)
    {
        // A negative time is clamped to zero. From one hour up the format is hours:minutes, e.g.
        // 1h05m30s gives "1:05"; below that it is minutes:seconds, e.g. 4m07s gives "04:07".
        if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
        return remaining.TotalHours >= 1
            ? $"{(int)remaining.TotalHours}:{remaining.Minutes:D2}"
            : $"{remaining.Minutes:D2}:{remaining.Seconds:D2}";
    }

    /// <summary>Klasörde ezan/dua/tesbihat sesi var mı?</summary>
    internal static bool HasAny(string folder)
    {
        // Tesbihat sounds are looked up per prayer, so the Fajr lookup serves as the presence
        // test. Other folders are checked through FindExtraFile.
        if (folder == "Tesbihat")
            return AdhanService.Instance.FindTesbihatFile(PrayerType.Fajr) != null;
        return AdhanService.Instance.FindExtraFile(folder) != null;
    }
}
