// Stand-in for the RTCP report types of SIPSorcery (the SIPSorcery package is not served here).
// Only the fields a receiver of reports reads. There is no network here, so no report is ever
// parsed or raised and these are never filled.
namespace SIPSorcery.Net;

public enum RTCPReportTypesEnum : byte
{
    PSFB = 206
}

public enum PSFBFeedbackTypesEnum : byte
{
    PLI = 1,
    FIR = 4
}

public class RTCPCompoundPacket
{
    protected internal RTCPCompoundPacket() { }

    public RTCPReceiverReport? ReceiverReport { get; private set; }
    public RTCPFeedback? Feedback { get; set; }
}

public class RTCPReceiverReport
{
    private RTCPReceiverReport() { }

    public List<ReceptionReportSample>? ReceptionReports;
}

public class ReceptionReportSample
{
    private ReceptionReportSample() { }

    /// <summary>
    /// Lost share since the previous report, in 1/256 units.
    /// </summary>
    public byte FractionLost;
    /// <summary>
    /// Middle 32 bits of the NTP time of the last sender report, 0 when none arrived.
    /// </summary>
    public uint LastSenderReportTimestamp;
    /// <summary>
    /// Delay between that sender report and this report, in 1/65536 s.
    /// </summary>
    public uint DelaySinceLastSenderReport;
}

public class RTCPFeedback
{
    private RTCPFeedback() { }

    public RTCPHeader? Header;
}

public class RTCPHeader
{
    private RTCPHeader() { }

    public RTCPReportTypesEnum PacketType { get; private set; }
    public PSFBFeedbackTypesEnum PayloadFeedbackMessageType { get; private set; }
}

public class RTCPSession
{
    private static readonly DateTime NtpEpoch = new(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private RTCPSession() { }

    /// <summary>
    /// The middle 32 bits of the NTP timestamp for a local time: low 16 bits of the seconds since
    /// 1900 and high 16 bits of the fraction.
    /// </summary>
    public static uint DateTimeToNtpTimestamp32(DateTime value) =>
        (uint)((ulong)((value.ToUniversalTime() - NtpEpoch).TotalSeconds * 65_536.0) & 0xFFFF_FFFF);
}
