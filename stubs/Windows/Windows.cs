// Stands in for the Windows Runtime text recognition API (Windows.Media.Ocr and the types it
// needs), which does not exist off Windows. Recognition is handed to Debian's `tesseract`.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public struct Rect
    {
        public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public double X, Y, Width, Height;
        public double Right => X + Width;
        public double Bottom => Y + Height;
    }

    public sealed class IAsyncOperation<T>
    {
        internal IAsyncOperation(Task<T> task) { Task = task; }
        internal Task<T> Task { get; }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// Cancelling the token only ends the returned task, and the tesseract run keeps going. The
        /// platform's AsTask also asks the underlying operation to cancel.
        /// </summary>
        public static Task<T> AsTask<T>(this global::Windows.Foundation.IAsyncOperation<T> op, CancellationToken token)
        {
            var task = op.Task;
            if (!token.CanBeCanceled || task.IsCompleted) return task;
            var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var registration = token.Register(() => result.TrySetCanceled(token));
            task.ContinueWith(t =>
            {
                registration.Dispose();
                if (t.IsFaulted) result.TrySetException(t.Exception.InnerExceptions);
                else if (t.IsCanceled) result.TrySetCanceled();
                else result.TrySetResult(t.Result);
            }, TaskScheduler.Default);
            return result.Task;
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForWrite(this global::Windows.Storage.Streams.InMemoryRandomAccessStream s) => new WriteStream(s.Data);

        // Writes straight into the in-memory stream; disposing it leaves that stream open.
        sealed class WriteStream : Stream
        {
            readonly MemoryStream target;
            public WriteStream(MemoryStream target) { this.target = target; }
            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => target.Write(buffer, offset, count);
        }
    }
}

namespace Windows.Storage.Streams
{
    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal MemoryStream Data { get; } = new MemoryStream();
        public void Seek(ulong position) { Data.Position = (long)position; }
        public void Dispose() { Data.Dispose(); }
    }
}

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag) { LanguageTag = languageTag; }
        public string LanguageTag { get; }
    }
}

namespace Windows.Graphics.Imaging
{
    using Windows.Foundation;
    using Windows.Storage.Streams;

    public sealed class BitmapDecoder
    {
        readonly byte[] image;
        BitmapDecoder(byte[] image) { this.image = image; }

        // Takes the picture's bytes from the stream's current position on; recognition decodes them.
        public static IAsyncOperation<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream stream)
        {
            // Nothing is decoded or checked here, so bytes that are not an image fail only in
            // recognition. The platform's CreateAsync rejects them at once.
            var bytes = new MemoryStream();
            stream.Data.CopyTo(bytes);
            return new IAsyncOperation<BitmapDecoder>(Task.FromResult(new BitmapDecoder(bytes.ToArray())));
        }

        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync() =>
            new IAsyncOperation<SoftwareBitmap>(Task.FromResult(new SoftwareBitmap(image)));
    }

    public sealed class SoftwareBitmap : IDisposable
    {
        internal SoftwareBitmap(byte[] png) { Png = png; }
        internal byte[] Png { get; }
        /// <summary>
        /// Dispose does nothing in this stub, while the platform's SoftwareBitmap frees its pixel
        /// buffer.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Foundation;
    using Windows.Globalization;
    using Windows.Graphics.Imaging;

    public sealed class OcrEngine
    {
        static readonly Lazy<bool> englishInstalled = new Lazy<bool>(() =>
        {
            try { return Run("--list-langs").Split('\n').Any(l => l.Trim() == "eng"); }
            catch (Exception) { return false; }
        });

        public static OcrEngine TryCreateFromLanguage(Language language)
        {
            var tag = language?.LanguageTag ?? "";
            bool english = tag.Equals("en", StringComparison.OrdinalIgnoreCase) || tag.StartsWith("en-", StringComparison.OrdinalIgnoreCase);
            // Only "en" or "en-" tags give an engine here, and only when tesseract lists eng. The
            // platform returns an engine for any language whose recognizer is installed.
            return english && englishInstalled.Value ? new OcrEngine() : null;
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) =>
            new IAsyncOperation<OcrResult>(Task.Run(() => Recognize(bitmap.Png)));

        static OcrResult Recognize(byte[] png)
        {
            var file = Path.Combine(Path.GetTempPath(), "ocr-" + Guid.NewGuid().ToString("N") + ".png");
            // A margin of the corner colour lets tesseract read a short strip that the text fills;
            // around a whole screen it would hide framed panels' text.
            int margin;
            using (var picture = new System.Drawing.Bitmap(new MemoryStream(png)))
            {
                margin = picture.Height < 100 ? 20 : 0;
                using (var framed = new System.Drawing.Bitmap(picture.Width + 2 * margin, picture.Height + 2 * margin))
                {
                    using (var g = System.Drawing.Graphics.FromImage(framed)) { g.Clear(picture.GetPixel(0, 0)); g.DrawImage(picture, margin, margin, picture.Width, picture.Height); }
                    framed.Save(file, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            string tsv;
            try { tsv = Run("\"" + file + "\" stdout -l eng --psm 11 tsv"); }
            finally { File.Delete(file); }

            // Columns: level page block par line word left top width height conf text; level 5 is a word.
            var lines = new List<KeyValuePair<string, List<OcrWord>>>();
            foreach (var row in tsv.Split('\n').Select(r => r.TrimEnd('\r').Split('\t')))
            {
                if (row.Length < 12 || row[0] != "5" || string.IsNullOrWhiteSpace(row[11])) continue;
                if (double.Parse(row[10], CultureInfo.InvariantCulture) < 0) continue;
                var n = row.Skip(6).Take(4).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                var word = new OcrWord(row[11].Trim(), new Rect(n[0] - margin, n[1] - margin, n[2], n[3]));
                var key = row[2] + "/" + row[3] + "/" + row[4];
                if (lines.Count == 0 || lines[lines.Count - 1].Key != key) lines.Add(new KeyValuePair<string, List<OcrWord>>(key, new List<OcrWord>()));
                lines[lines.Count - 1].Value.Add(word);
            }
            return new OcrResult(lines.Select(l => new OcrLine(l.Value)).ToList());
        }

        static string Run(string arguments)
        {
            var start = new ProcessStartInfo("tesseract", arguments) { UseShellExecute = false, CreateNoWindow = true };
            start.RedirectStandardOutput = start.RedirectStandardError = true;
            start.StandardOutputEncoding = start.StandardErrorEncoding = Encoding.UTF8;
            start.EnvironmentVariables["OMP_THREAD_LIMIT"] = "1";
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException("tesseract failed: " + error.Result.Trim());
                return output;
            }
        }
    }

    public sealed class OcrResult
    {
        internal OcrResult(IReadOnlyList<OcrLine> lines) { Lines = lines; }
        public IReadOnlyList<OcrLine> Lines { get; }
        public string Text => string.Join("\n", Lines.Select(l => l.Text));
    }

    public sealed class OcrLine
    {
        internal OcrLine(IReadOnlyList<OcrWord> words) { Words = words; }
        public IReadOnlyList<OcrWord> Words { get; }
        public string Text => string.Join(" ", Words.Select(w => w.Text));
    }

    public sealed class OcrWord
    {
        internal OcrWord(string text, Rect box) { Text = text; BoundingRect = box; }
        public string Text { get; }
        public Rect BoundingRect { get; }
    }
}
