using Jalleren.Core;
using Jalleren.Core.Battles.Tactics;
using Jalleren.Persistence;
using Jalleren.Presentation.Graphics;
namespace Jalleren.Presentation;
/// <summary>
/// Leads the player through saving: the one-string prompt ("Save Game Comment:"), writing
/// the slot files, and the hourglass wait that bridges the write.
/// </summary>
public sealed class SaveGameDialog
{
    private readonly GameUi _ui;
    private readonly SaveFolder _folder;
    public SaveGameDialog(GameUi ui, SaveFolder folder) { _ui = ui; _folder = folder; }
    /// <summary>The longest comment the prompt accepts.</summary>
    public const int CommentLength = 23;
    /// <returns>The comment saved under, or null if the player left the dialog blank.</returns>
    public string? Run(GameState state, TacticalBattle? battle = null)
    {
        // "Jalleren" is only the prefilled text. Ask returns an empty string on Escape or when
        // the player erases it.
        string name = new TextInputBox(_ui).Ask("Save Game Comment:", CommentLength, "Jalleren");
        if (name.Length == 0) return null; // a blank comment saves nothing
        if (battle != null)
        {
            battle.EndPartyModifiersForSave();
            // ??= keeps an existing battle file, or else stores a new one on the state before
            // writing into it.
            battle.WriteBattleFile(state.BattleFile ??= new(), true,
                state.Battlefield.ClearedLevels, state.LastCastleFlags);
        }
        MessageBox hourglass = new(_ui);
        // The restore region is closed in the finally below, so the hourglass comes down even when
        // Save throws.
        SavedRegion hourglassBelow = hourglass.Open("Saving Game", battle != null ? (byte)9 : (byte)1);
        try
        {
            return _folder.Save(state, name, _ui.Options.Music, _ui.Options.SoundEffects,
                battle?.Battle);
        }
        finally { hourglass.Close(hourglassBelow); }
    }
}
