/*
 * Sets up and runs a recovery scan of the session's chosen source, then hands the result to the
 * Results page. The user picks quick or deep mode and which file groups to carve, and SizeText
 * estimates how long each mode will take. StartAsync builds ScanOptions from those choices and
 * runs ScanEngine.Scan on a worker thread. Progress callbacks feed Status, Fraction and a capped
 * log in Lines. Busy gates both commands, and _cts, which exists only while a scan runs, lets
 * CancelCommand stop it.
 */
namespace AldeRex.UI.ViewModels;

using System.Collections.ObjectModel;
using AldeRex.Core;
using AldeRex.Recovery;

public sealed class ScanViewModel : ObservableObject, IRefreshable {
    private readonly Session _session;
    private readonly ShellViewModel _shell;
    private readonly ObservableCollection<string> _lines = new();
    private CancellationTokenSource? _cts;

    public ScanViewModel(Session s, ShellViewModel shell) {
        _session = s;
        _shell = shell;
        // Start needs a chosen source and no scan already running; Refresh and the Busy setter
        // re-evaluate this.
        StartCommand = new AsyncRelayCommand(StartAsync, () => _session.Source != null && !Busy);
        CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => Busy);
    }

    public ObservableCollection<string> Lines => _lines;
    public AsyncRelayCommand StartCommand { get; }
    public RelayCommand CancelCommand { get; }

    private bool _photos = true, _videos = true, _audio = true, _docs = true, _archives = true, _other = true;

    private bool _deep;
    public bool Deep {
        get => _deep;
        set {
            // Quick is the inverse of Deep, and the cancel text names the kind of scan, so their
            // changes are raised as well.
            Set(ref _deep, value);
            OnPropertyChanged(nameof(Quick));
            OnPropertyChanged(nameof(CancelText));
        }
    }
    public bool Quick {
        get => !_deep;
        set => Deep = !value;
    }

    public bool CarvePhotos { get => _photos; set { _photos = value; } }
    public bool CarveVideos { get => _videos; set { _videos = value; } }
    public bool CarveAudio { get => _audio; set { _audio = value; } }
    public bool CarveDocuments { get => _docs; set { _docs = value; } }
    public bool CarveArchives { get => _archives; set { _archives = value; } }
    public bool CarveOther { get => _other; set { _other = value; } }

    private bool _busy;
    /// <summary>
    /// The setter refreshes both commands, so Start and Cancel swap availability whenever a scan
    /// begins or ends.
    /// </summary>
    public bool Busy {
        get => _busy;
        private set {
            Set(ref _busy, value);
            StartCommand.Refresh();
            CancelCommand.Refresh();
        }
    }

    private double _fraction;
    public double Fraction {
        get => _fraction;
        set => Set(ref _fraction, value);
    }

    private string _status = AppText.Empty;
    public string Status {
        get => _status;
        set => Set(ref _status, value);
    }

    public string SourceText => _session.Source?.Title ?? "Choose a disk or image on the Source page.";
    public string SizeText {
        get {
            RecoverySource? src = _session.Source;
            if (src == null) {
                return AppText.Empty;
            }
            // Sizes use decimal gigabytes, so 500,000,000,000 bytes shows as 500.0 GB.
            double gigs = src.Block.Length / 1e9;
            string quick = Eta(src.Block.Length, 400);
            string deep = Eta(src.Block.Length, 100);
            return $"{gigs:0.0} GB - quick scan about {quick}, a full one about {deep}.";
        }
    }

    /// <summary>
    /// Estimates duration from an assumed throughput in decimal megabytes per second. For 500 GB at
    /// 400 the result is 1250 s, shown as "21 minutes"; at 100 it is 5000 s, shown as "1.4 hours".
    /// Results under one minute are raised to 1.
    /// </summary>
    private static string Eta(long bytes, int mbPerSecond) {
        TimeSpan t = TimeSpan.FromSeconds(bytes / (mbPerSecond * 1e6));
        return t.TotalHours >= 1 ? $"{t.TotalHours:0.0} hours" : $"{Math.Max(1, t.TotalMinutes):0} minutes";
    }

    public string CancelText => Deep ? "Cancel full scan" : "Cancel quick scan";

    /// <summary>
    /// Called when the page is shown again, because the session's source may have changed on the
    /// Source page.
    /// </summary>
    public void Refresh() {
        OnPropertyChanged(nameof(SourceText));
        OnPropertyChanged(nameof(SizeText));
        StartCommand.Refresh();
    }

    private async Task StartAsync() {
        RecoverySource? src = _session.Source;
        if (src == null) {
            return;
        }
        CaseFolder folder = _session.EnsureCase();

        var options = new ScanOptions { Deep = Deep };
        foreach ((bool on, string group) in new[] {
            (CarvePhotos, "Photos"),
            (CarveVideos, "Videos"),
            (CarveAudio, "Audio"),
            (CarveDocuments, "Documents"),
            (CarveArchives, "Archives"),
            (CarveOther, "Other"),
        }) {
            if (on) {
                options.CarveCategories.Add(group);
            }
        }
        // Carving is switched off altogether when every group checkbox is cleared.
        options.CarveFiles = options.CarveCategories.Count > 0;

        Lines.Clear();
        Busy = true;
        Fraction = 0;
        _cts = new CancellationTokenSource();

        // Progress<T> captures the synchronization context it is created on, so these handlers
        // update bound properties on the UI thread. Messages beginning "Found" or "Looking" only
        // replace Status. All other messages are also appended to Lines, which keeps the newest
        // 300 by dropping the oldest.
        var status = new Progress<string>(s => {
            Status = s;
            if (!s.StartsWith("Found") && !s.StartsWith("Looking")) {
                Lines.Add(s);
                while (Lines.Count > 300) {
                    Lines.RemoveAt(0);
                }
            }
        });
        var fraction = new Progress<double>(f => Fraction = f);

        folder.Log.Info("scan", $"{(Deep ? "Deep scan" : "Quick scan")} of {src.Title} ({src.Block.Length:N0} bytes)");
        try {
            // The scan runs off the UI thread and observes the token that CancelCommand cancels.
            ScanResult result = await Task.Run(() => ScanEngine.Scan(src.Block, options, status, fraction, _cts.Token));

            // The result is stored and the app moves to Results only when the scan returns
            // normally, including when it stopped early.
            _session.Result = result;
            if (result.StoppedEarly) {
                Status = "Stopped early. " + Status;
            }
            foreach (string n in result.Notes) {
                folder.Log.Warn("scan", n);
            }
            folder.Log.Info("scan", Status);
            _session.Note(Status);
            _shell.Navigate(ModuleNav.Results);
        } catch (OperationCanceledException) {
            Status = "Stopped.";
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) {
            Status = "The scan stopped: " + ex.Message;
            folder.Log.Error("scan", ex.Message);
        } finally {
            Busy = false;
            _cts = null;
        }
    }
}
