/*
 * Publishes the local service properties to subscribers on an IMetaPubSub. Each PropertyChanged
 * event from the observed object becomes a ServicePropertyChangedMessage with the property name
 * and its current value. Each LoginClientRequestMessage triggers an UpdateServicePropertiesMessage
 * carrying the whole property set, so a client that logs in receives a full snapshot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading.Tasks;
using System.Text.Json;
using SolriRio.Common.PubSubMessages;
using SolriRio.Common.PubSubMessages.ServiceProperties;
using SolriRio.Common.Utils;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;

namespace SolriRio.Common.Modules.ServiceProperties
{

    /// <summary>
    /// Provider of service properties
    /// </summary>
    public sealed class ServicePropertiesProvider : IServicePropertiesProvider
    {
        readonly ILogger<ServicePropertiesProvider> _log;
        readonly IObservableServiceProperties _serviceProperties;
        readonly IMetaPubSub _metaPubSub;
        readonly Dictionary<string, PropertyInfo> _servicePropertiesDictionary = new Dictionary<string, PropertyInfo>();

        public ServicePropertiesProvider(IObservableServiceProperties serviceProperties,
                                        IMetaPubSub metaPubSub,
                                        ILogger<ServicePropertiesProvider> log)
        {
            _log = log;
            _serviceProperties = serviceProperties;
            _metaPubSub = metaPubSub;

            // Replaces the empty dictionary from the field initializer with one entry per public
            // IServiceProperties property.
            _servicePropertiesDictionary = serviceProperties.GetPropertiesDictionary();

            _serviceProperties.PropertyChanged += ServiceProperties_PropertyChanged;
            _metaPubSub.Subscribe<LoginClientRequestMessage>(MetaPubSubUtils.GetSafeAsyncHandler<LoginClientRequestMessage>(OnRefreshServiceInfo, _log));
        }


        private async Task OnRefreshServiceInfo(LoginClientRequestMessage msg)
        {
            await _metaPubSub.Publish(new UpdateServicePropertiesMessage(_serviceProperties));
        }

        /// <summary>
        /// Get property value
        /// </summary>
        /// <param name="propertyName">Property name</param>
        /// <returns>Property value</returns>
        private object GetPropertyValue(string propertyName)
        {
            if (_servicePropertiesDictionary.TryGetValue(propertyName, out PropertyInfo propertyInfo))
            {
                if (propertyInfo != null)
                {
                    return propertyInfo.GetValue(_serviceProperties);
                }
            }

            // Names that are not interface properties end here with ArgumentException.
            throw new ArgumentException("Property not found", nameof(propertyName));
        }

        private void ServiceProperties_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Fire and forget
            Task.Run(async () =>
            {
                // Runs on a thread-pool task that is not awaited, so the event handler returns at
                // once; an event without a property name publishes nothing.
                if (string.IsNullOrEmpty(args.PropertyName))
                {
                    return;
                }
                // The value is read when the task runs, not when the event fired, so it reflects
                // the property's state at publish time; a null value is not published.
                object propertyValue = GetPropertyValue(args.PropertyName);
                if (propertyValue is null)
                    return;
                await _metaPubSub.SafePublish(new ServicePropertyChangedMessage(args.PropertyName, propertyValue));
            });
        }
    }
}
