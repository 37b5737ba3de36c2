/*
 * Exercises client helpers in process: audio voice budgeting, production planning, control groups,
 * hotkey persistence, cursor textures and localization. The constructor points
 * Application.persistentDataPath at a fresh temp directory and reloads PlayerPrefs, so each test
 * starts with no saved settings. The Client collection makes xUnit run these tests one after
 * another, because they share static state such as Input.Pressed and the chosen language.
 */
using Strategy.Client;
using Strategy.Core;
using UnityEngine;
using Xunit;

namespace Strategy.Tests;

[Collection("Client")]
public class ClientTests
{
    public ClientTests()
    {
        Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "strategy-tests-" + Guid.NewGuid().ToString("N"));
        PlayerPrefs.Reload();
    }

    /// <summary>
    /// Builds a full table of AudioBudget.TotalVoices slots, each using its index as Serial. The
    /// first active.Length slots become active with the given category and priority; the rest stay
    /// free.
    /// </summary>
    static VoiceState[] Voices(params (AudioCategory category, int priority)[] active)
    {
        var voices = new VoiceState[AudioBudget.TotalVoices];
        for (int i = 0; i < voices.Length; i++) voices[i] = new VoiceState { Serial = i };
        for (int i = 0; i < active.Length; i++) { voices[i].Active = true; voices[i].Category = active[i].category; voices[i].Priority = active[i].priority; }
        return voices;
    }

    [Fact]
    public void AudioBudgetKeepsCategoryLimitsAndReservedVoices()
    {
        // With every slot free, Choose returns the first index.
        Assert.Equal(0, AudioBudget.Choose(Voices(), AudioCategory.Combat, 1));
        // Harvest holds two voices at most: a third replaces the lowest priority, oldest first, or is refused.
        var harvest = Voices((AudioCategory.Harvest, 3), (AudioCategory.Harvest, 1), (AudioCategory.Combat, 0));
        Assert.Equal(1, AudioBudget.Choose(harvest, AudioCategory.Harvest, 2));
        // A request at priority 1 ties with the lowest harvest voice and is refused, so only a
        // strictly lower priority gets replaced.
        Assert.Equal(-1, AudioBudget.Choose(harvest, AudioCategory.Harvest, 1));
        harvest[0].Priority = 1;
        // Both harvest voices now have priority 1, so the one with the lower serial, slot 0, is
        // replaced.
        Assert.Equal(0, AudioBudget.Choose(harvest, AudioCategory.Harvest, 2));
        // Eight ordinary voices leave the last two free slots to important cues.
        var crowded = Voices((AudioCategory.Combat, 5), (AudioCategory.Combat, 5), (AudioCategory.Combat, 5), (AudioCategory.Combat, 5), (AudioCategory.Combat, 2),
            (AudioCategory.Interface, 5), (AudioCategory.Interface, 5), (AudioCategory.Interface, 5));
        // Slot 8 is the first free slot, and an important cue may take it.
        Assert.Equal(8, AudioBudget.Choose(crowded, AudioCategory.Important, 1));
        // Free slots remain, but an ordinary harvest sound is refused them.
        Assert.Equal(-1, AudioBudget.Choose(crowded, AudioCategory.Harvest, 1));
        // A combat request at priority 3 replaces slot 4, the only voice below it, instead of
        // taking a reserved slot.
        Assert.Equal(4, AudioBudget.Choose(crowded, AudioCategory.Combat, 3));
    }

    [Fact]
    public void ProductionPlannerPicksSoonestBuildingCountsPendingAndTrainsWorkers()
    {
        var sim = new Simulation(MatchSetup.Demo(2, Faction.Frontier));
        var second = sim.AddEntity(0, 4, 14 * 256 + 128, 12 * 256 + 128);
        var planner = new ProductionPlanner();
        sim.Player(0).Resources = 1000;
        Assert.Equal(1, planner.Choose(sim, 0, [1, 2], Catalog.Id(Faction.Frontier, EntityRole.Worker)));
        // For definition 1, the existing building 2 is picked over the newly added one.
        Assert.Equal(2, planner.Choose(sim, 0, [second.Id, 2], 1));
        sim.Apply(new GameCommand { PlayerId = 0, Kind = CommandKind.Train, EntityIds = [2], DefinitionId = 1 });
        // Once building 2 has an applied train order, the idle new building comes first.
        Assert.Equal(second.Id, planner.Choose(sim, 0, [2, second.Id], 1));
        planner.Queued(new GameCommand { PlayerId = 0, Sequence = 1, Kind = CommandKind.Train, EntityIds = [second.Id], DefinitionId = 1 });
        planner.Queued(new GameCommand { PlayerId = 0, Sequence = 2, Kind = CommandKind.Train, EntityIds = [second.Id], DefinitionId = 1 });
        // The two commands queued in the planner but never applied count against the new building,
        // which puts building 2 back in front.
        Assert.Equal(2, planner.Choose(sim, 0, [2, second.Id], 1));
        // Two pending soldiers reserve 150 of the 200 left.
        sim.Player(0).Resources = 200;
        // 0 means no building is chosen, because the pending reservation leaves too little.
        Assert.Equal(0, planner.Choose(sim, 0, [2, second.Id], 1));
        Assert.Equal(0, planner.Choose(sim, 0, [2], 100));
    }

    [Fact]
    public void ControlGroupsAssignAppendAndRecall()
    {
        var groups = new ControlGroups();
        groups.Assign(1, [5, 3, 5], false);
        groups.Assign(1, [4, 3], true);
        // Recall returns ids sorted and without duplicates. The first recall, at time 10, does not
        // ask for centring.
        Assert.Equal([3, 4, 5], groups.Recall(1, id => true, 10, out bool center));
        Assert.False(center);
        // A second recall 0.2 later sets center, and the filter drops id 4 from the result.
        Assert.Equal([3, 5], groups.Recall(1, id => id != 4, 10.2, out center));
        Assert.True(center);
        // Assigning without append replaces the group's contents.
        groups.Assign(1, [9], false);
        Assert.Equal([9], groups.Recall(1, id => true, 20, out _));
    }

    [Fact]
    public void HotkeysBindRefuseSaveLoadAndReset()
    {
        var keys = HotkeySettings.Load();
        Assert.Equal(KeyCode.A, keys.Key("AttackMove"));
        Assert.Equal(KeyCode.F5, keys.Key("Camera0"));
        // Bind returns an empty string on success and a message on refusal. A is already held by
        // AttackMove.
        Assert.NotEqual("", keys.Bind("Stop", KeyCode.A));
        // Escape is refused too, and neither refusal changes the binding.
        Assert.NotEqual("", keys.Bind("Stop", KeyCode.Escape));
        Assert.Equal(KeyCode.S, keys.Key("Stop"));
        Assert.Equal("", keys.Bind("Stop", KeyCode.X));
        // Reloading PlayerPrefs shows that the successful bind was saved, not only kept in memory.
        PlayerPrefs.Reload();
        var loaded = HotkeySettings.Load();
        Assert.Equal(KeyCode.X, loaded.Key("Stop"));
        // Down reads the static Input.Pressed set, which the finally clears for other tests.
        Input.Pressed.Add(KeyCode.X);
        try { Assert.True(loaded.Down("Stop")); Assert.False(loaded.Down("AttackMove")); }
        finally { Input.Pressed.Clear(); }
        // Keys moved between actions load back as saved.
        Assert.Equal("", loaded.Bind("AttackMove", KeyCode.S));
        // Stop can take A only because AttackMove has already moved to S.
        Assert.Equal("", loaded.Bind("Stop", KeyCode.A));
        PlayerPrefs.Reload();
        Assert.Equal((KeyCode.A, KeyCode.S), (HotkeySettings.Load().Key("Stop"), HotkeySettings.Load().Key("AttackMove")));
        var defaults = HotkeySettings.Defaults();
        // Saving the defaults overwrites the custom bindings stored earlier.
        defaults.Save();
        PlayerPrefs.Reload();
        Assert.Equal(KeyCode.S, HotkeySettings.Load().Key("Stop"));
        // Each listed action has a default key.
        Assert.All(new[] { "Group0", "Camera3", "PanLeft", "Home", "ReturnCargo", "TrainWorker", "BuildHeadquarters" }, a => Assert.NotEqual(KeyCode.None, defaults.Key(a)));
    }

    [Fact]
    public void CursorLinesKeepTheIntentColour()
    {
        using var cursor = new GameCursor();
        cursor.Set(CursorIntent.Move);
        // A point midway along the move cross's vertical line (16,5)-(16,27); texture rows count from the bottom.
        Assert.Equal(new Color(0.35f, 0.82f, 1f), Cursor.Current.GetPixel(16, 31 - 20));
    }

    [Fact]
    public void LocalizationShowsEnglishOrCzech()
    {
        Localization.SetChoice(LanguageChoice.English, false);
        Assert.Equal("Play against bots", Localization.T("Hra s boty"));
        Assert.Equal("Attack-move", HotkeySettings.Label("AttackMove"));
        // Text with no translation is returned unchanged.
        Assert.Equal("Neznámý text", Localization.T("Neznámý text"));
        // Entity names, faction names and terrain names all go through the same lookup; terrain
        // index 10 reads "Lava".
        Assert.Equal("Headquarters · Frontiersmen · Lava", Localization.T(Catalog.Get(Catalog.Id(Faction.Frontier, EntityRole.Headquarters)).Name) + " · " + Localization.T(Catalog.FactionName(Faction.Frontier)) + " · " + Localization.T(MapTypes.TerrainNames[10]));
        Localization.SetChoice(LanguageChoice.Czech, false);
        Assert.Equal("Hra s boty", Localization.T("Hra s boty"));
        // Group labels are numbered from the action name's suffix.
        Assert.Equal("Skupina 3", HotkeySettings.Label("Group3"));
    }
}
