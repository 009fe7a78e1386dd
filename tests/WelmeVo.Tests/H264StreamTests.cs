/*
 * Tests H264NalInfo.Parse, which lists the NAL unit types found in a start-code access unit, and
 * H264LossRecovery, which decides frame by frame whether to request a key frame.
 */
using WelmeVo;
using Xunit;

namespace WelmeVo.Tests
{
    public class H264StreamTests
    {
        [Fact]
        public void ParseListsEachNalTypeOnceAndFlagsKeyFrame()
        {
            // Mixes 4- and 3-byte start codes. Types are the low five bits of each header byte:
            // 0x67 gives 7 (SPS), 0x68 gives 8 (PPS), 0x65 gives 5 (IDR). The second 0x65 unit
            // must not repeat 5 in the list.
            byte[] accessUnit = { 0, 0, 0, 1, 0x67, 0x42, 0, 0, 1, 0x68, 0xCE, 0, 0, 0, 1, 0x65, 0x88, 0, 0, 1, 0x65, 0x99 };

            H264NalInfo info = H264NalInfo.Parse(accessUnit);

            Assert.Equal(new[] { 7, 8, 5 }, info.NalTypes);
            Assert.True(info.HasSps && info.HasPps && info.KeyFrame);
            // 0x41 gives type 1, a non-IDR slice, so no flag is set.
            H264NalInfo slice = H264NalInfo.Parse(new byte[] { 0, 0, 1, 0x41, 0x9A, 0x10 });
            Assert.Equal(new[] { 1 }, slice.NalTypes);
            Assert.False(slice.KeyFrame || slice.HasSps || slice.HasPps);
            // Null input yields an empty list rather than an exception.
            Assert.Empty(H264NalInfo.Parse(null).NalTypes);
        }

        [Fact]
        public void LossRecoveryAsksForKeyFrameUntilCompleteKeyFrameAfterGap()
        {
            H264LossRecovery recovery = new H264LossRecovery();

            // The first frame asks for a key frame. So does frame 2, a key frame without SPS and
            // PPS, and only a complete key frame (3) stops the requests.
            Assert.True(recovery.ShouldRequestKeyFrame(1, false, false, false));
            Assert.True(recovery.ShouldRequestKeyFrame(2, true, false, false));
            Assert.False(recovery.ShouldRequestKeyFrame(3, true, true, true));
            Assert.False(recovery.ShouldRequestKeyFrame(4, false, false, false));
            // Frame 4 follows 3 in order, so there is no request. A repeated older number (3 after
            // 4) does not ask for one either.
            Assert.False(recovery.ShouldRequestKeyFrame(3, false, false, false));
            // Skipping 5 is a gap: 6 and 7 both ask until the complete key frame 8 arrives.
            Assert.True(recovery.ShouldRequestKeyFrame(6, false, false, false));
            Assert.True(recovery.ShouldRequestKeyFrame(7, false, false, false));
            Assert.False(recovery.ShouldRequestKeyFrame(8, true, true, true));
            // Unlike the repeated 3 above, sequence 0 after 8 does ask for a key frame, and the
            // complete key frame 9 clears the request again.
            Assert.True(recovery.ShouldRequestKeyFrame(0, false, false, false));
            Assert.False(recovery.ShouldRequestKeyFrame(9, true, true, true));
            recovery.Reset();
            // After Reset the next frame is treated like a first frame and asks again.
            Assert.True(recovery.ShouldRequestKeyFrame(10, false, false, false));
        }
    }
}
