/*
 * Provides, as C# 14 extension members, newer .NET APIs that the call sites use unchanged. They
 * cover clamps, argument guards, hex and hashing, async file, stream, reader and task helpers, a
 * Parallel.ForEachAsync, and process waiting and killing. Most forward to an older overload or
 * wrap a synchronous call in Task.Run. TextBox.PlaceholderText keeps one label per box, and
 * ProcessStartInfo.ArgumentList keeps one collection per instance. Both are held in
 * ConditionalWeakTables, so each extra object lives only as long as its owner.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace DordaRia;

/// <summary>.NET (Core) BCL members the code calls that .NET Framework 4.8 lacks, as C# 14 extension members.</summary>
static class Polyfills
{
    extension(Math)
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static long Clamp(long value, long min, long max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        // A NaN value fails both comparisons and is returned unchanged.
        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    }

    extension(ArgumentNullException)
    {
        public static void ThrowIfNull(object? argument, string? paramName = null)
        {
            if (argument is null) throw new ArgumentNullException(paramName);
        }
    }

    extension(ArgumentException)
    {
        public static void ThrowIfNullOrEmpty(string? argument, string? paramName = null)
        {
            ArgumentNullException.ThrowIfNull(argument, paramName);
            // The null check runs first, so null gives ArgumentNullException and "" gives
            // ArgumentException.
            if (argument!.Length == 0) throw new ArgumentException("The value cannot be an empty string.", paramName);
        }

        public static void ThrowIfNullOrWhiteSpace(string? argument, string? paramName = null)
        {
            ArgumentNullException.ThrowIfNull(argument, paramName);
            if (string.IsNullOrWhiteSpace(argument)) throw new ArgumentException("The value cannot be empty or white space.", paramName);
        }
    }

    extension(ObjectDisposedException)
    {
        public static void ThrowIf(bool condition, object instance)
        {
            // instance may be null; the exception's object name is then null too.
            if (condition) throw new ObjectDisposedException(instance?.GetType().FullName);
        }
    }

    extension(Convert)
    {
        public static string ToHexString(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            // Uppercase two-digit pairs: bytes 0x0A, 0xFF give "0AFF".
            foreach (var b in bytes) sb.Append(b.ToString("X2"));
            return sb.ToString();
        }
    }

    extension(SHA256)
    {
        public static byte[] HashData(byte[] source)
        {
            using var sha = SHA256.Create();
            return sha.ComputeHash(source);
        }
    }

    extension(Parallel)
    {
        public static Task ForEachAsync<T>(IEnumerable<T> source, ParallelOptions options, Func<T, CancellationToken, ValueTask> body)
        {
            var ct = options.CancellationToken;
            // A non-positive setting falls back to one worker per processor.
            int workers = options.MaxDegreeOfParallelism > 0 ? options.MaxDegreeOfParallelism : Environment.ProcessorCount;
            // All workers share one enumerator. The lock makes MoveNext and Current one step, so
            // no item is taken twice or skipped.
            var e = source.GetEnumerator();
            var gate = new object();
            async Task Worker()
            {
                while (true)
                {
                    T item;
                    lock (gate)
                    {
                        // Cancellation is checked only between items; body receives ct and decides
                        // itself whether to stop partway through an item.
                        ct.ThrowIfCancellationRequested();
                        if (!e.MoveNext()) return;
                        item = e.Current;
                    }
                    // The body runs outside the lock, so workers process their items concurrently.
                    await body(item, ct).ConfigureAwait(false);
                }
            }
            // The enumerator is disposed once all workers end, whether they completed, threw or
            // were cancelled. Unwrap then passes on the WhenAll task's outcome.
            return Task.WhenAll(Enumerable.Range(0, workers).Select(_ => Task.Run(Worker, ct)))
                .ContinueWith(t => { e.Dispose(); return t; }, TaskScheduler.Default).Unwrap();
        }
    }

    extension(File)
    {
        // Each method runs the synchronous call on the thread pool; ct only prevents a call that
        // has not started yet.
        public static Task<byte[]> ReadAllBytesAsync(string path, CancellationToken ct = default) =>
            Task.Run(() => File.ReadAllBytes(path), ct);
        public static Task<string> ReadAllTextAsync(string path, CancellationToken ct = default) =>
            Task.Run(() => File.ReadAllText(path), ct);
        public static Task WriteAllTextAsync(string path, string? contents, CancellationToken ct = default) =>
            Task.Run(() => File.WriteAllText(path, contents), ct);
        public static Task WriteAllBytesAsync(string path, byte[] bytes, CancellationToken ct = default) =>
            Task.Run(() => File.WriteAllBytes(path, bytes), ct);
        public static Task WriteAllLinesAsync(string path, IEnumerable<string> lines, CancellationToken ct = default) =>
            Task.Run(() => File.WriteAllLines(path, lines), ct);
    }

    extension(string)
    {
        // The provider formats the interpolated values, so the invariant culture prints 1.5 where
        // a comma-decimal culture would print 1,5.
        public static string Create(IFormatProvider provider, FormattableString text) => text.ToString(provider);
    }

    extension(string s)
    {
        public bool Contains(string value, StringComparison comparison) => s.IndexOf(value, comparison) >= 0;
        public bool Contains(char value) => s.IndexOf(value) >= 0;
        public string[] Split(string separator, StringSplitOptions options) => s.Split(new[] { separator }, options);
        // An empty string returns false instead of indexing.
        public bool EndsWith(char value) => s.Length > 0 && s[s.Length - 1] == value;
    }

    extension(Stream source)
    {
        // The older overload that takes a token also needs a buffer size, so one is passed
        // explicitly.
        public Task CopyToAsync(Stream destination, CancellationToken ct) => source.CopyToAsync(destination, 81920, ct);

        // Array-backed memory is read in place through its segment; any other memory throws
        // NotSupportedException.
        public Task<int> ReadAsync(Memory<byte> buffer, CancellationToken ct) =>
            System.Runtime.InteropServices.MemoryMarshal.TryGetArray<byte>(buffer, out var seg)
                ? source.ReadAsync(seg.Array!, seg.Offset, seg.Count, ct)
                : throw new NotSupportedException("Only array-backed buffers can be read into.");

        // ToArray copies the bytes into a new array before the write.
        public Task WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct) => source.WriteAsync(buffer.ToArray(), 0, buffer.Length, ct);
    }

    extension(Array)
    {
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    extension(nint)
    {
        public static nint Zero => 0;
    }

    extension(TextReader reader)
    {
        public async ValueTask<string?> ReadLineAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // The underlying read takes no token. WaitAsync only stops the awaiting, while the
            // read itself keeps running.
            return await reader.ReadLineAsync().WaitAsync(ct).ConfigureAwait(false);
        }

        public async Task<string> ReadToEndAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            return await reader.ReadToEndAsync().WaitAsync(ct).ConfigureAwait(false);
        }
    }

    extension(TextWriter writer)
    {
        // An already-cancelled token gives a cancelled task; otherwise the flush runs without the
        // token.
        public Task FlushAsync(CancellationToken ct) => ct.IsCancellationRequested ? Task.FromCanceled(ct) : writer.FlushAsync();
    }

    extension(Task task)
    {
        public Task WaitAsync(CancellationToken ct) => task.WaitAsync(Timeout.InfiniteTimeSpan, ct);

        public async Task WaitAsync(TimeSpan timeout, CancellationToken ct = default)
        {
            // A finished task is awaited straight away, so its result or exception surfaces
            // without creating a delay.
            if (task.IsCompleted) { await task.ConfigureAwait(false); return; }
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var delay = Task.Delay(timeout, cts.Token);
            // If the delay wins, a cancelled ct is rethrown as OperationCanceledException, and
            // otherwise it is a TimeoutException. With an infinite timeout, only ct can end the
            // wait early.
            if (await Task.WhenAny(task, delay).ConfigureAwait(false) != task)
            {
                ct.ThrowIfCancellationRequested();
                throw new TimeoutException();
            }
            // Cancels the pending delay once the task has won.
            cts.Cancel();
            await task.ConfigureAwait(false);
        }
    }

    extension<T>(Task<T> task)
    {
        public async Task<T> WaitAsync(CancellationToken ct)
        {
            // The non-generic WaitAsync does the waiting; the second await then reads the result
            // or exception.
            await ((Task)task).WaitAsync(ct).ConfigureAwait(false);
            return await task.ConfigureAwait(false);
        }
    }

    extension(Process process)
    {
        public async Task WaitForExitAsync(CancellationToken ct = default)
        {
            // RunContinuationsAsynchronously keeps the code after the await from running inline on
            // the thread that raises Exited.
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) => done.TrySetResult(true);
            // Checked after subscribing, so an exit that happened before the handler was attached
            // is not missed.
            if (process.HasExited) done.TrySetResult(true);
            using (ct.Register(() => done.TrySetCanceled(ct)))
                await done.Task.ConfigureAwait(false);
            process.WaitForExit(); // lets redirected output drain
        }

        /// <summary>Kills the process; with <paramref name="entireProcessTree"/>, its children first.</summary>
        public void Kill(bool entireProcessTree)
        {
            // With a '/' separator, pkill -P first kills processes whose parent is this one, and
            // any pkill error is ignored. Otherwise only the process itself is killed.
            if (entireProcessTree && Path.DirectorySeparatorChar == '/')
            {
                try { using var pkill = Process.Start(new ProcessStartInfo("pkill", "-KILL -P " + process.Id) { UseShellExecute = false }); pkill?.WaitForExit(2000); }
                catch { }
            }
            process.Kill();
        }
    }

    /// <summary>
    /// Weak keys let a TextBox be collected together with its hint label, and each box gets at most
    /// one label.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, Label> Placeholders = new();

    extension(TextBox box)
    {
        /// <summary>Grey hint shown while the box is empty and unfocused (a label over the box).</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var hint) ? hint.Text : "";
            set
            {
                // GetValue creates and wires the label only on the first set; later sets just
                // change its text.
                var hint = Placeholders.GetValue(box, b =>
                {
                    var l = new Label { AutoSize = true, Location = new Point(1, 2), ForeColor = SystemColors.GrayText, Cursor = Cursors.IBeam };
                    // BackColor follows the box so the label blends in.
                    void Sync() { l.BackColor = b.BackColor; l.Visible = b.TextLength == 0 && !b.Focused; }
                    // The label sits over the text area, so clicking it hands focus to the box.
                    l.Click += (_, _) => b.Focus();
                    b.TextChanged += (_, _) => Sync();
                    b.GotFocus += (_, _) => Sync();
                    b.LostFocus += (_, _) => Sync();
                    b.BackColorChanged += (_, _) => Sync();
                    b.Controls.Add(l);
                    Sync();
                    return l;
                });
                hint.Text = value;
            }
        }
    }

    /// <summary>
    /// One collection per ProcessStartInfo, kept alive only as long as that instance.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ProcessStartInfo, ArgumentCollection> ArgLists = new();

    extension(ProcessStartInfo psi)
    {
        /// <summary>Arguments added one by one; each is quoted into <see cref="ProcessStartInfo.Arguments"/>.</summary>
        public Collection<string> ArgumentList => ArgLists.GetValue(psi, p => new ArgumentCollection(p));
    }

    sealed class ArgumentCollection(ProcessStartInfo psi) : Collection<string>
    {
        protected override void InsertItem(int index, string item) { base.InsertItem(index, item); Sync(); }
        protected override void SetItem(int index, string item) { base.SetItem(index, item); Sync(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); Sync(); }
        protected override void ClearItems() { base.ClearItems(); Sync(); }

        /// <summary>
        /// Every change rebuilds the whole Arguments string, so a value assigned to Arguments
        /// directly is replaced on the next list change.
        /// </summary>
        void Sync() => psi.Arguments = string.Join(" ", this.Select(Quote));

        // Mono on Linux splits Arguments like a POSIX shell; Windows by the CommandLineToArgvW rules.
        static string Quote(string a)
        {
            // Arguments made only of letters, digits and these marks pass unquoted. An empty
            // string falls through and becomes "".
            if (a.Length > 0 && a.All(c => char.IsLetterOrDigit(c) || "-_./:=,+%@".IndexOf(c) >= 0)) return a;
            if (Path.DirectorySeparatorChar == '/')
                return "\"" + System.Text.RegularExpressions.Regex.Replace(a, "([\\\\\"$`])", "\\$1") + "\"";
            var sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in a)
            {
                if (c == '\\') { slashes++; continue; }
                // Backslashes only matter before a quote: there they are doubled plus one to
                // escape it, so x\"y becomes "x\\\"y". Elsewhere they are kept as they are.
                sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
                slashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so they don't escape the closing quote: C:\dir\
            // becomes "C:\dir\\".
            return sb.Append('\\', slashes * 2).Append('"').ToString();
        }
    }
}
