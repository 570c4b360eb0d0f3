using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection.Repositories;
using StackExchange.Redis;

namespace MapSystem.Host;

/// <summary>
/// Data Protection XML repository backed by a Redis LIST, wrapping the filesystem repository
/// that is still used as a best-effort local cache.
///
/// Why: every replica has its own container filesystem, so without a shared backing store
/// each replica would hold a different key ring. Storing the repository in Redis gives all
/// replicas the same keys.
///
/// Semantics. GetAllElements = the union of the filesystem cache and whatever the LIST
/// holds, deduplicated by key id, with the filesystem winning on a conflicting definition.
/// StoreElement writes through to both. The LIST is only ever appended to.
///
/// Why a LIST and not a hash + a "ready" signal: a signal lost to a transient reconnect or a
/// Redis restart would leave the other nodes waiting. A LIST has no ready signal to lose:
/// each node writes through its own keys and reads whatever is already there.
///
/// Consequence: the repository only ever GROWS (key rollover stores new keys, old ones are
/// never removed). Without Redis the repository falls back to the per-node filesystem keys.
///
/// On the first read per process, local keys missing from the LIST are appended once — a
/// one-time upgrade from the per-node keys the filesystem repository already holds.
/// </summary>
public sealed class RedisXmlRepository : IXmlRepository
{
    private readonly Func<IConnectionMultiplexer?> _redis;
    private readonly IXmlRepository _fallback;
    private readonly RedisKey _key;
    private bool _migrated;
    private readonly object _gate = new();

    public RedisXmlRepository(Func<IConnectionMultiplexer?> redis, IXmlRepository fallback, string key)
    {
        _redis = redis;
        _fallback = fallback;
        _key = key;
    }

    public IReadOnlyCollection<XElement> GetAllElements()
    {
        var local = _fallback.GetAllElements();

        var mux = Safe();
        if (mux is null)
            return local;

        MigrateOnce(mux, local);

        var result = new List<XElement>(local);
        var ids = new HashSet<string>(local.Select(KeyIdOf), StringComparer.OrdinalIgnoreCase);

        try
        {
            // A range of 0 to -1 reads the whole LIST; entries that are empty or not valid XML are
            // skipped rather than failing the read.
            foreach (var value in mux.GetDatabase().ListRange(_key, 0, -1))
            {
                if (value.IsNullOrEmpty) continue;
                XElement el;
                try { el = XElement.Parse((string)value!); }
                catch (XmlException) { continue; }
                // A key id already held locally or seen earlier in the LIST is dropped, so the
                // local definition wins and a duplicate append is harmless.
                if (ids.Add(KeyIdOf(el)))
                    result.Add(el);
            }
        }
        catch
        {
            // ignore - whatever was read locally still works
        }

        return result;
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        // The filesystem is written first, so the key survives even when the Redis push throws.
        _fallback.StoreElement(element, friendlyName);

        try
        {
            Safe()?.GetDatabase().ListRightPush(_key, element.ToString(SaveOptions.DisableFormatting));
        }
        catch
        {
            // ignore - the key is still stored in the filesystem repository
        }
    }

    private void MigrateOnce(IConnectionMultiplexer mux, IReadOnlyCollection<XElement> local)
    {
        // Only the first caller migrates; concurrent callers wait here.
        lock (_gate)
        {
            if (_migrated)
                return;
            // Set before the Redis work, so a failed migration is not retried until the process
            // restarts.
            _migrated = true;

            if (local.Count == 0) return;

            try
            {
                var db = mux.GetDatabase();
                var inRedis = new HashSet<string>(
                    db.ListRange(_key)
                      .Where(v => !v.IsNullOrEmpty)
                      .Select(v => { try { return KeyIdOf(XElement.Parse((string)v!)); } catch { return ""; } }),
                    StringComparer.OrdinalIgnoreCase);

                foreach (var el in local)
                {
                    // FILL ONLY, never UPDATE. An existing redis entry is kept even when its
                    // definition differs.
                    if (inRedis.Contains(KeyIdOf(el))) continue;

                    db.ListRightPush(_key, el.ToString(SaveOptions.DisableFormatting));
                }
            }
            catch
            {
                // ignore - try again next process start
            }
        }
    }

    /// <summary>
    /// Elements without an id attribute fall back to their whole serialized text, so two such
    /// elements count as the same key only when they match exactly.
    /// </summary>
    private static string KeyIdOf(XElement el) =>
        (string?)el.Attribute("id") ?? el.ToString(SaveOptions.DisableFormatting);

    /// <summary>
    /// Any failure to get a connection is treated as Redis being absent, and the caller falls back
    /// to filesystem keys only.
    /// </summary>
    private IConnectionMultiplexer? Safe()
    {
        try { return _redis(); }
        catch { return null; }
    }
}
