/*
 * Tests whether a hub address is reachable by starting the injected SignalR connection and
 * returning true only if it ends up Connected. Every outcome ends by stopping that same
 * connection, so the check leaves nothing open, and exceptions are never swallowed.
 */
using ServiceLibrary.Implementation.ServerCommunication.Exceptions;
using ServiceLibrary.Implementation.ServerCommunication.SignalR;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace ServiceLibrary.Implementation.Modules.Server
{
    internal class HubConnectivityChecker
    {
        private readonly ISignalRConnection _signalRConnection;

        public HubConnectivityChecker(ISignalRConnection signalRConnection)
        {
            _signalRConnection = signalRConnection;
        }

        public async Task<bool> CheckHubConnectivity(string address, ILogger log)
        {
            try
            {
                await _signalRConnection.StartAsync(address);

                if (_signalRConnection.State == ConnectionState.Connected)
                {
                    return true;
                }

                return false;
            }
            catch (ServerActionException sae) when (sae.ErrorCode == "workstation_not_approved")
            {
                // The when filter lets an unapproved workstation error pass straight through
                // unlogged; a ServerActionException with any other code falls to the general catch
                // below.
                throw;
            }
            catch (HttpRequestException)
            {
                throw;
            }
            catch (Exception)
            {
                log.LogInformation("Connectivity check failed due to the following error");
                throw;
            }
            finally
            {
                if (_signalRConnection != null)
                {
                    // Runs after true, false and thrown errors alike.
                    await _signalRConnection.Stop();
                }
            }
        }
    }
}
