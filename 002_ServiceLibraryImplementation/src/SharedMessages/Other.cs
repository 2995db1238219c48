// See Logon.cs: the full type name is the DataType on the wire.
namespace Valvavan.SharedMessages.Other
{
    public record AccountWithPasswordCreationResultSharedMessage(bool IsSuccess);
}
