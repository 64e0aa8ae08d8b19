using Jalleren.Core.Battles;
using Jalleren.Core.Battles.Generation;
using Jalleren.Core.Battles.Tactics;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Items;
using Jalleren.Core.Randomness;
using Jalleren.Tests.Core;

namespace Jalleren.Tests.CoreBattles;

/// <summary>A tactical battle on a generated field, run tick by tick as the battle screen runs it.</summary>
public class TacticalBattleTests
{
    /// <summary>
    /// An animation archive where every code has the same eight-frame animation: one step of 4 by 2
    /// at most in each of the ten headings, a four-frame attack.
    /// </summary>
    sealed class OneAnimation : IAnimationLibrary
    {
        public AnimationInfo? Find(string code, string posture, string weapon) => new(code + posture + weapon,
            [5, 2, 1, 1, 0, 0, 1, 0, 0], [-1, 1, 4, 3, 1, -1, -4, -3, 3, -3], [-2, -2, 0, 2, 2, 2, 0, -2, -2, 2], 8,
            new HitRow([0, 1, 2, 3, 4, 5, 6, 7, 0, 0], 1, 2, 3, 4, 2));
        public (int CellWidth, int CellHeight, int FrameWidth, int FrameHeight)? Sizes(string family) => null;
    }

    /// <summary>A view that shows everything and records the sounds.</summary>
    sealed class QuietView : ITacticalView
    {
        public List<int> Sounds { get; } = [];
        public int CameraX => 0;
        public int CameraY => 0;
        public bool CombatantInView(int i) => true;
        public int ScreenTileOf(int cell) => cell;
        public void Sound(int n) => Sounds.Add(n);
        public void Message(int text, int ticks) { }
        public void FarMessage(int text, int ticks) { }
        public void Message(int text, int ticks, int member) { }
        public void MemberMessage(int member, string text, int color) { }
        public void RowChanged(int member) { }
        public void MapChanged() { }
        public FurnitureShape VaryFurniture(int tile, string set, int record) => default!;
        public void OpenLoot(int member, List<ItemStack> list, Money money) { }
    }

    static (TacticalBattle Tactics, Battle Battle) Open(int enemies, Action<BattlefieldLevel>? edit = null)
    {
        var context = BattlefieldTests.Context(new BattlefieldTests.OpenMaps());
        var field = BattlefieldBuilder.Build(context, 9, 3, [(5, 1, enemies)]);
        edit?.Invoke(field.Levels[0]);
        var battle = new Battle(context.Tables, new MscRandom(5));
        var hero = new Character { Weapon = new EquippedItem(1, 40) };
        Array.Fill(hero.Attributes, 40);
        Array.Fill(hero.AttributeMaximums, 40);
        Array.Fill(hero.Skills, 60);
        CombatantSetup.FromMember(battle[0], hero);
        var tactics = new TacticalBattle(battle, field, [], new OneAnimation(), new QuietView());
        tactics.Start();
        return (tactics, battle);
    }

    [Fact]
    public void ATurnMovesAttacksAndEndsTheBattle()
    {
        var (tactics, battle) = Open(1);
        int ticks = 0;
        // The enemy is placed after the delayed start, then walks up and fights.
        while (!battle[5].IsAble && !tactics.Iterate() && ticks++ < 5000) battle.Clock++;
        var placed = battle[5].Position;
        bool fought = false;
        while (!tactics.Iterate() && ticks++ < 20000)
        {
            battle.Clock++;
            fought |= battle.RealCombat && (battle[5].Action & CombatAction.Melee) != 0;
        }

        Assert.True(fought);
        Assert.NotEqual(placed, battle[5].Position);
        Assert.Equal(BattleResult.Won, battle.Result);
        Assert.True(battle[0].IsAble);
    }

    /// <summary>
    /// A trigger box around the party's start, with the handler word at record offset 6 and the
    /// result card at 12; the party is placed nowhere new (removal records of -1).
    /// </summary>
    [Theory]
    [InlineData(5, BattleResult.FellIntoPit)]
    [InlineData(7, BattleResult.TimedExit)]
    [InlineData(8, BattleResult.TimedExit)]
    public void SteppingIntoATriggerEndsTheBattleAsItsHandlerSays(int handler, BattleResult result)
    {
        var (tactics, battle) = Open(0, level =>
        {
            var start = level.PartyStart;
            level.SetByte(8580, 1);
            level.SetWord(8582, start.X - 32);
            level.SetWord(8584, start.Y - 16);
            level.SetByte(8586, 64);
            level.SetByte(8587, 32);
            level.SetWord(8588, handler);
            level.SetWord(8594, 123);
            for (int at = 13136; at < 13196; at += 2) level.SetWord(at, -1);
        });
        int ticks = 0;
        while (!tactics.Iterate() && ticks++ < 5000) battle.Clock++;

        Assert.Equal(result, battle.Result);
        Assert.Equal(123, battle.ResultCard);
    }

    /// <summary>
    /// A missile trap around the party's start whose second dart record (offset 12) is its first
    /// (offset 10): record 0 fires twice, then the battle goes on.
    /// </summary>
    [Fact]
    public void AMissileTrapNamingItsOwnRecordTwiceLetsTheBattleGoOn()
    {
        BattlefieldLevel? trapped = null;
        var (tactics, battle) = Open(0, level =>
        {
            trapped = level;
            var start = level.PartyStart;
            level.SetByte(8580, 1);
            level.SetWord(8582, start.X - 32);
            level.SetWord(8584, start.Y - 16);
            level.SetByte(8586, 64);
            level.SetByte(8587, 32);
            level.SetWord(8588, (int)TriggerHandler.MissileTrap);
            level.SetWord(8592, 0);
            level.SetWord(8594, 0);
            level.SetWord(12654, -1);
            level.SetByte(12660, 0);
        });
        var run = Task.Run(() =>
        {
            for (int ticks = 0; ticks < 300 && !tactics.Iterate(); ticks++) battle.Clock++;
        });

        Assert.True(run.Wait(TimeSpan.FromSeconds(30)));
        Assert.True(trapped!.GetWord(8582) < 0);
    }

    /// <summary>
    /// Past 50000 the clock is rebased to about 1000: a swing time that ran out long before stays
    /// run out rather than wrapping far ahead of the new clock.
    /// </summary>
    [Fact]
    public void ATimeRunOutBeforeTheClockIsRebasedStaysRunOut()
    {
        var (tactics, battle) = Open(1);
        battle.Clock = 50001;
        battle[0].EngageAt = 10000;

        tactics.Iterate();

        Assert.True(battle.Clock < 2000);
        Assert.True(battle[0].EngageAt <= battle.Clock);
    }

    /// <summary>
    /// Each use gives one growth attempt, and the masks clear its bit (a hit also the plain use's); with
    /// every roll at its lowest, each attempt raises the skill.
    /// </summary>
    [Theory]
    [InlineData(SkillUse.HandWeapon)]
    [InlineData(SkillUse.HandWeapon | SkillUse.HandWeaponHit)]
    [InlineData(SkillUse.Missile)]
    [InlineData(SkillUse.Missile | SkillUse.MissileHit)]
    [InlineData(SkillUse.Thrown)]
    [InlineData(SkillUse.ArtificeTried)]
    [InlineData(SkillUse.ArtificeTried | SkillUse.ArtificeSucceeded)]
    public void SkillsUsedInABattleAreAllCountedOnce(SkillUse used)
    {
        var battle = new Battle(new CombatTables(new byte[CombatTables.Length], new byte[16]), new FixedRandom(false));
        battle[0].Status = CharacterStatus.Able;
        battle[0].SkillsUsed = used;
        var grown = new List<int>();
        BattleEnd.ImproveSkills(battle, (member, skill, from, to) => grown.Add(member));
        Assert.Equal([0], grown);
        Assert.Equal((SkillUse)0, battle[0].SkillsUsed);
    }
}
