using Jalleren.Core.Events;
using Jalleren.Core.Time;

namespace Jalleren.Persistence;

/// <summary>
/// One 48-byte record of the save's event table: 24 little-endian words, each field narrowed to
/// 16 bits as the event table keeps it. The type comes first, then the hours it was created,
/// starts and ends (each as year, month, day and hour, as the save header holds its date), then
/// the owner, place, values, kind, flags, expiry handler, quest and the three data words.
/// </summary>
public static class EventRecords
{
    const int TypeAt = 0, CreatedAt = 2, StartAt = 10, EndAt = 18, OwnerAt = 26, LocationAt = 28,
        ValueAt = 30, ExtraAt = 32, KindAt = 34, FlagsAt = 36, ExpiryHandlerAt = 38, TagAt = 40,
        Data1At = 42, Data2At = 44, Data3At = 46;

    /// <summary>The record of an event.</summary>
    public static byte[] Write(TimedEvent scheduled)
    {
        var r = new byte[SaveFile.EventSize];
        RecordBytes.PutWord(r, TypeAt, scheduled.Type);
        PutDate(r, CreatedAt, scheduled.Created);
        PutDate(r, StartAt, scheduled.Start);
        PutDate(r, EndAt, scheduled.End);
        RecordBytes.PutWord(r, OwnerAt, scheduled.Owner);
        RecordBytes.PutWord(r, LocationAt, scheduled.Location);
        RecordBytes.PutWord(r, ValueAt, scheduled.Value);
        RecordBytes.PutWord(r, ExtraAt, scheduled.Extra);
        RecordBytes.PutWord(r, KindAt, scheduled.Kind);
        RecordBytes.PutWord(r, FlagsAt, (int)scheduled.Flags);
        RecordBytes.PutWord(r, ExpiryHandlerAt, (int)scheduled.ExpiryHandler);
        RecordBytes.PutWord(r, TagAt, scheduled.Tag);
        RecordBytes.PutWord(r, Data1At, scheduled.Data1);
        RecordBytes.PutWord(r, Data2At, scheduled.Data2);
        RecordBytes.PutWord(r, Data3At, scheduled.Data3);
        return r;
    }

    /// <summary>The event a record holds; every word reads signed, as it was narrowed.</summary>
    public static TimedEvent Read(ReadOnlySpan<byte> r) => new()
    {
        Type = RecordBytes.Word(r, TypeAt), Created = Date(r, CreatedAt), Start = Date(r, StartAt),
        End = Date(r, EndAt), Owner = RecordBytes.Word(r, OwnerAt), Location = RecordBytes.Word(r, LocationAt),
        Value = RecordBytes.Word(r, ValueAt), Extra = RecordBytes.Word(r, ExtraAt), Kind = RecordBytes.Word(r, KindAt),
        Flags = (EventFlags)RecordBytes.Word(r, FlagsAt),
        ExpiryHandler = (ExpiryHandler)RecordBytes.Word(r, ExpiryHandlerAt), Tag = RecordBytes.Word(r, TagAt),
        Data1 = RecordBytes.Word(r, Data1At), Data2 = RecordBytes.Word(r, Data2At), Data3 = RecordBytes.Word(r, Data3At),
    };

    static void PutDate(Span<byte> r, int at, GameDate date)
    {
        RecordBytes.PutWord(r, at, date.Year);
        RecordBytes.PutWord(r, at + 2, date.Month);
        RecordBytes.PutWord(r, at + 4, date.Day);
        RecordBytes.PutWord(r, at + 6, date.Hour);
    }

    static GameDate Date(ReadOnlySpan<byte> r, int at) => new((short)RecordBytes.Word(r, at + 6),
        (short)RecordBytes.Word(r, at + 4), (short)RecordBytes.Word(r, at + 2), (short)RecordBytes.Word(r, at));
}
