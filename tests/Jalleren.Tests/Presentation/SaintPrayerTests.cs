using Jalleren.Core.Characters;
using Jalleren.Core.Rules;
using Jalleren.Platform;
using Jalleren.Presentation;
using Jalleren.Tests.Content;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Tests.Presentation;

public class SaintPrayerTests
{
    [Fact]
    public void ACardsPrayerStakesTheFavorOfferedUnderThePrayerMusicAndGivesTheMusicBack()
    {
        using var files = new ContentFiles().Screens().World().Goods();
        // M offers one favor more than the saint's least, P prays.
        var host = new TestHost().Press(Keys.ForCharacter('m'), Keys.ForCharacter('p'));
        var (_, state, cards, ui, panel) = ShopTests.Town(files, host);
        SaintPrayerScreen.Attach(cards, ui, panel);
        var member = state.Party.Slot(0);
        (member[Attribute.DivineFavor], member[Skill.Virtue]) = (40, 60);
        int stake = new SaintPrayer(state, 0, 0, PrayerMode.CardPlay).Favor + 1;

        cards.InvokeSaint(0, 0);

        Assert.Equal(0, host.StepsLeft);
        Assert.True(member[Attribute.DivineFavor] <= 40 - stake);
        // The driver is asked its piece (request 5; the test host cannot tell, -1), the prayer music
        // plays, and the piece asked for is played again.
        Assert.Equal([5, 13, -1], host.Music);
    }
}
