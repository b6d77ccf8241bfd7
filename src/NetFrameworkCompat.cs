using System.Net;
using System.Runtime.CompilerServices;

namespace FenveTra.Desktop;

/// <summary>
/// The .NET 8 members that the files call and .NET Framework 4.8 lacks, as C# 14 extension
/// members. Each keeps the .NET 8 behaviour the callers rely on; members declared here are found
/// before the <c>System.*</c> namespaces that the files import.
/// </summary>
public static class NetFrameworkCompat
{
    /// <summary>
    /// Key under which <see cref="HttpRequestException"/>.StatusCode is kept in the exception's
    /// Data, since the .NET Framework exception has no status of its own.
    /// </summary>
    private const string StatusCodeKey = "FenveTra.HttpStatusCode";

    /// <summary>.NET's default buffer size for Stream.CopyToAsync.</summary>
    private const int CopyBufferSize = 81920;

    private static readonly HttpMethod PatchMethod = new("PATCH");

    /// <summary>One hint label per text box that has been given a placeholder.</summary>
    private static readonly ConditionalWeakTable<TextBox, Label> Placeholders = new();

    extension(Math)
    {
        /// <exception cref="ArgumentException"><paramref name="min"/> is greater than <paramref name="max"/>.</exception>
        public static int Clamp(int value, int min, int max)
        {
            if (min > max) throw MinGreaterThanMax(min, max);
            return value < min ? min : value > max ? max : value;
        }

        /// <exception cref="ArgumentException"><paramref name="min"/> is greater than <paramref name="max"/>.</exception>
        public static long Clamp(long value, long min, long max)
        {
            if (min > max) throw MinGreaterThanMax(min, max);
            return value < min ? min : value > max ? max : value;
        }

        /// <exception cref="ArgumentException"><paramref name="min"/> is greater than <paramref name="max"/>.</exception>
        public static double Clamp(double value, double min, double max)
        {
            if (min > max) throw MinGreaterThanMax(min, max);
            return value < min ? min : value > max ? max : value;
        }

        /// <exception cref="ArgumentException"><paramref name="min"/> is greater than <paramref name="max"/>.</exception>
        public static decimal Clamp(decimal value, decimal min, decimal max)
        {
            if (min > max) throw MinGreaterThanMax(min, max);
            return value < min ? min : value > max ? max : value;
        }
    }

    extension(ArgumentNullException)
    {
        public static void ThrowIfNull(object? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
        {
            if (argument is null) throw new ArgumentNullException(paramName);
        }
    }

    extension(ArgumentException)
    {
        public static void ThrowIfNullOrWhiteSpace(string? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
        {
            if (argument is null) throw new ArgumentNullException(paramName);
            if (string.IsNullOrWhiteSpace(argument))
                throw new ArgumentException("The value cannot be an empty string or composed entirely of whitespace.", paramName);
        }
    }

    extension(ArgumentOutOfRangeException)
    {
        public static void ThrowIfNegative(int value, [CallerArgumentExpression(nameof(value))] string? paramName = null)
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException(paramName, value, $"{paramName} ('{value}') must be a non-negative value.");
        }

        public static void ThrowIfNegativeOrZero(int value, [CallerArgumentExpression(nameof(value))] string? paramName = null)
        {
            if (value <= 0)
                throw new ArgumentOutOfRangeException(paramName, value, $"{paramName} ('{value}') must be a non-negative and non-zero value.");
        }
    }

    extension(Enum)
    {
        public static TEnum[] GetValues<TEnum>() where TEnum : struct, Enum => (TEnum[])Enum.GetValues(typeof(TEnum));
    }

    extension(File)
    {
        /// <summary>
        /// With <paramref name="overwrite"/>, an existing destination is replaced in one step
        /// (File.Replace), as .NET's File.Move(source, destination, true) does.
        /// </summary>
        public static void Move(string sourceFileName, string destFileName, bool overwrite)
        {
            if (overwrite && File.Exists(destFileName)) File.Replace(sourceFileName, destFileName, null);
            else File.Move(sourceFileName, destFileName);
        }
    }

    extension(string text)
    {
        public bool Contains(string value, StringComparison comparisonType) => text.IndexOf(value, comparisonType) >= 0;

        public bool StartsWith(char value) => text.Length != 0 && text[0] == value;
    }

    extension<TKey, TValue>(Dictionary<TKey, TValue> dictionary) where TKey : notnull
    {
        /// <summary>Adds the entry unless the key is already present; never overwrites.</summary>
        public bool TryAdd(TKey key, TValue value)
        {
            if (dictionary.ContainsKey(key)) return false;
            dictionary.Add(key, value);
            return true;
        }
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    extension(HttpMethod)
    {
        public static HttpMethod Patch => PatchMethod;
    }

    extension(HttpStatusCode)
    {
        public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
    }

    extension(HttpRequestException exception)
    {
        /// <summary>
        /// The response status that caused the exception, or null when none was recorded (as for
        /// network failures). Recorded by <c>EnsureSuccessStatusCodeWithStatus</c> or by a setter
        /// call where the exception is created.
        /// </summary>
        public HttpStatusCode? StatusCode
        {
            get => exception.Data[StatusCodeKey] as HttpStatusCode?;
            set => exception.Data[StatusCodeKey] = value;
        }
    }

    extension(HttpResponseMessage response)
    {
        /// <summary>
        /// EnsureSuccessStatusCode whose exception carries the response status, readable through
        /// the StatusCode extension property as on .NET 5+.
        /// </summary>
        public HttpResponseMessage EnsureSuccessStatusCodeWithStatus()
        {
            try
            {
                return response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException error)
            {
                error.StatusCode = response.StatusCode;
                throw;
            }
        }
    }

    extension(HttpContent content)
    {
        public Task<string> ReadAsStringAsync(CancellationToken cancellationToken) =>
            cancellationToken.IsCancellationRequested
                ? Task.FromCanceled<string>(cancellationToken)
                : WithCancellation(content.ReadAsStringAsync(), cancellationToken);

        public Task<Stream> ReadAsStreamAsync(CancellationToken cancellationToken) =>
            cancellationToken.IsCancellationRequested
                ? Task.FromCanceled<Stream>(cancellationToken)
                : WithCancellation(content.ReadAsStreamAsync(), cancellationToken);
    }

    extension(StreamReader reader)
    {
        /// <summary>
        /// Cancelling abandons the pending read: the reader is then only fit for disposal, which
        /// is what every caller does once the operation is cancelled.
        /// </summary>
        public Task<string?> ReadLineAsync(CancellationToken cancellationToken) =>
            cancellationToken.IsCancellationRequested
                ? Task.FromCanceled<string?>(cancellationToken)
                : WithCancellation<string?>(reader.ReadLineAsync(), cancellationToken);
    }

    extension(Stream source)
    {
        public Task CopyToAsync(Stream destination, CancellationToken cancellationToken) =>
            source.CopyToAsync(destination, CopyBufferSize, cancellationToken);
    }

    extension(TextBox textBox)
    {
        /// <summary>
        /// Grey hint shown while the box is empty and does not have the focus. The hint is a label
        /// laid over the text area (named "PlaceholderText"), which Windows and Mono both draw.
        /// </summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(textBox, out var hint) ? hint.Text : string.Empty;
            set
            {
                var hint = Placeholders.GetValue(textBox, CreatePlaceholder);
                hint.Text = value ?? string.Empty;
                UpdatePlaceholder(textBox, hint);
            }
        }
    }

    private static ArgumentException MinGreaterThanMax(object min, object max) =>
        new($"'{min}' cannot be greater than {max}.");

    /// <summary>
    /// Ends with OperationCanceledException when the token fires first. The abandoned task keeps
    /// running; its eventual fault is observed so that it is not reported as unobserved.
    /// </summary>
    private static async Task<T> WithCancellation<T>(Task<T> task, CancellationToken cancellationToken)
    {
        if (!cancellationToken.CanBeCanceled || task.IsCompleted) return await task.ConfigureAwait(false);
        var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using (cancellationToken.Register(() => cancelled.TrySetResult(true)))
        {
            if (await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false) != task)
            {
                _ = task.ContinueWith(abandoned => abandoned.Exception, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
                throw new OperationCanceledException(cancellationToken);
            }
        }
        return await task.ConfigureAwait(false);
    }

    /// <summary>
    /// The label covers the text area and leaves BackColor and Font unset, so it follows the text
    /// box's own (ambient) values; a click on it gives the text box the focus.
    /// </summary>
    private static Label CreatePlaceholder(TextBox textBox)
    {
        var hint = new Label
        {
            Name = "PlaceholderText",
            AutoSize = false,
            UseMnemonic = false,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            TextAlign = ContentAlignment.TopLeft,
            ForeColor = SystemColors.GrayText,
            Cursor = Cursors.IBeam,
            Visible = false,
        };
        hint.MouseDown += (_, _) => textBox.Focus();
        textBox.TextChanged += (_, _) => UpdatePlaceholder(textBox, hint);
        textBox.GotFocus += (_, _) => UpdatePlaceholder(textBox, hint);
        textBox.LostFocus += (_, _) => UpdatePlaceholder(textBox, hint);
        textBox.ClientSizeChanged += (_, _) => UpdatePlaceholder(textBox, hint);
        textBox.FontChanged += (_, _) => UpdatePlaceholder(textBox, hint);
        textBox.Controls.Add(hint);
        return hint;
    }

    /// <summary>
    /// The label is at least one line high even when the text area is lower (a borderless single
    /// line): Mono skips a line that does not fit whole, and the text box clips the excess. It
    /// leaves the scroll bars free, which Mono counts in the client area.
    /// </summary>
    private static void UpdatePlaceholder(TextBox textBox, Label hint)
    {
        var scrollBars = textBox.Multiline ? textBox.ScrollBars : ScrollBars.None;
        var width = textBox.ClientSize.Width - ((scrollBars & ScrollBars.Vertical) != 0 ? SystemInformation.VerticalScrollBarWidth : 0);
        var height = textBox.ClientSize.Height - ((scrollBars & ScrollBars.Horizontal) != 0 ? SystemInformation.HorizontalScrollBarHeight : 0);
        hint.SetBounds(0, 0, Math.Max(0, width), Math.Max(height, hint.PreferredHeight));
        hint.Visible = hint.Text.Length != 0 && textBox.TextLength == 0 && !textBox.Focused;
    }
}
