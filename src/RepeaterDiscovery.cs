using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace QuickCast
{
    /// <summary>
    /// Finds repeaters on the local network through DNS service discovery.
    /// </summary>
    public sealed class RepeaterDiscovery
    {
        private readonly Action<Action> _marshal;
        private int _searching;
        private string _serviceType = AppSettings.DefaultServiceType;

        /// <summary>
        /// Progress and result messages for the operator.
        /// </summary>
        public event Action<string> Log;

        public RepeaterDiscovery(Action<Action> marshal)
        {
            _marshal = marshal;
        }

        /// <summary>
        /// Repeaters found by the most recent discovery. The operator may also type a repeater directly.
        /// </summary>
        public ObservableCollection<RepeaterEndpoint> Found { get; } = new ObservableCollection<RepeaterEndpoint>();

        /// <summary>The service type, e.g. <c>_vncrepeater._tcp.local.</c>. Normalized on assignment.</summary>
        public string ServiceType
        {
            get { return _serviceType; }
            set { _serviceType = Normalize(value); }
        }

        #region Lifecycle

        /// <summary>
        /// Searches the LAN once and refreshes <see cref="Found"/>. <see cref="Found"/>
        /// is cleared first, so a repeater that has disappeared vanishes from the list.
        /// </summary>
        public async Task DiscoverAsync()
        {
            // Only one search runs at a time; a call made during a search returns at once without
            // waiting for it.
            if (Interlocked.Exchange(ref _searching, 1) == 1) return;
            try
            {
                // Found is changed only through _marshal, because its CollectionChanged
                // subscribers update controls.
                _marshal(Found.Clear);
                // Runs on the caller's thread, before the first await.
                Log?.Invoke("Searching for " + _serviceType + " ...");

                List<RepeaterEndpoint> current;
                try
                {
                    // ConfigureAwait(false) resumes on a pool thread, so everything after this
                    // touches Found and Log only through _marshal.
                    current = await Task.Run(BrowseOnce).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _marshal(() => Log?.Invoke("Search failed: " + ex.Message));
                    // On failure nothing is merged and Found stays as cleared.
                    return;
                }

                _marshal(() =>
                {
                    Merge(current);
                    if (current.Count == 0)
                        Log?.Invoke("No repeaters on this network - use Manual.");
                });
            }
            finally
            {
                // Reset in finally so a failed search does not block later ones; Volatile.Write
                // makes the reset visible to the next Exchange.
                Volatile.Write(ref _searching, 0);
            }
        }

        #endregion

        #region Discovery

        /// <summary>
        /// One discovery pass: PTR the service type for instances, then SRV and A for each. Runs on a
        /// thread-pool thread and touches no UI state.
        /// </summary>
        private List<RepeaterEndpoint> BrowseOnce()
        {
            var found = new List<RepeaterEndpoint>();
            foreach (var name in NativeDns.QueryPtr(_serviceType))
            {
                var target = NativeDns.QuerySrv(name);
                // An instance without an SRV record is skipped.
                if (target == null) continue;
                var address = NativeDns.QueryA(target.Target);
                found.Add(new RepeaterEndpoint(ShortName(name), target.Target, target.Port, address));
            }
            return found;
        }

        /// <summary>Applies a completed pass's results, on the UI thread.</summary>
        private void Merge(List<RepeaterEndpoint> current)
        {
            // Drop anything the latest pass no longer reports, so a repeater that has powered off
            // stops being offered as a session target.
            for (var i = Found.Count - 1; i >= 0; i--)
            {
                if (current.Any(c => c.Key == Found[i].Key)) continue;
                Log?.Invoke("Lost " + Found[i].Name);
                Found.RemoveAt(i);
            }

            foreach (var endpoint in current)
            {
                // An endpoint already present by Key is not added a second time.
                if (Found.Any(f => f.Key == endpoint.Key)) continue;
                Found.Add(endpoint);
                Log?.Invoke("Found " + endpoint.Name + " -> " + endpoint.Address);
            }
        }

        /// <summary>
        /// Display label is the instance leaf name, e.g. "vnc-repeater-site" from
        /// "vnc-repeater-site._vncrepeater._tcp.local.".
        /// </summary>
        private string ShortName(string instance)
        {
            // Trimming the dot means both the initial "_vncrepeater._tcp.local." and the
            // normalized form without it give the marker "._vncrepeater._tcp.local", and that an
            // instance name given fully qualified, with its trailing dot, still ends with it.
            var marker = "." + _serviceType.TrimEnd('.');
            var leaf = instance.TrimEnd('.');
            if (!leaf.EndsWith(marker, StringComparison.OrdinalIgnoreCase)) return instance;
            return leaf.Substring(0, leaf.Length - marker.Length);
        }

        private static string Normalize(string value)
        {
            // E.g. "_vncrepeater._tcp." becomes "_vncrepeater._tcp.local", and blank input becomes
            // the default without its trailing dot.
            var s = (value ?? string.Empty).Trim().TrimEnd('.');
            if (s.Length == 0) return AppSettings.DefaultServiceType.TrimEnd('.');
            if (!s.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) s += ".local";
            return s;
        }

        #endregion
    }
}
