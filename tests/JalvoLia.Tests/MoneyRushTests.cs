/*
 * Drives Money Rush through the scripted Game: menu clicks, rooms joined as host or client,
 * received network events and waits. Each test then checks the screen text, the log lines marked
 * "net →" and scene objects by name. The host sends TeamUpdate, Start, Clock, End and Stop to
 * everyone. A client only sends TeamRequest to the master and otherwise follows what it receives.
 * In every payload shown, red is team 1 and blue is team 2.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static JalvoLia.Tests.PatchTests;

namespace JalvoLia.Tests;

/// <summary>Money Rush as the menu and the network start and follow it.</summary>
public class MoneyRushTests
{
    /// <summary>
    /// The menu label that the host clicks to start a match; several tests click it again after
    /// changing the room.
    /// </summary>
    const string Start = "click Iniciar Money Rush (solo anfitrión)";

    [Fact]
    public void TeamChoiceIsKeptOfflineSentByTheHostAndRequestedByAClient()
    {
        using var game = new Game();
        game.Menu("click Elegir Equipo Azul", "wait 0.1");
        Assert.Contains("Equipo de prueba elegido: Azul.", game.Screen);
        Assert.Contains("Bando elegido: Azul", game.Screen);
        // As host the red choice goes straight out as [player 1, team 1], and a received request
        // from player 3 for team 2 is echoed to all as an update.
        Assert.Contains("net → JalvoLia.MoneyRush.TeamUpdate to All: [1, 1]", game.Run("room 4 host", "click Elegir Equipo Rojo"));
        Assert.Contains("net → JalvoLia.MoneyRush.TeamUpdate to All: [3, 2]", game.Run("recv TeamRequest 3 2"));
        // A client only asks the master, so its own screen keeps "Automático" until a TeamUpdate
        // comes back.
        Assert.Contains("net → JalvoLia.MoneyRush.TeamRequest to MasterClient: [2]", game.Run("room 4 client", "click Elegir Equipo Azul", "wait 0.1"));
        Assert.Contains("Bando elegido: Automático", game.Screen);
        game.Run("room 4 host", Start, "click Elegir Equipo Azul");
        Assert.Contains("No puedes cambiar de equipo durante la partida.", game.Screen);
    }

    [Fact]
    public void SoloTestBuildsZonesTruckAndBotsThatDeliverSimulatedLoot()
    {
        using var game = new Game();
        game.Menu("click Probar Money Rush en solitario");
        foreach (var name in new[] { "MoneyRush_Red_Extraction", "MoneyRush_Blue_Extraction", "MoneyRush_TestBot_1", "MoneyRush_TestBot_3" })
            Assert.NotNull(Game.Find(name));
        // The blue truck sits on the second base position, (30, 0, 20), which the host's Start
        // payload also carries.
        Assert.Equal("(30, 0, 20)", Game.Find("MoneyRush_BlueTruckVisual").transform.position.ToString());
        Assert.Contains("ROJO: $0   VS   AZUL: $0 | PRUEBA LOCAL", game.Screen);
        game.Run("wait 45");
        // After 45 seconds the bots are expected to have delivered at least one item, so blue's
        // total is no longer zero.
        Assert.Matches(@"VS   AZUL: \$[1-9]", game.Screen);
    }

    [Fact]
    public void HostStartsABalancedMatchAndSendsTheClock()
    {
        using var game = new Game();
        var output = game.Menu("room 4 host", Start);
        // Players alternate between the teams: 1 and 3 go to red, 2 and 4 to blue. The red and
        // then the blue base positions follow, and 900 is the default length in seconds.
        Assert.Contains("net → JalvoLia.MoneyRush.Start to All: [[1, 3], [2, 4], 0, 0, 20, 30, 0, 20, 900, False, 1]", output);
        Assert.Contains("Money Rush teletransportó al jugador 4 a la base Blue.", output);
        // The blue player is placed beside the blue base at (30, 0, 20), not on top of it.
        Assert.Equal("(35, 1.1, 18.9)", Game.Find("Avatar 4").transform.position.ToString());
        Assert.Equal((ExtractionPoint.State.Active, ExtractionPoint.State.Active), (State(1), State(2)));
        Assert.Equal(2, Engine.AllObjects.Count(item => item.name == "MoneyRush_Blue_TeamMarker"));
        Assert.NotNull(Game.Find("MoneyRush_BlueTruckReplica"));
        // Either 899 or 900 is accepted, because 1.1 seconds may or may not have brought the
        // whole-second countdown down by one.
        Assert.Matches(@"net → JalvoLia.MoneyRush.Clock to All: \[(899|900), 0, 0, 0, 0\]", game.Run("wait 1.1"));
    }

    [Fact]
    public void LootStillInItsOwnTeamsZoneScoresAndIsDestroyed()
    {
        using var game = new Game();
        // "put 2 red" drops Valuable 2 in the red zone. It scores $2,000 and is then removed from
        // the scene.
        game.Menu("click Probar Money Rush en solitario", "put 2 red", "wait 1");
        Assert.Contains("ROJO: $2,000   VS   AZUL: $0", game.Screen);
        Assert.Null(Game.Find("Valuable 2"));
        // Loot put in the blue zone here neither scores nor is destroyed.
        game.Run("put 3 blue", "wait 1");
        Assert.Contains("ROJO: $2,000   VS   AZUL: $0", game.Screen);
        Assert.NotNull(Game.Find("Valuable 3"));
    }

    [Fact]
    public void ClockEndShowsTheResultsAndPutsTheExtractionsBackToIdle()
    {
        using var game = new Game("DurationMinutes = 1");
        // With a one-minute clock, 61 seconds is just past the end, so the host broadcasts End
        // with red (1) as winner.
        var output = game.Menu("room 2 host", Start, "put 1 red", "wait 61");
        Assert.Contains("net → JalvoLia.MoneyRush.End to All: [1]", output);
        var screen = game.Screen;
        foreach (var text in new[] { "MONEY RUSH - RESULTADOS", "GANA EQUIPO ROJO", "Rojo: $1,000 (1 objetos)", "Jugador 1: $1,000 | 1 objetos", "Jugador 2: $0 | 0 objetos" })
            Assert.Contains(text, screen);
        // Ending the match puts the original points back to Idle and removes the match's own
        // zones.
        Assert.Equal((ExtractionPoint.State.Idle, ExtractionPoint.State.Idle), (State(1), State(2)));
        Assert.Null(Game.Find("MoneyRush_Red_Extraction"));
    }

    [Fact]
    public void StopRemovesEverythingTheMatchBuiltAndTellsTheRoom()
    {
        using var game = new Game();
        game.Menu("click Probar Money Rush en solitario", "click Detener Money Rush");
        Assert.Contains("Estado: Money Rush detenido.", game.Screen);
        foreach (var name in new[] { "MoneyRush_Blue_Extraction", "MoneyRush_BlueTruckReplica", "MoneyRush_TestBot_1", "MoneyRush_Red_TeamMarker" })
            Assert.Null(Game.Find(name));
        // In a room, Stop is also broadcast to everyone, with no payload.
        Assert.Contains("net → JalvoLia.MoneyRush.Stop to All: null", game.Run("room 2 host", Start, "click Detener Money Rush"));
    }

    [Fact]
    public void ClientFollowsTheMasterAndIgnoresEveryoneElse()
    {
        using var game = new Game();
        // The first number after each received event name is the sender. Player 3 is not the
        // master, so its Start and TeamUpdate change nothing.
        game.Menu("room 4 client", "recv Start 3 1,3 2,4 600", "recv TeamUpdate 3 2 2", "wait 0.1");
        Assert.Null(Game.Find("MoneyRush_Red_Extraction"));
        Assert.Contains("Bando elegido: Automático", game.Screen);
        // The same Score id, 101, arrives twice but is counted once, giving red $700 rather than
        // $1,400.
        game.Run("recv Start 1 1,3 2,4 600", "recv TeamUpdate 1 2 1", "recv Score 1 101 1 700 1", "recv Score 1 101 1 700 1", "wait 0.1");
        Assert.NotNull(Game.Find("MoneyRush_Blue_Extraction"));
        Assert.Contains("Bando elegido: Rojo", game.Screen);
        Assert.Contains("ROJO: $700   VS   AZUL: $0", game.Screen);
        // Clock overrides the local totals: 590 seconds is shown as 09:50, with $800 and 2 items
        // against $300 and 1 item.
        game.Run("recv Clock 1 590 800 300 2 1", "wait 0.1");
        Assert.Contains("ROJO: $800   VS   AZUL: $300\nTiempo: 09:50 | Objetos: 2 vs 1", game.Screen);
        game.Run("recv End 1 2", "wait 0.1");
        Assert.Contains("GANA EQUIPO AZUL", game.Screen);
        game.Run("recv Stop 1", "wait 0.1");
        Assert.DoesNotContain("RESULTADOS", game.Screen);
    }
}
