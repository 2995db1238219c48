using System;

namespace SolriRio.Common.Modules.VscAuth.Exceptions
{
    /// <summary>The Entra ID configuration (the tenant id) could not be had for a provisioning.</summary>
    public class GettingEntraIdConfigurationsException : Exception
    {
        public GettingEntraIdConfigurationsException()
        {
        }
    }
}
