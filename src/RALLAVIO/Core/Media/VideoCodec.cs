namespace RALLAVIO.Core.Media;

public enum VideoCodec { H264, Av1 }

/// <summary>
/// The client's quality choice; Auto lets the bitrate controller decide within the full range.
/// </summary>
public enum QualityPreset { Auto, Smooth, Balanced, Sharp }
