/*
 * Builds a query string of workstation and user details after a fixed authenticator prefix, then
 * renders that text as QR image bytes. Both public methods follow the same path: adjust the server
 * address, read workstation info, append parameters, and pass the text with the caller's dimension
 * and margin to one shared QrImageFactory. They differ in the action value and in how the user is
 * identified: the first sends the environment user name plus a full domain name, while the Entra
 * ID variant sends a user principal name and no full domain.
 */
using SolriRio.Common.Utils;
using SolriRio.Common.Utils.WorkstationHelper;
using SolriRio.Common.Workstation;
using Microsoft.Extensions.Logging;
using System;
using System.Text;

namespace SolriRio.Common.QrFactories
{
	public class EnrollPasswordlessAuthQrImageFactory
	{
		readonly IWorkstationInfoProvider _workstationInfoProvider;
		readonly IWorkstationHelper _workstationHelper;
		readonly ILogger _logger;
		/// <summary>
		/// Created once in the constructor and reused by both methods.
		/// </summary>
		readonly QrImageFactory _qrBitmapFactory;

		public EnrollPasswordlessAuthQrImageFactory(IWorkstationInfoProvider workstationInfoProvider, IWorkstationHelper workstationHelper, ILogger logger)
		{
			_workstationInfoProvider = workstationInfoProvider;
			_workstationHelper = workstationHelper;
			_logger = logger;

			_qrBitmapFactory = new QrImageFactory();
		}

		public byte[] GenerateQrImage(string token, string serverAddress, int dimension, int margin, string connectionId)
		{
			// Passed by ref, so serverAddress is changed in place before it becomes the url
			// parameter.
			StringUtils.EnsureNotTrailingChar(ref serverAddress, "/");
			var wsInfo = _workstationInfoProvider.GetWorkstationInfo();
			var qrString = new StringBuilder();
			qrString.Append("valvavan://authenticator/?");
			//
			// Proximity Login Action
			//
			qrString.Append("action=pla");
			qrString.Append($"&wid={wsInfo.Id}");
			// A null machine name becomes an empty string, because Uri.EscapeDataString throws on
			// null.
			qrString.Append($"&name={Uri.EscapeDataString(wsInfo.MachineName ?? string.Empty)}");
			qrString.Append($"&token={token}");
			qrString.Append($"&username={Uri.EscapeDataString(Environment.UserName)}");
			qrString.Append($"&domain={Uri.EscapeDataString(Environment.UserDomainName)}");
			qrString.Append($"&fulldomain={_workstationHelper.GetFullDomainName()}");
			qrString.Append($"&url={serverAddress}");
			qrString.Append($"&connectionId={connectionId}");
			var cfgString = qrString.ToString();

			return _qrBitmapFactory.GenerateQrImageBytes(cfgString, dimension, margin);
		}

		public byte[] GenerateQrImageForEntraId(string token, string serverAddress, int dimension, int margin, string connectionId)
		{
			StringUtils.EnsureNotTrailingChar(ref serverAddress, "/");
			var wsInfo = _workstationInfoProvider.GetWorkstationInfo();
			var qrString = new StringBuilder();
			qrString.Append("valvavan://authenticator/?");
			//
			// Proximity Login Action
			//
			qrString.Append("action=entrapla");
			qrString.Append($"&wid={wsInfo.Id}");
			qrString.Append($"&name={Uri.EscapeDataString(wsInfo.MachineName ?? string.Empty)}");
			qrString.Append($"&token={token}");

			var upn = _workstationHelper.GetUserPrincipalName(_logger);
			// A null user principal name is sent as an empty username instead of causing an
			// exception.
			qrString.Append($"&username={Uri.EscapeDataString(upn ?? string.Empty)}");

			qrString.Append($"&domain={Uri.EscapeDataString(Environment.UserDomainName)}");
			qrString.Append($"&url={serverAddress}");
			qrString.Append($"&connectionId={connectionId}");
			var cfgString = qrString.ToString();

			return _qrBitmapFactory.GenerateQrImageBytes(cfgString, dimension, margin);
		}
	}
}
