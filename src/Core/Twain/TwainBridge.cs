using NTwain;
using NTwain.Data;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ClinicAgent.Core.Twain;

/// <summary>
/// Wraps NTwain to capture X-rays from any TWAIN-compliant RVG sensor.
/// All TWAIN API calls must happen on the STA thread where the session was created.
/// </summary>
public class TwainBridge : IDisposable
{
    /// <summary>
    /// Only created and used on the TWAIN-STA thread; other threads reach it through
    /// _staForm.Invoke.
    /// </summary>
    private TwainSession? _session;
    /// <summary>
    /// Replaced by each CaptureAsync call; a call while the current capture is still waiting is
    /// refused, so no awaiting caller is left behind.
    /// </summary>
    private TaskCompletionSource<CaptureResult>? _captureTask;
    private readonly string _tempDir;
    /// <summary>
    /// Its message loop is the one TWAIN events arrive on; Invoke calls on it are how other threads
    /// get onto the STA thread.
    /// </summary>
    private System.Windows.Forms.Form? _staForm; // invisible host for TWAIN messages

    public event Action<CaptureResult>? CaptureCompleted;
    /// <summary>
    /// State 4 means a source is open; this stays false while only the session itself is open
    /// (state 3).
    /// </summary>
    public bool IsSessionOpen => _session?.State >= 4; // source open or above

    public TwainBridge()
    {
        _tempDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ClinicAgent", "captures");
        Directory.CreateDirectory(_tempDir);
    }

    /// <summary>
    /// Must be called before any TWAIN operations. Creates a dedicated STA thread
    /// for TWAIN since COM/WinForms message pump requires it.
    /// </summary>
    public void OpenSession(Avalonia.Controls.Window ownerWindow)
    {
        if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            throw new PlatformNotSupportedException(
                "TWAIN direct capture is only available on Windows. Use folder watching instead on this platform.");

        // A second call on an open bridge does nothing, so only one STA thread and one session
        // ever exist per instance.
        if (_session != null) return;

        // Set exactly once by the Load handler's finally or by the outer catch, so the Wait below
        // always returns unless Application.Run blocks before Load fires.
        var ready = new ManualResetEventSlim(false);
        Exception? startError = null;

        // TWAIN requires a dedicated STA thread, separate from Avalonia's UI thread.
        var staThread = new Thread(() =>
        {
            try
            {
                _staForm = new System.Windows.Forms.Form
                {
                    Text = "ClinicAgent TWAIN Host",
                    WindowState = System.Windows.Forms.FormWindowState.Minimized,
                    ShowInTaskbar = false
                };

                // Session setup runs in Load so that the form handle exists and the message loop
                // is already pumping when Open hooks into it.
                _staForm.Load += (s, e) =>
                {
                    _staForm.Hide(); // hide immediately — avoids flash on windows
                    try
                    {
                        var appId = TWIdentity.CreateFromAssembly(DataGroups.Image,
                            System.Reflection.Assembly.GetExecutingAssembly());
                        appId.Manufacturer = "JalraLia";
                        appId.ProductFamily = "ClinicAgent";
                        appId.ProductName = "JalraLia RVG Agent";

                        _session = new TwainSession(appId);

                        _session.TransferReady += OnTransferReady;
                        _session.DataTransferred += OnDataTransferred;
                        _session.TransferError += OnTransferError;
                        _session.SourceDisabled += OnSourceDisabled;

                        // The session hooks the form's message loop, so TWAIN callbacks run on
                        // this STA thread.
                        var rc = _session.Open(new WindowsFormsMessageLoopHook(_staForm.Handle));
                        if (rc != ReturnCode.Success)
                        {
                            startError = new InvalidOperationException($"Failed to open TWAIN session: {rc}");
                            // Cleared so that ListSources and CaptureAsync treat a failed open as
                            // no session.
                            _session = null;
                        }
                        else
                        {
                            Log.Information("TWAIN session opened on STA thread");
                        }
                    }
                    catch (DllNotFoundException)
                    {
                        startError = new InvalidOperationException(
                            "twaindsm.dll not found. " +
                            "Please install your RVG sensor drivers. " +
                            "If testing without hardware, install the TWAIN DSM from twain.org.");
                    }
                    catch (Exception ex)
                    {
                        startError = ex;
                    }
                    finally
                    {
                        // A failed setup leaves no session and closes the form, which ends the
                        // message loop and so this thread.
                        if (startError != null)
                        {
                            _session = null;
                            _staForm.Close();
                        }
                        // Released on every path, including the exceptions above, so OpenSession
                        // can never wait forever on a failed setup.
                        ready.Set();
                    }
                };

                System.Windows.Forms.Application.Run(_staForm);
            }
            catch (Exception ex)
            {
                // Covers failures before Load runs, such as the form constructor throwing.
                startError = ex;
                ready.Set();
            }
        });

        staThread.SetApartmentState(ApartmentState.STA);
        // A background thread does not keep the process alive if Dispose is never called.
        staThread.IsBackground = true;
        staThread.Name = "TWAIN-STA";
        staThread.Start();

        // startError is written on the STA thread and only read after this wait returns.
        ready.Wait(); // block until session is open or error

        if (startError != null)
        {
            Log.Error(startError, "Failed to initialize TWAIN");
            // On failure _session stays null and the STA thread has ended, so OpenSession can be
            // called again.
            throw startError;
        }
    }

    /// <summary>List all TWAIN sources (sensors) available on this machine.</summary>
    public List<TwainSourceInfo> ListSources()
    {
        // No session gives an empty list instead of an exception.
        if (_session == null || _staForm == null) return new();

        // GetSources must run on the STA thread; Invoke blocks the caller until it returns.
        return _staForm.Invoke<List<TwainSourceInfo>>(() =>
        {
            return _session.GetSources().Select(s => new TwainSourceInfo
            {
                Name = s.Name,
                Manufacturer = s.Manufacturer,
                ProductFamily = s.ProductFamily,
                Version = s.Version.Info ?? ""
            }).ToList();
        });
    }

    /// <summary>
    /// Trigger image capture from the specified TWAIN source.
    /// Returns a CaptureResult with the saved file path.
    /// </summary>
    public async Task<CaptureResult> CaptureAsync(string? sourceName = null)
    {
        if (_session == null || _staForm == null)
            throw new InvalidOperationException("TWAIN session not open. Call OpenSession first.");
        if (_captureTask is { Task.IsCompleted: false })
            throw new InvalidOperationException("A capture is already in progress.");

        // Created before the Invoke so that events raised during Enable already find it.
        _captureTask = new TaskCompletionSource<CaptureResult>();

        _staForm.Invoke(() =>
        {
            try
            {
                DataSource? source = null;

                if (!string.IsNullOrEmpty(sourceName))
                    source = _session.GetSources().FirstOrDefault(s => s.Name == sourceName);

                // Falls back to the default source when no name is given or the name matches no
                // source.
                source ??= _session.DefaultSource;

                if (source == null)
                {
                    _captureTask.TrySetResult(new CaptureResult
                    {
                        Success = false,
                        Error = "No TWAIN source found"
                    });
                    // These early returns complete the task with a failure, so the await below
                    // never hangs on a missing or unopenable source.
                    return;
                }

                var rc = source.Open();
                if (rc != ReturnCode.Success)
                {
                    _captureTask.TrySetResult(new CaptureResult
                    {
                        Success = false,
                        Error = $"Failed to open source: {rc}"
                    });
                    return;
                }

                Log.Information("TWAIN source opened: {Source}", source.Name);

                try
                {
                    // Asks the source for BMP output; errors are ignored because some sources do
                    // not support this capability.
                    source.Capabilities.ICapImageFileFormat.SetValue(FileFormat.Bmp);
                }
                catch { }

                // enable source — shows the scanner app's own progress UI
                // false = the scanner UI is not modal
                rc = source.Enable(SourceEnableMode.ShowUI, false, IntPtr.Zero);
                // On success the task is completed later by one of the transfer, error or disable
                // events, not here.
                if (rc != ReturnCode.Success)
                {
                    source.Close();
                    _captureTask.TrySetResult(new CaptureResult
                    {
                        Success = false,
                        Error = $"Failed to enable source: {rc}"
                    });
                }
                // events will fire when image is ready — see OnTransferReady
            }
            catch (Exception ex)
            {
                Log.Error(ex, "TWAIN capture initiation error");
                _captureTask.TrySetResult(new CaptureResult { Success = false, Error = ex.Message });
            }
        });

        // Resumes once any handler sets a result; later TrySetResult calls are ignored.
        return await _captureTask.Task;
    }

    private void OnTransferReady(object? sender, TransferReadyEventArgs e)
    {
        // Image is in the native buffer — start the transfer
        // (handled automatically by NTwain; DataTransferred fires next)
        Log.Debug("TWAIN transfer ready");
    }

    private void OnDataTransferred(object? sender, DataTransferredEventArgs e)
    {
        try
        {
            if (e.NativeData != IntPtr.Zero)
            {
                // save to temp file — write the native buffer directly
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
                // Named down to the millisecond, so two images within the same second get files of
                // their own.
                var filename = $"capture_{timestamp}.bmp";
                var filepath = Path.Combine(_tempDir, filename);

                // NTwain provides a stream helper for native image data
                var stream = e.GetNativeImageStream();
                try
                {
                    if (stream != null)
                    {
                        // Closed before the subscribers run, so they can read the whole file.
                        using (var file = File.Create(filepath))
                            stream.CopyTo(file);
                        Log.Information("TWAIN capture saved: {File}", filepath);

                        var result = new CaptureResult
                        {
                            Success = true,
                            FilePath = filepath,
                            FileName = filename,
                            MimeType = "image/bmp"
                        };

                        // Subscribers are called on the STA thread before the awaiting task is
                        // completed.
                        CaptureCompleted?.Invoke(result);
                        _captureTask?.TrySetResult(result);
                        return;
                    }
                }
                finally
                {
                    // The stream is disposed whether or not the copy succeeds.
                    stream?.Dispose();
                }
            }

            // Reached when the native pointer is zero or no stream was returned.
            var failResult = new CaptureResult { Success = false, Error = "No image data received" };
            CaptureCompleted?.Invoke(failResult);
            _captureTask?.TrySetResult(failResult);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error processing TWAIN transfer");
            var result = new CaptureResult { Success = false, Error = ex.Message };
            CaptureCompleted?.Invoke(result);
            _captureTask?.TrySetResult(result);
        }
    }

    private void OnTransferError(object? sender, TransferErrorEventArgs e)
    {
        Log.Error("TWAIN transfer error: {Code}", e.ReturnCode);
        var result = new CaptureResult { Success = false, Error = $"Transfer error: {e.ReturnCode}" };
        CaptureCompleted?.Invoke(result);
        _captureTask?.TrySetResult(result);
    }

    /// <summary>
    /// Also fires after a successful transfer; TrySetResult then has no effect because the task is
    /// already complete.
    /// </summary>
    private void OnSourceDisabled(object? sender, EventArgs e)
    {
        // The source is closed after every transfer or cancel, so the next capture can open it.
        _session?.CurrentSource?.Close();
        // Source closed without transfer = user cancelled
        _captureTask?.TrySetResult(new CaptureResult { Success = false, Error = "Cancelled by user" });
    }

    public void Dispose()
    {
        // A capture still waiting ends as cancelled instead of waiting forever.
        _captureTask?.TrySetResult(new CaptureResult { Success = false, Error = "Cancelled by user" });
        try
        {
            if (_staForm != null && !_staForm.IsDisposed)
            {
                // Closing must happen on the STA thread; closing the form ends Application.Run and
                // so the thread.
                _staForm.Invoke(() =>
                {
                    try { _session?.Close(); } catch { }
                    _staForm.Close();
                });
            }
        }
        catch { }

        // Cleared even when the Invoke failed, so later calls see no session.
        _session = null;
        _staForm = null;
    }
}

public class CaptureResult
{
    public bool Success { get; set; }
    public string? FilePath { get; set; }
    public string? FileName { get; set; }
    public string? Error { get; set; }
    public string MimeType { get; set; } = "image/bmp";
}

public class TwainSourceInfo
{
    public string Name { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string ProductFamily { get; set; } = "";
    public string Version { get; set; } = "";

    public override string ToString() => $"{Name} ({Manufacturer})";
}
