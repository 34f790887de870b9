/*
 * Checks the rules a match rests on: when start and solo test are refused, how teams are filled,
 * base offsets, when deposits count, how the clock decides the winner, and which network events
 * are obeyed. Refusal gathers both the log and the screen so that a message can be found wherever
 * it appears.
 */
using UnityEngine;
using Xunit;

namespace JalvoLia.Tests;

/// <summary>The rules that the Money Rush jobs rest on.</summary>
public class RulesTests
{
    const string Start = "click Iniciar Money Rush (solo anfitrión)";

    /// <summary>
    /// Runs the setup commands, clicks start in the menu, and returns the output followed by the
    /// screen text.
    /// </summary>
    static string Refusal(Game game, params string[] setup)
    {
        game.Run(setup);
        return game.Menu(Start) + game.Screen;
    }

    [Fact]
    public void StartMatchRefusesWhatItCannotPlay()
    {
        using var game = new Game();
        Assert.Contains("Money Rush necesita al menos 2 jugadores.", Refusal(game));
        Assert.Contains("Money Rush: solo el anfitrión puede iniciar en una sala multijugador.", Refusal(game, "room 4 client"));
        // Seven players exceed the two teams of three that the default PlayersPerTeam allows.
        Assert.Contains("Hay 7 jugadores; aumenta PlayersPerTeam en el archivo .cfg (actual: 3).", Refusal(game, "room 7 host"));
        Assert.Contains("Inicia Money Rush antes de activar la extracción original.", Refusal(game, "room 4 host", "press 1"));
        Assert.Contains("Este mapa necesita dos puntos de extracción originales.", Refusal(game, "level 1"));
        // A refused start sends nothing over the network.
        Assert.DoesNotContain("net →", Refusal(game, "level 1"));
    }

    [Fact]
    public void SoloTestRefusesARoomNoAvatarAnActiveExtractionAndTooFewOrTooCloseExtractions()
    {
        using var game = new Game();
        string Solo(params string[] setup) => game.Run(setup) + game.Menu("click Probar Money Rush en solitario") + game.Screen;
        Assert.Contains("Sal de la sala para iniciar la prueba en solitario.", Solo("room 2 host"));
        Assert.Contains("Inicia la prueba antes de activar la extracción original.", Solo("leave", "press 1"));
        Assert.Contains("Este mapa necesita dos puntos de extracción originales para la prueba.", Solo("level 1"));
        game.Run("level");
        // Moves point 2 to three units from the red base at (0, 0, 20), which is too close.
        Game.Find("ExtractionPoint 2").transform.position = new Vector3(3, 0, 20);
        Assert.Contains("Las dos extracciones están demasiado cerca para separar los equipos.", Solo());
        // With the local avatar destroyed, the solo test finds no player to start from.
        Object.DestroyImmediate(PlayerAvatar.instance.gameObject);
        Assert.Contains("Entra en una partida y espera a que cargue el mapa.", Solo());
        Assert.Null(Game.Find("MoneyRush_Red_Extraction"));
    }

    [Fact]
    public void StartMatchPlacesChoicesFirstThenFillsTheSmallerSide()
    {
        using var game = new Game();
        // Player 2 asked for red, so it is placed first. Players 3 and then 1 and 4 fill whichever
        // side is smaller: red [2, 3], blue [1, 4].
        Assert.Contains("Start to All: [[2, 3], [1, 4],", Refusal(game, "room 4 host", "recv TeamRequest 2 1"));
        game.Run("click Detener Money Rush", "recv TeamRequest 3 1", "recv TeamRequest 4 1");
        // Requests persist, so players 2, 3 and 4 all choose red and four players cannot be split
        // evenly.
        Assert.Contains("No se pudieron equilibrar los equipos con la configuración actual.", Refusal(game));
        // A fifth player also choosing red makes four on red, above the cap of three.
        Assert.Contains("Un equipo supera la capacidad; cambia de bando o sube PlayersPerTeam.", Refusal(game, "room 5 host", "recv TeamRequest 5 1"));
    }

    [Fact]
    public void BaseOffsetsMoveTheBasesAndAMalformedOneFallsBack()
    {
        // An offset of 30 on x moves the red base onto the blue one.
        using (var game = new Game("RedExtractionOffset = 30,0,0"))
            Assert.Contains("Las dos extracciones están demasiado cerca para los dos equipos.", Refusal(game, "room 2 host"));
        // An offset of -4 on z moves red to z = 16. Blue's value has only two parts, so blue keeps
        // its default of (30, 0, 20).
        using (var game = new Game("RedExtractionOffset = 0,0,-4", "BlueExtractionOffset = 1,2"))
            Assert.Contains("Start to All: [[1], [2], 0, 0, 16, 30, 0, 20,", Refusal(game, "room 2 host"));
    }

    [Fact]
    public void DepositsWaitForStillReleasedLootAndRespectTheCapAndTheGoal()
    {
        using var game = new Game("MaxDepositedObjectsPerTeam = 1", "WinningMoneyGoal = 3000");
        game.Menu("room 2 host", Start, "put 1 red");
        var loot = Game.Find("Valuable 1").GetComponent<PhysGrabObject>();
        // Loot that is held, or moving after release, is not counted.
        loot.Grab(PlayerAvatar.instance);
        game.Run("wait 1");
        loot.Release();
        loot.rb.linearVelocity = Vector3.up;
        game.Run("wait 1");
        Assert.Contains("ROJO: $0 ", game.Screen);
        loot.rb.linearVelocity = Vector3.zero;
        // After 0.3 seconds at rest it still has not scored; by 0.6 seconds it has.
        game.Run("wait 0.3");
        Assert.Contains("ROJO: $0 ", game.Screen);
        Assert.Contains("net → JalvoLia.MoneyRush.Score to All: [101, 1, 1000, 1, 1]", game.Run("wait 0.3"));
        Assert.Contains("ROJO: $1,000 ", game.Screen);
        // With the cap at one object per team, a second red item adds nothing.
        game.Run("put 2 red", "wait 1");
        Assert.Contains("ROJO: $1,000 ", game.Screen);
        game.Run("put 3 blue 2", "wait 1");
        // Blue's delivery from player 2 reaches the $3,000 goal and ends the match at once.
        Assert.Contains("Money Rush: gana el Equipo Azul.", game.Screen);
    }

    [Fact]
    public void ClockEndsInADrawOrForTheRicherTeam()
    {
        using var game = new Game("DurationMinutes = 1");
        game.Menu("room 2 host", Start, "wait 61");
        // No deliveries on either side ends in a draw.
        Assert.Contains("EMPATE", game.Screen);
        // A fresh start where only blue scores gives blue the win when the clock runs out.
        game.Run(Start, "put 1 blue 2", "wait 61");
        Assert.Contains("GANA EQUIPO AZUL", game.Screen);
    }

    [Fact]
    public void EventsComeOnlyFromTheMasterWithoutItsOwnEchoAndTeamRequestsOnlyToAnIdleMaster()
    {
        using var game = new Game();
        // As host, player 1 is the master itself, so a Start from player 1 is treated as its own
        // echo and ignored.
        game.Run("room 4 host", "recv Start 1 1,3 2,4 600");
        Assert.Null(Game.Find("MoneyRush_Red_Extraction"));
        // A client does not handle TeamRequest, so nothing is sent.
        Assert.DoesNotContain("net →", game.Run("room 4 client", "recv TeamRequest 3 1"));
        game.Run("room 4 host");
        // Once a match is running, the master no longer answers team requests.
        Assert.DoesNotContain("TeamUpdate", game.Menu(Start, "recv TeamRequest 3 1"));
    }
}
