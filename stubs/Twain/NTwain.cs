// Stand-in for NTwain, the TWAIN device driver API, with only the members TwainBridge calls.
// There is no TWAIN data source manager or sensor here: a session opens and lists no sources.
using System.Reflection;
using NTwain.Data;

namespace NTwain.Data
{
    public enum ReturnCode { Success, Failure, Cancel }

    public enum DataGroups { Control, Image }

    public enum FileFormat { Tiff, Bmp }

    public enum SourceEnableMode { NoUI, ShowUI }

    public class TWIdentity
    {
        public string Manufacturer { get; set; } = "";
        public string ProductFamily { get; set; } = "";
        public string ProductName { get; set; } = "";

        public static TWIdentity CreateFromAssembly(DataGroups group, Assembly assembly) =>
            new() { ProductName = assembly.GetName().Name ?? "" };
    }

    public class TWVersion
    {
        public string? Info { get; set; }
    }
}

namespace NTwain
{
    public class WindowsFormsMessageLoopHook
    {
        public WindowsFormsMessageLoopHook(IntPtr handle) { }
    }

    public class TransferReadyEventArgs : EventArgs { }

    public class TransferErrorEventArgs : EventArgs
    {
        public ReturnCode ReturnCode { get; init; }
    }

    public class DataTransferredEventArgs : EventArgs
    {
        public IntPtr NativeData { get; init; }
        public Stream? GetNativeImageStream() => null;
    }

    public class CapabilityValue<T>
    {
        /// <summary>
        /// SetValue always returns Failure here and reaches no source.
        /// </summary>
        public ReturnCode SetValue(T value) => ReturnCode.Failure;
    }

    public class Capabilities
    {
        public CapabilityValue<FileFormat> ICapImageFileFormat { get; } = new();
    }

    /// <summary>A TWAIN source (sensor). None exists here.</summary>
    public class DataSource
    {
        public string Name { get; init; } = "";
        public string Manufacturer { get; init; } = "";
        public string ProductFamily { get; init; } = "";
        public TWVersion Version { get; init; } = new();
        public Capabilities Capabilities { get; } = new();

        public ReturnCode Open() => ReturnCode.Failure;
        public ReturnCode Enable(SourceEnableMode mode, bool modal, IntPtr windowHandle) => ReturnCode.Failure;
        public ReturnCode Close() => ReturnCode.Success;
    }

    public class TwainSession
    {
        public TwainSession(TWIdentity appId) { }

        /// <summary>TWAIN state: 1 before the session opens, 3 once open.</summary>
        public int State { get; private set; } = 1;
        public DataSource? DefaultSource => null;
        public DataSource? CurrentSource => null;

        /// <summary>
        /// None of these events is ever raised in this stub.
        /// </summary>
        public event EventHandler<TransferReadyEventArgs>? TransferReady;
        public event EventHandler<DataTransferredEventArgs>? DataTransferred;
        public event EventHandler<TransferErrorEventArgs>? TransferError;
        public event EventHandler? SourceDisabled;

        /// <summary>
        /// Open ignores the hook and loads no TWAIN data source manager, so it always succeeds
        /// here, whereas NTwain fails when no manager loads.
        /// </summary>
        public ReturnCode Open(WindowsFormsMessageLoopHook hook)
        {
            State = 3;
            return ReturnCode.Success;
        }

        public IEnumerable<DataSource> GetSources() => [];

        public ReturnCode Close()
        {
            State = 1;
            return ReturnCode.Success;
        }
    }
}
