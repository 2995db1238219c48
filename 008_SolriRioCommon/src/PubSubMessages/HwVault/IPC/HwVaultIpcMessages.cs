/*
 * Defines the request and reply shapes for three calls between processes: PIN change, PIN
 * authentication and pending-task delivery. Each request names the vault by HwVaultId and carries
 * an HwVaultIpcRpcContext. Each reply carries a context and a result, typed by outcome for the PIN
 * calls and untyped for task delivery. Properties are get-only and set only through the
 * constructors, so each object is fixed once built.
 */
#nullable disable
using System;
using System.Text.Json.Serialization;
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC
{
    // ------ Change-PIN RPC ---------------

    public sealed class HwVaultIpcChangePinRequest
    {
        public string HwVaultId { get; }
        public HwVaultIpcRpcContext Context { get; }
        public string CurrentPin { get; }
        public string NewPin { get; }

        /// <summary>
        /// Parameter names match the property names, which System.Text.Json needs to fill a
        /// get-only type through its constructor when deserializing. A null id or PIN throws
        /// ArgumentNullException here, while Context is stored without a check.
        /// </summary>
        public HwVaultIpcChangePinRequest(string hwVaultId, HwVaultIpcRpcContext context, string currentPin, string newPin)
        {
            HwVaultId = hwVaultId ?? throw new ArgumentNullException(nameof(hwVaultId));
            Context = context;
            CurrentPin = currentPin ?? throw new ArgumentNullException(nameof(currentPin));
            NewPin = newPin ?? throw new ArgumentNullException(nameof(newPin));
        }
    }

    public sealed class HwVaultIpcChangePinReply
    {
        public HwVaultIpcRpcContext Context { get; }
        public HwVaultIpcRpcResult<HwVaultIpcChangePinOutcomeDto> Result { get; }

        public HwVaultIpcChangePinReply(HwVaultIpcRpcContext context, HwVaultIpcRpcResult<HwVaultIpcChangePinOutcomeDto> result)
        {
            Context = context;
            Result = result;
        }
    }

    // ------ Authenticate RPC -------------

    public sealed class HwVaultIpcAuthenticatePinRequest
    {
        public string HwVaultId { get; }
        public HwVaultIpcRpcContext Context { get; }
        public string Pin { get; }

        /// <summary>
        /// Unlike the change-PIN request, no argument is checked here, so a null id or PIN is
        /// stored as given.
        /// </summary>
        public HwVaultIpcAuthenticatePinRequest(string hwVaultId, HwVaultIpcRpcContext context, string pin)
        {
            HwVaultId = hwVaultId;
            Context = context;
            Pin = pin;
        }
    }

    public sealed class HwVaultIpcAuthenticatePinReply
    {
        public HwVaultIpcRpcContext Context { get; }
        public HwVaultIpcRpcResult<HwVaultIpcPinAuthOutcome> Result { get; }

        public HwVaultIpcAuthenticatePinReply(HwVaultIpcRpcContext context, HwVaultIpcRpcResult<HwVaultIpcPinAuthOutcome> result)
        {
            Context = context;
            Result = result;
        }
    }

    // ------ Deliver pending tasks RPC -------------

    public sealed class HwVaultIpcDeliverPendingTasksReply
    {
        public HwVaultIpcRpcContext Context { get; }
        public HwVaultIpcRpcResult Result { get; }

        public HwVaultIpcDeliverPendingTasksReply(HwVaultIpcRpcContext context, HwVaultIpcRpcResult result)
        {
            Context = context;
            Result = result;
        }
    }
}
#nullable restore
