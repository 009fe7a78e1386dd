/*
 * Detects H.264 NAL unit types in Annex B byte streams, decides when a receiver should ask for a
 * new key frame, and wraps Media Foundation H.264 encoder and decoder transforms behind a
 * try-style API. H264MediaFoundationCodec turns a Bitmap into NV12, feeds it to a lazily created
 * encoder session and packetizes the Annex B result; decoding runs the same path in reverse from
 * an assembled message to a Bitmap. Both sessions are owned by the codec, created or rebuilt under
 * a single lock and disposed on failure. The NAL parser and loss tracker hold no Media Foundation
 * state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace WelmeVo
{
    /// <summary>
    /// Result of one scan over an Annex B buffer; the flags and type list stay at their defaults
    /// when the input is null or has no start code.
    /// </summary>
    public sealed class H264NalInfo
    {
        /// <summary>
        /// Distinct NAL unit types in the order they were first seen; a repeated type is listed
        /// once.
        /// </summary>
        public readonly List<int> NalTypes = new List<int>();
        public bool HasSps;
        public bool HasPps;
        public bool KeyFrame;

        /// <summary>
        /// Walks the buffer start code by start code and reads the NAL type from the low five bits
        /// of the header byte. Types 5, 7 and 8 are the H.264 IDR slice, SPS and PPS. For example,
        /// 00 00 00 01 65 gives a start at 0 of length 4, header index 4, and 0x65 &amp; 0x1F = 5,
        /// so KeyFrame is set.
        /// </summary>
        public static H264NalInfo Parse(byte[] annexBBytes)
        {
            H264NalInfo info = new H264NalInfo();
            if (annexBBytes == null)
            {
                return info;
            }

            int offset = 0;
            // Buffers of four bytes or fewer are never scanned, so they yield an empty result.
            while (offset < annexBBytes.Length - 4)
            {
                int start = FindStartCode(annexBBytes, offset);
                if (start < 0)
                {
                    break;
                }
                // The length is needed so that the header byte right after a four-byte code is
                // read, not the 01 that ends it.
                int startCodeLength = StartCodeLength(annexBBytes, start);
                int headerIndex = start + startCodeLength;
                if (headerIndex >= annexBBytes.Length)
                {
                    break;
                }
                int type = annexBBytes[headerIndex] & 0x1F;
                if (!info.NalTypes.Contains(type))
                {
                    info.NalTypes.Add(type);
                }
                if (type == 5)
                {
                    info.KeyFrame = true;
                }
                if (type == 7)
                {
                    info.HasSps = true;
                }
                if (type == 8)
                {
                    info.HasPps = true;
                }
                // Resuming one byte past the header means payload bytes are searched for the next
                // start code.
                offset = headerIndex + 1;
            }
            return info;
        }

        /// <summary>
        /// Returns the index of the first zero of the next 00 00 01 or 00 00 00 01 pattern at or
        /// after offset, or -1 when none is found. For a four-byte code the three-byte test fails
        /// at i because bytes[i + 2] is 0, and the second test matches at the same i.
        /// </summary>
        private static int FindStartCode(byte[] bytes, int offset)
        {
            for (int i = Math.Max(0, offset); i < bytes.Length - 3; i++)
            {
                if (bytes[i] == 0 && bytes[i + 1] == 0 && bytes[i + 2] == 1)
                {
                    return i;
                }
                if (i < bytes.Length - 4 && bytes[i] == 0 && bytes[i + 1] == 0 && bytes[i + 2] == 0 && bytes[i + 3] == 1)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Only valid for an index returned by FindStartCode, where bytes[offset + 2] is 1 for a
        /// three-byte code and 0 for a four-byte one.
        /// </summary>
        private static int StartCodeLength(byte[] bytes, int offset)
        {
            return bytes[offset + 2] == 1 ? 3 : 4;
        }
    }

    /// <summary>
    /// Tracks incoming frame sequence numbers and reports whether a key frame should be requested
    /// after a gap or before the first usable key frame.
    /// </summary>
    public sealed class H264LossRecovery
    {
        /// <summary>
        /// Highest sequence seen so far; 0 means none yet, so the gap test is skipped.
        /// </summary>
        private long lastSequence;
        /// <summary>
        /// Starts true, so every frame before the first complete key frame asks for one.
        /// </summary>
        private bool waitingForKeyFrame = true;

        /// <summary>
        /// A sequence of zero or less always forces a request. A jump of more than one over the
        /// highest sequence seen sets the waiting state. Only a frame that is a key frame and
        /// carries both SPS and PPS clears it. For example, after 10, sequence 12 is a gap and
        /// returns true unless 12 itself is such a key frame. A repeated or older sequence neither
        /// counts as a gap nor lowers lastSequence.
        /// </summary>
        public bool ShouldRequestKeyFrame(long sequence, bool keyFrame, bool hasSps, bool hasPps)
        {
            if (sequence <= 0)
            {
                waitingForKeyFrame = true;
                return true;
            }
            if (lastSequence > 0 && sequence > lastSequence + 1)
            {
                waitingForKeyFrame = true;
            }
            lastSequence = Math.Max(lastSequence, sequence);
            if (keyFrame && hasSps && hasPps)
            {
                waitingForKeyFrame = false;
                return false;
            }
            return waitingForKeyFrame;
        }

        /// <summary>
        /// Returns to the initial state, so the next frame is again treated as needing a key frame.
        /// </summary>
        public void Reset()
        {
            lastSequence = 0;
            waitingForKeyFrame = true;
        }
    }

    /// <summary>
    /// Owns at most one encoder session and one decoder session. Each is created on first use and
    /// rebuilt when its parameters change.
    /// </summary>
    public sealed class H264MediaFoundationCodec : IDisposable
    {
        private const string BridgeAvailableStatus = "Media Foundation H.264 encoder and decoder MFTs are available.";
        /// <summary>
        /// Guards encoder, decoder, status and the ready flags across TryEncode, TryDecode and
        /// Dispose.
        /// </summary>
        private readonly object syncRoot = new object();
        private H264EncoderSession encoder;
        private H264DecoderSession decoder;
        /// <summary>
        /// Last user-facing message. It is returned as the reason when a call is rejected because
        /// the encoder or decoder is not ready.
        /// </summary>
        private string status;

        /// <summary>
        /// Both directions are ready only when the runtime gate is on and both transforms could be
        /// created. Availability is judged by exact equality with BridgeAvailableStatus, so any
        /// other status text counts as unavailable.
        /// </summary>
        public H264MediaFoundationCodec()
        {
            bool enabled = VideoCodecCapabilities.H264RuntimeEnabled;
            string transformStatus = TransformBridgeStatus();
            bool available = transformStatus == BridgeAvailableStatus;
            EncoderReady = enabled && available;
            DecoderReady = enabled && available;
            status = available
                ? (enabled ? "Media Foundation H.264 transform bridge is enabled for testing." : "Media Foundation H.264 transform bridge is available but gated. Set ZALDENO_ENABLE_H264=1 for test sessions.")
                : transformStatus;
        }

        public bool EncoderReady { get; private set; }
        public bool DecoderReady { get; private set; }
        public string Status { get { return status; } }

        public static bool TransformBridgeAvailable()
        {
            return TransformBridgeStatus() == BridgeAvailableStatus;
        }

        /// <summary>
        /// Checks the encoder first and the decoder second, and reports only the first one that
        /// fails.
        /// </summary>
        public static string TransformBridgeStatus()
        {
            string reason;
            if (!MediaFoundationInterop.CanCreateVideoTransform(true, out reason))
            {
                return "Media Foundation H.264 encoder unavailable: " + reason;
            }
            if (!MediaFoundationInterop.CanCreateVideoTransform(false, out reason))
            {
                return "Media Foundation H.264 decoder unavailable: " + reason;
            }
            return BridgeAvailableStatus;
        }

        /// <summary>
        /// Case-insensitive substring test. It lets callers treat these reasons as a frame that is
        /// still pending rather than an error; null or empty gives false.
        /// </summary>
        public static bool IsTransientDelay(string reason)
        {
            return !string.IsNullOrEmpty(reason) &&
                (reason.IndexOf("needs more input", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 reason.IndexOf("stream change", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Converts the bitmap to NV12 outside the lock, then encodes under the lock and normalizes
        /// the output to Annex B before packetizing it. A false return with no exception leaves
        /// payload null and reason set by whichever step stopped.
        /// </summary>
        public bool TryEncode(Bitmap bitmap, H264QualitySettings quality, bool forceKeyFrame, long sequence, out Dictionary<string, object> payload, out int encodedBytes, out string reason)
        {
            payload = null;
            encodedBytes = 0;
            reason = status;
            if (bitmap == null)
            {
                reason = "No frame was provided.";
                return false;
            }
            // reason already holds status here, so the caller sees why the encoder is unavailable.
            if (!EncoderReady)
            {
                return false;
            }

            int sourceWidth;
            int sourceHeight;
            byte[] nv12 = H264FramePipeline.ConvertBgraToNv12(bitmap, out sourceWidth, out sourceHeight);
            // A null quality falls back to the auto profile sized from the converted frame's
            // dimensions.
            quality = quality ?? H264QualitySettings.ForProfile("auto", sourceWidth, sourceHeight);
            byte[] encoded;
            lock (syncRoot)
            {
                try
                {
                    // A forced key frame on a session that has already produced output discards
                    // that session, so the frame is sent into a freshly created transform. A
                    // session with no output yet is kept.
                    if (forceKeyFrame && encoder != null && encoder.FramesEncoded > 0)
                    {
                        DisposeEncoder();
                    }
                    if (!EnsureEncoder(sourceWidth, sourceHeight, quality, out reason))
                    {
                        return false;
                    }

                    // Null or empty output is returned as false with the session's reason, which
                    // may be a transient delay rather than a failure.
                    encoded = encoder.Encode(nv12, forceKeyFrame, out reason);
                    if (encoded == null || encoded.Length == 0)
                    {
                        return false;
                    }
                    encoded = H264FramePipeline.NormalizeToAnnexB(encoded);
                    encodedBytes = encoded.Length;
                    payload = H264FramePipeline.BuildPayload(encoded, sourceWidth, sourceHeight, sequence, quality, forceKeyFrame);
                    if (payload == null)
                    {
                        reason = "Media Foundation encoder produced an H.264 sample that could not be packetized.";
                        return false;
                    }
                    reason = "H.264 frame encoded.";
                    return true;
                }
                catch (Exception ex)
                {
                    reason = "Media Foundation H.264 encode failed: " + ex.Message;
                    DisposeEncoder();
                    EncoderReady = false;
                    status = reason;
                    return false;
                }
            }
        }

        /// <summary>
        /// Assembles the message's fragments into one Annex B buffer, reads its dimensions, and
        /// decodes under the lock into a Bitmap of those dimensions.
        /// </summary>
        public bool TryDecode(Dictionary<string, object> message, out Bitmap bitmap, out string reason)
        {
            bitmap = null;
            reason = status;
            if (!DecoderReady)
            {
                return false;
            }

            byte[] annexB;
            if (!H264FramePipeline.TryAssemble(message, out annexB, out reason))
            {
                return false;
            }

            // Missing or non-positive width or height rejects the frame before any decoder is
            // created.
            int width = H264FramePipeline.IntValue(message, "width", 0);
            int height = H264FramePipeline.IntValue(message, "height", 0);
            if (width <= 0 || height <= 0)
            {
                reason = "H.264 frame dimensions are missing.";
                return false;
            }
            // The adjusted size is used both for the decoder session and for the NV12-to-bitmap
            // conversion, so the two always agree.
            Size even = H264FramePipeline.EvenSize(new Size(width, height));
            width = even.Width;
            height = even.Height;

            byte[] nv12;
            lock (syncRoot)
            {
                try
                {
                    if (!EnsureDecoder(width, height, out reason))
                    {
                        return false;
                    }

                    nv12 = decoder.Decode(H264FramePipeline.NormalizeToAnnexB(annexB), out reason);
                    if (nv12 == null || nv12.Length == 0)
                    {
                        return false;
                    }
                    bitmap = H264FramePipeline.ConvertNv12ToBitmap(nv12, width, height);
                    reason = "H.264 frame decoded.";
                    return true;
                }
                catch (Exception ex)
                {
                    reason = "Media Foundation H.264 decode failed: " + ex.Message;
                    DisposeDecoder();
                    DecoderReady = false;
                    status = reason;
                    return false;
                }
            }
        }

        /// <summary>
        /// Taking the lock keeps disposal from releasing a transform while an encode or decode is
        /// using it.
        /// </summary>
        public void Dispose()
        {
            lock (syncRoot)
            {
                DisposeEncoder();
                DisposeDecoder();
            }
        }

        /// <summary>
        /// Reuses the current session only when Matches holds; otherwise the old transform is
        /// released before a new one is created. A creation failure also clears EncoderReady and
        /// records the reason in status.
        /// </summary>
        private bool EnsureEncoder(int width, int height, H264QualitySettings quality, out string reason)
        {
            reason = string.Empty;
            if (encoder != null && encoder.Matches(width, height, quality))
            {
                return true;
            }
            DisposeEncoder();
            encoder = H264EncoderSession.Create(width, height, quality, out reason);
            if (encoder == null)
            {
                EncoderReady = false;
                status = reason;
                return false;
            }
            EncoderReady = true;
            return true;
        }

        /// <summary>
        /// Same reuse-or-rebuild rule as EnsureEncoder, keyed only on width and height.
        /// </summary>
        private bool EnsureDecoder(int width, int height, out string reason)
        {
            reason = string.Empty;
            if (decoder != null && decoder.Matches(width, height))
            {
                return true;
            }
            DisposeDecoder();
            decoder = H264DecoderSession.Create(width, height, out reason);
            if (decoder == null)
            {
                DecoderReady = false;
                status = reason;
                return false;
            }
            DecoderReady = true;
            return true;
        }

        private void DisposeEncoder()
        {
            if (encoder != null)
            {
                encoder.Dispose();
                encoder = null;
            }
        }

        private void DisposeDecoder()
        {
            if (decoder != null)
            {
                decoder.Dispose();
                decoder = null;
            }
        }

        /// <summary>
        /// One configured encoder transform with its frame size, quality, output buffer size and
        /// running timestamp.
        /// </summary>
        private sealed class H264EncoderSession : IDisposable
        {
            private readonly MediaFoundationInterop.IMFTransform transform;
            private readonly int width;
            private readonly int height;
            private readonly H264QualitySettings quality;
            /// <summary>
            /// Fixed at creation from the dimensions and the transform's reported stream info.
            /// </summary>
            private readonly int outputBufferSize;
            /// <summary>
            /// Presentation time of the next input sample, in 100-nanosecond units.
            /// </summary>
            private long sampleTime;

            /// <summary>
            /// Counts only Encode calls that returned output. TryEncode uses it to decide whether a
            /// forced key frame needs a new session.
            /// </summary>
            public int FramesEncoded { get; private set; }

            private H264EncoderSession(MediaFoundationInterop.IMFTransform transform, int width, int height, H264QualitySettings quality, int outputBufferSize)
            {
                this.transform = transform;
                this.width = width;
                this.height = height;
                this.quality = quality;
                this.outputBufferSize = outputBufferSize;
            }

            /// <summary>
            /// Creates the transform, requests low latency, sets an H.264 output type carrying
            /// bitrate, frame rate and key-frame interval, then an NV12 input type at the same size
            /// and rate, and starts streaming. On any exception the transform is released and null
            /// is returned with the message in reason.
            /// </summary>
            public static H264EncoderSession Create(int width, int height, H264QualitySettings quality, out string reason)
            {
                reason = string.Empty;
                MediaFoundationInterop.IMFTransform transform;
                if (!MediaFoundationInterop.TryCreateVideoTransform(true, out transform, out reason))
                {
                    return null;
                }
                try
                {
                    MediaFoundationInterop.TryEnableLowLatency(transform);
                    MediaFoundationInterop.IMFMediaType outputType = MediaFoundationInterop.CreatePreferredVideoType(
                        transform,
                        false,
                        MediaFoundationInterop.MFVideoFormat_H264,
                        width,
                        height,
                        quality.MaxFrameRate,
                        quality.TargetBitrateKbps,
                        true,
                        quality.KeyFrameIntervalFrames);
                    MediaFoundationInterop.Check(transform.SetOutputType(0, outputType, 0), "set H.264 encoder output type");
                    MediaFoundationInterop.ReleaseCom(outputType);

                    MediaFoundationInterop.IMFMediaType inputType = MediaFoundationInterop.CreatePreferredVideoType(
                        transform,
                        true,
                        MediaFoundationInterop.MFVideoFormat_NV12,
                        width,
                        height,
                        quality.MaxFrameRate,
                        0,
                        false,
                        0);
                    MediaFoundationInterop.Check(transform.SetInputType(0, inputType, 0), "set H.264 encoder input type");
                    MediaFoundationInterop.ReleaseCom(inputType);

                    MediaFoundationInterop.StartTransform(transform);
                    MediaFoundationInterop.MFT_OUTPUT_STREAM_INFO outputInfo;
                    MediaFoundationInterop.Check(transform.GetOutputStreamInfo(0, out outputInfo), "read H.264 encoder output stream info");
                    int outputBufferSize = MediaFoundationInterop.OutputBufferSize(width, height, outputInfo.cbSize);
                    return new H264EncoderSession(transform, width, height, quality, outputBufferSize);
                }
                catch (Exception ex)
                {
                    reason = ex.Message;
                    MediaFoundationInterop.ReleaseCom(transform);
                    return null;
                }
            }

            /// <summary>
            /// Only bitrate, maximum frame rate and key-frame interval are compared, so other
            /// quality fields can change without rebuilding the session.
            /// </summary>
            public bool Matches(int nextWidth, int nextHeight, H264QualitySettings nextQuality)
            {
                return width == nextWidth &&
                       height == nextHeight &&
                       quality.TargetBitrateKbps == nextQuality.TargetBitrateKbps &&
                       quality.MaxFrameRate == nextQuality.MaxFrameRate &&
                       quality.KeyFrameIntervalFrames == nextQuality.KeyFrameIntervalFrames;
            }

            /// <summary>
            /// Sends one NV12 frame and reads whatever output is ready. The sample duration is
            /// 10,000,000 divided by the frame rate, with zero treated as one; at 30 fps that is
            /// 333,333 units.
            /// </summary>
            public byte[] Encode(byte[] nv12, bool forceKeyFrame, out string reason)
            {
                reason = string.Empty;
                long duration = 10000000L / Math.Max(1, quality.MaxFrameRate);
                using (MediaFoundationInterop.SampleHandle sample = MediaFoundationInterop.CreateSampleFromBytes(nv12, sampleTime, duration))
                {
                    int inputHr = transform.ProcessInput(0, sample.Sample, 0);
                    if (inputHr < 0)
                    {
                        reason = "H.264 encoder ProcessInput failed: " + MediaFoundationInterop.HResultText(inputHr);
                        return null;
                    }
                }
                // The timestamp advances only after ProcessInput succeeds, so a rejected frame
                // does not leave a gap in sample times.
                sampleTime += duration;

                byte[] outputBytes = MediaFoundationInterop.ReadTransformOutput(transform, outputBufferSize, out reason);
                if (outputBytes == null || outputBytes.Length == 0)
                {
                    return null;
                }
                FramesEncoded++;
                return outputBytes;
            }

            /// <summary>
            /// Flush and end-of-stream messages are best effort. Their exceptions are swallowed so
            /// that the transform is always released.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    transform.ProcessMessage(MediaFoundationInterop.MFT_MESSAGE_COMMAND_FLUSH, IntPtr.Zero);
                    transform.ProcessMessage(MediaFoundationInterop.MFT_MESSAGE_NOTIFY_END_OF_STREAM, IntPtr.Zero);
                    transform.ProcessMessage(MediaFoundationInterop.MFT_MESSAGE_NOTIFY_END_STREAMING, IntPtr.Zero);
                }
                catch
                {
                }
                MediaFoundationInterop.ReleaseCom(transform);
            }
        }

        /// <summary>
        /// One configured decoder transform for a fixed frame size, timed as a 30 fps stream.
        /// </summary>
        private sealed class H264DecoderSession : IDisposable
        {
            private readonly MediaFoundationInterop.IMFTransform transform;
            private readonly int width;
            private readonly int height;
            private readonly int outputBufferSize;
            private long sampleTime;

            private H264DecoderSession(MediaFoundationInterop.IMFTransform transform, int width, int height, int outputBufferSize)
            {
                this.transform = transform;
                this.width = width;
                this.height = height;
                this.outputBufferSize = outputBufferSize;
            }

            /// <summary>
            /// Sets an H.264 input type before the NV12 output type, then starts streaming. The
            /// buffer is at least one NV12 frame: width times height luma plus half that for
            /// chroma, so 1280x720 needs 1,382,400 bytes.
            /// </summary>
            public static H264DecoderSession Create(int width, int height, out string reason)
            {
                reason = string.Empty;
                MediaFoundationInterop.IMFTransform transform;
                if (!MediaFoundationInterop.TryCreateVideoTransform(false, out transform, out reason))
                {
                    return null;
                }
                try
                {
                    MediaFoundationInterop.TryEnableLowLatency(transform);
                    MediaFoundationInterop.IMFMediaType inputType = MediaFoundationInterop.CreatePreferredVideoType(
                        transform,
                        true,
                        MediaFoundationInterop.MFVideoFormat_H264,
                        width,
                        height,
                        30,
                        0,
                        true,
                        0);
                    MediaFoundationInterop.Check(transform.SetInputType(0, inputType, 0), "set H.264 decoder input type");
                    MediaFoundationInterop.ReleaseCom(inputType);

                    SetOutputType(transform, width, height);

                    MediaFoundationInterop.StartTransform(transform);
                    MediaFoundationInterop.MFT_OUTPUT_STREAM_INFO outputInfo;
                    MediaFoundationInterop.Check(transform.GetOutputStreamInfo(0, out outputInfo), "read H.264 decoder output stream info");
                    int outputBufferSize = Math.Max(width * height * 3 / 2, outputInfo.cbSize);
                    return new H264DecoderSession(transform, width, height, outputBufferSize);
                }
                catch (Exception ex)
                {
                    reason = ex.Message;
                    MediaFoundationInterop.ReleaseCom(transform);
                    return null;
                }
            }

            public bool Matches(int nextWidth, int nextHeight)
            {
                return width == nextWidth && height == nextHeight;
            }

            /// <summary>
            /// Each input sample is stamped 333,333 units apart, which matches a fixed 30 fps
            /// regardless of the sender's rate.
            /// </summary>
            public byte[] Decode(byte[] annexB, out string reason)
            {
                reason = string.Empty;
                long duration = 333333L;
                using (MediaFoundationInterop.SampleHandle sample = MediaFoundationInterop.CreateSampleFromBytes(annexB, sampleTime, duration))
                {
                    int inputHr = transform.ProcessInput(0, sample.Sample, 0);
                    if (inputHr < 0)
                    {
                        reason = "H.264 decoder ProcessInput failed: " + MediaFoundationInterop.HResultText(inputHr);
                        return null;
                    }
                }
                sampleTime += duration;

                byte[] output = MediaFoundationInterop.ReadTransformOutput(transform, outputBufferSize, out reason);
                // On a reported stream change, the NV12 output type is set again at the session's
                // size and the output is read once more. A second change is returned to the caller
                // as is.
                if (output == null && reason.IndexOf("stream change", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    SetOutputType(transform, width, height);
                    output = MediaFoundationInterop.ReadTransformOutput(transform, outputBufferSize, out reason);
                }
                return output;
            }

            /// <summary>
            /// Same best-effort shutdown as the encoder: messages first, errors ignored, then
            /// release.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    transform.ProcessMessage(MediaFoundationInterop.MFT_MESSAGE_COMMAND_FLUSH, IntPtr.Zero);
                    transform.ProcessMessage(MediaFoundationInterop.MFT_MESSAGE_NOTIFY_END_OF_STREAM, IntPtr.Zero);
                    transform.ProcessMessage(MediaFoundationInterop.MFT_MESSAGE_NOTIFY_END_STREAMING, IntPtr.Zero);
                }
                catch
                {
                }
                MediaFoundationInterop.ReleaseCom(transform);
            }

            /// <summary>
            /// Shared by Create and by the stream-change path in Decode, so both configure the same
            /// NV12 output at the session's fixed size and 30 fps.
            /// </summary>
            private static void SetOutputType(MediaFoundationInterop.IMFTransform transform, int width, int height)
            {
                MediaFoundationInterop.IMFMediaType outputType = MediaFoundationInterop.CreatePreferredVideoType(
                    transform,
                    false,
                    MediaFoundationInterop.MFVideoFormat_NV12,
                    width,
                    height,
                    30,
                    0,
                    false,
                    0);
                MediaFoundationInterop.Check(transform.SetOutputType(0, outputType, 0), "set H.264 decoder output type");
                MediaFoundationInterop.ReleaseCom(outputType);
            }
        }
    }
}
