using System;

namespace ZALNELIO.FwUpdate;

/// <summary>
/// One outcome of a log page request, kept as distinct cases: the device answering with a page,
/// saying the request is not supported, refusing it otherwise, or not answering at all.
/// </summary>
public enum LogPageOutcome
{
    /// <summary>The device answered with a page.</summary>
    Page,

    /// <summary>The device answered and said the request is not supported.</summary>
    Unsupported,

    /// <summary>The device refused the request for another reason.</summary>
    Refused,

    /// <summary>Nothing answered, or what arrived didn't decode.</summary>
    NoAnswer,
}

/// <summary>Requests log pages from the device, starting at a sequence number and offset.</summary>
public interface ILogPageSource : IDisposable
{
    /// <summary>
    /// Every result comes back as a LogPageReply, and each failure is one of the LogPageOutcome
    /// cases.
    /// </summary>
    LogPageReply TryGetLogPage(uint startSeq, ushort startOffset);
}
