namespace Jalleren.Presentation.Commands;

using Jalleren.Platform;

/// <summary>
/// One user gesture on a card: what was pressed, leaving it to the card to answer with
/// what became of it. A closed set of records.
/// </summary>
public abstract partial record CardIntent
{
	/// <summary>The gesture an action expresses, or <c>null</c> when it means nothing to a card.</summary>
	public static CardIntent? Of(PlayerAction action, int windowX, bool numberKeys)
	{
		if (action.IsLeftClick)
			return action.X >= windowX ? new PressAt(action.X, action.Y) : new PressOnPortraits(action.Y);

		if (action.Key is Keys.Enter or Keys.Space) { return new Confirm(); }
		// Down moves the highlight by +1 and up by -1.
		if (action.Key is Keys.Up or Keys.Down) { return new MoveHighlight(action.Key == Keys.Down ? 1 : -1); }

		// Choices can be picked with the keys 1-9 when the card allows it.
		var choice = (action.Key & 0xFF) - '1';
		if (numberKeys && action.Key >= '1' && choice is >= 0 and < 9) { return new ChooseByNumber(choice); }

		return null;
	}
}

/// <summary>A press on the portraits panel at <paramref name="Y"/>.</summary>
public sealed record PressOnPortraits(int Y) : CardIntent;
