/*
 * Keeps the router's UPnP static port mapping table in line with a requested set of forwards, and
 * separately reports how the router maps two given ports. Apply stores the latest requested set
 * and chains an Update onto the previous pending task, so reconciliations run one at a time in
 * call order on the default scheduler. Update opens the NAT COM object, removes entries this
 * instance added that are no longer wanted, then adds wanted ones, with Change doing each lookup
 * and edit against the shared owned set. Inspect is static and only reads the table. COM objects
 * are handed to Release once no longer needed.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace WinMX.Desktop;

/// <summary>
/// Reconciles only mappings owned by this process with the UPnP IGD. Test discovery does not
/// mutate router state.
/// </summary>
internal sealed class UpnpPortMappings
{
    /// <summary>
    /// Per-instance description written on each added router entry; removal checks it, so entries
    /// made by other processes or other instances are left alone.
    /// </summary>
    readonly string owner = $"ElleTix {Guid.NewGuid():N}";
    /// <summary>
    /// Mappings this instance has added; only changed inside Update and Change, which run one at a
    /// time through pending.
    /// </summary>
    readonly HashSet<Mapping> owned = [];
    /// <summary>
    /// Compared element by element in order, so the same mappings in a different order count as a
    /// change.
    /// </summary>
    Mapping[] desired = [];
    Task pending = Task.CompletedTask;

    internal readonly record struct Mapping(IPAddress Address, ushort Port, string Protocol);

    internal Task Apply(Mapping[] mappings, Action<string> log)
    {
        // A repeat of the last request queues nothing; the caller gets the task that already
        // covers it.
        if (desired.SequenceEqual(mappings)) return pending;
        desired = mappings;
        // TaskContinuationOptions.None runs the continuation even if the previous step faulted, so
        // one failed reconciliation does not block later ones.
        pending = pending.ContinueWith(
            _ => Update(mappings, log),
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);
        return pending;
    }

    void Update(Mapping[] target, Action<string> log)
    {
        // With nothing owned and nothing wanted, no COM object is created.
        if (owned.Count == 0 && target.Length == 0) return;

        object? nat = null;
        object? collection = null;
        try
        {
            var natType = Type.GetTypeFromProgID("HNetCfg.NATUPnP");
            nat = natType is null ? null : Activator.CreateInstance(natType);
            collection = nat is null ? null : ((dynamic)nat).StaticPortMappingCollection;
            // A missing ProgID, a failed creation or a null table all end here.
            if (collection is null)
            {
                log("UPnP router port mapping is unavailable.");
                return;
            }

            // Removals run first; ToArray snapshots the difference because Change removes from
            // owned during the loop. Record equality covers address, port and protocol, so moving
            // TCP 5000 to a new address removes the old entry and adds the new one.
            foreach (var mapping in owned.Except(target).ToArray()) Change(collection, mapping, false, log);
            foreach (var mapping in target.Except(owned)) Change(collection, mapping, true, log);
        }
        catch (Exception ex) when (
            ex is System.Runtime.InteropServices.COMException or
            Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or
            UnauthorizedAccessException or
            // Mono has no COM: asking for the router's ProgID throws instead of returning null.
            NotImplementedException)
        {
            log("UPnP router discovery failed: " + ex.Message);
        }
        finally
        {
            // Released in reverse order of acquisition.
            Release(collection);
            Release(nat);
        }
    }

    void Change(dynamic collection, Mapping mapping, bool add, Action<string> log)
    {
        object? existing = null;
        try
        {
            // Matches on external port and exact protocol text only; internal client and port are
            // checked just before removal.
            foreach (var candidate in ((System.Collections.IEnumerable)collection))
            {
                try
                {
                    if ((int)((dynamic)candidate).ExternalPort == mapping.Port &&
                        (string)((dynamic)candidate).Protocol == mapping.Protocol)
                    {
                        existing = candidate;
                        break;
                    }
                }
                finally { if (existing != candidate) Release(candidate); }
            }

            if (add)
            {
                // An entry already on that port and protocol is kept whoever made it, and is not
                // recorded as owned, so a later removal never touches it.
                if (existing is not null)
                {
                    log($"UPnP left the existing {mapping.Protocol} {mapping.Port} mapping in place.");
                    return;
                }
                // Arguments are external port, protocol, internal port, internal client, enabled
                // and description.
                existing = collection.Add((int)mapping.Port, mapping.Protocol,
                    (int)mapping.Port, mapping.Address.ToString(), true, owner);
                owned.Add(mapping);
                log($"UPnP forwarded {mapping.Protocol} {mapping.Port}.");
            }
            else
            {
                // Another client or user may have reused the same external
                // port after this process discovered the mapping. Remove only
                // the row still bound to this lease target and description.
                if (existing is not null &&
                    (string)((dynamic)existing).Description == owner &&
                    (string)((dynamic)existing).InternalClient == mapping.Address.ToString() &&
                    (int)((dynamic)existing).InternalPort == mapping.Port)
                {
                    collection.Remove((int)mapping.Port, mapping.Protocol);
                }
                // Forgotten even when the router row was not removed, so it is not retried.
                owned.Remove(mapping);
            }
        }
        catch (Exception ex) when (
            ex is System.Runtime.InteropServices.COMException or
            Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or
            UnauthorizedAccessException)
        {
            // On failure, owned is left as it was for this mapping.
            log($"UPnP could not {(add ? "forward" : "remove")} {mapping.Protocol} {mapping.Port}: {ex.Message}");
        }
        finally { Release(existing); }
    }

    internal static (string TcpAvailability, string UdpAvailability) Inspect(int tcp, int udp)
    {
        object? nat = null;
        object? collection = null;
        try
        {
            var natType = Type.GetTypeFromProgID("HNetCfg.NATUPnP");
            nat = natType is null ? null : Activator.CreateInstance(natType);
            collection = nat is null ? null : ((dynamic)nat).StaticPortMappingCollection;
            if (collection is null)
                return (
                    "router did not expose a mapping table",
                    "router did not expose a mapping table");

            // Addresses of all local adapters, used to decide whether an entry's internal client
            // is this PC.
            var localAddresses = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                .Select(address => address.Address)
                .ToHashSet();

            var tcpAvailability = "no mapping in the router's UPnP table";
            var udpAvailability = "no mapping in the router's UPnP table";
            // A later matching entry overwrites the result of an earlier one for the same
            // protocol.
            foreach (var mapping in (System.Collections.IEnumerable)(dynamic)collection)
            {
                try
                {
                    dynamic entry = mapping;
                    var externalPort = (int)entry.ExternalPort;
                    var protocol = (string)entry.Protocol;
                    var isTcp = externalPort == tcp &&
                        protocol.Equals("TCP", StringComparison.OrdinalIgnoreCase);
                    var isUdp = externalPort == udp &&
                        protocol.Equals("UDP", StringComparison.OrdinalIgnoreCase);
                    if (!isTcp && !isUdp)
                        continue;

                    // Example: an enabled entry whose InternalClient is a local address but whose
                    // InternalPort differs gives "different port on this PC". If TryParse fails,
                    // target is null, Contains returns false, and the entry reads as another
                    // device.
                    var availability = (bool)entry.Enabled
                        ? (IPAddress.TryParse((string)entry.InternalClient, out var target) &&
                            localAddresses.Contains(target) &&
                            (int)entry.InternalPort == externalPort
                                ? "router maps this port to this PC"
                                : localAddresses.Contains(target)
                                    ? "router maps to a different port on this PC"
                                    : "router maps this port to another device")
                        : "mapping is disabled";
                    if (isTcp) tcpAvailability = availability;
                    if (isUdp) udpAvailability = availability;
                }
                finally { Release(mapping); }
            }
            return (tcpAvailability, udpAvailability);
        }
        catch (Exception ex) when (
            ex is System.Runtime.InteropServices.COMException or
            Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or
            UnauthorizedAccessException or
            NetworkInformationException or
            InvalidCastException or
            NotImplementedException)
        {
            // Any of these failures reports the same text as a missing table.
            return ("router did not expose a mapping table",
                "router did not expose a mapping table");
        }
        finally
        {
            Release(collection);
            Release(nat);
        }
    }

    static void Release(object? value)
    {
        // Objects that are not COM objects are left untouched.
        if (value is not null && System.Runtime.InteropServices.Marshal.IsComObject(value))
            System.Runtime.InteropServices.Marshal.ReleaseComObject(value);
    }
}
