namespace DordaRia.Sections;

/// <summary>
/// Watch-folder ingest: camera cards land in a folder, the queue picks them up.
/// FileSystemWatcher fires once per created file, so arrivals are debounced and
/// reported as one batch after a quiet period.
/// </summary>
public sealed class WatchFolderService : IDisposable
{
	static readonly string[] MediaExts = { ".mp4", ".mov", ".360", ".insv", ".jpg", ".jpeg", ".png", ".wav", ".mp3", ".srt" };
	public static bool IsMedia(string path) => MediaExts.Contains(Path.GetExtension(path).ToLowerInvariant());

	/// <summary>Files that arrived and still exist when the quiet period ends.</summary>
	public event Action<IReadOnlyList<string>>? FilesArrived;

	FileSystemWatcher? _watcher;
	/// <summary>
	/// AutoReset off: one flush per quiet period, and each restart pushes it 1.5 s further.
	/// </summary>
	readonly System.Timers.Timer _debounce = new(1500) { AutoReset = false };
	/// <summary>
	/// A set, so repeated events for one file report it once.
	/// </summary>
	readonly HashSet<string> _pending = new(StringComparer.OrdinalIgnoreCase);
	readonly object _gate = new();
	public string? Folder { get; private set; }
	public bool Running => _watcher != null;

	public WatchFolderService() => _debounce.Elapsed += (_, _) => Flush();

	public void Start(string folder)
	{
		// Stop runs first, so a missing folder leaves the service stopped.
		Stop();
		if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
		Folder = folder;
		_watcher = new FileSystemWatcher(folder)
		{
			IncludeSubdirectories = false,
			EnableRaisingEvents = true,
			NotifyFilter = NotifyFilters.FileName | NotifyFilters.CreationTime | NotifyFilters.Size | NotifyFilters.LastWrite
		};
		_watcher.Created += OnCreated;
		_watcher.Changed += OnChanged;
	}

	void OnCreated(object s, FileSystemEventArgs e)
	{
		if (!IsMedia(e.FullPath)) return;
		lock (_gate) _pending.Add(e.FullPath);
		_debounce.Stop();
		_debounce.Start();   // restart the settle window on every new file
	}

	void OnChanged(object s, FileSystemEventArgs e)
	{
		// Only files already pending extend the window; other changes are ignored.
		lock (_gate) if (!_pending.Contains(e.FullPath)) return;
		_debounce.Stop();
		_debounce.Start();   // a file still being written keeps the window open
	}

	void Flush()
	{
		List<string> batch;
		lock (_gate)
		{
			// Files deleted or renamed during the window are dropped.
			batch = _pending.Where(File.Exists).ToList();
			_pending.Clear();
		}
		// Raised outside the lock, on the timer's thread-pool thread, not the UI thread.
		if (batch.Count > 0) FilesArrived?.Invoke(batch);
	}

	public void Stop()
	{
		_watcher?.Dispose();
		_watcher = null;
		_debounce.Stop();
		lock (_gate) _pending.Clear();   // the old folder's unsettled files are not reported
		Folder = null;
	}

	public void Dispose()
	{
		Stop();
		_debounce.Dispose();
	}
}
