namespace ZALNELIO.SDK.Client.Device;

using ZALNELIO.Pake;
using System;
using System.Collections.Generic;

/// <summary>
/// A bounded LRU of resumption tickets, one per authenticated Hw.SecureVault device
/// (serial → latest <see cref="ResumeTicket"/>). Bounded (<see cref="DefaultCapacity"/>,
/// LRU eviction) so an unbounded stream of unique serials can't grow resident memory
/// without limit. Replaced, forgotten and evicted tickets have their key material
/// securely cleared. All reads and writes are guarded by one internal lock, so a single
/// instance is safe to share across concurrent callers within one process.
/// </summary>
public sealed class HwVaultResumeCache
{
    /// <summary>
    /// Default <see cref="HwVaultResumeCache"/> capacity when none is given.
    /// </summary>
    public const int DefaultCapacity = 16;

    private readonly int _capacity;
    private readonly object _gate = new();
    private readonly LinkedList<Entry> _byUse = new();
    /// <summary>
    /// Ordinal comparison keeps serials that differ only by case or culture as separate entries.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<Entry>> _bySerial = new(StringComparer.Ordinal);

    /// <summary>
    /// Creates an empty resume-ticket cache with room for <paramref name="capacity"/>
    /// distinct device serials before eviction.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="capacity"/> is not at least 1.</exception>
    public HwVaultResumeCache(int capacity = DefaultCapacity)
    {
        // A capacity of at least 1 guarantees that every Put leaves its own ticket cached.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _capacity = capacity;
    }

    /// <summary>Number of distinct device serials currently holding a cached ticket.</summary>
    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _bySerial.Count;
            }
        }
    }

    /// <summary>
    /// Whether a ticket is currently cached for <paramref name="serial"/>.
    /// </summary>
    public bool Contains(string serial)
    {
        ArgumentException.ThrowIfNullOrEmpty(serial);
        lock (_gate)
        {
            return _bySerial.ContainsKey(serial);
        }
    }

    /// <summary>
    /// Forgets the cached ticket for <paramref name="serial"/> (securely clearing its key
    /// material). No-op if none was cached. Returns
    /// <see langword="true"/> if one was removed.
    /// </summary>
    public bool Forget(string serial)
    {
        ArgumentException.ThrowIfNullOrEmpty(serial);
        lock (_gate)
        {
            if (!_bySerial.Remove(serial, out LinkedListNode<Entry>? node))
            {
                return false;
            }

            _byUse.Remove(node);
            node.Value.Ticket.Clear();
            return true;
        }
    }

    /// <summary>
    /// Forgets every cached ticket (securely clearing each one's key material).
    /// </summary>
    public void ForgetAll()
    {
        lock (_gate)
        {
            // Each ticket is cleared before the structures are emptied, because afterwards no
            // reference to it remains here.
            foreach (Entry entry in _byUse)
            {
                entry.Ticket.Clear();
            }

            _byUse.Clear();
            _bySerial.Clear();
        }
    }

    /// <summary>
    /// Returns a defensive deep copy of the cached ticket and its
    /// issuance timestamp for <paramref name="serial"/> and marks it
    /// most-recently-used, or <see langword="null"/> if none is cached. The caller
    /// owns the returned copy.
    /// </summary>
    internal (ResumeTicket Ticket, DateTimeOffset? AuthenticatedAt)? TryGet(string serial)
    {
        lock (_gate)
        {
            if (!_bySerial.TryGetValue(serial, out LinkedListNode<Entry>? node))
            {
                return null;
            }

            // Moving the node to the head marks it most recently used; the tail is always the
            // eviction candidate.
            _byUse.Remove(node);
            _byUse.AddFirst(node);
            ResumeTicket ticket = node.Value.Ticket;
            // Id and Key are cloned so that clearing the returned copy leaves the cached ticket
            // intact, and clearing the cached one later leaves the caller's copy intact.
            return (new ResumeTicket((byte[])ticket.Id.Clone(), (byte[])ticket.Key.Clone()), node.Value.AuthenticatedAt);
        }
    }

    /// <summary>
    /// Caches <paramref name="ticket"/> as the most-recently-used entry for
    /// <paramref name="serial"/>, securely clearing any old ticket for the same serial and,
    /// if a new serial would exceed capacity, evicting
    /// the least-recently-used entry (securely clearing its key material).
    /// </summary>
    internal void Put(string serial, ResumeTicket ticket, DateTimeOffset? authenticatedAt)
    {
        ArgumentException.ThrowIfNullOrEmpty(serial);
        // The cache takes ownership of the passed ticket: it is cleared later, when it is
        // replaced, forgotten or evicted.
        ArgumentNullException.ThrowIfNull(ticket);

        lock (_gate)
        {
            if (_bySerial.TryGetValue(serial, out LinkedListNode<Entry>? existing))
            {
                // Re-putting the very instance already cached must not clear it, or the entry
                // would keep a wiped ticket.
                if (!ReferenceEquals(existing.Value.Ticket, ticket))
                {
                    existing.Value.Ticket.Clear();
                }

                // Entry is mutable so the existing node can be reused in place instead of being
                // reallocated.
                existing.Value.Ticket = ticket;
                existing.Value.AuthenticatedAt = authenticatedAt;
                _byUse.Remove(existing);
                _byUse.AddFirst(existing);
                return;
            }

            // Only a new serial can raise the count, so replacing an existing serial never evicts.
            // With capacity 16 and 16 serials cached, the 17th distinct serial evicts the tail
            // first.
            if (_bySerial.Count >= _capacity)
            {
                LinkedListNode<Entry>? lru = _byUse.Last;
                // The tail is non-null whenever the count is at least 1, because capacity is at
                // least 1.
                if (lru is not null)
                {
                    // The evicted ticket is removed from both structures before its key is
                    // cleared, so no lookup can return a wiped ticket.
                    _byUse.RemoveLast();
                    _bySerial.Remove(lru.Value.Serial);
                    lru.Value.Ticket.Clear();
                }
            }

            // The dictionary stores the list node itself, so Forget and the move to the head never
            // scan the list.
            _bySerial[serial] = _byUse.AddFirst(new Entry(serial, ticket, authenticatedAt));
        }
    }

    private sealed class Entry
    {
        public Entry(string serial, ResumeTicket ticket, DateTimeOffset? authenticatedAt)
        {
            Serial = serial;
            Ticket = ticket;
            AuthenticatedAt = authenticatedAt;
        }

        public string Serial { get; }
        public ResumeTicket Ticket { get; set; }
        public DateTimeOffset? AuthenticatedAt { get; set; }
    }
}
