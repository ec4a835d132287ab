/*
 * Shows a shop overlay in the HUD that lists the local player's owned drone colours and the
 * catalogue items. The constructor builds the panel once and starts it hidden. Update redraws the
 * list only while the overlay is open and only when a short signature of credits, worn colour and
 * owned colours changes. Opening or closing clears that signature, so the next Update always
 * redraws. Every button sends a ShopCommand to the runner and does not change the world itself.
 */
using FenraTix.Game;
using FenraTix.Simulation;
using FenraTix.Simulation.Commands;
using UnityEngine.UIElements;

namespace FenraTix.UI;

/// <summary>
/// The Recycler shop: spend the team's Scrap Credits on catalogue items, and pick
/// which of your owned drone colours to wear.
/// </summary>
public sealed class ShopWindow
{
  private readonly SimulationRunner _runner;
  private readonly VisualElement _overlay;
  private readonly Label _title;
  private readonly ScrollView _list;
  /// <summary>
  /// Signature of the state the list was last drawn from; null forces the next Update to redraw.
  /// </summary>
  private string? _shown;


  public ShopWindow(VisualElement hud, SimulationRunner runner)
  {
    _runner = runner;
    _overlay = new VisualElement().WithClass("matrix").WithClass("hidden");

    var panel = new VisualElement().WithClass("matrix__panel").WithClass("spawn-menu");
    var header = new VisualElement().WithClass("matrix__header");
    _title = new Label().WithClass("matrix__title");
    header.Add(_title);
    header.Add(new Button(() => IsOpen = false) { text = "X", focusable = false }
      .WithClass("machine-panel__close"));
    panel.Add(header);
    panel.Add(new Label("Recyclers turn anything into Scrap Credits for the whole team.   K or Esc closes.").WithClass("matrix__hint"));
    _list = new ScrollView().WithClass("shop__list");
    panel.Add(_list);

    _overlay.Add(panel);
    hud.Add(_overlay);
  }


  public bool IsOpen
  {
    get => !_overlay.ClassListContains("hidden");
    // Clearing the signature on every open or close makes the next Update rebuild the list from
    // current world state.
    set { _overlay.EnableInClassList("hidden", !value); _shown = null; }
  }


  public void Update()
  {
    if (!IsOpen) return;
    var world = _runner.World;
    var me = _runner.LocalPlayerId;

    // The catalogue barely changes, but redrawing it every frame would eat clicks.
    var signature = $"{world.Credits}|{world.DroneColorOf(me)}";
    // Appends one digit per colour, so 120 credits, colour 2 worn and colours 0 and 2 of three
    // owned gives "120|2101".
    for (var i = 0; i < ShopItem.DroneColors.Count; i++) signature += world.OwnsColor(me, i) ? "1" : "0";
    if (signature == _shown) return;
    _shown = signature;

    _title.text = $"Shop   ·   Scrap Credits: {world.Credits}";
    _list.Clear();

    _list.Add(new Label("YOUR DRONE'S PAINT").WithClass("handbook__heading"));
    for (var i = 0; i < ShopItem.DroneColors.Count; i++)
    {
      if (!world.OwnsColor(me, i)) continue;
      // Copied because all the lambdas share the for-loop variable i; without the copy each button
      // would submit the value i ends on, the colour count.
      var index = i;
      var wearing = world.DroneColorOf(me) == i;
      // Colour buttons pass 0 as the second argument and the colour index as the third; purchase
      // buttons below pass the item Id and 0.
      _list.Add(new Button(() => _runner.Submit(new ShopCommand(me, 0, index)))
      {
        text = wearing ? $"{ShopItem.DroneColors[i]}  (on your drone)" : $"Use {ShopItem.DroneColors[i]}",
        focusable = false,
      }.WithClass("handbook__entry"));
    }

    _list.Add(new Label("FOR SALE").WithClass("handbook__heading"));
    foreach (var item in ShopItem.Catalog)
    {
      var problem = world.BuyProblem(me, item);
      // Only this exact reply hides an item; any other problem still shows it, as a disabled
      // button.
      if (problem == "Already yours.") continue;
      var chosen = item;
      var button = new Button(() => _runner.Submit(new ShopCommand(me, chosen.Id, 0)))
      {
        text = $"{item.Name}   ·   {item.Cost} credits",
        focusable = false,
      }.WithClass("handbook__entry");
      // A button is clickable only when BuyProblem returns null.
      button.SetEnabled(problem is null);
      _list.Add(button);
    }
  }
}
