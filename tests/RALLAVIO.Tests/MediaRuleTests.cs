/*
 * Feeds the media rules fixed inputs and checks their exact outputs. It covers bitrate and
 * frame-rate decisions from one feedback sample, codec choice from encoder and client
 * capabilities, and the frame-rate governor's idle interval. It also covers H.264 length-prefix to
 * start-code normalization and NAL type search. The last test runs a pipeline with fake capture
 * and encoder, and a sink callback requests a key frame mid-stream.
 */
using RALLAVIO.Core.Capture;
using RALLAVIO.Core.Media;
using RALLAVIO.Protocol;

namespace RALLAVIO.Tests;

public sealed class MediaRuleTests
{
    /// <summary>
    /// From the rows at 6000 kbps: heavy loss or heavy delay gives 4320 (72%) and moderate loss
    /// 5280 (88%). An estimate of 7501 allows growth to 6480 (108%), but exactly 7500 (125%) allows
    /// none. With loss and an estimate of 4000, the result is 3600, which is 90% of the estimate.
    /// An estimate of 500 falls to the 1000 kbps floor with 24 fps. Smooth tops out at 6000,
    /// Balanced at 8000 and Sharp at 12000.
    /// </summary>
    [Theory]
    [InlineData(6000, 8.0, 0, 0, QualityPreset.Sharp, 4320, 60)]      // heavy loss
    [InlineData(6000, 0, 220, 0, QualityPreset.Sharp, 4320, 60)]      // heavy delay
    [InlineData(6000, 3.0, 0, 0, QualityPreset.Sharp, 5280, 60)]      // moderate loss
    [InlineData(2500, 0, 140, 0, QualityPreset.Auto, 2200, 30)]       // moderate delay
    [InlineData(6000, 0, 0, 7501, QualityPreset.Sharp, 6480, 60)]     // growth above 125%
    [InlineData(6000, 0, 0, 7500, QualityPreset.Sharp, 6000, 60)]     // no growth at 125%
    [InlineData(6000, 8.0, 0, 4000, QualityPreset.Sharp, 3600, 60)]   // TWCC cap after a cut
    [InlineData(6000, 0, 0, 500, QualityPreset.Sharp, 1000, 24)]      // cap, then the minimum
    [InlineData(6000, 0, 0, 9000, QualityPreset.Smooth, 6000, 60)]    // preset ceilings
    [InlineData(9000, 0, 0, 0, QualityPreset.Balanced, 8000, 60)]
    [InlineData(20000, 0, 0, 0, QualityPreset.Sharp, 12000, 60)]
    public void BitrateFollowsLossDelayEstimateAndPreset(int initial, double loss, double rtt, int twcc, QualityPreset preset, int kbps, int fps)
    {
        // NetworkFeedback takes rtt before loss, the reverse of the test's parameter order.
        var decision = new BitrateController(initialKbps: initial).Update(new NetworkFeedback(rtt, loss, twcc, true), preset);
        Assert.Equal(new BitrateDecision(kbps, fps, true), decision);
    }

    /// <summary>
    /// AV1 is chosen only with a hardware AV1 encoder and client support. Otherwise H.264 is used
    /// from hardware or software. Without H.264 at either end, Select throws.
    /// </summary>
    [Theory]
    [InlineData(true, false, true, "H264,Av1", VideoCodec.Av1)]
    [InlineData(false, true, false, "H264,Av1", VideoCodec.H264)]    // AV1 needs hardware
    [InlineData(true, false, true, "H264", VideoCodec.H264)]
    [InlineData(true, true, false, "Av1", null)]                     // no H.264 at the client
    [InlineData(false, false, false, "H264", null)]                  // no H.264 encoder
    public void CodecNegotiation(bool hwH264, bool swH264, bool hwAv1, string client, VideoCodec? expected)
    {
        // The client column is a comma-separated list of enum names parsed into a set.
        var caps = new MediaCapabilities(hwH264, swH264, hwAv1, client.Split(',').Select(Enum.Parse<VideoCodec>).ToHashSet());
        if (expected is { } codec) Assert.Equal(codec, CodecNegotiator.Select(caps));
        else Assert.Throws<NotSupportedException>(() => CodecNegotiator.Select(caps));
    }

    [Fact]
    public void GovernorUsesIdleIntervalAfter750msWithoutChanges()
    {
        var governor = new FrameRateGovernor(60, 3);
        var t0 = DateTimeOffset.UnixEpoch;
        // A 16x16 NV12 frame needs 16*16*1.5 = 384 bytes. A changed frame carries one full-frame
        // dirty rectangle, an unchanged one none.
        bool Send(int ms, bool dirty) => governor.ShouldSend(new CapturedFrame(ms, t0.AddMilliseconds(ms), 16, 16, PixelFormat.Nv12,
            new byte[384], dirty ? [new RectPx(0, 0, 16, 16)] : [], false, 0));

        // Last change at 10 ms: 750 is 740 ms later (active, 20 ms gap passes), 770 is 760 ms later
        // (idle, the same gap is dropped); a change at 1000 brings back the active interval.
        Assert.Equal(new[] { true, false, true, true, false, true },
            new[] { Send(0, true), Send(10, true), Send(730, false), Send(750, false), Send(770, false), Send(1000, true) });
    }

    /// <summary>
    /// Hex rows: in the first, length 2 covers 01AA and length 1 covers BB, and both prefixes
    /// become 00000001. The malformed rows must come back byte for byte.
    /// </summary>
    [Theory]
    [InlineData("0000000201AA00000001BB", "0000000101AA00000001BB")]
    [InlineData("0000000165", "0000000165")]      // already start codes
    [InlineData("00000005AA", "00000005AA")]      // length past the end
    [InlineData("00000001AA0000", "00000001AA0000")] // trailing bytes
    [InlineData("00000000", "00000000")]          // zero length
    public void AnnexBNormalize(string input, string expected) =>
        Assert.Equal(expected, Convert.ToHexString(H264AnnexB.Normalize(Convert.FromHexString(input))));

    /// <summary>
    /// The NAL type is the low five bits after a start code: 0x65 gives 5 and 0x41 gives 1. The
    /// first row uses a three-byte start code, and the all-zero row has none.
    /// </summary>
    [Theory]
    [InlineData("00000165AB", 5, true)]
    [InlineData("AA00000001419A", 1, true)]
    [InlineData("AA00000001419A", 5, false)]
    [InlineData("0000000000", 0, false)]
    public void AnnexBFindsNalType(string data, byte type, bool found) =>
        Assert.Equal(found, H264AnnexB.ContainsNalType(Convert.FromHexString(data), type));

    /// <summary>
    /// Hands each frame to the callback synchronously and completes at once.
    /// </summary>
    sealed class Sink(Action<EncodedVideoFrame> onFrame) : IEncodedVideoSink
    {
        public ValueTask SendAsync(EncodedVideoFrame frame, CancellationToken cancellationToken)
        {
            onFrame(frame);
            return ValueTask.CompletedTask;
        }
    }

    [Fact]
    public async Task PipelineDeliversARequestedKeyFrame()
    {
        MediaPipeline? pipeline = null;
        EncodedVideoFrame? beforeRequest = null;
        var next = new TaskCompletionSource<EncodedVideoFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The first frame after sequence 1 is recorded and triggers the request; the next
        // delivered frame completes the task. Later frames find the task already set.
        var sink = new Sink(frame =>
        {
            // pipeline is assigned before StartAsync, so no frame can arrive while it is still
            // null.
            if (beforeRequest is null && frame.Sequence > 1) { beforeRequest = frame; pipeline!.RequestKeyFrame(); }
            else if (beforeRequest is not null) next.TrySetResult(frame);
        });
        await using (pipeline = new MediaPipeline(new FakeCaptureSource(new CaptureOptions(0, 16, 16, 60, 3, true)),
            new FakeH264Encoder(), sink, new FrameRateGovernor(60, 3)))
        {
            await pipeline.StartAsync(new VideoEncoderSettings(VideoCodec.H264, 16, 16, 60, 2000, false), default);
            var keyFrame = await next.Task.WaitAsync(TimeSpan.FromSeconds(30));

            Assert.False(beforeRequest!.IsKeyFrame);
            Assert.True(keyFrame.IsKeyFrame);
            // The key frame must come after the triggering frame and hold an IDR NAL (type 5).
            Assert.True(keyFrame.Sequence > beforeRequest.Sequence);
            Assert.True(H264AnnexB.ContainsNalType(keyFrame.AnnexB.Span, 5));
        }
    }
}
