/*
 * Covers what the game reaches through Harmony patches during Money Rush. This includes the mode
 * picked for the next level, held objects sparing teammates, and original extraction points that
 * cannot be pressed mid-match. Each test changes state with scripted Game commands and reads back
 * health lines, extraction states and the screen.
 */
using UnityEngine;
using Xunit;

namespace JalvoLia.Tests;

/// <summary>The Money Rush parts that the game reaches through Harmony patches.</summary>
public class PatchTests
{
    /// <summary>
    /// Reads the state of the original extraction point with the given number. MoneyRushTests also
    /// uses it through a static import.
    /// </summary>
    internal static ExtractionPoint.State State(int number) => Game.Find("ExtractionPoint " + number).GetComponent<ExtractionPoint>().currentState;

    [Fact]
    public void ModeChosenForTheNextLevelStartsWithItsRound()
    {
        using var game = new Game();
        game.Menu("slider 2 5", "click Elegir Money Rush antes de empezar", "wait 0.1");
        // The level command then starts the chosen mode as a local test round.
        Assert.Contains("Modo para el proximo nivel: MONEY RUSH (2 extracciones)", game.Screen);
        game.Run("level", "wait 0.5");
        Assert.NotNull(Game.Find("MoneyRush_TestBot_3"));
        Assert.Null(Game.Find("MoneyRush_TestBot_4"));
        Assert.Contains("PRUEBA LOCAL", game.Screen);
        game.Run("click Detener Money Rush", "click Elegir Money Rush antes de empezar", "level 1", "wait 0.5");
        // A map with a single original point refuses the mode and resets the choice to Normal.
        Assert.Contains("Money Rush no se inició: el mapa cargado tiene 1 extracciones originales; necesita al menos 2.", game.Screen);
        Assert.Contains("Modo para el proximo nivel: Normal", game.Screen);
        game.Run("click Elegir Money Rush antes de empezar", "click Elegir modo normal", "level", "wait 0.5");
        Assert.Null(Game.Find("MoneyRush_Red_Extraction"));
        game.Run("slider 2 3");
    }

    [Fact]
    public void HeldObjectsSpareTeammatesDuringAMatchUnlessFriendlyFireIsOn()
    {
        using (var game = new Game())
        {
            // Before a match, player 1's held object hurts player 3 (100 to 90).
            Assert.Contains("Player 3 health: 90", game.Run("room 4 host", "hurt 1 3"));
            game.Menu("click Iniciar Money Rush (solo anfitrión)");
            // Player 3 is red like player 1, so during the match its health stays at 90.
            Assert.Contains("Player 3 health: 90", game.Run("hurt 1 3"));
            // Player 2 is on blue, so the same hit still takes 10.
            Assert.Contains("Player 2 health: 90", game.Run("hurt 1 2"));
            Assert.Contains("Player 3 health: 80", game.Run("hurt enemy 3"));
        }
        using (var game = new Game("FriendlyFire = true"))
        {
            game.Menu("room 4 host", "click Iniciar Money Rush (solo anfitrión)");
            // With FriendlyFire on, a teammate is hurt even during a match.
            Assert.Contains("Player 3 health: 90", game.Run("hurt 1 3"));
        }
    }

    [Fact]
    public void PlayersCannotPressOriginalExtractionPointsDuringAMatch()
    {
        using var game = new Game();
        // Outside a match, pressing point 3 activates it.
        Assert.Contains("Extraction point 3: Active", game.Run("level 3", "press 3"));
        game.Run("level 3");
        game.Menu("click Probar Money Rush en solitario");
        Assert.Equal((ExtractionPoint.State.Active, ExtractionPoint.State.Active), (State(1), State(2)));
        // During a match the press leaves the point Idle.
        Assert.Contains("Extraction point 3: Idle", game.Run("press 3"));
        game.Run("click Detener Money Rush");
        Assert.Equal(ExtractionPoint.State.Idle, State(1));
        // Stopping returns the points to Idle and lets presses work again.
        Assert.Contains("Extraction point 3: Active", game.Run("press 3"));
    }
}
