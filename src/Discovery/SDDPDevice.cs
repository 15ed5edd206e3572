namespace Janus.Discovery
{
    /// <summary>
    /// Describes a device  SDDP device  discovered in the network. Includes header parameters.
    /// </summary>
    public class SDDPDevice
    {
        /// <summary>
        /// Gets the IP address of the device.
        /// </summary>
        public string Ip { get; set; }

        /// <summary>
        /// Gets the host name of the device.
        /// </summary>
        public string HostName { get; set; }

        /// <summary>
        /// Gets the MAXAGE parameter in seconds from the SDDP device.
        /// </summary>
        public uint MaxAge { get; set; }

        /// <summary>
        /// Gets the PRODUCTTYPE parameter from the SDDP device.
        /// </summary>
        public string ProductType { get; set; }

        /// <summary>
        /// Gets the PRIMARYPROXY parameter from the SDDP device.
        /// </summary>
        public string PrimaryProxy { get; set; }

        /// <summary>
        /// Gets the PROXIES parameter from the SDDP device.
        /// </summary>
        public string Proxies { get; set; }

        /// <summary>
        /// Gets the MANUFACTURER parameter from the SDDP device.
        /// </summary>
        public string Manufacturer { get; set; }

        /// <summary>
        /// Gets the MODEL parameter from the SDDP device.
        /// </summary>
        public string Model { get; set; }

        /// <summary>
        /// Gets the DRIVER parameter from the SDDP device.
        /// </summary>
        public string Driver { get; set; }

        /// <summary>
        /// Gets the CONFIGURL parameter from the SDDP device.
        /// </summary>
        public string ConfigURL { get; set; }

        /// <summary>
        /// string.Format renders null properties as empty text, so partially filled devices still
        /// format without throwing.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}: {1} {2} {3} {4}", this.Ip, this.HostName, this.Manufacturer, this.Model, this.ProductType);
        }

        /// <summary>
        /// Only Ip, HostName, ProductType and Driver are required; MaxAge, Manufacturer, Model and
        /// the other headers may be absent. Only null is checked, so empty strings still count as
        /// valid.
        /// </summary>
        public bool IsValid
        {
            get { return (null != Ip) && (null != HostName) && (null != ProductType) && (null != Driver); }
        }
    }
}
