/*
 * Checks whether the night-time inn card offers its store line: hidden when the current location's
 * cache handle is -1, enabled when it is 0. The test builds a one-member party at location 0, runs
 * the card against a screen that records its choices, and reads back the option states the card
 * passed to Choose.
 */
using Jalleren.Cards;
using Jalleren.Cards.Scripts;
using Jalleren.Core;
using Jalleren.Core.Characters;
using Jalleren.Core.Randomness;
using Jalleren.Core.World;

namespace Jalleren.Tests.Cards;

/// <summary>The inn's cache: its store line is offered only where the party keeps a cache.</summary>
public class InnCacheTests
{
    [Theory]
    [InlineData(-1, OptionState.Hidden)]
    [InlineData(0, OptionState.Enabled)]
    public void TheInnOffersItsCacheLineOnlyWhereThePartyKeepsACache(int cacheHandle, OptionState line)
    {
        var state = new GameState(new MscRandom()) { Data = new CardJobTests.World() };
        state.Party.Members.Add(new Character { Name = "Hans", ShortName = "Hans", Status = CharacterStatus.Able });
        // The cache handle is the only value the two cases change.
        state.Locations.Add(new Location { Index = 0, CacheHandle = cacheHandle });
        state.CurrentLocation = 0;
        var screen = new Screen();
        new InnAtNight().Run(new CardContext(state, null!, screen));
        // Index 5 is the store line's slot among the offered options.
        Assert.Equal(line, screen.Offered[5]);
    }

    /// <summary>A card screen that keeps the option states it is offered and leaves by line 9.</summary>
    private sealed class Screen : ICardScreen
    {
        public OptionState[] Offered { get; private set; } = [];
        public void Show(string cardName, string picture) { }
        public void ShowPicture(string picture) { }
        public void Text(int block, TextFrame frame = TextFrame.OnPicture) { }
        public int Choose(int block, IReadOnlyList<OptionState> options, Func<int, OptionHint>? hint = null)
        {
            // Each call replaces the last, so Offered holds only the most recent menu.
            Offered = [.. options];
            return 9;
        }
        public void Tell(string message, int member = -2) { }
        public void PassTime(int hours) { }
    }
}
