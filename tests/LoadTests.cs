/*
 * Checks what happens when the plugin loads. Settings move from the older config file to the new
 * one, and out-of-range values are clamped. Conflicting limits cause a warning, and the Harmony
 * patches are applied. The Linked Runestone piece is built and added to the hammer. Tests write
 * config files in the beforeLoad callback, so the files exist when Start loads the plugin.
 */
using System.IO;
using System.Linq;
using BaseProtection.Plugin;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BaseProtection.Tests;

public class LoadTests : PluginHost
{
    private string NewFile => Path.Combine(ConfigPath, BaseProtectionPlugin.ModGuid + ".cfg");
    /// <summary>
    /// The older config file that loading moves settings from.
    /// </summary>
    private string OldFile => Path.Combine(ConfigPath, "lorrolin.valheim.baseprotection.cfg");

    [Fact]
    public void LoadMovesOldSettingsClampsRangesWarnsPatchesAndRegistersThePiece()
    {
        Start(beforeLoad: () => File.WriteAllText(OldFile,
            "[Fields]\nMaximum edge length (m) = 99999\nMaximum area (m2) = 500\n\n[Anti-grief]\nMaximum total area per player (m2) = 100\n"));

        // Moving the settings deletes the old file and writes every setting to the new file,
        // defaults included.
        Assert.False(File.Exists(OldFile));
        var written = File.ReadAllText(NewFile);
        Assert.Contains("Maximum edge length (m) = 10000", written);
        Assert.Contains("Boundary visibility = ShowWithHammer", written);
        Assert.Contains("Repel ordinary hostile creatures = False", written);
        Assert.Equal(10000f, Plugin.MaxEdge.Value);
        Assert.Equal(500f, Plugin.MaxArea.Value);
        Assert.Contains(Log, line => line.Contains("Maximum total area per player is smaller than maximum area per field"));
        // The wear update method lists the plugin's guid among its patch owners.
        Assert.Contains(BaseProtectionPlugin.ModGuid,
            Harmony.GetPatchInfo(AccessTools.Method(typeof(WearNTear), "UpdateWear")).Owners);

        var prefab = StonePiece.gameObject;
        var hammerTable = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        Assert.Contains(prefab, hammerTable.m_pieces);
        Assert.Equal("Linked Runestone", StonePiece.m_name);
        var stone = Assert.Single(StonePiece.m_resources);
        Assert.Equal(("Stone", 10), (stone.m_resItem.name, stone.m_amount));
        Assert.Equal("$piece_workbench", StonePiece.m_craftingStation.m_name);
        // The piece has no ward, effect area or circle projector; it keeps the trader rune visual,
        // has 5 snap points and an icon named after the prefab.
        Assert.Empty(prefab.GetComponentsInChildren<PrivateArea>(true));
        Assert.Empty(prefab.GetComponentsInChildren<EffectArea>(true));
        Assert.Empty(prefab.GetComponentsInChildren<CircleProjector>(true));
        Assert.NotNull(prefab.transform.Find("TraderRuneVisual_TraderRune"));
        Assert.Equal(5, prefab.GetComponentsInChildren<Transform>(true).Count(t => t.gameObject.tag == "snappoint"));
        Assert.Equal(prefab.name + " icon", StonePiece.m_icon.name);
        Assert.True(StonePiece.m_enabled);
    }

    [Fact]
    public void ExistingNewSettingsAreNeverOverwritten()
    {
        Start(beforeLoad: () =>
        {
            // If the new file already exists, the old file is left alone and not read: the area
            // stays 900 and no limit warning is logged.
            File.WriteAllText(OldFile, "[Fields]\nMaximum area (m2) = 500\n");
            File.WriteAllText(NewFile, "[Fields]\nMaximum area (m2) = 900\n");
        });

        Assert.True(File.Exists(OldFile));
        Assert.Equal(900f, Plugin.MaxArea.Value);
        Assert.DoesNotContain(Log, line => line.Contains("smaller than maximum area"));
    }

    [Fact]
    public void PieceIsDisabledOnAClientWhoseServerLacksTheMod()
    {
        Start(client: true);
        // Clearing the server's module list makes the server look as if it lacks the mod; a frame
        // later the piece is disabled and no point counts as inside a field.
        Jotunn.Utils.ModCompatibility.ServerModules.Clear();
        Frames(1);

        Assert.False(StonePiece.m_enabled);
        Assert.False(FieldRegistry.Contains(Vector3.zero));
    }
}
