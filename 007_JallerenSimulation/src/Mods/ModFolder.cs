/*
 * Turns a mod folder's mod.json into a list of card definitions and a list of problems, turning
 * read errors into problems rather than letting them escape. From handles a manifest that has no
 * JSON. Parse catches JSON, format, argument and invalid-operation errors and reports them as a
 * single problem. ParseOrThrow walks the "cards" array and hands each element to a fresh
 * CardReader, then drops any card whose number or name repeats an earlier one. CardReader checks a
 * card field by field: number, overrides, savesAs, name, picture, music and pages. On the first
 * bad field it records a problem prefixed with where it stands and returns null, so that card is
 * left out. Page texts and options are packed into ASCII message blocks whose index the page
 * keeps, and every page target must name a page of the same card.
 */
using System.Text;
using System.Text.Json;
using Jalleren.Cards;
using Jalleren.Content;

namespace Jalleren.Simulation.Mods;

/// <summary>
/// One mod: a folder with a mod.json that describes the cards it adds or overrides,
/// their pages, options, effects, pictures and music, and the messages they show.
/// </summary>
public sealed class ModFolder
{
    /// <summary>The description's file name.</summary>
    public const string ManifestName = "mod.json";

    /// <summary>Where a message window stands and how wide it is, unless a page says otherwise.</summary>
    public const int DefaultX = 10, DefaultY = 10, DefaultWidth = 232;

    /// <summary>The most money a card may give, take or ask for: 1000 florins, in pfennigs.</summary>
    public const int MaxPfennigs = 1000 * 240;

    /// <summary>The most hours a card may spend: a week.</summary>
    public const int MaxHours = 7 * 24;

    private ModFolder(string folder, CardSource source, string description,
        IReadOnlyList<DataCardDefinition> cards, IReadOnlyList<string> problems)
    {
        Folder = folder;
        Source = source;
        Description = description;
        Cards = cards;
        Problems = problems;
    }

    /// <summary>The folder it lies in.</summary>
    public string Folder { get; }

    /// <summary>The mod as a card source: its id, name and version.</summary>
    public CardSource Source { get; }

    /// <summary>What the mod is, as its description says.</summary>
    public string Description { get; }

    /// <summary>The cards the folder describes.</summary>
    public IReadOnlyList<DataCardDefinition> Cards { get; }

    /// <summary>What was left out and why, every entry naming the mod.</summary>
    public IReadOnlyList<string> Problems { get; }

    /// <summary>Reads the manifest found in a folder of Mods/.</summary>
    public static ModFolder From(ModManifest manifest)
    {
        // With no JSON the mod is empty: the id serves as both id and name, the version is empty,
        // and the only problem is the manifest's own, or "no mod.json" when it has none.
        if (manifest.Json == null)
            return new ModFolder(manifest.Folder,
                new CardSource(manifest.Id, manifest.Id, ""), "", [], [manifest.Problem ?? manifest.Id + ": no mod.json"]);

        return Parse(manifest.Folder, manifest.Id, manifest.Json);
    }

    /// <summary>Reads a mod.json; whatever does not make sense is left out and named.</summary>
    public static ModFolder Parse(string folder, string id, string json)
    {
        // Only the four listed exception kinds become a problem; any other kind still propagates.
        // For example, malformed JSON makes JsonDocument.Parse throw a JsonException, which yields
        // a mod with no cards and one "cannot be read" entry.
        try
        {
            return ParseOrThrow(folder, id, json);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException or ArgumentException)
        {
            return new ModFolder(folder, new CardSource(id, id, ""), "", [],
                [$"{id}: {ManifestName} cannot be read: {error.Message}"]);
        }
    }

    /// <summary>
    /// Skipping comments and accepting trailing commas lets hand-written files with notes or a
    /// stray comma still parse.
    /// </summary>
    private static readonly JsonDocumentOptions Options = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private static ModFolder ParseOrThrow(string folder, string id, string json)
    {
        var problems = new List<string>();
        // The using disposes the document when the method returns, so no JsonElement may outlive
        // it; the readers copy what they need into strings and records first.
        using var document = JsonDocument.Parse(json, Options);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            return new ModFolder(folder, new CardSource(id, id, ""), "", [], [id + ": mod.json must be an object"]);

        // A missing or non-string name falls back to the folder id; version and description fall
        // back to empty strings.
        var name = Text(root, "name") ?? id;
        var version = Text(root, "version") ?? "";
        var description = Text(root, "description") ?? "";
        var cards = new List<DataCardDefinition>();
        if (root.TryGetProperty("cards", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            // The index counts every element, failed ones too, so a card that fails before its
            // number is read is named by its 1-based position, as in "card #3".
            var index = 0;
            foreach (var element in list.EnumerateArray())
            {
                // A new reader per element, so each card starts with an empty problem list and its
                // own label.
                var reader = new CardReader(id, index++, folder);
                var card = reader.Read(element);
                if (card != null)
                {
                    // The first card wins. The number check comes before the name check, and names
                    // are compared ignoring case, so "Inn" and "INN" clash.
                    if (cards.Any(c => c.Number == card.Number))
                        problems.Add($"{id}: card {card.Number} is described twice");
                    else
                    {
                        // Two cards of a mod may not share a name; the second one is left out and named.
                        var clash = cards.FirstOrDefault(c => string.Equals(c.Name, card.Name, StringComparison.OrdinalIgnoreCase));
                        if (clash != null)
                            problems.Add($"{id}: card {card.Number} has the name \"{card.Name}\" of card {clash.Number}; every card of a mod needs its own name");
                        else
                            cards.Add(card);
                    }
                }
                // The reader's problems are appended whether the card was kept, dropped as a
                // duplicate or failed.
                problems.AddRange(reader.Problems);
            }
        }
        else problems.Add(id + ": mod.json has no \"cards\" list");

        return new ModFolder(folder, new CardSource(id, name, version), description, cards, problems);
    }

    /// <summary>A whole number that fits an int; text does not count.</summary>
    private static bool Int(JsonElement element, out int value)
    {
        // Checking the kind first matters because TryGetInt32 throws on a non-number element; it
        // also turns away "5" as text, 2.5, and values beyond int.
        value = 0;
        return element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out value);
    }

    /// <summary>A text field, or null when it is missing or no text.</summary>
    private static string? Text(JsonElement element, string key)
    {
        // A missing key and a non-string value both give null, so "name": 7 counts as absent and
        // falls back to the default.
        if (!element.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.String)
            return null;
        return value.GetString();
    }

    /// <summary>One card of a mod file, read field by field: what it does and what may follow.</summary>
    private sealed class CardReader(string mod, int index, string folder)
    {
        private readonly string _mod = mod;

        /// <summary>Where the mod stands on disk, for keeping sounds inside it.</summary>
        private readonly string _folder = folder;
        /// <summary>
        /// The label starts from the element's position and becomes "mod: card N" once the number
        /// is known, so every later problem names the card number.
        /// </summary>
        private string _where = $"{mod}: card #{index + 1}";
        public List<string> Problems { get; } = [];

        public DataCardDefinition? Read(JsonElement card)
        {
            if (card.ValueKind != JsonValueKind.Object)
                return Fail("must be an object");
            // Without a whole number the card is dropped under its position label, since nothing
            // else can name it yet.
            if (!card.TryGetProperty("number", out var numberValue) || !Int(numberValue, out var number))
                return Fail("needs a whole \"number\" (not text)");
            _where = $"{_mod}: card {number}";

            // overrides defaults to false when absent; any value other than true or false rejects
            // the card.
            var overrides = false;
            if (card.TryGetProperty("overrides", out var o))
            {
                if (o.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
                    return Fail("\"overrides\" must be true or false");
                overrides = o.ValueKind == JsonValueKind.True;
            }
            // savesAs stays null when absent; any int is accepted, with no range check.
            int? savesAs = null;
            if (card.TryGetProperty("savesAs", out var sa))
            {
                if (!Int(sa, out var saved))
                    return Fail("\"savesAs\" must be a whole card number (not text)");
                savesAs = saved;
            }
            // The default name is "$Mod" plus the number. Card 400 becomes "$Mod400" and passes,
            // but a number like 2147483647 gives 14 characters and fails the length rule.
            var name = Text(card, "name") ?? $"$Mod{number}";
            if (name.Length == 0 || name.Length > 12 || name.Any(ch => ch is < '!' or > '~'))
                return Fail($"\"name\" \"{name}\" must be 1 to 12 printable characters without spaces");
            // A mod card may not take the name of one of the game's cards.
            if (CardTable.All.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
                return Fail($"\"name\" \"{name}\" is the name of one of the game's cards; give the mod card its own");

            // A string picture is taken as given, and even an empty one is allowed. A whole number
            // goes through PictureNames.Of, while any other value gives null and is rejected. When
            // the key is absent, an overriding card numbered 0 to 365 borrows the picture of the
            // game's card with that number, using -1 when none is found; every other card gets an
            // empty string.
            var picture = card.TryGetProperty("picture", out var pc)
                ? pc.ValueKind == JsonValueKind.String ? pc.GetString() ?? ""
                : pc.ValueKind == JsonValueKind.Number && Int(pc, out var n) ? PictureNames.Of(n) : null
                : overrides && number is >= 0 and <= 365 ? PictureNames.Of(CardTable.Find(number)?.Picture ?? -1) : "";
            if (picture == null)
                return Fail("\"picture\" must be a picture number or a picture name");

            string? music = null;
            if (card.TryGetProperty("music", out var mu))
            {
                // Blank or non-string values are rejected before any path work.
                if (mu.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(mu.GetString()))
                    return Fail("\"music\" must name a sound file of the mod (.ogg, .wav or .mid)");
                // A sound of a mod must lie in the mod's folder.
                var inside = Path.GetFullPath(_folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                // Path.Combine returns the second path when it is rooted, and GetFullPath resolves
                // ".." segments; the prefix check catches both. Because the prefix ends in exactly
                // one separator, a sibling folder such as "abc2" is not taken for "abc".
                var file = Path.GetFullPath(Path.Combine(_folder, mu.GetString()!));
                if (!file.StartsWith(inside, StringComparison.OrdinalIgnoreCase))
                    return Fail($"\"music\" {mu.GetString()} is outside the mod's folder");
                // The extension is lowercased, so ".OGG" passes; ".midi" is accepted too. The
                // stored music is the full path.
                var extension = Path.GetExtension(file).ToLowerInvariant();
                if (extension is not (".ogg" or ".wav" or ".mid" or ".midi"))
                    return Fail("\"music\" must be a .ogg, .wav or .mid file");
                music = file;
            }

            if (!card.TryGetProperty("pages", out var pages) || pages.ValueKind != JsonValueKind.Array
                || pages.GetArrayLength() == 0)
                return Fail("needs a \"pages\" list with at least one page");

            // Blocks are shared by all pages of the card. Each page with text appends one block
            // and remembers its index.
            var blocks = new List<MessageBlock>();
            var defined = new List<DataPage>();
            var pageIndex = 0;
            foreach (var element in pages.EnumerateArray())
            {
                // A failing page fails the whole card, and ReadPage has already recorded why. Page
                // ids are compared with ordinal ==, so "Start" and "start" are two pages.
                var page = ReadPage(element, pageIndex++, overrides, blocks);
                if (page == null) return null;
                if (defined.Any(x => x.Id == page.Id)) return Fail($"two pages are called \"{page.Id}\"");
                defined.Add(page);
            }
            // Every page a target names must be a page of this card.
            foreach (var target in defined.SelectMany(Targets))
                if (target is CardTarget.Page to && defined.All(x => x.Id != to.Id))
                    return Fail($"a page leads to \"{to.Id}\", which is not a page of this card (nor original or previous)");

            // Targets other than page ids, meaning card numbers, original and previous, need no
            // check here. The message file is named after the card and holds the blocks in page
            // order.
            return new DataCardDefinition(number, name, overrides, savesAs, picture, defined, new MessageFile(name, blocks), music);
        }

        /// <summary>
        /// Yields each option's target, then the page's next and otherwise when they are set; it
        /// exists only for the page-reference check.
        /// </summary>
        private static IEnumerable<CardTarget> Targets(DataPage page)
        {
            foreach (var option in page.Options) yield return option.Next;
            if (page.Next != null) yield return page.Next;
            if (page.Otherwise != null) yield return page.Otherwise;
        }

        /// <summary>
        /// A page is read as one of three kinds, tried in order: ifPreviousCard, chance, then text
        /// and options. A page with both ifPreviousCard and chance is read as the first kind and
        /// then rejected for carrying chance.
        /// </summary>
        private DataPage? ReadPage(JsonElement page, int index, bool overrides, List<MessageBlock> blocks)
        {
            var where = $"page {index + 1}";
            if (page.ValueKind != JsonValueKind.Object) return Fail<DataPage>(where + " must be an object");
            // Without an id the page takes "page" plus its 1-based position, so a third page gets
            // "page3"; an explicit "page3" elsewhere would then clash.
            var id = Text(page, "id") ?? $"page{index + 1}";
            where = $"page \"{id}\"";

            // Effects are read first, so "do" is allowed on every kind of page.
            var effects = ReadEffects(page, where);
            if (effects == null) return null;

            // A page that only chooses where to go by the card played before it.
            if (page.TryGetProperty("ifPreviousCard", out var match))
            {
                var cards = new List<int>();
                // A single number or a list is accepted: 12 gives [12], and [3, 5] gives [3, 5].
                // An empty list gives no cards and is not rejected.
                var values = match.ValueKind == JsonValueKind.Array ? match.EnumerateArray().ToList() : [match];
                foreach (var element in values)
                {
                    if (!Int(element, out var card) || card < 0) return Fail<DataPage>(where + ": \"ifPreviousCard\" must be a card number or a list of them");
                    cards.Add(card);
                }
                // Only presence is tested, so even "text": null makes the page invalid.
                if (page.TryGetProperty("text", out _) || page.TryGetProperty("options", out _) || page.TryGetProperty("chance", out _))
                    return Fail<DataPage>(where + ": an ifPreviousCard page has no text, options or chance (it only chooses where to go)");
                var onMatch = ReadTarget(page, "next", where, overrides);
                var onOther = ReadTarget(page, "otherwise", where, overrides);
                // Both targets are read before the check, so a page missing both gets two
                // problems. A record of -1 marks a page with no message block.
                return onMatch == null || onOther == null ? null
                    : new DataPage(id, -1, null, [], effects, onMatch, onOther) { PreviousCards = cards };
            }

            // A page that only chooses where to go by chance.
            if (page.TryGetProperty("chance", out var pct))
            {
                // The percent goes where other pages pass null; 0 and 100 are both allowed.
                if (!Int(pct, out var percent) || percent is < 0 or > 100)
                    return Fail<DataPage>(where + ": \"chance\" must be a whole number from 0 to 100");
                if (page.TryGetProperty("text", out _) || page.TryGetProperty("options", out _))
                    return Fail<DataPage>(where + ": a chance page has no text or options (it only chooses where to go)");
                var onLucky = ReadTarget(page, "next", where, overrides);
                var onOther = ReadTarget(page, "otherwise", where, overrides);
                return onLucky == null || onOther == null ? null : new DataPage(id, -1, percent, [], effects, onLucky, onOther);
            }

            var text = Text(page, "text");
            var options = new List<DataOption>();
            if (page.TryGetProperty("options", out var options0))
            {
                // Between 1 and 20 options, and options without text are refused.
                if (options0.ValueKind != JsonValueKind.Array || options0.GetArrayLength() == 0 || options0.GetArrayLength() > 20)
                    return Fail<DataPage>(where + ": \"options\" must be a list of 1 to 20 options");
                if (text == null) return Fail<DataPage>(where + ": a page with options needs a \"text\"");
                var o = 0;
                foreach (var element in options0.EnumerateArray())
                {
                    // Options are labelled 1-based within the page, as in "page "start", option
                    // 2".
                    var option = ReadOption(element, $"{where}, option {++o}", overrides);
                    if (option == null) return null;
                    options.Add(option);
                }
                // A page whose every option asks for money could leave the party nothing to choose.
                if (options.All(x => x.RequiresPfennigs > 0))
                    return Fail<DataPage>(where + ": at least one option must have no \"if\" (else the party could be left with nothing to choose)");
            }

            // The text and its options become one message block: its place on the screen,
            // its width, and every option on a line of its own after a marker byte.
            var record = -1;
            // The layout is the body, then for each option a line feed, the marker byte and its
            // text. For example, "Pay?" with "Yes" and "No" becomes Pay?, 0x0A, 0x15, Yes, 0x0A,
            // 0x15, No.
            if (text != null)
            {
                var body = Bytes(text, where);
                if (body == null) return null;
                var lines = new List<byte>(body);
                foreach (var option in options)
                {
                    var bytes = Bytes(option.Text, where);
                    if (bytes == null) return null;
                    lines.Add(0x0A);
                    lines.Add(0x15);
                    lines.AddRange(bytes);
                }
                // The allowed ranges are x 0 to 300, y 0 to 190 and width 40 to 260. All three are
                // read before the null check, so each bad value records its own problem.
                var x = Whole(page, "x", DefaultX, 0, 300, where);
                var y = Whole(page, "y", DefaultY, 0, 190, where);
                var width = Whole(page, "width", DefaultWidth, 40, 260, where);
                if (x == null || y == null || width == null) return null;
                // The record is the block's index in the card's message file; the first page with
                // text gets 0.
                record = blocks.Count;
                blocks.Add(new MessageBlock(x.Value, y.Value, width.Value, lines.ToArray()));
            }

            // With options, the page's own "next" is never read, since each option carries its
            // target. Without options a next is required, even on a page with no text, which then
            // just moves on.
            var next = options.Count == 0 ? ReadTarget(page, "next", where, overrides) : null;
            if (options.Count == 0 && next == null) return null;
            return new DataPage(id, record, null, options, effects, next, null);
        }

        private DataOption? ReadOption(JsonElement option, string where, bool overrides)
        {
            // A non-object option yields a null text and so the same "needs a text" problem.
            var text = option.ValueKind == JsonValueKind.Object ? Text(option, "text") : null;
            if (text == null) return Fail<DataOption>(where + " needs a \"text\"");
            var pfennigs = 0;
            if (option.TryGetProperty("if", out var test))
            {
                // "if" must be a money object with a positive sum; { "groschen": 1 } needs 12
                // pfennigs. A zero or negative sum is rejected, and a malformed object records two
                // problems, Pfennigs' own and this one.
                if (Pfennigs(test, where + ", \"if\"") is not (> 0 and var needed))
                    return Fail<DataOption>(where + ": \"if\" names the money the party must have, e.g. { \"groschen\": 1 }");
                pfennigs = needed;
            }
            var effects = ReadEffects(option, where);
            // Effects and target are both read before the check, so both problems are recorded.
            var to = ReadTarget(option, "next", where, overrides);
            return effects == null || to == null ? null : new DataOption(text, pfennigs, effects, to);
        }

        private CardEffects? ReadEffects(JsonElement holder, string where)
        {
            // Without "do" the page or option has no effects; unknown keys reject it below.
            if (!holder.TryGetProperty("do", out var done)) return CardEffects.None;
            if (done.ValueKind != JsonValueKind.Object) return Fail<CardEffects>(where + ": \"do\" must be an object");
            foreach (var property in done.EnumerateObject())
                if (property.Name is not ("florins" or "groschen" or "pfennigs" or "hours"))
                    return Fail<CardEffects>($"{where}: \"do\" knows florins, groschen, pfennigs and hours, not \"{property.Name}\"");
            var pfennigs = Pfennigs(done, where + ", \"do\"");
            // Money may be negative, to take from the party, while hours run only from 0 to
            // MaxHours (168).
            var hours = Whole(done, "hours", 0, 0, MaxHours, where);
            return pfennigs == null || hours == null ? null : new CardEffects(pfennigs.Value, hours.Value);
        }

        /// <summary>A sum in pfennigs as florins, groschen and pfennigs; nothing given, nothing.</summary>
        private int? Pfennigs(JsonElement holder, string where)
        {
            if (holder.ValueKind != JsonValueKind.Object) return FailNumber(where + " must be an object");
            // Summing in long keeps a huge florin count from wrapping before the limit check. For
            // example, florins 1, groschen 2 and pfennigs 3 give 240 + 24 + 3 = 267. The limit
            // applies to both signs, and exactly 1000 florins passes.
            var total = 0L;
            foreach (var (unit, value) in new[] { ("florins", 240), ("groschen", 12), ("pfennigs", 1) })
                if (holder.TryGetProperty(unit, out var part))
                {
                    if (!Int(part, out var number)) return FailNumber($"{where}: \"{unit}\" must be a whole number");
                    total += (long)number * value;
                }
            return Math.Abs(total) > MaxPfennigs ? FailNumber($"{where}: at most 1000 florins") : (int)total;
        }

        private CardTarget? ReadTarget(JsonElement holder, string key, string where, bool overrides)
        {
            // A number from 0 to 32767 becomes a card target. A non-empty string becomes original
            // (only when overriding), previous, or else a page id that Read checks later, so a
            // page called "original" or "previous" cannot be reached as a page.
            if (!holder.TryGetProperty(key, out var target))
                return Fail<CardTarget>(where + " needs \"" + key + "\": a page id, a card number, \"original\" or \"previous\"");
            if (target.ValueKind == JsonValueKind.Number)
                return !Int(target, out var card) || card is < 0 or > short.MaxValue
                    ? Fail<CardTarget>($"{where}: \"{key}\" card numbers are 0 to {short.MaxValue}")
                    : new CardTarget.Card(card);
            return target.ValueKind != JsonValueKind.String || target.GetString() is not { Length: > 0 } text
                ? Fail<CardTarget>($"{where}: \"{key}\" must be a page id, a card number, \"original\" or \"previous\"")
                : text switch
                {
                    "original" => overrides ? new CardTarget.Original()
                        : Fail<CardTarget>($"{where}: \"original\" is only for a card that overrides one of the game's"),
                    "previous" => new CardTarget.Previous(),
                    _ => new CardTarget.Page(text)
                };
        }

        /// <summary>A whole number from low to high; left out, the fallback.</summary>
        private int? Whole(JsonElement holder, string key, int fallback, int low, int high, string where)
        {
            // When the key is absent the fallback is returned without the range check; a present
            // value must be a whole number within both bounds, inclusive.
            if (!holder.TryGetProperty(key, out var value)) return fallback;
            return !Int(value, out var number) || number < low || number > high
                ? FailNumber($"{where}: \"{key}\" must be a whole number from {low} to {high}")
                : number;
        }

        /// <summary>The text as bytes: printable ASCII and line breaks only.</summary>
        private byte[]? Bytes(string text, string where)
        {
            var span = text.AsSpan();
            // The search finds the first character outside space to tilde, and the loop skips each
            // line feed by searching on after it. For "Hi\nyou\t" the first hit is the line feed
            // at index 2, and the next is the tab at index 6, so the text is rejected with U+0009.
            // A carriage return is rejected too.
            var i = span.IndexOfAnyExceptInRange(' ', '~');
            while (i >= 0 && text[i] == '\n')
            {
                var next = span[(i + 1)..].IndexOfAnyExceptInRange(' ', '~');
                i = next < 0 ? -1 : i + 1 + next;
            }
            if (i >= 0)
                return Fail<byte[]>($"{where}: the text may hold printable ASCII and line breaks only, not U+{(int)text[i]:X4}");
            // Every character left is ASCII, so each becomes exactly one byte.
            return Encoding.ASCII.GetBytes(text);
        }

        /// <summary>Records a problem and answers null.</summary>
        private T? Fail<T>(string why) where T : class
        {
            // The card label comes first and the page or option label follows inside why, giving
            // for example "mod: card 400: page "start": ...".
            Problems.Add(_where + ": " + why);
            return null;
        }

        /// <summary>Records a problem with the card and answers null.</summary>
        private DataCardDefinition? Fail(string why) => Fail<DataCardDefinition>(why);

        /// <summary>Records a problem with a number and answers null.</summary>
        private int? FailNumber(string why)
        {
            // A separate method is needed because int? is not a class, so Fail<T> cannot return
            // it.
            Problems.Add(_where + ": " + why);
            return null;
        }
    }
}
