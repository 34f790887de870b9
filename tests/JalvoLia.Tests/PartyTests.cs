/*
 * Covers the F8 menu, the celebration and the sounds the plugin swaps in. These include confetti
 * and a message, a synthesized horn when the mp3 file is absent, the boombox music and certain
 * monster sounds. The tests run scripted commands on Game and read the logged "sound … at … volume
 * … pitch" lines, the screen and named scene objects. Quitting is expected to remove every patch
 * and free the loaded clips.
 */
using System.Globalization;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace JalvoLia.Tests;

/// <summary>The menu, the celebrations and the birthday sounds.</summary>
public class PartyTests
{
    [Fact]
    public void F8OpensTheMenuWithAFreeCursorAndTheXButtonClosesItLocked()
    {
        using var game = new Game();
        game.Menu();
        Assert.Contains("Cumple Taltavio Repo - Fiesta (F8)", game.Screen);
        // An open menu needs a free, visible cursor to be clicked.
        Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
        game.Run("click X", "wait 0.1");
        Assert.DoesNotContain("Fiesta (F8)", game.Screen);
        // Closing with the X button locks the cursor again for play.
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        game.Run("key F8");
        Assert.Contains("Fiesta (F8)", game.Screen);
        game.Run("key F8");
        Assert.DoesNotContain("Fiesta (F8)", game.Screen);
    }

    [Fact]
    public void SlidersSetTheMatchMinutesAndTheTestBotsWithinTheirRange()
    {
        using var game = new Game();
        // Slider 1 sets the match minutes and slider 2 the test bots. Asking for 9 bots yields 6,
        // the top of that range.
        game.Menu("slider 1 5", "slider 2 9", "wait 0.1");
        Assert.Equal(5, Plugin.MoneyRushDurationMinutes.Value);
        Assert.Contains("Duración: 5 min | equipos equilibrados", game.Screen);
        Assert.Contains("Bots de prueba: 6", game.Screen);
        game.Run("click Probar Money Rush en solitario");
        Assert.NotNull(Game.Find("MoneyRush_TestBot_6"));
        Assert.Contains("Tiempo: 05:00", game.Screen);
        // Puts the bot slider back to 3, which other tests also end with.
        game.Run("slider 2 3");
    }

    [Fact]
    public void CelebrationButtonThrowsConfettiPlaysTheSoundAndShowsTheMessage()
    {
        using var game = new Game();
        var output = game.Menu("click Lanzar celebración y confeti");
        // The sound plays at the player's position, and the confetti appears 1.6 units above it at
        // 2.6.
        Assert.Contains("sound JalvoLia_PartySound at (2, 1, -10) volume 1 pitch 1", output);
        Assert.Contains("big message: ¡FELIZ CUMPLEAÑOS!", output);
        Assert.Contains("Estado: ¡Celebración lanzada!", game.Screen);
        var confetti = Game.Find("JalvoLia_Confetti");
        Assert.Equal("(2, 2.6, -10)", confetti.transform.position.ToString());
        // All 700 particles are expected in the burst at once.
        Assert.Equal(700, confetti.GetComponent<ParticleSystem>().particleCount);
        game.Run("wait 8.2");
        // About eight seconds later the confetti object has been destroyed.
        Assert.Null(Game.Find("JalvoLia_Confetti"));
    }

    [Fact]
    public void WithoutTheMp3TheCelebrationPlaysTheSynthesizedHorn()
    {
        // The mp3 is moved aside before the Game is built so that loading takes the fallback path.
        // The finally block moves it back even if an assertion fails.
        var mp3 = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "JalvoLia_PartySound.mp3");
        File.Move(mp3, mp3 + ".away");
        try
        {
            using var game = new Game();
            Assert.Contains("No se encontró JalvoLia_PartySound.mp3; se usará el matasuegras sintetizado.", game.Output);
            Assert.Contains("sound JalvoLia_PartyHornFallback at (0, 0, 20)", game.Run("extract 1"));
        }
        finally { File.Move(mp3 + ".away", mp3); }
    }

    [Fact]
    public void CompletedExtractionCelebratesOnceButNotForShopOrTaxReturnPoints()
    {
        using var game = new Game();
        var output = game.Run("extract 1");
        Assert.Contains("sound JalvoLia_PartySound at (0, 0, 20) volume 1 pitch 1", output);
        Assert.Contains("big message: ¡FELIZ CUMPLEAÑOS!", output);
        Assert.NotNull(Game.Find("JalvoLia_Confetti"));
        // One completed extraction gives one celebration; a further second of waiting plays no
        // more sound.
        Assert.DoesNotContain("sound", game.Run("wait 1"));
        // Extractions of the shop and tax kinds play no birthday sound.
        Assert.DoesNotContain("sound", game.Run("extract 2 shop", "extract 2 tax", "wait 1"));
    }

    [Fact]
    public void BoomboxPlaysTheBirthdayMusicAlsoWhenItStartedBeforeTheMusicLoaded()
    {
        using var game = new Game();
        // The boombox is already playing its own music at load. Once the birthday clip is ready,
        // the one running instance is switched over.
        Assert.Contains("sound BoomboxMusic", game.Output);
        Assert.Contains("Música de cumpleaños del Boombox cargada; instancias actualizadas: 1.", game.Output);
        Assert.Contains("sound JalvoLia_BoomboxBirthday at (-5, 0.3, 5)", game.Run("sound boombox"));
        Assert.Contains("sound JalvoLia_BoomboxBirthday at (-5, 0.3, 5)", game.Run("level"));
    }

    [Fact]
    public void RegisteredMonsterSoundsPlayTheBirthdayAudioIn3DAndPitchedInTheirPlace()
    {
        using var game = new Game();
        foreach (var (monster, position) in new[] { ("gnome", "(10, 0, 10)"), ("anim", "(10, 0, 10)"), ("headgrabber", "(20, 0, 10)") })
        {
            var line = game.Run("sound " + monster).Trim();
            Assert.StartsWith($"sound JalvoLia_PartySound at {position} volume 0.82 pitch ", line);
            // The pitch varies between 1.12 and 1.42. It is parsed with the invariant culture
            // because the log writes a dot as the decimal mark.
            Assert.InRange(float.Parse(line.Split("pitch ")[1], CultureInfo.InvariantCulture), 1.12f, 1.42f);
            // A spatial blend of 1 makes the replacement fully 3D at the monster's position.
            Assert.Equal(1f, Game.Find("JalvoLia_MonsterBirthdaySound").GetComponent<AudioSource>().spatialBlend);
        }
        // Sounds that are not registered pass through unchanged.
        Assert.Equal("sound Ambience at (0, 3, 0) volume 1 pitch 1", game.Run("sound other").Trim());
    }

    [Fact]
    public void QuitUndoesEveryPatchAndFreesTheClips()
    {
        using var game = new Game();
        var clip = Plugin.BirthdayAudio;
        game.Run("quit");
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.PluginGuid));
        // A Unity object that has been destroyed compares as false, so this shows the clip was
        // freed.
        Assert.False(clip);
        Assert.Null(Plugin.BirthdayAudio);
        // With the patches gone, the gnome plays its own GnomeHurt sound again.
        Assert.StartsWith("sound GnomeHurt at (10, 0, 10)", game.Run("sound gnome"));
    }
}
