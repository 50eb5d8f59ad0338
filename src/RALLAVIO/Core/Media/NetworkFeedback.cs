/*
 * Holds one immutable set of network measurements and a picture-loss flag.
 */
namespace RALLAVIO.Core.Media;

public sealed record NetworkFeedback(double RttMs, double LossPercent, int TwccEstimatedKbps, bool PictureLossIndication);
