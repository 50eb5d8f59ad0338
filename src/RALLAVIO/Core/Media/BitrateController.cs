/*
 * Adjusts a video bitrate target from network feedback and keeps it between calls, so each Update
 * starts from the previous result. Each call may back off or grow the target, caps it below the
 * bandwidth estimate, clamps it to the preset range, and then picks a frame rate from the result.
 */
namespace RALLAVIO.Core.Media;

public sealed record BitrateDecision(
    int BitrateKbps,
    int FramesPerSecond,
    bool ForceKeyFrame);

public sealed class BitrateController
{
    private readonly int _minimumKbps;
    private readonly int _maximumKbps;
    /// <summary>
    /// The current target, which Update carries across calls; the constructor's initial value is
    /// not clamped until the first Update.
    /// </summary>
    private int _bitrateKbps;

    public BitrateController(
        int minimumKbps = 1_000,
        int maximumKbps = 12_000,
        int initialKbps = 6_000)
    {
        _minimumKbps = minimumKbps;
        _maximumKbps = maximumKbps;
        _bitrateKbps = initialKbps;
    }

    public BitrateDecision Update(
        NetworkFeedback feedback,
        QualityPreset preset)
    {
        var presetCeiling = preset switch
        {
            QualityPreset.Smooth => Math.Min(_maximumKbps, 6_000),
            QualityPreset.Balanced => Math.Min(_maximumKbps, 8_000),
            QualityPreset.Sharp => _maximumKbps,
            _ => _maximumKbps
        };

        // The harshest thresholds are checked first, so only one branch applies per call; for
        // example, 6000 kbps at 5% loss becomes 5280.
        if (feedback.LossPercent >= 8.0 || feedback.RttMs >= 220.0)
        {
            _bitrateKbps = (int)(_bitrateKbps * 0.72);
        }
        else if (feedback.LossPercent >= 3.0 || feedback.RttMs >= 140.0)
        {
            _bitrateKbps = (int)(_bitrateKbps * 0.88);
        }
        else if (feedback.TwccEstimatedKbps > _bitrateKbps * 1.25)
        {
            _bitrateKbps = (int)(_bitrateKbps * 1.08);
        }

        // An estimate of zero or less applies no cap; otherwise 5280 against an estimate of 5000
        // drops to 4500.
        if (feedback.TwccEstimatedKbps > 0)
        {
            _bitrateKbps = Math.Min(_bitrateKbps, (int)(feedback.TwccEstimatedKbps * 0.90));
        }

        // Math.Clamp throws if the minimum is above the preset ceiling.
        _bitrateKbps = Math.Clamp(_bitrateKbps, _minimumKbps, presetCeiling);
        // For example, 4500 gives 60 fps and 2000 gives 30 fps.
        var fps = _bitrateKbps < 1_800 ? 24 : _bitrateKbps < 3_000 ? 30 : 60;

        return new BitrateDecision(
            _bitrateKbps,
            fps,
            feedback.PictureLossIndication);
    }
}
