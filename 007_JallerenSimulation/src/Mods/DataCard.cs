namespace Jalleren.Simulation.Mods;

using Jalleren.Cards;
using Jalleren.Content;
using Jalleren.Core.Economy;

// Executes one assembled card against a live CardContext, on the C# card API. Pages link
// freely by id, in either direction.
public sealed class DataCard : Card
{
    public const int MaxSteps = 1000;

    private readonly int number;
    private readonly string name;
    private readonly string picture;
    private readonly IReadOnlyList<DataPage> pages;
    private readonly MessageFile texts;
    private readonly Card? original;

    public DataCard(int number, string name, string picture, IReadOnlyList<DataPage> pages,
        MessageFile texts, Card? original)
    {
        this.number = number;
        this.name = name;
        this.picture = picture;
        this.pages = pages;
        this.texts = texts;
        this.original = original;
    }

    public override int Number => this.number;
    public string MessageName => this.name;
    public MessageFile Texts => this.texts;
    public IReadOnlyList<DataPage> Pages => this.pages;

    // The card this one is installed over, when used as an override. Exposed so a program can
    // also be run directly.
    public Card? OriginalCard => this.original;

    public override int Run(CardContext c)
    {
        bool showed = false;
        // The first page is the entry, so an empty list throws.
        DataPage page = this.pages[0];
        // The page whose text is on screen, where a Previous target leads back to.
        DataPage? shown = null;
        // Bounds page-to-page cycles that never reach a card or an end.
        for (int steps = 0; steps < MaxSteps; steps++)
        {
            CardTarget next;
            // Branching pages show nothing and apply no effects.
            if (page.PreviousCards is { } ifPrev)
            {
                next = ifPrev.Contains(c.State.PreviousCard) ? page.Next : page.Otherwise;
            }
            else if (page.Chance is { } chance)
            {
                next = c.Random(100) < chance ? page.Next : page.Otherwise;
            }
            else
            {
                // The card's own picture appears once, with its first visible text.
                if (!showed && page.Block >= 0)
                {
                    c.Screen.Show(this.name, this.picture);
                    showed = true;
                }

                if (page.Block >= 0)
                {
                    shown = page;
                }

                if (page.Options.Count > 0)
                {
                    List<OptionState> states = page.Options
                        .Select(o => o.RequiresPfennigs > 0 && c.State.Party.Purse.TotalPfennigs < o.RequiresPfennigs
                            ? OptionState.Hidden
                            : OptionState.Enabled)
                        .ToList();
                    int chosen = c.Screen.Choose(page.Block, states, null);
                    // Clamping maps an out-of-range choice to the first or last option.
                    DataOption option = page.Options[Math.Clamp(chosen, 0, page.Options.Count - 1)];
                    // Page effects run only after a choice is made, and before the option's own
                    // effects.
                    Apply(c, page.Effects);
                    Apply(c, option.Effects);
                    next = option.Next;
                }
                else
                {
                    if (page.Block >= 0)
                    {
                        c.Screen.Text(page.Block, TextFrame.BlankPage);
                    }

                    Apply(c, page.Effects);
                    next = page.Next;
                }
            }

            switch (next)
            {
                case CardTarget.Page p:
                    // First throws when no page carries the linked id.
                    page = this.pages.First(x => x.Id == p.Id);
                    continue;
                case CardTarget.Card c2:
                    return c2.Number;
                case CardTarget.Original:
                    // The replaced card runs in the same context, and its result becomes this
                    // card's result.
                    return this.original?.Run(c) ?? c.State.PreviousCard;
                case CardTarget.Previous when shown != null:
                    page = shown;
                    continue;
                default:
                    // Previous before any text was shown: fall back to the machine's last card.
                    return c.State.PreviousCard;
            }
        }

        // Runaway cycle; a working card never gets near this.
        c.Screen.Tell(this.name + " goes round in circles: back to the card before.", -2);
        return c.State.PreviousCard;
    }

    // Applies a block's money effect, then its time effect.
    private static void Apply(CardContext c, CardEffects effects)
    {
        if (effects.Pfennigs > 0)
        {
            c.State.Party.Purse = c.State.Party.Purse.Add(Amount(effects.Pfennigs));
        }
        else if (effects.Pfennigs < 0)
        {
            Money taken = Amount(-effects.Pfennigs);
            // A cost larger than the purse empties it instead of going negative.
            c.State.Party.Purse =
                c.State.Party.Purse >= taken ? c.State.Party.Purse.Subtract(taken) : Money.Zero;
        }

        // Zero or negative hours pass no time.
        if (effects.Hours > 0)
        {
            c.PassHours(effects.Hours);
        }
    }

    /// <summary>
    /// Splits a pfennig count at 240 and 12 per unit, e.g. 500 becomes From(2, 1, 8), since 2*240 +
    /// 1*12 + 8 = 500.
    /// </summary>
    private static Money Amount(int pfennigs) => Money.From(pfennigs / 240, pfennigs % 240 / 12, pfennigs % 12);
}
