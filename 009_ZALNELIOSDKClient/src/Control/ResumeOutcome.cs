namespace ZALNELIO.SDK.Client.Control;

/// <summary>What happened when we tried to cancel an in-flight SERVER_COMMAND on reconnect (spec §7.2, §14.6).</summary>
public enum ResumeOutcome
{
    /// <summary>Operation IDs matched; the device aborted and replayed the original validated response.</summary>
    Resumed,

    /// <summary>Operation IDs differed; this session can't resume (the old operation belonged to another channel).</summary>
    Refused,

    /// <summary>Link dropped or timed out before the resume reply; control session torn down, device may finish the op.</summary>
    Indeterminate,
}
