/*
 * Turns the current workstation and signed-in user into an authenticator link and renders that
 * link as QR image bytes. GenerateQrBitmap reads workstation identity and account type from the
 * two injected helpers and builds the query string. It then hands the string, with the size
 * settings, to a QrImageFactory that the class creates itself.
 */
using SolriRio.Common.Utils;
using SolriRio.Common.Utils.WorkstationHelper;
using SolriRio.Common.Workstation;
using System;
using System.Text;

namespace SolriRio.Common.QrFactories
{
    public class EnrollPassword_basedAuthQrBitmapFactory
    {
        private readonly IWorkstationInfoProvider _workstationInfoProvider;
        private readonly IWorkstationHelper _workstationHelper;

        private readonly QrImageFactory _qrBitmapFactory;

        public EnrollPassword_basedAuthQrBitmapFactory(IWorkstationInfoProvider workstationInfoProvider, IWorkstationHelper workstationHelper)
        {
            _workstationInfoProvider = workstationInfoProvider;
            _workstationHelper = workstationHelper;
            _qrBitmapFactory = new QrImageFactory();
        }

        public byte[] GenerateQrBitmap(string serverAddress, int dimension, int margin, string connectionId)
        {
            // serverAddress is passed by ref, so the value left after this call is the one later
            // sent as the url parameter.
            StringUtils.EnsureNotTrailingChar(ref serverAddress, "/");
            var wsInfo = _workstationInfoProvider.GetWorkstationInfo();
            var accountType = _workstationHelper.GetCurrentUserAccountType();
            // Azure AD and domain accounts are identified by their user principal name.
            var userName = accountType == UnlockAccountType.AzureAD || accountType == UnlockAccountType.Domain
                ? _workstationHelper.GetUserPrincipalName(null)
                : _workstationHelper.GetCurrentUserName();

            var sb = new StringBuilder();
            sb.Append("valvavan://authenticator/?");
            sb.Append("action=la");
            sb.Append($"&wid={wsInfo.Id}");
            // Null machine or user names become empty values, and escaping keeps spaces and
            // reserved characters from breaking the query.
            sb.Append($"&name={Uri.EscapeDataString(wsInfo.MachineName ?? string.Empty)}");
            sb.Append($"&username={Uri.EscapeDataString(userName ?? string.Empty)}");
            sb.Append($"&domain={Uri.EscapeDataString(Environment.UserDomainName)}");
            // The enum is written by its member name, for example Domain or AzureAD.
            sb.Append($"&accounttype={accountType}");
            sb.Append($"&url={serverAddress}");
            sb.Append($"&connectionId={connectionId}");

            // The link text is fixed before dimension and margin are applied to the image.
            var strData = sb.ToString();
            return _qrBitmapFactory.GenerateQrImageBytes(strData, dimension, margin);
        }
    }
}
