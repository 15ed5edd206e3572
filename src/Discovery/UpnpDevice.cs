namespace Janus.Discovery
{
    /// <summary>
    /// Describes a UPnP device discovered in the network, from its device description.
    /// </summary>
    public class UpnpDevice
    {
        /// <summary>
        /// Gets the deviceType of the device.
        /// </summary>
        public string DeviceType { get; set; }

        /// <summary>
        /// Gets the friendlyName of the device.
        /// </summary>
        public string FriendlyName { get; set; }

        /// <summary>
        /// Gets the manufacturer of the device.
        /// </summary>
        public string Manufacturer { get; set; }

        /// <summary>
        /// Gets the manufacturerURL of the device.
        /// </summary>
        public string ManufacturerUrl { get; set; }

        /// <summary>
        /// Gets the modelDescription of the device.
        /// </summary>
        public string ModelDescription { get; set; }

        /// <summary>
        /// Gets the modelName of the device.
        /// </summary>
        public string ModelName { get; set; }

        /// <summary>
        /// Gets the modelNumber of the device.
        /// </summary>
        public string ModelNumber { get; set; }

        /// <summary>
        /// Gets the serialNumber of the device.
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// Gets the UDN (unique device name) of the device.
        /// </summary>
        public string Udn { get; set; }

        /// <summary>
        /// Gets the IP address of the device.
        /// </summary>
        public string Ip { get; set; }
    }
}
