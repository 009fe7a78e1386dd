/*
 * Tests the H.264 codec path, which depends on the ZALDENO_ENABLE_H264 switch; each test that
 * needs the codec wraps its body in WithSwitch, which restores the earlier value afterwards. Test
 * frames are four coloured bands on an odd-sized bitmap. They are encoded, passed through a JSON
 * serialize and deserialize round trip that stands for the relay, then decoded and checked band by
 * band within a small colour tolerance. The other tests cover the announcement status with the
 * switch off and on, rejection of a payload whose byteLength was altered, refusal to encode while
 * the switch is off, and rewriting of length-prefixed NAL units into start-code form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web.Script.Serialization;
using WelmeVo;
using Xunit;

namespace WelmeVo.Tests
{
    public class H264CodecTests
    {
        /// <summary>
        /// Frame rotates through these by its shift argument, so consecutive sequence numbers
        /// produce different frames. Each band's expected colour can then be recomputed as
        /// Colours[(band + sequence) % 4].
        /// </summary>
        private static readonly Color[] Colours = { Color.FromArgb(200, 30, 40), Color.FromArgb(20, 160, 90), Color.FromArgb(40, 60, 220), Color.FromArgb(250, 250, 250) };

        private static void WithSwitch(string value, Action action)
        {
            // Remember the earlier value so it can be put back: null when the variable was unset,
            // and setting null again removes it.
            string before = Environment.GetEnvironmentVariable("ZALDENO_ENABLE_H264");
            Environment.SetEnvironmentVariable("ZALDENO_ENABLE_H264", value);
            try
            {
                action();
            }
            finally
            {
                // Restoring in finally keeps a failed assertion from leaving the switch set for
                // later tests, which share the process environment.
                Environment.SetEnvironmentVariable("ZALDENO_ENABLE_H264", before);
            }
        }

        /// <summary>
        /// Four colour bands across an odd-sized frame, so EvenSize drops the last column and row.
        /// </summary>
        private static Bitmap Frame(int shift)
        {
            // At 65 by 33 pixels the decoded frame is expected to be 64 by 32. The bands cover
            // columns 0 to 63, so only the unpainted last column and the bottom row are lost.
            Bitmap bitmap = new Bitmap(65, 33);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                for (int band = 0; band < 4; band++)
                {
                    using (SolidBrush brush = new SolidBrush(Colours[(band + shift) % 4]))
                    {
                        // Band n covers x = 16n to 16n + 15. For shift 1, band 0 is Colours[1]
                        // (green) and band 3 is Colours[0] (red).
                        graphics.FillRectangle(brush, band * 16, 0, 16, 33);
                    }
                }
            }
            return bitmap;
        }

        private static Dictionary<string, object> CrossRelay(Dictionary<string, object> payload)
        {
            JavaScriptSerializer json = new JavaScriptSerializer();
            // Serializing and deserializing gives the decoder the value types a receiver would get
            // after JSON transport, not the objects the encoder built.
            return json.Deserialize<Dictionary<string, object>>(json.Serialize(payload));
        }

        [Fact]
        public void AnnouncementReportsGatedThenEnabledBridge()
        {
            // Passing null removes the variable, which should report the gated status.
            WithSwitch(null, () => Assert.Equal("h264-bridge-available-gated", VideoCodecCapabilities.ToAnnouncement()["status"]));
            WithSwitch("1", () =>
            {
                Dictionary<string, object> announcement = VideoCodecCapabilities.ToAnnouncement();
                Assert.Equal("h264-runtime-enabled", announcement["status"]);
                Assert.Equal(true, announcement["mediaFoundationTransformBridgeActive"]);
                Assert.Equal(false, announcement["h264Active"]);
            });
        }

        [Fact]
        public void FramesSurviveEncodeRelayAndDecode()
        {
            WithSwitch("1", () =>
            {
                using (H264MediaFoundationCodec sender = new H264MediaFoundationCodec())
                using (H264MediaFoundationCodec receiver = new H264MediaFoundationCodec())
                {
                    Assert.True(sender.EncoderReady && receiver.DecoderReady, sender.Status);
                    bool[] forced = { false, false, true };
                    for (int sequence = 1; sequence <= 3; sequence++)
                    {
                        Dictionary<string, object> payload;
                        int encodedBytes;
                        string reason;
                        Assert.True(sender.TryEncode(Frame(sequence), null, forced[sequence - 1], sequence, out payload, out encodedBytes, out reason), reason);
                        Dictionary<string, object> message = CrossRelay(payload);
                        bool key = sequence != 2;
                        Assert.Equal(key, message["keyFrame"]);
                        // SPS and PPS are expected exactly on the key frames.
                        Assert.Equal(key, message["hasSps"]);
                        Assert.Equal(key, message["hasPps"]);
                        // The byteLength field must equal the encoder's reported size; the
                        // mismatch test relies on the decoder checking it.
                        Assert.Equal(encodedBytes, message["byteLength"]);

                        Bitmap decoded;
                        Assert.True(receiver.TryDecode(message, out decoded, out reason), reason);
                        Assert.Equal(new Size(64, 32), decoded.Size);
                        for (int band = 0; band < 4; band++)
                        {
                            Color expected = Colours[(band + sequence) % 4];
                            // Samples each band's centre (x = 8, 24, 40, 56 at y = 16), away from
                            // band borders. For sequence 2, band 3 should be Colours[(3 + 2) % 4],
                            // the green one, within 4 per channel.
                            Color actual = decoded.GetPixel(band * 16 + 8, 16);
                            Assert.True(Math.Abs(expected.R - actual.R) <= 4 && Math.Abs(expected.G - actual.G) <= 4 && Math.Abs(expected.B - actual.B) <= 4, expected + " became " + actual);
                        }
                    }
                }
            });
        }

        [Fact]
        public void DecodeRejectsPayloadWhoseLengthDoesNotMatch()
        {
            WithSwitch("1", () =>
            {
                using (H264MediaFoundationCodec codec = new H264MediaFoundationCodec())
                {
                    Dictionary<string, object> payload;
                    int encodedBytes;
                    string reason;
                    Assert.True(codec.TryEncode(Frame(0), null, false, 1, out payload, out encodedBytes, out reason), reason);
                    Dictionary<string, object> message = CrossRelay(payload);
                    // An off-by-one length must make decoding fail with a "does not match" reason.
                    message["byteLength"] = encodedBytes + 1;

                    Bitmap decoded;
                    Assert.False(codec.TryDecode(message, out decoded, out reason));
                    Assert.Contains("does not match", reason);
                }
            });
        }

        [Fact]
        public void EncodeStaysGatedWithoutSwitch()
        {
            // "0" counts as switched off, just as an unset variable does.
            WithSwitch("0", () =>
            {
                using (H264MediaFoundationCodec codec = new H264MediaFoundationCodec())
                {
                    Dictionary<string, object> payload;
                    int encodedBytes;
                    string reason;
                    Assert.False(codec.TryEncode(Frame(0), null, false, 1, out payload, out encodedBytes, out reason));
                    Assert.Null(payload);
                    Assert.Contains("available but gated", reason);
                }
            });
        }

        [Fact]
        public void LengthPrefixedUnitsBecomeAnnexB()
        {
            // Four-byte big-endian length prefixes: the first unit is 2 bytes (0x67 0x42) and the
            // second 1 byte (0x65). Each prefix becomes the start code 00 00 00 01; with these
            // lengths the output is the same size as the input.
            byte[] avcc = { 0, 0, 0, 2, 0x67, 0x42, 0, 0, 0, 1, 0x65 };

            Assert.Equal(new byte[] { 0, 0, 0, 1, 0x67, 0x42, 0, 0, 0, 1, 0x65 }, H264FramePipeline.NormalizeToAnnexB(avcc));
            byte[] annexB = { 0, 0, 1, 0x41, 0x9A };
            // Input that already begins with a start code is returned as the very same array
            // instance, not a copy.
            Assert.Same(annexB, H264FramePipeline.NormalizeToAnnexB(annexB));
        }
    }
}
