/*
 * Drives the game and the plug-in through text commands, then checks what the plug-in left behind:
 * the mode and other values in the player's ZDO, the entries in the player's custom data, the
 * helmet object's parent and world position, the last top-left message, and the Harmony patches.
 * xUnit builds a new instance for each test, so every test starts a fresh Game on its own config
 * folder. Dispose resets the menu flag and the language, quits the game and deletes that folder.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using HelmetToggleMod;
using UnityEngine;
using Xunit;

// One class, so the tests run one after another: the game's and the plug-in's state is static.
public class HelmetToggleTests : IDisposable
{
    private const int Head = 0, Belt = 1, Table = 2; // the modes HelmetToggle writes to the ZDO
    /// <summary>
    /// A folder name unique to each test, so the config files of two tests never meet; Dispose
    /// deletes it with its contents.
    /// </summary>
    private readonly string _config = Path.Combine(Path.GetTempPath(), "helmet-toggle-" + Guid.NewGuid().ToString("N"));
    private readonly Game _game;

    public HelmetToggleTests() { _game = new Game(_config); }

    public void Dispose()
    {
        // Menu visibility and the language are static, so a test that ran "menu on" or "lang
        // Turkish" would otherwise leave them set for the next test.
        Menu.m_visible = false;
        Localization.instance.SetLanguage("English");
        _game.Quit();
        Directory.Delete(_config, true);
    }

    /// <summary>
    /// Each command runs in the given order, and each "wait" lets game time pass before the next
    /// command.
    /// </summary>
    private void Run(params string[] lines) { foreach (string l in lines) _game.Run(l); }
    private static int Mode(Player p) { return Game.Zdo(p).GetInt("HelmetToggle_mode"); }
    private static GameObject Helmet(Player p) { return p.GetVisEquipment().m_helmetItemInstance; }
    private static Vector3 Hips(Player p) { return p.GetVisEquipment().m_bodyModel.rootBone.position; }
    /// <summary>
    /// The tolerance is 0.01 on the straight-line distance, and the failure message prints both
    /// vectors with two decimals.
    /// </summary>
    private static void Near(Vector3 want, Vector3 got) { Assert.True(Vector3.Distance(want, got) < 0.01f, "want " + want + ", got " + got); }

    private static bool Patched(Type type, string method)
    {
        // Harmony gives null for a method that has never been patched, hence the null check; a
        // postfix counts only when the plug-in's GUID owns it.
        Patches info = Harmony.GetPatchInfo(AccessTools.Method(type, method));
        return info != null && info.Postfixes.Any(p => p.owner == Plugin.PluginGUID);
    }

    [Fact]
    public void LoadingPatchesTheThreeMethodsAndDestroyRemovesThem()
    {
        Assert.True(Patched(typeof(VisEquipment), "UpdateEquipmentVisuals"));
        Assert.True(Patched(typeof(Player), "Update"));
        Assert.True(Patched(typeof(Character), "RPC_Damage"));
        // Loading wrote the config file, named after the GUID, with the default toggle key H.
        Assert.Contains("ToggleKey = H", File.ReadAllText(Path.Combine(_config, Plugin.PluginGUID + ".cfg")));
        _game.Quit();
        // After Quit none of the three methods keeps a postfix owned by the plug-in.
        Assert.False(Patched(typeof(VisEquipment), "UpdateEquipmentVisuals") || Patched(typeof(Player), "Update") || Patched(typeof(Character), "RPC_Damage"));
    }

    [Fact]
    public void KeyMovesTheHelmetToTheBeltAndBackButNotWithAMenuOpen()
    {
        Run("key H", "wait 1.5");
        Assert.Equal(Belt, Mode(_game.Local));
        Assert.Equal("Hips", Helmet(_game.Local).transform.parent.name);
        // On the belt the helmet sits at an offset of (0.15, 0.1, -0.3) from the hips bone.
        Near(Hips(_game.Local) + new Vector3(0.15f, 0.1f, -0.3f), Helmet(_game.Local).transform.position);
        Assert.Equal("Helmet belt mode", MessageHud.instance.m_lastTopLeft);
        Assert.Equal("1", _game.Local.m_customData["HelmetToggle_hidden"]);

        Run("key H", "wait 1.5");
        Assert.Equal(Head, Mode(_game.Local));
        Assert.Equal("Helmet_attach", Helmet(_game.Local).transform.parent.name);
        Assert.False(_game.Local.m_customData.ContainsKey("HelmetToggle_hidden"));

        // Neither the press with the menu open nor the press in build mode changes the mode. The
        // last message is still the one from the earlier return to the head, so neither press
        // showed a message.
        Run("menu on", "key H", "wait 0.5", "menu off", "build on", "key H", "wait 0.5");
        Assert.Equal(Head, Mode(_game.Local));
        Assert.Equal("Helmet on", MessageHud.instance.m_lastTopLeft);
    }

    [Fact]
    public void OldSavedKeyIsMovedTurkishIsSaidAndHoodsAreHidden()
    {
        // A legacy hidden flag set to 1 is read as belt mode, and the key moves to the plug-in's
        // own name.
        Run("data Rumours_helmHidden 1", "wait 0.5");
        Assert.Equal(Belt, Mode(_game.Local));
        Assert.False(_game.Local.m_customData.ContainsKey("Rumours_helmHidden"));
        Assert.Equal("1", _game.Local.m_customData["HelmetToggle_hidden"]);

        // Starting from belt mode, two presses go to the head and back to the belt, so the
        // expected text is the belt message in Turkish.
        Run("lang Turkish", "key H", "key H");
        Assert.Equal("Miğfer bel modunda", MessageHud.instance.m_lastTopLeft);

        Run("helmet HelmetTrollLeather", "wait 0.5");
        // With this item the helmet stays on the head attach point, but every renderer under it is
        // turned off.
        Assert.All(Helmet(_game.Local).GetComponentsInChildren<Renderer>(), r => Assert.False(r.enabled));
        Assert.Equal("Helmet_attach", Helmet(_game.Local).transform.parent.name);
    }

    [Fact]
    public void CombatWearsTheHelmetUntilCombatEnds()
    {
        // The hit brings the helmet back to the head from the belt, where the key had sent it.
        Run("item on", "key H", "wait 0.5", "hit", "wait 0.5");
        Assert.Equal(Head, Mode(_game.Local));
        // Nine seconds after the hit, the helmet is back on the belt.
        Run("wait 8.5");
        Assert.Equal(Belt, Mode(_game.Local));

        // An enemy at 30 leaves belt mode unchanged, and one at 10 puts the helmet on.
        Run("enemy 30", "wait 0.5");
        Assert.Equal(Belt, Mode(_game.Local));
        Run("enemy 10", "wait 0.5");
        Assert.Equal(Head, Mode(_game.Local));
        _game.Enemy.SetAlerted(false);
        // The enemy's alert is cleared by hand, and 8.5 s after the attack the helmet returns to
        // the belt.
        Run("attack", "wait 8.5");
        Assert.Equal(Belt, Mode(_game.Local));
    }

    [Fact]
    public void SeatedAtATableTheHelmetGoesOnItsTopButNotOnACraftingTable()
    {
        Run("key H", "wait 1.5", "sit", "wait 2");
        Assert.Equal(Table, Mode(_game.Local));
        // The table spot is kept in the ZDO. A zero default means it was never written.
        Vector3 spot = Game.Zdo(_game.Local).GetVec3("HelmetToggle_spot", Vector3.zero);
        Near(new Vector3(0f, 0.8f, 0.68f), spot);
        // The lowest point of the first renderer is at or above the table height of 0.8, so the
        // helmet rests on top rather than sinking in.
        Assert.True(Helmet(_game.Local).GetComponentsInChildren<Renderer>()[0].bounds.min.y >= 0.8f);

        Run("stand", "wait 2");
        // Standing up restores belt mode, the mode held before sitting, not the head.
        Assert.Equal(Belt, Mode(_game.Local));
        Run("sit crafting", "wait 2");
        // Sitting at a crafting table does not switch to table mode.
        Assert.Equal(Belt, Mode(_game.Local));
    }

    [Fact]
    public void RemotePlayerShowsItsOwnersChoiceAndWritesNothing()
    {
        Run("key H", "wait 1.5");
        ZDO remote = Game.Zdo(_game.Remote);
        // The revision is taken as a snapshot. If it is unchanged half a second later, the remote
        // copy wrote nothing to its ZDO while mirroring the mode.
        uint revision = remote.DataRevision;
        Run("wait 0.5");
        Assert.Equal(Belt, Mode(_game.Remote));
        Assert.Equal("Hips", Helmet(_game.Remote).transform.parent.name);
        // The remote helmet lands at the same world position as the local one.
        Near(Helmet(_game.Local).transform.position, Helmet(_game.Remote).transform.position);
        Assert.Equal(revision, remote.DataRevision);
    }

    [Fact]
    public void AFreeHandCarriesTheHelmetAndAHeldItemSkipsIt()
    {
        Run("key H", "wait 0.45");
        // Partway through the move a nonzero transfer value is stored, and the helmet is within
        // 0.2 of the right hand.
        Assert.NotEqual(0L, Game.Zdo(_game.Local).GetLong("HelmetToggle_transfer"));
        Vector3 hand = _game.Local.GetVisEquipment().m_rightHand.position;
        Assert.True(Vector3.Distance(hand, Helmet(_game.Local).transform.position) < 0.2f);
        Run("wait 1");
        // By about 1.45 s after the key press, the hand has put the helmet on the belt.
        Near(Hips(_game.Local) + new Vector3(0.15f, 0.1f, -0.3f), Helmet(_game.Local).transform.position);

        Run("key H", "wait 1.5", "item on", "key H", "wait 0.1");
        // With an item held, no transfer value is written, and the helmet is already on the belt
        // 0.1 s after the key press.
        Assert.Equal(0L, Game.Zdo(_game.Local).GetLong("HelmetToggle_transfer"));
        Near(Hips(_game.Local) + new Vector3(0.15f, 0.1f, -0.3f), Helmet(_game.Local).transform.position);
    }

    [Fact]
    public void BeltOffsetChangesLiveAndBadTextFallsBack()
    {
        // The config entry takes effect within 0.1 s, without a restart.
        Run("key H", "wait 1.5", "set 2 - Belt.Offset 0,0.5,0", "wait 0.1");
        Near(Hips(_game.Local) + new Vector3(0f, 0.5f, 0f), Helmet(_game.Local).transform.position);
        Run("set 2 - Belt.Offset abc", "wait 0.1");
        // Unreadable text does not stop the mod: the helmet uses a fallback offset, while the file
        // keeps the text as typed.
        Near(Hips(_game.Local) + new Vector3(0.1f, 0.1f, -0.3f), Helmet(_game.Local).transform.position);
        Assert.Contains("Offset = abc", File.ReadAllText(Path.Combine(_config, Plugin.PluginGUID + ".cfg")));
    }
}
