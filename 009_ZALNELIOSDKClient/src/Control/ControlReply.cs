using ZALNELIO.SDK.Client.Protocol;

namespace ZALNELIO.SDK.Client.Control;

/// <summary>One decrypted control reply: the device's status byte and the reply value.</summary>
public sealed record ControlReply(byte Status, byte[] Value)
{
    public bool IsSuccess => Status == Hk5StatusCode.Ok;
}
