/*
 * Checks that loading the plugin once binds its config entries, registers Harmony patches under
 * the plugin's id, adds the menu and session components to the manager object, and loads two audio
 * clips of about one second each.
 */
using System.Linq;
using HarmonyLib;
using JalvoLia.MoneyRush;
using UnityEngine;
using Xunit;

namespace JalvoLia.Tests;

public class LoadTests
{
    [Fact]
    public void LoadBindsSettingsAppliesPatchesAndLoadsBothAudioFiles()
    {
        using var game = new Game("WinningMoneyGoal = 3000", "DurationMinutes = 99");
        Assert.Equal(3000, Plugin.MoneyRushWinGoal.Value);
        // The config passes 99 minutes, yet 60 is read back, so an out-of-range duration is
        // expected to be held to 60.
        Assert.Equal(60, Plugin.MoneyRushDurationMinutes.Value);
        Assert.Equal(3, Plugin.MoneyRushPlayersPerTeam.Value);
        Assert.Contains(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.PluginGuid));
        var manager = Game.Find("BepInEx_Manager");
        Assert.NotNull(manager.GetComponent<BirthdayMenu>());
        Assert.Same(MoneyRushSession.Instance, manager.GetComponent<MoneyRushSession>());
        Assert.Equal("JalvoLia_PartySound", Plugin.BirthdayAudio.name);
        Assert.InRange(Plugin.BirthdayAudio.length, 0.95f, 1.1f);
        Assert.InRange(Plugin.BoomboxBirthdayAudio.length, 0.95f, 1.1f);
        Assert.Contains("[Info:Cumple Taltavio Repo] Cumple Taltavio Repo 1.0.43 cargado: confeti, audio festivo, Team vs Team: Money Rush.", game.Output);
    }
}
