/*
 * Pairs the minimum PIN length with an optional profile request.
 */
using ZALNELIO.SDK.Client.Commands.Model.Device;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

internal sealed record HwVaultSetPinRule(byte MinimumLength, SetDeviceProfileRequest? Profile);
