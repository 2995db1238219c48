/*
 * Keeps a local IObservableServiceProperties object in step with values published by the server.
 * InitializeAsync must run first: it asks the pipe client to subscribe on the server to
 * single-property changes and to full updates, then registers local handlers wrapped by
 * MetaPubSubUtils.GetSafeAsyncHandler. A single change is applied by name through the property map
 * built in the constructor, and a full update copies every interface property from the received
 * DTO.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using SolriRio.Common.PubSubMessages.ServiceProperties;
using SolriRio.Common.Utils;
using Meta.Lib.Modules.PubSub;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace SolriRio.Common.Modules.ServiceProperties
{
    public sealed class ServicePropertiesObserver : IServicePropertiesObserver
    {
        readonly ILogger<ServicePropertiesObserver> _log;
        readonly IObservableServiceProperties _serviceProperties;
        readonly IPubSubPipeClient _pubSubPipeClient;
        readonly IMetaPubSub _metaPubSub;
        readonly Dictionary<string, PropertyInfo> _servicePropertiesDictionary;

        public ServicePropertiesObserver(IObservableServiceProperties serviceProperties,
                                        IPubSubPipeClient pubSubPipeClient,
                                        ILogger<ServicePropertiesObserver> log)
        {
            _log = log;
            // The properties object and the pipe client are both required; the logger is stored
            // without a null check.
            _serviceProperties = serviceProperties ?? throw new ArgumentNullException(nameof(serviceProperties));
            _pubSubPipeClient = pubSubPipeClient ?? throw new ArgumentNullException(nameof(pubSubPipeClient));
            _metaPubSub = pubSubPipeClient.MetaPubSub;
            // Maps each public IServiceProperties property name to its PropertyInfo, so incoming
            // names outside the interface are rejected with ArgumentException.
            _servicePropertiesDictionary = serviceProperties.GetPropertiesDictionary();
        }

        public async Task InitializeAsync()
        {
            await _pubSubPipeClient.TrySubscribeOnServer<ServicePropertyChangedMessage>();
            await _pubSubPipeClient.TrySubscribeOnServer<UpdateServicePropertiesMessage>();

            _metaPubSub.Subscribe<ServicePropertyChangedMessage>(MetaPubSubUtils.GetSafeAsyncHandler<ServicePropertyChangedMessage>(OnServicePropertyChanged, _log));
            _metaPubSub.Subscribe<UpdateServicePropertiesMessage>(MetaPubSubUtils.GetSafeAsyncHandler<UpdateServicePropertiesMessage>(OnUpdateServiceProperties, _log));
        }

        private void SetPropertyValue(string propertyName, object propertyValue)
        {
            if (_servicePropertiesDictionary.TryGetValue(propertyName, out PropertyInfo propertyInfo))
            {
                // After a JSON round trip the value can arrive as a JsonElement, which is
                // converted to the property's declared type; for example a JsonElement holding
                // true becomes a bool before SetValue.
                object value = propertyValue is JsonElement jsonValue
                ? JsonSerializer.Deserialize(jsonValue, propertyInfo.PropertyType)
                : propertyValue;
                propertyInfo.SetValue(_serviceProperties, value);
            }
            else
            {
                // Handle the case where the property name is not found in the dictionary
                throw new ArgumentException("Property not found", nameof(propertyName));
            }
        }

        private Task OnServicePropertyChanged(ServicePropertyChangedMessage msg)
        {
            SetPropertyValue(msg.PropertyName, msg.PropertyValue);
            return Task.CompletedTask;
        }

        private Task OnUpdateServiceProperties(UpdateServicePropertiesMessage msg)
        {
            ServicePropertiesDTO serviceProperties = msg.ServiceProperties;

            // A message without a DTO leaves the local values untouched.
            if (serviceProperties is null)
                return Task.CompletedTask;

            serviceProperties.CopyTo(_serviceProperties);

            return Task.CompletedTask;
        }
    }
}
