namespace ZALNELIO.Cli;

// <summary>How far <c>device-log</c> has got: the records recorded, against the count the device reported.</summary>
internal readonly record struct DeviceLogProgress(int RecordsRead, int RecordsExpected);
