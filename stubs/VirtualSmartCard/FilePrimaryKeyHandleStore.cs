// Stand-in for the registry value HKLM\SOFTWARE\Valvavan\DesktopApp\nvkh, where 002's
// RegistryPrimaryKeyHandleStore keeps the TPM primary key's persistent handle (the registry throws here).
// The handle is kept as the DWORD's text in a file; a missing file reads as 0, no key.
using System.Globalization;
using ServiceLibrary.Implementation.Modules.VscAuth;

namespace VirtualSmartCard;

public sealed class FilePrimaryKeyHandleStore(string filePath) : IPrimaryKeyHandleStore
{
    public uint ReadPrimaryKeyHandle() =>
        File.Exists(filePath) ? (uint)int.Parse(File.ReadAllText(filePath), CultureInfo.InvariantCulture) : 0;

    public void SavePrimaryKeyHandle(uint handle) =>
        File.WriteAllText(filePath, ((int)handle).ToString(CultureInfo.InvariantCulture));
}
