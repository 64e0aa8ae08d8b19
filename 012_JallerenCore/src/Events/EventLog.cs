using System.Runtime.InteropServices;
using Jalleren.Core.Time;

namespace Jalleren.Core.Events;

/// <summary>How an event update changes the event's value.</summary>
public enum EventUpdate
{
    /// <summary>Replace it.</summary>
    Set,
    /// <summary>
    /// Adds to the value. Update narrows the sum to 16 bits, so 32767 + 1 becomes -32768.
    /// </summary>
    Add,
    /// <summary>
    /// Bitwise AND with the current value, which clears bits.
    /// </summary>
    And,
    /// <summary>
    /// Bitwise OR with the current value, which sets bits.
    /// </summary>
    Or
}

/// <summary>
/// The event table — 300 slots. Everything that happens over time goes through it.
/// <para>
/// The table does not grow and does not shrink, which is why a full table refuses the
/// next event rather than growing one.
/// </para>
/// </summary>
public sealed class EventLog(GameState state)
{
    // DeTableMax
    public const int Capacity = 300;

    /// <summary>Hours asked of <see cref="Create"/> for an event that never ends.</summary>
    public const int Forever = 9999;

    /// <summary>Hours in a year.</summary>
    public const int OneYear = 8760;

    /// <summary>The end given to an event that lasts forever.</summary>
    public static readonly GameDate ForeverEnd = new(23, 31, 12, 1499);

    private readonly GameState _state = state;
    /// <summary>
    /// A null slot is free. FreeSlot takes the lowest free index, so a new event fills the earliest
    /// hole.
    /// </summary>
    private readonly TimedEvent?[] _slots = new TimedEvent?[Capacity];

    /// <summary>
    /// Filled at shutdown and read back by <see cref="Reload"/>.
    /// </summary>
    private TimedEvent?[]? _workFile;

    /// <summary>The number of the event the last call concerned. <c>DELast</c>.</summary>
    public int Last { get; set; }

    /// <summary>
    /// While set, queries find nothing, except those about quests and facts.
    /// </summary>
    public bool QueriesSuppressed { get; set; }

    /// <summary>An event by number; <c>null</c> out of range or unfilled.</summary>
    public TimedEvent? this[int index] => index is >= 0 and < Capacity
        ? _slots[index] : null;

    /// <summary>
    /// Every event in its slot, in order — <c>EVTnextevent</c>.
    /// </summary>
    public IEnumerable<(int No, TimedEvent Event)> All()
    {
        // Slots are visited in index order and empty ones are skipped.
        for (var i = 0; i < Capacity; i++)
        {
            if (_slots[i] is { } e)
            {
                yield return (i, e);
            }
        }
    }

    /// <summary>
    /// Put an event into a slot — <c>EVTputevent</c>.
    /// </summary>
    public void Put(int slot, TimedEvent e) => _slots[slot] = e;

    /// <summary>
    /// Empty the table — <c>EVTclearevents</c>.
    /// </summary>
    public void Clear() => Array.Clear(_slots);

    /// <summary>
    /// The shutdown write: the whole table to the work file, then the table emptied.
    /// </summary>
    public void Shutdown()
    {
        // Only filled slots are copied, packed from index 0. After Reload an event can sit in a
        // different slot from the one it had before.
        _workFile = [.. All().Select(x => EventLog.Record(x.Event))];
        // This runs after the copy because Record reads the live events.
        Array.Clear(_slots);
    }

    /// <summary>
    /// A fresh copy of an event, each field narrowed to the 16 bits the record holds.
    /// </summary>
    private static TimedEvent Record(TimedEvent e) => new()
    {
        Type = (short)e.Type, Created = e.Created, Start = e.Start, End = e.End,
        Owner = (short)e.Owner, Location = (short)e.Location, Value = (short)e.Value,
        Extra = (short)e.Extra, Kind = (short)e.Kind, Flags = (EventFlags)(short)e.Flags,
        ExpiryHandler = (ExpiryHandler)(short)e.ExpiryHandler, Tag = (short)e.Tag,
        Data1 = (short)e.Data1, Data2 = (short)e.Data2, Data3 = (short)e.Data3,
    };

    /// <summary>
    /// Read the work file back — <c>EVTinitialize</c>.
    /// </summary>
    public void Reload()
    {
        // If nothing was ever written, the table stays as it is.
        if (_workFile is null)
        {
            return;
        }
        // Slots past the work file's length keep whatever they hold. Shutdown empties them first.
        for (var i = 0; i < _workFile.Length; i++)
        {
            // Each event is copied again, so the table and the work file never share an object and
            // a second Reload gets fresh copies.
            _slots[i] = Record(_workFile[i]!);
        }
    }

    /// <summary>
    /// Empty the table once a save has taken the records — <c>EVTreleasefile</c>.
    /// </summary>
    public void ReleaseAfterSave() => Array.Clear(_slots);

    // ------------------------------------------------------------------
    // creation and editing
    // ------------------------------------------------------------------

    /// <summary>
    /// <c>EVTmake</c>. Returns the slot, and records it in <see cref="Last"/>; -1 when
    /// the table is full, which is reported on the message line. An event of
    /// <see cref="Forever"/> hours ends at <see cref="ForeverEnd"/>.
    /// </summary>
    public int Create(
        int owner, int location, int extra, int kind, int type, int value,
        int handler, int hours, int flags = 0, int tag = 0)
    {
        // FreeSlot has already shown the failure message. Last keeps its old value.
        var slot = FreeSlot();
        if (slot == -1)
        {
            return -1;
        }

        // Fill sets Created, Start and End all to the current hour, so the length counts from now.
        // For example, 24 hours ends one day from now.
        var e = Fill(slot, owner, location, extra, kind, type, value, handler, flags, tag);
        // The fixed ForeverEnd is used here instead of now plus 9999 hours.
        if (hours == Forever)
        {
            e.End = ForeverEnd;
        }
        else
        {
            e.Extend(hours);
        }

        return Last = slot;
    }

    /// <summary>
    /// <c>EVTmakehereevent</c> of type 0.
    /// </summary>
    public int CreateHere(int kind, int hours) => CreateHere(kind, 0, hours);

    /// <summary>
    /// <c>EVTmakehereevent</c>: an event that concerns the current town rather than any
    /// particular person being in it.
    /// </summary>
    public int CreateHere(int kind, int type, int hours)
    {
        var here = _state.CurrentLocation;
        // An event here always has owner Any, value 100, no extra, no handler, no flags and tag 0.
        return Create(Owners.Any, here, 0, kind, type, 100, 0, hours, 0, 0);
    }

    /// <summary>
    /// <c>EVTextendhereevent</c>: the one already here if there is one, otherwise the
    /// new one.
    /// </summary>
    public void ExtendHere(int kind, int hours)
    {
        var here = _state.CurrentLocation;
        var slot = Scan(kind, e =>
            e.Type == 0
            && e.Location == here
            && e.Owner == Owners.Any
            && e.Tag == 0);

        // Scan returns Capacity when it ran off the end without a match, so both -1 and Capacity
        // mean none was found.
        if (slot >= 0 && slot < Capacity)
        {
            _slots[slot]!.Extend(hours);
        }
        else
        {
            slot = CreateHere(kind, hours);
        }

        Last = slot;
    }

    /// <summary>
    /// <c>EVTrenewevent</c>: push out the expiry of the first event matching, or make
    /// one of it.
    /// </summary>
    public int Renew(
        int owner, int location, int extra, int kind, int type, int value,
        int handler, int hours, int flags = 0, int tag = 0)
    {
        // Only location takes -1 as a wildcard. Owner and tag must match exactly.
        var slot = Scan(kind, e =>
            e.Type == type
            && (e.Location == location || location == -1)
            && e.Owner == owner
            && e.Tag == tag);

        if (slot < 0 || slot >= Capacity)
        {
            // The new event is filled with every argument given. A match found above keeps its own
            // value, handler, flags and extra.
            slot = FreeSlot();
            if (slot == -1)
            {
                return -1;
            }
            Fill(slot, owner, location, extra, kind, type, value, handler, flags, tag);
        }

        // A new event ends at now plus hours. A found one is pushed out from its old End: one
        // ending at hour 10 with hours 5 now ends at hour 15.
        _slots[slot]!.Extend(hours);

        return Last = slot;
    }

    /// <summary>
    /// <c>EVTupdateevents</c>: change the value of the first event matching, making one
    /// that runs 999 hours when there is none.
    /// </summary>
    public int Update(
        int owner, int location, int kind, int type, int value, int tag, EventUpdate op)
    {
        // Each criterion of -1 is a wildcard. Kind is never a wildcard.
        var slot = Scan(kind, e =>
            (type == -1 || e.Type == type)
            && (location == -1 || e.Location == location)
            && (owner == -1 || e.Owner == owner)
            && (tag == -1 || e.Tag == tag));

        if (slot < 0 || slot >= Capacity)
        {
            slot = FreeSlot();
            if (slot == -1)
            {
                return -1;
            }

            // When FixNewEventAddDoubles is set and op is Add, the new event starts at 0, so the
            // Add below leaves it at value. Otherwise it starts at value and Add doubles it: value
            // 5 gives 10.
            var initial = _state.Behaviour.FixNewEventAddDoubles && op == EventUpdate.Add
                ? 0 : value;

            // The new event runs 999 hours from now, with extra, handler and flags at 0, and takes
            // the criteria as given.
            Fill(slot, owner, location, 0, kind, type, initial, 0, 0, tag).Extend(999);
        }

        var e = _slots[slot]!;
        // The result is narrowed to 16 bits, the width the saved record holds.
        e.Value = (short)(op switch
        {
            EventUpdate.Set => value,
            EventUpdate.Add => e.Value + value,
            EventUpdate.And => e.Value & value,
            EventUpdate.Or => e.Value | value,
            _ => e.Value
        });

        return Last = slot;
    }

    /// <summary>
    /// <c>EVTfreeevent</c>: out of the table outright.
    /// </summary>
    public void Free(int slot)
    {
        // An index out of range is ignored. Freeing an empty slot does nothing.
        if (slot is >= 0 and < Capacity)
        {
            _slots[slot] = null;
        }
    }

    /// <summary>
    /// <c>EVThasstarted</c>.
    /// </summary>
    public bool HasStarted(int slot)
    {
        var e = this[slot];
        // An event has started when Start is at or before the current hour. An empty or
        // out-of-range slot is never started.
        return e is not null && !IsAfter(e.Start, _state.Date);
    }

    /// <summary>
    /// <c>EVThasended</c>.
    /// </summary>
    public bool HasEnded(int slot)
    {
        var e = this[slot];
        // An event counts as ended from the very hour End names.
        return e is not null && !IsAfter(e.End, _state.Date);
    }

    /// <summary>
    /// The next event of a kind at or after a slot, recorded in <see cref="Last"/>;
    /// -1 when there is none — <c>EVTnextof</c>. Asking for facts finds quests too.
    /// </summary>
    public int Next(int kind, int from)
    {
        // A negative start is clamped to 0. A start at or past Capacity finds nothing.
        for (var i = Math.Max(from, 0); i < Capacity; i++)
        {
            // Kind 28 also matches kind 8. Every fact query, and ClearFacts through Remove,
            // therefore also sees quests with the same tag and location.
            if (_slots[i] is { } e && (e.Kind == kind || (kind == 28 && e.Kind == 8)))
            {
                // Every successful search overwrites Last, including the searches made by counts
                // and queries.
                return Last = i;
            }
        }
        return -1;
    }

    /// <summary>
    /// <c>EVTexists</c>: an event of a kind anywhere in the table; never while queries
    /// are suppressed.
    /// </summary>
    public bool Exists(int kind) => !QueriesSuppressed && Next(kind, 0) != -1;

    /// <summary>
    /// <c>EVTstarted</c>.
    /// </summary>
    public bool Started(int kind)
    {
        var slot = Next(kind, 0);
        // Only the first event of the kind is checked. A later one that has started does not
        // count.
        return slot != -1 && HasStarted(slot);
    }

    /// <summary>
    /// How many of a kind. <c>"ints"</c>.
    /// </summary>
    public int Count(int kind) => Slots(kind).Count();

    /// <summary>
    /// <c>"intl"</c>.
    /// </summary>
    public int CountAt(int kind, int location) =>
        Slots(kind).Count(i => HasStarted(i) && _slots[i]!.Location == location);

    /// <summary>
    /// <c>"intq"</c>.
    /// </summary>
    public int CountQuests(int tag) => Slots(8).Count(i =>
        _slots[i]!.Tag == tag || tag == -1);

    /// <summary>
    /// Is there an event of a kind at a location — <c>"ate"</c>.
    /// </summary>
    public bool At(int kind, int location) => Any(kind, e => e.Location == location);

    /// <summary>
    /// Is there an event of a kind of a type — <c>"atg"</c>.
    /// </summary>
    public bool HasType(int kind, int type) => Any(kind, e => e.Type == type);

    /// <summary>
    /// Is there an event of a kind, of a type, at a location — <c>"atga"</c>.
    /// </summary>
    public bool TypeAt(int kind, int type, int location) =>
        Any(kind, e => e.Type == type && e.Location == location);

    /// <summary>
    /// <c>EVTaquests</c>.
    /// </summary>
    public bool OwnedBy(int kind, int owner) => Any(kind, e => e.Owner == owner);

    /// <summary>
    /// The value of the first event of a kind, whether or not it has started; 0 when
    /// there is none — <c>EVTaval</c>.
    /// </summary>
    public int Value(int kind)
    {
        // This ignores QueriesSuppressed as well as Start.
        var slot = Next(kind, 0);
        return slot != -1 ? _slots[slot]!.Value : 0;
    }

    /// <summary>
    /// <c>EVTalval</c>.
    /// </summary>
    public int ValueAt(int kind, int location) => ValueOf(kind, e => e.Location == location);

    /// <summary>
    /// <c>EVTagdval</c>.
    /// </summary>
    public int ValueOfType(int kind, int type) => ValueOf(kind, e => e.Type == type);
    /// <summary>
    /// <c>EVTatgval</c>.
    /// </summary>
    public int ValueOfTypeAt(int kind, int type, int location) =>
        ValueOf(kind, e => e.Type == type && e.Location == location);

    /// <summary>
    /// The event matching, -1 when there is none — <c>EVTfinddata1event</c>.
    /// <paramref name="type"/>, <paramref name="location"/>, <paramref name="owner"/>,
    /// <paramref name="tag"/> and <paramref name="data1"/> of -1 are wildcards.
    /// </summary>
    public int Find(int kind, int type, int location, int owner = -1, int tag = -1, int data1 = -1)
    {
        var slot = Scan(kind, e =>
            (type == -1 || e.Type == type)
            && (location == -1 || e.Location == location)
            && (owner == -1 || e.Owner == owner)
            && (data1 == -1 || e.Data1 == data1)
            && (tag == -1 || e.Tag == tag));

        // Capacity is Scan's off-the-end result and is mapped to -1 here.
        return slot is >= 0 and < Capacity ? slot : -1;
    }

    /// <summary>
    /// The location of the event matching, -1 when there is none — <c>EVTfinddata1event</c>.
    /// <paramref name="type"/>, <paramref name="owner"/>,
    /// <paramref name="tag"/> and <paramref name="data1"/> of -1 are wildcards.
    /// </summary>
    public int FindLocation(int kind, int type, int owner, int tag, int data1 = -1)
    {
        var slot = Scan(kind, e =>
            (type == -1 || e.Type == type)
            && (owner == -1 || e.Owner == owner)
            && (data1 == -1 || e.Data1 == data1)
            && (tag == -1 || e.Tag == tag));

        return slot is >= 0 and < Capacity ? _slots[slot]!.Location : -1;
    }

    /// <summary>
    /// Drop every event of a kind matching; the number dropped.
    /// <paramref name="type"/>, <paramref name="location"/>, <paramref name="owner"/>
    /// and <paramref name="tag"/> of -1 are wildcards.
    /// </summary>
    public int Remove(int kind, int type, int location = -1, int owner = -1, int tag = -1)
    {
        var removed = 0;

        // Freeing the current slot is harmless because the search resumes at slot + 1. Events that
        // have not started are removed too, and suppression is ignored.
        for (var slot = Next(kind, 0); slot != -1; slot = Next(kind, slot + 1))
        {
            var e = _slots[slot]!;
            if ((type == -1 || e.Type == type)
                && (location == -1 || e.Location == location)
                && (owner == -1 || e.Owner == owner)
                && (tag == -1 || e.Tag == tag))
            {
                Free(slot);
                removed++;
            }
        }

        return removed;
    }

    // ------------------------------------------------------------------
    // quests, facts and boosts
    // ------------------------------------------------------------------

    /// <summary>
    /// Is there a quest of a task — <c>EVTrestqalign</c>.
    /// </summary>
    public bool QuestExists(int tag) => Any(8, e => e.Tag == tag, ignoreSuppression: true);

    /// <summary>
    /// Has a quest been taken of a task, here — <c>EVTrestqalocap</c>.
    /// </summary>
    public bool QuestAt(int tag, int location) =>
        Any(8, e => e.Tag == tag && e.Location == location, ignoreSuppression: true);

    /// <summary>
    /// Has a particular person taken a quest, here — <c>EVTrestqaalocap</c>.
    /// </summary>
    public bool QuestAt(int tag, int owner, int location) =>
        Any(8, e => e.Tag == tag && e.Location == location && e.Owner == owner,
            ignoreSuppression: true);

    /// <summary>
    /// Has a quest been given to someone, with an outcome — <c>EVTrestwqual</c>.
    /// </summary>
    public bool QuestWithValue(int tag, int owner, int value) =>
        Any(8, e => e.Tag == tag && e.Value == value && e.Owner == owner,
            ignoreSuppression: true);

    /// <summary>
    /// The value of a quest, or 0 — <c>EVTrestqeval</c>.
    /// </summary>
    public int QuestValue(int tag) =>
        ValueOf(8, e => e.Tag == tag, ignoreSuppression: true);

    /// <summary>
    /// Is a quest over with, in the record — <c>EVTrestarqalign</c>.
    /// </summary>
    public bool ResolvedQuestExists(int tag) =>
        Any(36, e => e.Tag == tag, ignoreSuppression: true);

    /// <summary>
    /// Is a particular quest over with, at a location — <c>EVTrearqalocap</c>.
    /// </summary>
    public bool ResolvedQuestAt(int tag, int location) =>
        Any(36, e => e.Tag == tag && e.Location == location, ignoreSuppression: true);

    /// <summary>
    /// Is a particular quest, given to a particular person, over with, at a location —
    /// <c>EVTrearqaalocap</c>.
    /// </summary>
    public bool ResolvedQuestAt(int tag, int owner, int location) =>
        Any(36, e => e.Tag == tag && e.Location == location && e.Owner == owner,
            ignoreSuppression: true);

    /// <summary>
    /// Is the fact true anywhere — <c>EVTfact</c>.
    /// </summary>
    public bool FactAnywhere(int tag, int type) =>
        Any(28, e => e.Tag == tag && e.Type == type, ignoreSuppression: true);

    /// <summary>
    /// Is the fact true in a town — <c>EVTlfact</c>.
    /// </summary>
    public bool Fact(int tag, int type, int location) =>
        Any(28, e => e.Tag == tag && e.Type == type && e.Location == location,
            ignoreSuppression: true);

    /// <summary>
    /// The fact's value anywhere — <c>EVTrecordvalue</c>.
    /// </summary>
    public int FactValueAnywhere(int tag, int type)
    {
	    return ValueOf(28, e => e.Tag == tag && e.Type == type, ignoreSuppression: true);
    }

    /// <summary>
    /// The fact's value in a town — <c>EVTrecordlocationvalue</c>.
    /// </summary>
    public int FactValue(int tag, int type, int location)
    {
	    return ValueOf(28, e => e.Tag == tag && e.Type == type && e.Location == location, ignoreSuppression: true);
    }

    /// <summary>
    /// The number dropped — <c>EVTdeletefacts</c>.
    /// </summary>
    public int ClearFacts(int tag, int location = -1) =>
        Remove(28, -1, location, -1, tag);

    /// <summary>
    /// How far a member's attribute has been boosted — <c>EVTcheckforboosts</c>.
    /// Boosts do not stack; the strongest is what counts.
    /// </summary>
    public int AttributeBoost(int member, int attribute)
    {
        // The best boost starts at 0, so zero and negative boosts never count. Start and
        // suppression are not checked.
        var best = 0;

        foreach (var i in Slots(72))
        {
            var e = _slots[i]!;
            if (e.Type == attribute && e.Owner == member && e.Value > best)
            {
                best = e.Value;
            }
        }

        return best;
    }

    /// <summary>
    /// The skill equivalent — <c>EVTgetskillboost</c>.
    /// </summary>
    public int SkillBoostTotal(int member, int skill) =>
        Slots(73)
            .Select(i => _slots[i]!)
            .Where(e => e.Type == skill && e.Owner == member)
            .Sum(e => e.Value);

    private int FreeSlot()
    {
        // The first null, in index order.
        var slot = Array.IndexOf(_slots, null);
        if (slot == -1)
        {
            // The message appears on every refused event.
            _state.Messages.Show("EVENT Failure", 100);
        }
        return slot;
    }

    private TimedEvent Fill(
        int slot, int owner, int location, int extra, int kind, int type, int value,
        int handler, int flags, int tag)
    {
        // The date is read once so that Created, Start and End are equal.
        var now = _state.Date;
        var e = new TimedEvent
        {
            Owner = owner,
            Location = location,
            Extra = extra,
            Kind = kind,
            Type = type,
            Value = value,
            ExpiryHandler = (ExpiryHandler)handler,
            Flags = (EventFlags)flags,
            Tag = tag,
            Created = now,
            Start = now,
            End = now,
        };
        // Whatever was in the slot is replaced. Every caller passes a slot taken from FreeSlot.
        _slots[slot] = e;
        return e;
    }

    /// <summary>
    /// The slots holding a kind, in order — <c>EVTnextof</c> over the whole table.
    /// </summary>
    private IEnumerable<int> Slots(int kind)
    {
        // The slots are produced lazily. Each step goes through Next, so enumerating moves Last
        // along with it.
        var slot = Next(kind, 0);
        while (slot != -1)
        {
            yield return slot;
            slot = Next(kind, slot + 1);
        }
    }

    /// <summary>
    /// The first slot of a kind whose event matches; -1 when the kind runs out, and one
    /// past the last slot when the scan reached the end of the table.
    /// </summary>
    private int Scan(int kind, Func<TimedEvent, bool> match)
    {
        for (var from = 0; ;)
        {
            var slot = Next(kind, from);
            if (slot == -1)
            {
                return -1;
            }

            if (match(_slots[slot]!))
            {
                return slot;
            }

            from = slot + 1;
            // This is reached only when the last non-matching event sits in slot 299.
            if (from >= Capacity)
            {
                return Capacity;
            }
        }
    }

    /// <summary>
    /// Only events that have already started can match.
    /// </summary>
    private bool Any(int kind, Func<TimedEvent, bool> match, bool ignoreSuppression = false) =>
        (ignoreSuppression || !QueriesSuppressed)
        && Slots(kind).Any(i => HasStarted(i) && match(_slots[i]!));

    /// <summary>
    /// Value of the first running event of a kind; 0 when there is none or while
    /// queries are suppressed.
    /// </summary>
    private int ValueOf(int kind, Func<TimedEvent, bool> match, bool ignoreSuppression = false)
    {
        // Quest and fact queries pass ignoreSuppression, so they still answer while queries are
        // suppressed.
        if (!ignoreSuppression && QueriesSuppressed)
        {
            return 0;
        }

        foreach (var i in Slots(kind))
        {
            if (HasStarted(i) && match(_slots[i]!))
            {
                return _slots[i]!.Value;
            }
        }

        return 0;
    }

    private static bool IsAfter(GameDate date, GameDate now)
    {
        // Fields are compared from year down to hour. Equal dates are not after each other, so
        // "started" and "ended" include the same hour.
        if (date.Year != now.Year)
        {
            return date.Year > now.Year;
        }
        if (date.Month != now.Month)
        {
            return date.Month > now.Month;
        }
        if (date.Day != now.Day)
        {
            return date.Day > now.Day;
        }
        return date.Hour > now.Hour;
    }
}
