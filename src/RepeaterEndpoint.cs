namespace QuickCast
{
    /// <summary>
    /// One repeater that discovery found.
    /// </summary>
    public sealed class RepeaterEndpoint
    {
        /// <param name="name">The instance's short name, shown in the log.</param>
        /// <param name="host">The SRV target.</param>
        /// <param name="port">The SRV port.</param>
        /// <param name="address">The IPv4 address from the A lookup, or null when there was none.</param>
        public RepeaterEndpoint(string name, string host, int port, string address)
        {
            Name = name;
            // The SRV target stands in for a missing address, so the session still has a host.
            Address = (address ?? host) + ":" + port;
            // One server advertised under two instance names is offered once; DNS names ignore case.
            Key = (host + ":" + port).ToLowerInvariant();
        }

        public string Name { get; }

        /// <summary>What the Repeater box receives, as <c>address:port</c>.</summary>
        public string Address { get; }

        /// <summary>Identifies one repeater within and across discovery passes.</summary>
        public string Key { get; }
    }
}
