namespace SolriRio.Common.PubSubMessages.ServiceProperties
{
    /// <summary>
    /// Notifies the subscribers about the ServiceProperties changes.
    /// </summary>
    public sealed class ServicePropertyChangedMessage
    {
        /// <summary>
        /// Gets the name of the changed property.
        /// </summary>
        public string PropertyName { get; }

        /// <summary>
        /// Gets the value of the changed property.
        /// </summary>
        public object PropertyValue { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ServicePropertyChangedMessage"/> class.
        /// </summary>
        /// <param name="propertyName">The name of the changed property.</param>
        /// <param name="propertyValue">The value of the changed property.</param>
        public ServicePropertyChangedMessage(string propertyName, object propertyValue)
        {
            // The name is a plain string and the value is untyped, so receivers must know which
            // type each property name carries.
            PropertyName = propertyName;
            PropertyValue = propertyValue;
        }
    }
}
