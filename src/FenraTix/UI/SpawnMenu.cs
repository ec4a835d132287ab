/*
 * Gives an admin an overlay to grant items to a chosen player and to switch that player's
 * unlimited materials on or off. Each dropdown entry ends in "(id N)", and TryGetTarget parses
 * that suffix to find the target for both the give buttons and the toggle. Update closes the
 * overlay once admin rights are gone, keeps the toggle in step with the world, and rebuilds the
 * dropdown only when the session's player list signature changes. Requests go to the server as
 * text commands through the session client, and ShowReply writes the server's last answer line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenraTix.Building;
using FenraTix.Game;
using FenraTix.Simulation.Items;
using FenraTix.Networking;
using UnityEngine.UIElements;

namespace FenraTix.UI;

/// <summary>
/// Admin's materials spawner (F9): hand any amount of any item to any player.
/// </summary>
public sealed class SpawnMenu
{
  /// <summary>
  /// Each amount becomes one "+N" button that calls Give.
  /// </summary>
  private static readonly int[] Amounts = [1, 10, 50, 100, 500, 1000];

  private readonly SimulationRunner _runner;
  private readonly VisualElement _overlay;
  private readonly DropdownField _player;
  private readonly ScrollView _items;
  private readonly Label _chosen;
  private readonly Label _reply;
  private readonly Toggle _unlimited;

  /// <summary>
  /// Selected item, used by Give until Choose picks another.
  /// </summary>
  private ItemType _item = ItemType.RolledSteelPlate;
  /// <summary>
  /// Signature of the player list last loaded into the dropdown; null forces a rebuild.
  /// </summary>
  private string? _shownPlayers;


  public SpawnMenu(VisualElement hud, SimulationRunner runner)
  {
    _runner = runner;

    _overlay = new VisualElement().WithClass("matrix").WithClass("hidden");
    var panel = new VisualElement().WithClass("matrix__panel").WithClass("spawn-menu");

    var header = new VisualElement().WithClass("matrix__header");
    header.Add(new Label("Admin · give materials").WithClass("matrix__title"));
    header.Add(new Button(() => IsOpen = false) { text = "X", focusable = false }
      .WithClass("machine-panel__close"));
    panel.Add(header);
    panel.Add(new Label("Only admins see this. Up to 20 stacks of 100 fit in a player's inventory.   F9 or Esc closes.")
      .WithClass("matrix__hint"));

    _player = new DropdownField("To player", new List<string>(), 0) { focusable = false };
    _player.AddToClassList("sorter-filter");
    panel.Add(_player);

    _unlimited = new Toggle("Unlimited materials (build anything for free)") { focusable = false };
    _unlimited.AddToClassList("spawn-menu__unlimited");
    _unlimited.RegisterValueChangedCallback(change =>
    {
      // Nothing is sent when no target id can be parsed or the client is not an admin.
      if (TryGetTarget(out var target))
      {
        Client.SendAdminCommand($"/unlimited {target} {(change.newValue ? "on" : "off")}");
      }
    });
    panel.Add(_unlimited);

    _items = new ScrollView().WithClass("spawn-menu__items");
    panel.Add(_items);

    _chosen = new Label().WithClass("spawn-menu__chosen");
    panel.Add(_chosen);

    var amounts = new VisualElement().WithClass("spawn-menu__amounts");
    foreach (var amount in Amounts)
    {
      var count = amount;
      amounts.Add(new Button(() => Give(count)) { text = $"+{amount}", focusable = false }
        .WithClass("spawn-menu__amount"));
    }
    panel.Add(amounts);

    _reply = new Label().WithClass("matrix__hint");
    panel.Add(_reply);

    _overlay.Add(panel);
    hud.Add(_overlay);

    // The item list depends only on the selection, so it is built here and again only on Choose.
    FillItems();
  }


  public bool IsOpen
  {
    get => !_overlay.ClassListContains("hidden");
    set
    {
      // A request to open from a non-admin leaves the overlay hidden.
      var show = value && IsAdmin;
      _overlay.EnableInClassList("hidden", !show);
      if (show)
      {
        // Clearing the signature first makes this Update rebuild the dropdown on every open.
        _shownPlayers = null;
        Update();
      }
    }
  }


  /// <summary>
  /// Null when there is no session, which also makes IsAdmin false.
  /// </summary>
  private GameClient? Client => _runner.Session?.Client;
  private bool IsAdmin => Client is not null && Client.IsAdmin;


  public void Update()
  {
    if (!IsOpen) return;
    if (!IsAdmin)
    {
      IsOpen = false;
      return;
    }

    // Keep the dropdown in step with who is actually in the session.
    var unlimited = TryGetTarget(out var target) && _runner.World.HasUnlimitedMaterials(target);
    // Set without notify so that mirroring the world's state does not fire the callback and send
    // an /unlimited command.
    if (_unlimited.value != unlimited) _unlimited.SetValueWithoutNotify(unlimited);

    var players = Client!.Players;
    // For example, players 3 "Red" and 7 "Blue" give "3,Red;7,Blue".
    var signature = string.Join(";", players.Select(p => $"{p.Id},{p.Name}"));
    if (signature == _shownPlayers) return;
    _shownPlayers = signature;

    var previous = _player.value;
    var names = players.Select(Name).ToList();
    // With no players listed, one entry for the local player stands in, so names[0] below always
    // exists.
    if (names.Count == 0) names.Add(Name(new PlayerInfo(_runner.LocalPlayerId, "you", "", false, -1)));
    _player.choices = names;
    // The default is the local player's entry, found by its id suffix, else the first entry.
    var self = names.FirstOrDefault(c => c.EndsWith($"(id {_runner.LocalPlayerId})", StringComparison.Ordinal)) ?? names[0];
    // A previous choice is kept only if that exact label is still listed.
    _player.SetValueWithoutNotify(names.Contains(previous) ? previous : self);
  }


  /// <summary>What the server said back to the last command you sent.</summary>
  public void ShowReply(IReadOnlyList<string> lines)
  {
    // Only the last line is shown, and replies are ignored while closed or empty.
    if (IsOpen && lines.Count > 0) _reply.text = lines[^1];
  }


  /// <summary>
  /// TryGetTarget parses this label format back to the id.
  /// </summary>
  private static string Name(PlayerInfo player) => $"{player.Name} (id {player.Id})";


  private void FillItems()
  {
    _items.Clear();
    // Everything in the game, including things you can't reach yet — admins test by spawning.
    foreach (var type in Enumerable.Range(1, ItemTypes.Count - 1).Select(i => (ItemType)i)
             .Where(t => t != ItemType.StackingMachineV0) // proto-tier lab-only pieces
             .OrderBy(BuildingStyle.ItemName))
    {
      var name = BuildingStyle.ItemName(type);
      var chosen = type;
      var button = new Button(() => Choose(chosen)) { text = name, focusable = false }
        .WithClass("handbook__entry");
      button.EnableInClassList("spawn-menu__item--chosen", type == _item);
      _items.Add(button);
    }
    _chosen.text = "Give " + BuildingStyle.ItemName(_item) + ":";
  }

  /// <summary>
  /// The whole list is rebuilt just to move the highlight to the new choice.
  /// </summary>
  private void Choose(ItemType type)
  {
    _item = type;
    FillItems();
  }


  private bool TryGetTarget(out int target)
  {
    target = 0;
    var value = _player.value ?? "";
    // LastIndexOf finds the suffix; in "Red (id 7)" start is 4, and the text after "(id " is "7)",
    // trimmed to "7".
    var start = value.LastIndexOf("(id ", StringComparison.Ordinal);
    // False when the client is not an admin, the marker is missing or the id is not a number.
    return IsAdmin && start >= 0 && int.TryParse(value[(start + 4)..].TrimEnd(')'), out target);
  }

  private void Give(int count)
  {
    if (!TryGetTarget(out var target)) return;
    // The item is sent by enum name, e.g. "/give 7 RolledSteelPlate 100".
    Client!.SendAdminCommand($"/give {target} {_item} {count}");
    // This interim text stays until ShowReply writes the server's answer.
    _reply.text = $"Sent: {count} {BuildingStyle.ItemName(_item)} to {_player.value}…";
  }
}
