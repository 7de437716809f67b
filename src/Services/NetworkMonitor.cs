/*
 * Watches the machine's network adapters, picks one to report on, and publishes a snapshot of its
 * link and IPv4 settings. A 600 ms timer and the static NetworkChange events both call RefreshNow,
 * which takes _pollLock and runs PollNetworkState. That poll raises AdaptersListUpdated with the
 * filtered adapter list and chooses the active adapter from the user's pin or from auto-detection.
 * It then builds a snapshot with BuildSnapshot, plays sounds through HandleStateTransitions when
 * carrier or address state changes, and raises SnapshotUpdated. _selectedAdapterId, _linkUpTime
 * and the last-state fields carry over from poll to poll, and Dispose detaches the static
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using NetDetect.Models;

namespace NetDetect.Services
{
    public class NetworkMonitor : IDisposable
    {
        /// <summary>
        /// Raised once per poll that finds an adapter, on whichever thread ran the poll, while
        /// _pollLock is still held.
        /// </summary>
        public event Action<NetworkInfoSnapshot>? SnapshotUpdated;
        /// <summary>
        /// Raised at the start of every poll, before the active adapter is chosen, so it fires even
        /// with an empty list when no snapshot follows.
        /// </summary>
        public event Action<List<AdapterItem>>? AdaptersListUpdated;
        private readonly System.Timers.Timer _pollingTimer;
        private string? _selectedAdapterId;
        /// <summary>
        /// State of the previous snapshot, whatever adapter it came from; HandleStateTransitions
        /// compares against it so sounds play only on a change.
        /// </summary>
        private CarrierState _lastCarrierState;
        private bool _lastHadValidIp;
        /// <summary>
        /// Set on the first poll that sees the active adapter Up and cleared when it is seen down;
        /// switching between two Up adapters keeps the earlier time.
        /// </summary>
        private DateTime? _linkUpTime;

        /// <summary>
        /// Null or empty turns auto-detection back on; any other id pins that adapter, though a pin
        /// that matches no listed adapter is replaced by the fallback in PollNetworkState.
        /// </summary>
        public string? SelectedAdapterId
        {
            get => _selectedAdapterId;
            set
            {
                // Under the poll lock, so a poll already running can't overwrite the user's pin.
                lock (_pollLock)
                {
                    _selectedAdapterId = value;
                    _autoDetectActive = string.IsNullOrEmpty(value);
                    // RefreshNow takes _pollLock again; Monitor locks are re-entrant, so the
                    // nested lock on the same thread doesn't block.
                    RefreshNow();
                }
            }
        }

        /// <summary>
        /// Setting true clears the pin and polls at once; setting false only stops auto-detection
        /// from replacing the current _selectedAdapterId, which then acts as a pin.
        /// </summary>
        public bool AutoDetectActive
        {
            get => _autoDetectActive;
            set
            {
                _autoDetectActive = value;
                if (value)
                {
                    _selectedAdapterId = null;
                    RefreshNow();
                }
            }
        }
        private bool _autoDetectActive = true;
        private readonly object _pollLock = new object();

        public NetworkMonitor()
        {
            // Elapsed fires every 600 ms on a thread-pool thread, but only after Start.
            _pollingTimer = new System.Timers.Timer(600);
            // Timer and NetworkChange callbacks can overlap; RefreshNow runs one poll at a time,
            // since polls share the transition fields.
            _pollingTimer.Elapsed += (s, e) => RefreshNow();

            // Subscribed here, so address changes can trigger polls even before Start is called.
            NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
            NetworkChange.NetworkAddressChanged += OnNetworkChanged;
        }

        /// <summary>
        /// Polls at once rather than waiting for the first 600 ms tick.
        /// </summary>
        public void Start()
        {
            _pollingTimer.Start();
            RefreshNow();
        }

        /// <summary>
        /// Stops only the timer; NetworkChange events keep triggering polls until Dispose.
        /// </summary>
        public void Stop()
        {
            _pollingTimer.Stop();
        }

        /// <summary>
        /// Synchronous: the caller's thread runs the whole poll, event handlers included, and waits
        /// if another poll holds the lock.
        /// </summary>
        public void RefreshNow()
        {
            lock (_pollLock)
                PollNetworkState();
        }

        private void OnNetworkChanged(object? sender, EventArgs e) => RefreshNow();

        /// <summary>
        /// Orders Up adapters first, then wired before Wi-Fi, then by name; an Up Wi-Fi adapter
        /// lands after an Up Ethernet one but before any Down adapter. On an exception it returns
        /// what was collected so far, unsorted.
        /// </summary>
        public static List<AdapterItem> GetAllAdapters()
        {
            var result = new List<AdapterItem>();
            try
            {
                var interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var nic in interfaces)
                {
                    if (!IsPhysicalOrHyperVAdapter(nic))
                        continue;

                    bool isHyperV = IsHyperVAdapter(nic);

                    result.Add(new AdapterItem
                    {
                        Id = nic.Id,
                        Name = nic.Name,
                        Description = nic.Description,
                        InterfaceType = nic.NetworkInterfaceType,
                        Status = nic.OperationalStatus,
                        IsPhysical = !isHyperV,
                        IsHyperV = isHyperV
                    });
                }

                return result
                    .OrderByDescending(a => a.Status == OperationalStatus.Up)
                    .ThenBy(a => a.InterfaceType == NetworkInterfaceType.Wireless80211 ? 1 : 0)
                    .ThenBy(a => a.Name)
                    .ToList();
            }
            catch
            {
                return result;
            }
        }

        /// <summary>
        /// Case-insensitive substring match on description and name; an adapter is classed as a
        /// virtual switch by its text alone.
        /// </summary>
        public static bool IsHyperVAdapter(NetworkInterface nic)
        {
            if (nic == null) return false;
            string desc = (nic.Description ?? "").ToLowerInvariant();
            string name = (nic.Name ?? "").ToLowerInvariant();
            return desc.Contains("hyper-v") || desc.Contains("vethernet") || name.Contains("vethernet") ||
                   desc.Contains("vswitch") || name.Contains("vswitch");
        }

        /// <summary>
        /// Filter shared by the adapter list and the poll: drops missing adapters and any whose
        /// text contains a listed term, then keeps virtual switch adapters with a full hardware
        /// address, and otherwise only Ethernet or Wi-Fi types with one.
        /// </summary>
        public static bool IsPhysicalOrHyperVAdapter(NetworkInterface nic)
        {
            if (nic == null) return false;

            if (nic.OperationalStatus == OperationalStatus.NotPresent)
                return false;

            string desc = (nic.Description ?? "").ToLowerInvariant();
            string name = (nic.Name ?? "").ToLowerInvariant();

            // Plain substring matching, checked before the Hyper-V test, so a virtual switch whose
            // description contains "bridge" or "switch extension" is dropped too.
            string[] blacklist = {
                "wan miniport", "miniport", "qos", "packet scheduler", "filter", "wfp", "symantec",
                "npcap", "pcap", "kernel debug", "vmware", "virtualbox", 
                "bluetooth", "wintun", "wireguard", "tap-", "tap windows", "tun", "vpn", "ndis",
                "loopback", "pseudo", "teredo", "isatap", "6to4", "ip-https", "ras async",
                "bridge", "multiplexor", "switch extension", "wi-fi direct", "direct virtual", 
                "hosted network", "microsoft wi-fi direct"
            };

            foreach (var term in blacklist)
            {
                if (desc.Contains(term) || name.Contains(term))
                    return false;
            }

            // Virtual switch adapters are accepted whatever their interface type, as long as the
            // address check passes.
            if (IsHyperVAdapter(nic))
            {
                try
                {
                    string mac = nic.GetPhysicalAddress()?.ToString();
                    // PhysicalAddress.ToString gives bare hex digits, so this rejects an empty,
                    // all-zero or shorter-than-six-byte address.
                    if (string.IsNullOrWhiteSpace(mac) || mac == "000000000000" || mac.Length < 12)
                        return false;
                }
                catch
                {
                    return false;
                }
                return true;
            }

            // Only these five interface types pass; PPP, tunnel and other types are dropped here.
            if (nic.NetworkInterfaceType != NetworkInterfaceType.Ethernet &&
                nic.NetworkInterfaceType != NetworkInterfaceType.Wireless80211 &&
                nic.NetworkInterfaceType != NetworkInterfaceType.GigabitEthernet &&
                nic.NetworkInterfaceType != NetworkInterfaceType.FastEthernetFx &&
                nic.NetworkInterfaceType != NetworkInterfaceType.FastEthernetT)
            {
                return false;
            }

            try
            {
                string mac = nic.GetPhysicalAddress()?.ToString();
                if (string.IsNullOrWhiteSpace(mac) || mac == "000000000000" || mac.Length < 12)
                    return false;
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same test under another name, so virtual switch adapters pass as well.
        /// </summary>
        public static bool IsPhysicalAdapter(NetworkInterface nic)
        {
            return IsPhysicalOrHyperVAdapter(nic);
        }

        /// <summary>
        /// Pairs a "Name (Description)" label with the first IPv4 address that isn't 169.254.x.x or
        /// loopback, for Up filtered adapters only. An adapter without one is left out, and an
        /// exception returns the pairs gathered so far.
        /// </summary>
        public static List<(string Name, string IPv4)> GetPhysicalIPv4Addresses()
        {
            var list = new List<(string, string)>();
            try
            {
                var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(IsPhysicalOrHyperVAdapter)
                    .Where(n => n.OperationalStatus == OperationalStatus.Up);

                foreach (var nic in interfaces)
                {
                    var ipv4 = nic.GetIPProperties().UnicastAddresses
                        .FirstOrDefault(u => u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                                             !u.Address.ToString().StartsWith("169.254.") &&
                                             !IPAddress.IsLoopback(u.Address));
                    if (ipv4 != null)
                    {
                        list.Add((nic.Name + " (" + nic.Description + ")", ipv4.Address.ToString()));
                    }
                }
            }
            catch { }
            return list;
        }

        private static bool HasRoutableIpv4(NetworkInterface nic)
        {
            try
            {
                var ipv4 = nic.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(u => u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                if (ipv4 == null) return false;
                string ip = ipv4.Address.ToString();
                return !ip.StartsWith("169.254.") && !IPAddress.IsLoopback(ipv4.Address) && !ipv4.Address.Equals(IPAddress.Any);
            }
            catch { return false; }
        }

        private void PollNetworkState()
        {
            // Any exception ends the poll silently, including one thrown by an AdaptersListUpdated
            // handler, which means no snapshot that poll.
            try
            {
                var adaptersList = GetAllAdapters();
                AdaptersListUpdated?.Invoke(adaptersList);

                var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(IsPhysicalOrHyperVAdapter)
                    .ToList();

                // No candidates: no snapshot, and the transition fields keep their old values, so
                // no sound plays.
                if (interfaces.Count == 0)
                    return;

                NetworkInterface? activeNic = null;
                // Either the user's pin or the previous auto pick; a vanished id leaves activeNic
                // null.
                if (!string.IsNullOrEmpty(_selectedAdapterId))
                {
                    activeNic = interfaces.FirstOrDefault(n => n.Id == _selectedAdapterId);
                }

                if (_autoDetectActive)
                {
                    var bestIpv4 = interfaces.FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && HasRoutableIpv4(n));
                    if (bestIpv4 != null)
                    {
                        if (activeNic == null || activeNic.OperationalStatus != OperationalStatus.Up || !HasRoutableIpv4(activeNic))
                        {
                            activeNic = bestIpv4;
                            _selectedAdapterId = activeNic.Id;
                        }
                    }
                    else
                    {
                        var fallbackUp = interfaces.FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up);
                        if (fallbackUp != null)
                        {
                            if (activeNic == null || activeNic.OperationalStatus != OperationalStatus.Up)
                            {
                                activeNic = fallbackUp;
                                _selectedAdapterId = activeNic.Id;
                            }
                        }
                    }
                }

                // Reached when nothing was pinned or matched, or when auto mode found nothing Up.
                // The chain tries routable Up, any Up, first Ethernet, then first listed, and
                // replaces a stale pin even with auto-detection off.
                if (activeNic == null)
                {
                    activeNic = interfaces.FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && HasRoutableIpv4(n))
                                ?? interfaces.FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up)
                                ?? interfaces.FirstOrDefault(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                                ?? interfaces.FirstOrDefault();
                    if (activeNic != null)
                        _selectedAdapterId = activeNic.Id;
                }

                if (activeNic == null) return;

                var snapshot = BuildSnapshot(activeNic);
                // Transitions run before SnapshotUpdated, so the sound tasks are queued before
                // subscribers see the snapshot.
                HandleStateTransitions(snapshot);
                SnapshotUpdated?.Invoke(snapshot);
            }
            catch { }
        }

        /// <summary>
        /// Each part that can throw is guarded separately, so a failure leaves that part at its
        /// default instead of losing the snapshot. It updates _linkUpTime, so it relies on running
        /// inside the poll lock.
        /// </summary>
        private NetworkInfoSnapshot BuildSnapshot(NetworkInterface nic)
        {
            bool isHyperV = IsHyperVAdapter(nic);
            var snapshot = new NetworkInfoSnapshot
            {
                AdapterId = nic.Id,
                AdapterName = nic.Name,
                AdapterDescription = nic.Description,
                InterfaceType = isHyperV ? "HyperV_vSwitch" : nic.NetworkInterfaceType.ToString(),
                IsPhysical = !isHyperV,
                IsHyperV = isHyperV,
                Timestamp = DateTime.Now
            };

            try
            {
                var macBytes = nic.GetPhysicalAddress().GetAddressBytes();
                if (macBytes != null && macBytes.Length > 0)
                {
                    // For example, bytes 00 1A 2B 3C 4D 5E become "00:1A:2B:3C:4D:5E".
                    snapshot.MacAddress = string.Join(":", macBytes.Select(b => b.ToString("X2")));
                }
                else
                {
                    snapshot.MacAddress = "N/A";
                }
            }
            catch { snapshot.MacAddress = "N/A"; }

            // Carrier is inferred from OperationalStatus alone: Up counts as carrier, and any
            // other status counts as no carrier.
            bool up = nic.OperationalStatus == OperationalStatus.Up;

            if (up)
            {
                snapshot.Carrier = CarrierState.CarrierUp;
                snapshot.CarrierDescription = isHyperV ? "HYPER-V VIRTUAL SWITCH (CONECTADO)" : "CARRIER DETECTADO (CONECTADO)";
                // A zero or negative reported speed is shown as 10 Gbps, which FormatSpeed renders
                // as "10 Gbps".
                snapshot.SpeedBps = nic.Speed > 0 ? nic.Speed : 10_000_000_000L;
                snapshot.SpeedFormatted = FormatSpeed(snapshot.SpeedBps);

                if (_linkUpTime == null)
                    _linkUpTime = DateTime.Now;
                snapshot.LinkConnectedSince = _linkUpTime;
                snapshot.LinkUptime = DateTime.Now - _linkUpTime.Value;
            }
            else
            {
                snapshot.Carrier = CarrierState.NoCarrier;
                snapshot.CarrierDescription = "NO CARRIER (DESCONECTADO)";
                snapshot.SpeedBps = 0;
                snapshot.SpeedFormatted = "Sem Sinal (Cabo Desconectado)";

                // Cleared so the next Up starts a fresh uptime.
                _linkUpTime = null;
                snapshot.LinkUptime = TimeSpan.Zero;
            }

            try
            {
                var props = nic.GetIPProperties();
                // Takes the first IPv4 address as listed, even a link-local or loopback one,
                // unlike HasRoutableIpv4.
                var ipv4 = props.UnicastAddresses
                    .FirstOrDefault(u => u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                
                if (ipv4 != null)
                {
                    snapshot.IpAddress = ipv4.Address;
                    snapshot.SubnetMask = ipv4.IPv4Mask;
                    if (ipv4.IPv4Mask != null)
                        snapshot.CidrPrefix = CalculateCidr(ipv4.IPv4Mask);
                }

                var gateway = props.GatewayAddresses
                    .FirstOrDefault(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                if (gateway != null)
                    snapshot.Gateway = gateway.Address;

                var dhcp = props.DhcpServerAddresses
                    .FirstOrDefault(d => d.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                if (dhcp != null)
                    snapshot.DhcpServer = dhcp;

                var dns = props.DnsAddresses
                    .Where(d => d.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .ToList();
                
                // With no IPv4 DNS server, every server, including IPv6 ones, is listed rather
                // than none.
                if (dns.Count == 0)
                {
                    dns = props.DnsAddresses.ToList();
                }
                snapshot.DnsServers = dns;
            }
            catch { }

            return snapshot;
        }

        /// <summary>
        /// Carrier going from NoCarrier to CarrierUp plays the up tone, and the reverse plays the
        /// down tone. The IP tone plays only when an address is gained, including on the first
        /// snapshot that has one, since _lastHadValidIp starts false. Switching from a down adapter
        /// to an up one also counts as carrier up.
        /// </summary>
        private void HandleStateTransitions(NetworkInfoSnapshot snapshot)
        {
            if (_lastCarrierState == CarrierState.NoCarrier && snapshot.Carrier == CarrierState.CarrierUp)
            {
                SoundService.PlayCarrierUp();
            }
            else if (_lastCarrierState == CarrierState.CarrierUp && snapshot.Carrier == CarrierState.NoCarrier)
            {
                SoundService.PlayCarrierDown();
            }
            _lastCarrierState = snapshot.Carrier;

            bool hasIp = snapshot.HasValidIp;
            if (!_lastHadValidIp && hasIp)
            {
                SoundService.PlayIpAcquired();
            }
            _lastHadValidIp = hasIp;
        }

        private static int CalculateCidr(IPAddress mask)
        {
            try
            {
                var bytes = mask.GetAddressBytes();
                int cidr = 0;
                foreach (var b in bytes)
                {
                    for (int i = 7; i >= 0; i--)
                    {
                        if ((b & (1 << i)) != 0)
                            cidr++;
                        else
                            return cidr;
                    }
                }
                return cidr;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Decimal units with truncating integer division: 1_000_000_000 gives "1 Gbps (1000
        /// Mbps)", 2_500_000_000 gives "2.5 Gbps (2500 Mbps)", and 54_500_000 gives "54 Mbps". The
        /// Gbps decimal separator follows the current culture.
        /// </summary>
        public static string FormatSpeed(long speedBps)
        {
            if (speedBps <= 0) return "0 bps";
            if (speedBps >= 10_000_000_000L)
            {
                double g = speedBps / 1_000_000_000.0;
                return $"{g:0.#} Gbps";
            }
            if (speedBps >= 1_000_000_000L)
            {
                double g = speedBps / 1_000_000_000.0;
                long m = speedBps / 1_000_000L;
                return $"{g:0.#} Gbps ({m} Mbps)";
            }
            if (speedBps >= 1_000_000L)
            {
                long m = speedBps / 1_000_000L;
                return $"{m} Mbps";
            }
            if (speedBps >= 1_000L)
            {
                long k = speedBps / 1_000L;
                return $"{k} Kbps";
            }
            return $"{speedBps} bps";
        }

        public void Dispose()
        {
            // NetworkChange's events are static: unsubscribing lets the monitor go, and its polls end.
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
            NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            // Disposing the timer ends further ticks; a poll already running still finishes.
            _pollingTimer.Dispose();
        }
    }
}
