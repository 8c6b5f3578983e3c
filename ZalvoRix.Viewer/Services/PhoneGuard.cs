using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace ZalvoRix.Viewer.Services;

public enum GuardState
{
    Clear,
    Phone,
    Covered
}

public enum GuardStartFailure
{
    None,
    NoCamera,
    CameraDenied,
    /// <summary>No usable model on disk and the download failed.</summary>
    NoModel
}

/// <summary>
/// Watches the room cam for a phone and for a covered lens: an AI phone
/// detector (onnxruntime, COCO class "cell phone") and a plain darkness check
/// that independently catches a thumb held over the lens. The model is
/// downloaded from the server when it is missing or does not match the
/// build's checksum.
/// </summary>
public sealed class PhoneGuard : IDisposable
{
    private const int CellPhoneClass = 67;              // COCO "cell phone"
    private const float Threshold = 0.18f;              // best phone score, 0..1
    private const int ClearFrames = 8;                  // ~3.2 s hysteresis
    private const float DarkMean = 22f;
    private const int IntervalMs = 400;

    private readonly InferenceSession _session;
    private readonly string _inputName;
    private readonly int _side;                          // square model input, e.g. 416
    private MediaCapture? _capture;
    private MediaFrameReader? _reader;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    public event Action<GuardState, FrameCopy?>? StateChanged;

    public sealed record FrameCopy(byte[] Bgra, int Width, int Height);

    private PhoneGuard(InferenceSession session)
    {
        _session = session;
        _inputName = session.InputMetadata.Keys.First();
        var dims = session.InputMetadata[_inputName].Dimensions;   // [1,3,S,S]
        _side = dims.Length == 4 && dims[3] > 0 ? dims[3] : 416;
    }

    public static string ModelPath => Path.Combine(App.Store.Root, "models", "phone-detect.onnx");

    /// <summary>
    /// Make sure a usable model file is on disk. A file already there is kept
    /// when the build carries no checksum or the checksum matches; otherwise it
    /// is downloaded from the server, and a download that is too small or does
    /// not match the checksum never replaces the file on disk.
    /// </summary>
    public static async Task<bool> EnsureModelAsync()
    {
        // Hex in either case: HashOf gives upper case, sha256sum lower case.
        string expected = ViewerStore.BuildSetting("PhoneModelSha256").ToUpperInvariant();
        if (File.Exists(ModelPath) && (expected.Length == 0 || HashOf(ModelPath) == expected))
            return true;
        try
        {
            using var http = new HttpClient
            {
                BaseAddress = new Uri(App.Store.Settings.ServerUrl.TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromMinutes(3)
            };
            byte[] bytes = await http.GetByteArrayAsync("download/model/phone-detect.onnx");
            if (bytes.Length < 1_000_000) return false;
            if (expected.Length > 0 && Convert.ToHexString(SHA256.HashData(bytes)) != expected) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(ModelPath)!);
            await File.WriteAllBytesAsync(ModelPath + ".tmp", bytes);
            File.Move(ModelPath + ".tmp", ModelPath, true);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return false;
        }
    }

    private static string HashOf(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Load the model off the UI thread and open the cam. Returns the guard,
    /// or null + why (no camera, permission denied, no model).
    /// </summary>
    public static async Task<(PhoneGuard?, GuardStartFailure)> StartAsync()
    {
        if (!await EnsureModelAsync()) return (null, GuardStartFailure.NoModel);
        InferenceSession session;
        try
        {
            session = new InferenceSession(ModelPath, new SessionOptions { IntraOpNumThreads = 2 });
        }
        catch (OnnxRuntimeException) { return (null, GuardStartFailure.NoModel); }

        var guard = new PhoneGuard(session);
        var camera = await guard.OpenCameraAsync();
        if (camera != GuardStartFailure.None)
        {
            guard.Dispose();
            return (null, camera);
        }
        guard._cts = new CancellationTokenSource();
        var token = guard._cts.Token;
        guard._loop = Task.Run(() => guard.Loop(token), token);
        return (guard, GuardStartFailure.None);
    }

    private async Task<GuardStartFailure> OpenCameraAsync()
    {
        try
        {
            _capture = new MediaCapture();
            await _capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                StreamingCaptureMode = StreamingCaptureMode.Video,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                SharingMode = MediaCaptureSharingMode.SharedReadOnly
            });
            var source = _capture.FrameSources.Values
                .FirstOrDefault(s => s.Info.MediaStreamType == MediaStreamType.VideoRecord)
                         ?? _capture.FrameSources.Values.FirstOrDefault();
            if (source is null) return GuardStartFailure.NoCamera;
            _reader = await _capture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8);
            return await _reader.StartAsync() == MediaFrameReaderStartStatus.Success
                ? GuardStartFailure.None
                : GuardStartFailure.CameraDenied;
        }
        catch (UnauthorizedAccessException) { return GuardStartFailure.CameraDenied; }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            return GuardStartFailure.NoCamera;
        }
    }

    private void Loop(CancellationToken ct)
    {
        var state = GuardState.Clear;
        int clearStreak = 0;
        int missingStreak = 0;              // polls in a row without a frame
        var graceEnds = DateTime.UtcNow.AddSeconds(2);
        while (!ct.IsCancellationRequested)
        {
            Thread.Sleep(IntervalMs);
            float score = -1f, mean = -1f;
            FrameCopy? snapshot = null;
            try
            {
                using var frame = _reader?.TryAcquireLatestFrame();
                using var bitmap = frame?.VideoMediaFrame?.SoftwareBitmap;
                if (bitmap is not null)
                {
                    snapshot = Copy(bitmap);
                    (score, mean) = Score(snapshot);
                    missingStreak = 0;
                }
                else
                {
                    missingStreak++;
                }
            }
            catch (ObjectDisposedException) { break; }
            catch (Exception ex) when (ex is COMException or OnnxRuntimeException or InvalidOperationException)
            {
                missingStreak++;
            }

            // Grace period: ignore anything before the feed has settled.
            if (DateTime.UtcNow < graceEnds) continue;

            var raw = score >= Threshold ? GuardState.Phone
                : missingStreak >= 5 || mean >= 0 && mean < DarkMean ? GuardState.Covered
                : GuardState.Clear;
            if (raw != GuardState.Clear) { clearStreak = 0; if (state != raw) { state = raw; StateChanged?.Invoke(state, snapshot); } }
            else if (state != GuardState.Clear && ++clearStreak >= ClearFrames) { state = GuardState.Clear; StateChanged?.Invoke(state, null); }
        }
    }

    private static FrameCopy Copy(SoftwareBitmap source)
    {
        using var bitmap = source.BitmapPixelFormat == BitmapPixelFormat.Bgra8
            && source.BitmapAlphaMode == BitmapAlphaMode.Premultiplied
            ? SoftwareBitmap.Copy(source)
            : SoftwareBitmap.Convert(source, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        var bgra = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
        bitmap.CopyToBuffer(bgra.AsBuffer());
        return new FrameCopy(bgra, bitmap.PixelWidth, bitmap.PixelHeight);
    }

    /// <summary>
    /// Letterbox the frame onto the square model input (nearest-neighbour
    /// resample — plenty for a presence check), run inference, return the best
    /// "cell phone" score plus the frame's brightness mean. Model output is
    /// [1, 84, N] or [1, N, 84/85].
    /// </summary>
    private (float Phone, float Mean) Score(FrameCopy f)
    {
        float scale = Math.Min(_side / (float)f.Width, _side / (float)f.Height);
        int nw = Math.Max(1, (int)(f.Width * scale));
        int nh = Math.Max(1, (int)(f.Height * scale));
        var input = new DenseTensor<float>([1, 3, _side, _side]);
        // Brightness is only meaningful where the camera image actually lives —
        // the un-filled grey letterbox area is a fixed constant, which would
        // quietly drag the reading up and let a totally uniform covered lens
        // look bright enough to miss the "Covered" check.
        double sum = 0;
        long cnt = 0;
        for (int y = 0; y < _side; y++)
        {
            int sy = Math.Min(f.Height - 1, (int)(y / scale));
            for (int x = 0; x < _side; x++)
            {
                if (x < nw && y < nh)
                {
                    int sx = Math.Min(f.Width - 1, (int)(x / scale));
                    int o = (sy * f.Width + sx) * 4;     // BGRA in, RGB 0..1 out
                    input[0, 0, y, x] = f.Bgra[o + 2] / 255f;
                    input[0, 1, y, x] = f.Bgra[o + 1] / 255f;
                    input[0, 2, y, x] = f.Bgra[o] / 255f;
                    sum += f.Bgra[o + 1];
                    cnt++;
                }
                else input[0, 0, y, x] = input[0, 1, y, x] = input[0, 2, y, x] = 114f / 255f;
            }
        }
        using var results = _session.Run([NamedOnnxValue.CreateFromTensor(_inputName, input)]);
        return (BestPhoneScore(results.First().AsTensor<float>()), cnt > 0 ? (float)(sum / cnt) : -1f);
    }

    private static float BestPhoneScore(Tensor<float> o)
    {
        var d = o.Dimensions.ToArray();
        float best = 0;
        if (d.Length == 3 && d[1] == 84)                                // [1, 84, N]: cx,cy,w,h + 80
        {
            int row = 4 + CellPhoneClass;
            for (int n = 0; n < d[2]; n++) best = Math.Max(best, o[0, row, n]);
        }
        else if (d.Length == 3)                                         // [1, N, 84 or 85]
        {
            if (d[2] == 85 || d[2] == 84)
            {
                int cols = d[2], classes = cols - 80;
                for (int n = 0; n < d[1]; n++)
                {
                    float obj = cols == 85 ? o[0, n, 4] : 1f;
                    best = Math.Max(best, obj * o[0, n, classes + CellPhoneClass]);
                }
            }
        }
        return best;
    }

    public void Dispose()
    {
        _cts?.Cancel();
        try { _loop?.Wait(1500); } catch (AggregateException) { }
        try { _reader?.StopAsync().AsTask().Wait(1000); } catch (Exception) { }
        _reader?.Dispose();
        _capture?.Dispose();
        _session.Dispose();
    }
}
