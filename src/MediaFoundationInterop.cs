/*
 * Declares the Media Foundation and COM entry points for the H.264 transforms, and wraps them in
 * helpers that turn failing HRESULTs into exceptions through Check. TryCreateVideoTransform starts
 * Media Foundation once per process under StartupLock, then creates the encoder or decoder
 * transform by class ID. CreatePreferredVideoType builds an input or output media type, and
 * StartTransform sends the streaming messages. CreateSampleFromBytes wraps input bytes in a
 * sample, and ReadTransformOutput drains output into one byte array. COM references are dropped
 * through ReleaseCom, while SampleHandle ties a sample's lifetime to a using block.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace WelmeVo
{
    /// <summary>
    /// P/Invoke and COM declarations for the Media Foundation H.264 transforms. Each interface
    /// lists its vtable slots in order up to the last one called; the slots that are never called
    /// are placeholders without parameters. Mono gives a _VtblGap member one slot, not a gap.
    /// </summary>
    internal static class MediaFoundationInterop
    {
        public static readonly Guid MFVideoFormat_H264 = new Guid("34363248-0000-0010-8000-00AA00389B71");
        public static readonly Guid MFVideoFormat_NV12 = new Guid("3231564E-0000-0010-8000-00AA00389B71");
        public const int MFT_MESSAGE_COMMAND_FLUSH = 0;
        public const int MFT_MESSAGE_NOTIFY_BEGIN_STREAMING = 0x10000000;
        public const int MFT_MESSAGE_NOTIFY_END_STREAMING = 0x10000001;
        public const int MFT_MESSAGE_NOTIFY_END_OF_STREAM = 0x10000002;
        public const int MFT_MESSAGE_NOTIFY_START_OF_STREAM = 0x10000003;

        private const int MF_VERSION = 0x00020070;
        private const int MFSTARTUP_FULL = 0;
        private const int CLSCTX_INPROC_SERVER = 1;
        /// <summary>
        /// ReadTransformOutput treats these two HRESULTs as ends of a drain rather than errors. The
        /// first returns the bytes gathered so far, the second returns null.
        /// </summary>
        private const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
        private const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);
        /// <summary>
        /// Written to MF_MT_MPEG2_PROFILE only for H.264 types, requesting the Baseline profile.
        /// </summary>
        private const int eAVEncH264VProfile_Base = 66;
        private const int MFVideoInterlace_Progressive = 2;

        /// <summary>
        /// The encoder flag of TryCreateVideoTransform picks which of these two class IDs
        /// CoCreateInstance builds.
        /// </summary>
        private static readonly Guid CLSID_MSH264EncoderMFT = new Guid("6CA50344-051A-4DED-9779-A43305165E35");
        private static readonly Guid CLSID_MSH264DecoderMFT = new Guid("62CE7E72-4C71-4D20-B15D-452831A87D9D");
        private static readonly Guid MFMediaType_Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
        private static readonly Guid MF_MT_MAJOR_TYPE = new Guid("48EBA18E-F8C9-4687-BF11-0A74C9F96A8F");
        private static readonly Guid MF_MT_SUBTYPE = new Guid("F7E34C9A-42E8-4714-B74B-CB29D72C35E5");
        private static readonly Guid MF_MT_FRAME_SIZE = new Guid("1652C33D-D6B2-4012-B834-72030849A37D");
        private static readonly Guid MF_MT_FRAME_RATE = new Guid("C459A2E8-3D2C-4E44-B132-FEE5156C7BB0");
        private static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new Guid("C6376A1E-8D0A-4027-BE45-6D9A0AD39BB6");
        private static readonly Guid MF_MT_INTERLACE_MODE = new Guid("E2724BB8-E676-4806-B4B2-A8D6EFB44CCD");
        private static readonly Guid MF_MT_AVG_BITRATE = new Guid("20332624-FB0D-4D9E-BD0D-CBF6786C102E");
        private static readonly Guid MF_MT_MAX_KEYFRAME_SPACING = new Guid("C16EB52B-73A1-476F-8D62-839D6A020652");
        private static readonly Guid MF_MT_MPEG2_PROFILE = new Guid("AD76A80B-2D5C-4E0B-B375-64E520137036");
        private static readonly Guid MF_LOW_LATENCY = new Guid("9C27891A-ED7A-40E1-88E8-B22727A024EE");

        /// <summary>
        /// Guards started so that concurrent first calls run MFStartup only once. started is set
        /// only after a successful startup, so a failed one is tried again on the next call.
        /// </summary>
        private static readonly object StartupLock = new object();
        private static bool started;

        /// <summary>
        /// ExactSpelling makes the runtime look up the export by exactly this name. Each of these
        /// imports returns an HRESULT that its callers pass to Check.
        /// </summary>
        [DllImport("mfplat.dll", ExactSpelling = true)]
        private static extern int MFStartup(int version, int flags);

        [DllImport("mfplat.dll", ExactSpelling = true)]
        private static extern int MFCreateMediaType(out IMFMediaType mediaType);

        [DllImport("mfplat.dll", ExactSpelling = true)]
        private static extern int MFCreateSample(out IMFSample sample);

        [DllImport("mfplat.dll", ExactSpelling = true)]
        private static extern int MFCreateMemoryBuffer(int maxLength, out IMFMediaBuffer buffer);

        /// <summary>
        /// The out parameter lets the marshaler wrap the returned interface pointer as an
        /// IMFTransform runtime callable wrapper.
        /// </summary>
        [DllImport("ole32.dll", ExactSpelling = true)]
        private static extern int CoCreateInstance(ref Guid clsid, IntPtr outer, int context, ref Guid iid, out IMFTransform transform);

        [ComImport, Guid("2CD2D921-C447-44A7-A13C-4ADABFC247E3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IMFAttributes
        {
            void GetItem();
            void GetItemType();
            void CompareItem();
            void Compare();
            void GetUINT32();
            void GetUINT64();
            void GetDouble();
            [PreserveSig] int GetGUID(ref Guid key, out Guid value);
            void GetStringLength();
            void GetString();
            void GetAllocatedString();
            void GetBlobSize();
            void GetBlob();
            void GetAllocatedBlob();
            void GetUnknown();
            void SetItem();
            void DeleteItem();
            void DeleteAllItems();
            /// <summary>
            /// PreserveSig keeps the HRESULT as the return value instead of turning a failure into
            /// an exception. TryEnableLowLatency calls this slot.
            /// </summary>
            [PreserveSig] int SetUINT32(ref Guid key, int value);
        }

        /// <summary>
        /// .NET COM interop does not carry a base interface's methods into a derived interface's
        /// vtable, so the IMFAttributes slots are repeated here in the same order. SetUINT64 and
        /// SetGUID follow past the point where IMFAttributes above stops.
        /// </summary>
        [ComImport, Guid("44AE0FA8-EA31-4109-8D2E-4CAE4997C555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IMFMediaType
        {
            void GetItem();
            void GetItemType();
            void CompareItem();
            void Compare();
            void GetUINT32();
            void GetUINT64();
            void GetDouble();
            [PreserveSig] int GetGUID(ref Guid key, out Guid value);
            void GetStringLength();
            void GetString();
            void GetAllocatedString();
            void GetBlobSize();
            void GetBlob();
            void GetAllocatedBlob();
            void GetUnknown();
            void SetItem();
            void DeleteItem();
            void DeleteAllItems();
            [PreserveSig] int SetUINT32(ref Guid key, int value);
            [PreserveSig] int SetUINT64(ref Guid key, long value);
            void SetDouble();
            [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
        }

        /// <summary>
        /// Repeats every IMFAttributes slot for the same reason, then the sample's own slots up to
        /// AddBuffer. Setting sample time and duration, getting a contiguous buffer and adding a
        /// buffer are the calls used.
        /// </summary>
        [ComImport, Guid("C40A00F2-B93A-4D80-AE8C-5A1C634F58E4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IMFSample
        {
            void GetItem();
            void GetItemType();
            void CompareItem();
            void Compare();
            void GetUINT32();
            void GetUINT64();
            void GetDouble();
            [PreserveSig] int GetGUID(ref Guid key, out Guid value);
            void GetStringLength();
            void GetString();
            void GetAllocatedString();
            void GetBlobSize();
            void GetBlob();
            void GetAllocatedBlob();
            void GetUnknown();
            void SetItem();
            void DeleteItem();
            void DeleteAllItems();
            [PreserveSig] int SetUINT32(ref Guid key, int value);
            [PreserveSig] int SetUINT64(ref Guid key, long value);
            void SetDouble();
            [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
            void SetString();
            void SetBlob();
            void SetUnknown();
            void LockStore();
            void UnlockStore();
            void GetCount();
            void GetItemByIndex();
            void CopyAllItems();
            void GetSampleFlags();
            void SetSampleFlags();
            void GetSampleTime();
            [PreserveSig] int SetSampleTime(long time);
            void GetSampleDuration();
            [PreserveSig] int SetSampleDuration(long duration);
            void GetBufferCount();
            void GetBufferByIndex();
            [PreserveSig] int ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
            [PreserveSig] int AddBuffer(IMFMediaBuffer buffer);
        }

        [ComImport, Guid("045FA593-8799-42B8-BC8D-8968C6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IMFMediaBuffer
        {
            /// <summary>
            /// Lock yields the data pointer, the buffer's capacity and the length in use; each Lock
            /// here is paired with Unlock before the buffer is released.
            /// </summary>
            [PreserveSig] int Lock(out IntPtr data, out int maxLength, out int currentLength);
            [PreserveSig] int Unlock();
            void GetCurrentLength();
            [PreserveSig] int SetCurrentLength(int length);
        }

        /// <summary>
        /// The placeholders take no parameters. A slot that becomes needed must get its real
        /// signature in its existing position, or every later slot would shift.
        /// </summary>
        [ComImport, Guid("BF94C121-5B05-4E6F-8000-BA598961414D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IMFTransform
        {
            void GetStreamLimits();
            void GetStreamCount();
            void GetStreamIDs();
            void GetInputStreamInfo();
            [PreserveSig] int GetOutputStreamInfo(int streamId, out MFT_OUTPUT_STREAM_INFO info);
            [PreserveSig] int GetAttributes(out IMFAttributes attributes);
            void GetInputStreamAttributes();
            void GetOutputStreamAttributes();
            void DeleteInputStream();
            void AddInputStreams();
            [PreserveSig] int GetInputAvailableType(int streamId, int typeIndex, out IMFMediaType type);
            [PreserveSig] int GetOutputAvailableType(int streamId, int typeIndex, out IMFMediaType type);
            [PreserveSig] int SetInputType(int streamId, IMFMediaType type, int flags);
            [PreserveSig] int SetOutputType(int streamId, IMFMediaType type, int flags);
            void GetInputCurrentType();
            void GetOutputCurrentType();
            void GetInputStatus();
            void GetOutputStatus();
            void SetOutputBounds();
            void ProcessEvent();
            [PreserveSig] int ProcessMessage(int message, IntPtr param);
            [PreserveSig] int ProcessInput(int streamId, IMFSample sample, int flags);
            /// <summary>
            /// [In, Out] copies the array back after the call, so the dwStatus and pEvents written
            /// by the transform are visible to the caller.
            /// </summary>
            [PreserveSig] int ProcessOutput(int flags, int count, [In, Out] MFT_OUTPUT_DATA_BUFFER[] buffers, out int status);
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MFT_OUTPUT_STREAM_INFO
        {
            public int dwFlags;
            /// <summary>
            /// cbSize is the per-sample output size the transform asks for, the figure
            /// OutputBufferSize compares against.
            /// </summary>
            public int cbSize;
            public int cbAlignment;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MFT_OUTPUT_DATA_BUFFER
        {
            public int dwStreamID;
            /// <summary>
            /// pSample and pEvents are raw pointers, so the caller adds and releases their
            /// references itself, as ReadTransformOutput does.
            /// </summary>
            public IntPtr pSample;
            public int dwStatus;
            public IntPtr pEvents;
        }

        /// <summary>
        /// Owns one sample and releases it on Dispose.
        /// </summary>
        public sealed class SampleHandle : IDisposable
        {
            public SampleHandle(IMFSample sample)
            {
                Sample = sample;
            }

            public IMFSample Sample { get; private set; }

            public void Dispose()
            {
                // Releasing and then nulling means a second Dispose passes null to ReleaseCom,
                // which does nothing.
                ReleaseCom(Sample);
                Sample = null;
            }
        }

        public static bool CanCreateVideoTransform(bool encoder, out string reason)
        {
            // Probes by creating the transform and releasing it at once. After a successful probe,
            // Media Foundation stays started.
            IMFTransform transform;
            if (!TryCreateVideoTransform(encoder, out transform, out reason))
            {
                return false;
            }
            ReleaseCom(transform);
            return true;
        }

        /// <summary>
        /// A machine without Media Foundation or without the transform answers false with the
        /// reason; nothing is thrown.
        /// </summary>
        public static bool TryCreateVideoTransform(bool encoder, out IMFTransform transform, out string reason)
        {
            transform = null;
            reason = string.Empty;
            try
            {
                lock (StartupLock)
                {
                    if (!started)
                    {
                        Check(MFStartup(MF_VERSION, MFSTARTUP_FULL), "start Media Foundation");
                        started = true;
                    }
                }
                Guid clsid = encoder ? CLSID_MSH264EncoderMFT : CLSID_MSH264DecoderMFT;
                // The interface ID comes from the Guid attribute on IMFTransform.
                Guid iid = typeof(IMFTransform).GUID;
                Check(CoCreateInstance(ref clsid, IntPtr.Zero, CLSCTX_INPROC_SERVER, ref iid, out transform), encoder ? "create the H.264 encoder transform" : "create the H.264 decoder transform");
                return true;
            }
            catch (Exception ex)
            {
                transform = null;
                // Both Check's InvalidOperationException and a missing DLL end up here. The reason
                // is the exception message, such as "Could not start Media Foundation: HRESULT 0x"
                // followed by the code.
                reason = ex.Message;
                return false;
            }
        }

        public static void TryEnableLowLatency(IMFTransform transform)
        {
            // Best effort: a transform without attributes is left as it was, and any exception is
            // swallowed. The HRESULT of SetUINT32 is not checked.
            try
            {
                IMFAttributes attributes;
                if (transform.GetAttributes(out attributes) >= 0 && attributes != null)
                {
                    // Copied into a local because a static readonly field cannot be passed by ref.
                    Guid key = MF_LOW_LATENCY;
                    attributes.SetUINT32(ref key, 1);
                    ReleaseCom(attributes);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Starts from the transform's own available type for the subtype when it offers one, so
        /// attributes the transform expects are kept; the caller's size, rate and rate control
        /// are set on top. Zero bitrate or key-frame spacing leaves those unset.
        /// </summary>
        public static IMFMediaType CreatePreferredVideoType(IMFTransform transform, bool input, Guid subtype, int width, int height, int frameRate, int bitrateKbps, bool h264, int keyFrameInterval)
        {
            IMFMediaType type = null;
            // Asks stream 0 for available types at index 0, 1, 2 and so on. It stops at the first
            // type with the requested subtype, or when a failing HRESULT or null marks the end of
            // the list. Every candidate that does not match is released.
            for (int index = 0; type == null; index++)
            {
                IMFMediaType candidate;
                int hr = input ? transform.GetInputAvailableType(0, index, out candidate) : transform.GetOutputAvailableType(0, index, out candidate);
                if (hr < 0 || candidate == null)
                {
                    break;
                }
                Guid key = MF_MT_SUBTYPE;
                Guid candidateSubtype;
                if (candidate.GetGUID(ref key, out candidateSubtype) >= 0 && candidateSubtype == subtype)
                {
                    type = candidate;
                }
                else
                {
                    ReleaseCom(candidate);
                }
            }
            if (type == null)
            {
                // Used only when the transform lists no matching type: a bare video type with just
                // major type and subtype set before the fields below.
                Check(MFCreateMediaType(out type), "create a media type");
                SetGuid(type, MF_MT_MAJOR_TYPE, MFMediaType_Video);
                SetGuid(type, MF_MT_SUBTYPE, subtype);
            }
            // Media Foundation packs two 32-bit numbers into one 64-bit value, the first in the
            // high half, so 320x180 becomes (320 << 32) | 180. The (uint) cast keeps height from
            // sign-extending into the width half.
            SetUInt64(type, MF_MT_FRAME_SIZE, ((long)width << 32) | (uint)height);
            // Frame rate is stored as the ratio frameRate/1, so 30 becomes (30 << 32) | 1. The
            // pixel aspect ratio on the next line is 1:1.
            SetUInt64(type, MF_MT_FRAME_RATE, ((long)frameRate << 32) | 1);
            SetUInt64(type, MF_MT_PIXEL_ASPECT_RATIO, (1L << 32) | 1);
            SetUInt32(type, MF_MT_INTERLACE_MODE, MFVideoInterlace_Progressive);
            if (bitrateKbps > 0)
            {
                // The attribute is in bits per second, so 2500 kbps becomes 2,500,000.
                SetUInt32(type, MF_MT_AVG_BITRATE, bitrateKbps * 1000);
            }
            if (keyFrameInterval > 0)
            {
                SetUInt32(type, MF_MT_MAX_KEYFRAME_SPACING, keyFrameInterval);
            }
            if (h264)
            {
                // Only H.264 types get a profile; other subtypes are left without one.
                SetUInt32(type, MF_MT_MPEG2_PROFILE, eAVEncH264VProfile_Base);
            }
            return type;
        }

        public static void StartTransform(IMFTransform transform)
        {
            // Begin streaming is sent before start of stream, and either failure throws through
            // Check.
            Check(transform.ProcessMessage(MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, IntPtr.Zero), "begin streaming");
            Check(transform.ProcessMessage(MFT_MESSAGE_NOTIFY_START_OF_STREAM, IntPtr.Zero), "start the stream");
        }

        /// <summary>
        /// At least one full NV12 frame, or the size the transform asks for when that is larger.
        /// </summary>
        public static int OutputBufferSize(int width, int height, int streamInfoSize)
        {
            // For 320x180 this is max(86400, streamInfoSize), so a transform that reports 0 still
            // gets room for a whole raw frame.
            return Math.Max(width * height * 3 / 2, streamInfoSize);
        }

        public static SampleHandle CreateSampleFromBytes(byte[] bytes, long sampleTime, long duration)
        {
            // The sample holds one buffer of exactly bytes.Length capacity. The contiguous buffer
            // taken next is therefore that same memory, and the copy fills it.
            SampleHandle handle = CreateSample(bytes.Length);
            IMFMediaBuffer buffer;
            Check(handle.Sample.ConvertToContiguousBuffer(out buffer), "read the sample buffer");
            try
            {
                IntPtr data;
                int maxLength;
                int currentLength;
                Check(buffer.Lock(out data, out maxLength, out currentLength), "lock the sample buffer");
                Marshal.Copy(bytes, 0, data, bytes.Length);
                buffer.Unlock();
                // A new memory buffer starts at length 0. The current length tells the transform
                // how many of its bytes are valid.
                Check(buffer.SetCurrentLength(bytes.Length), "set the sample length");
            }
            finally
            {
                ReleaseCom(buffer);
            }
            // Sample time and duration are in Media Foundation's 100-nanosecond units.
            Check(handle.Sample.SetSampleTime(sampleTime), "set the sample time");
            Check(handle.Sample.SetSampleDuration(duration), "set the sample duration");
            return handle;
        }

        /// <summary>
        /// Reads output until the transform needs more input, with one caller-allocated sample of
        /// bufferSize bytes per call. Null with a reason when nothing came out.
        /// </summary>
        public static byte[] ReadTransformOutput(IMFTransform transform, int bufferSize, out string reason)
        {
            reason = string.Empty;
            using (MemoryStream output = new MemoryStream())
            {
                while (true)
                {
                    // Each round gets a new caller-allocated sample, disposed at the end of the
                    // round once its bytes are copied out.
                    using (SampleHandle sample = CreateSample(bufferSize))
                    {
                        MFT_OUTPUT_DATA_BUFFER[] buffers = new MFT_OUTPUT_DATA_BUFFER[1];
                        // GetComInterfaceForObject adds a reference for the raw pointer. The
                        // finally releases it whether or not ProcessOutput throws.
                        buffers[0].pSample = Marshal.GetComInterfaceForObject(sample.Sample, typeof(IMFSample));
                        int status;
                        int hr;
                        try
                        {
                            hr = transform.ProcessOutput(0, 1, buffers, out status);
                        }
                        finally
                        {
                            Marshal.Release(buffers[0].pSample);
                            // An event collection the transform attaches is released without being
                            // read.
                            if (buffers[0].pEvents != IntPtr.Zero)
                            {
                                Marshal.Release(buffers[0].pEvents);
                            }
                        }
                        if (hr == MF_E_TRANSFORM_NEED_MORE_INPUT)
                        {
                            // Needing more input after at least one output round is the normal
                            // end: all bytes read so far are returned together.
                            if (output.Length > 0)
                            {
                                return output.ToArray();
                            }
                            reason = "Media Foundation transform needs more input.";
                            return null;
                        }
                        // A stream change ends the drain with null, even when earlier rounds
                        // already produced bytes.
                        if (hr == MF_E_TRANSFORM_STREAM_CHANGE)
                        {
                            reason = "Media Foundation transform reported a stream change.";
                            return null;
                        }
                        // Any other failing HRESULT throws. On success this sample's bytes are
                        // appended and the transform is asked again.
                        Check(hr, "read transform output");
                        AppendSampleBytes(sample.Sample, output);
                    }
                }
            }
        }

        public static void Check(int hr, string action)
        {
            // Only negative HRESULTs count as failures, so positive success codes pass as well.
            if (hr < 0)
            {
                throw new InvalidOperationException("Could not " + action + ": " + HResultText(hr) + ".");
            }
        }

        public static string HResultText(int hr)
        {
            // X8 prints the two's-complement bits, so -1 becomes "HRESULT 0xFFFFFFFF".
            return "HRESULT 0x" + hr.ToString("X8");
        }

        public static void ReleaseCom(object value)
        {
            // Null and objects that are not runtime callable wrappers are ignored.
            // ReleaseComObject drops one wrapper reference.
            if (value != null && Marshal.IsComObject(value))
            {
                Marshal.ReleaseComObject(value);
            }
        }

        private static SampleHandle CreateSample(int capacity)
        {
            IMFSample sample;
            Check(MFCreateSample(out sample), "create a sample");
            SampleHandle handle = new SampleHandle(sample);
            IMFMediaBuffer buffer;
            Check(MFCreateMemoryBuffer(capacity, out buffer), "create a memory buffer");
            try
            {
                // AddBuffer gives the sample its own reference, so releasing the local buffer
                // wrapper in the finally leaves the buffer alive inside the sample.
                Check(sample.AddBuffer(buffer), "add the buffer to the sample");
            }
            finally
            {
                ReleaseCom(buffer);
            }
            return handle;
        }

        private static void AppendSampleBytes(IMFSample sample, Stream output)
        {
            IMFMediaBuffer buffer;
            Check(sample.ConvertToContiguousBuffer(out buffer), "read the output buffer");
            try
            {
                IntPtr data;
                int maxLength;
                int currentLength;
                Check(buffer.Lock(out data, out maxLength, out currentLength), "lock the output buffer");
                // Only currentLength bytes are copied, not maxLength: just the part the transform
                // filled.
                byte[] bytes = new byte[currentLength];
                Marshal.Copy(data, bytes, 0, currentLength);
                buffer.Unlock();
                output.Write(bytes, 0, bytes.Length);
            }
            finally
            {
                ReleaseCom(buffer);
            }
        }

        private static void SetGuid(IMFMediaType type, Guid key, Guid value)
        {
            // Key and value arrive as copies, so they can be passed by ref as the COM GUID
            // references require.
            Check(type.SetGUID(ref key, ref value), "set a media type GUID");
        }

        private static void SetUInt32(IMFMediaType type, Guid key, int value)
        {
            Check(type.SetUINT32(ref key, value), "set a media type value");
        }

        private static void SetUInt64(IMFMediaType type, Guid key, long value)
        {
            Check(type.SetUINT64(ref key, value), "set a media type value");
        }
    }
}
