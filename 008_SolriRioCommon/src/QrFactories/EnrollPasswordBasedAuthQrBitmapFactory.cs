using SolriRio.Common.Utils;
using SolriRio.Common.Utils.WorkstationHelper;
using SolriRio.Common.Workstation;
using Microsoft.Extensions.Logging;
using System;
using System.Text;

namespace SolriRio.Common.QrFactories
{
    public class EnrollPasswordBasedAuthQrBitmapFactory
    {
        readonly IWorkstationInfoProvider _workstationInfoProvider;
        readonly IWorkstationHelper _workstationHelper;
        readonly QrImageFactory _qrBitmapFactory;

        public EnrollPasswordBasedAuthQrBitmapFactory(IWorkstationInfoProvider workstationInfoProvider, IWorkstationHelper workstationHelper)
        {
            _workstationInfoProvider = workstationInfoProvider;
            _workstationHelper = workstationHelper;
            _qrBitmapFactory = new QrImageFactory();
        }

        /// <summary>
        /// The dimension argument is used for both width and height. The logger is optional; when
        /// it is null, every log call is skipped through the null-conditional operator.
        /// </summary>
        public byte[] GenerateQrBitmap(string serverAddress, int dimension, int margin, string connectionId, ILogger? logger = null)
        {
            // Passed by ref, so any change made here reaches the url parameter appended below.
            StringUtils.EnsureNotTrailingChar(ref serverAddress, "/");

            WorkstationInfo machineInfo = _workstationInfoProvider.GetWorkstationInfo();
            logger?.LogInformation("Generating Password-based auth enrollment QR code for workstation {WorkstationId} ({WorkstationName})", machineInfo.Id, machineInfo.MachineName);

            UnlockAccountType accountType = _workstationHelper.GetCurrentUserAccountType();
            logger?.LogInformation("Current user account type: {AccountType}", accountType);
            
            string userName;
            // Azure AD and domain accounts are identified by user principal name; any other
            // account type uses the current user name.
            if (accountType == UnlockAccountType.AzureAD || accountType == UnlockAccountType.Domain)
                userName = _workstationHelper.GetUserPrincipalName(logger);
            else
                userName = _workstationHelper.GetCurrentUserName();    // local account name

            logger?.LogInformation("Current user name: {UserName}", userName);

            var sb = new StringBuilder();
            sb.Append("valvavan://authenticator/?");
            sb.Append($"action=la");
            sb.Append($"&wid={machineInfo.Id}");
            // The name, username and domain values go through Uri.EscapeDataString, and null names
            // become empty strings. The wid, accounttype, url and connectionId values are appended
            // as they are.
            sb.Append($"&name={Uri.EscapeDataString(machineInfo.MachineName ?? string.Empty)}");
            sb.Append($"&username={Uri.EscapeDataString(userName ?? string.Empty)}");
            sb.Append($"&domain={Uri.EscapeDataString(Environment.UserDomainName)}");
            sb.Append($"&accounttype={accountType}");
            sb.Append($"&url={serverAddress}");
            sb.Append($"&connectionId={connectionId}");

            string url = sb.ToString();
            return _qrBitmapFactory.GenerateQrImageBytes(url, dimension, margin);
        }
    }
}
