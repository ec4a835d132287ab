/*
 * Drives the main menu's UI Toolkit document. It binds named buttons and fields to actions and
 * switches between five panels by toggling one shared "hidden" class. It turns the player's
 * choices into a GameSession that is handed to SessionHolder before GameFlow starts the game. Solo
 * play and hosting open a ServerHost over the account's server data; joining starts a GameSession
 * that Update polls every frame until it connects, fails or times out. The join panel lists
 * servers from LAN discovery, saved favourites and the master server, and rebuilds that list when
 * either browser raises Changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FenraTix.Game;
using FenraTix.Networking;
using FenraTix.Networking.Data;
using FenraTix.Networking.Discovery;
using FenraTix.Networking.Identity;
using FenraTix.Networking.Master;
using FenraTix.Networking.Protocol;
using FenraTix.Networking.Saves;
using FenraTix.Online;
using FenraTix.Simulation.Buildings;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenraTix.UI
{
  /// <summary>
  /// Every element is looked up by name in the UIDocument's root, so the UXML must contain each
  /// name used here; Find throws otherwise.
  /// </summary>
  [RequireComponent(typeof(UIDocument))]
  [DisallowMultipleComponent]
  public sealed class MainMenuController : MonoBehaviour
  {
    /// <summary>
    /// USS class that hides an element; panels, hints, the notice and the update box are shown and
    /// hidden only by adding or removing it.
    /// </summary>
    private const string HiddenClass = "hidden";
    /// <summary>
    /// Seconds of unscaled time a pending join may stay neither connected nor refused before Update
    /// gives up on it.
    /// </summary>
    private const float JoinTimeoutSeconds = 25f;
    private const string MasterHost = "master.example";
    private const string DefaultMasterServer = MasterHost + ":27050";

    /// <summary>
    /// One building set is created for the controller's lifetime and passed to every host and join
    /// it starts.
    /// </summary>
    private readonly IReadOnlyList<BuildingDefinition> _definitions = BuildingDefinitions.CreatePrototypeSet();

    /// <summary>
    /// Filled in OnEnable in a fixed order; Show compares each element's name against the requested
    /// panel to pick the visible one.
    /// </summary>
    private readonly List<VisualElement> _panels = new List<VisualElement>();
    private VisualElement _root;
    private SteamService _steam;

    /// <summary>
    /// The session being joined, or null; at most one join runs at a time, and Update either
    /// launches it or disposes and clears it.
    /// </summary>
    private GameSession _joining;
    /// <summary>
    /// Time.unscaledTime when the current join began, compared against JoinTimeoutSeconds.
    /// </summary>
    private float _joinStarted;

    private ServerBrowser _browser;
    /// <summary>
    /// Set from the browsers' Changed events; Update rebuilds the list at most once per frame when
    /// it is set.
    /// </summary>
    private bool _serverListDirty;

    private AutoUpdater _updater;
    /// <summary>
    /// Last updater text written to the UI, so the labels are touched only when the text changes.
    /// </summary>
    private string _updateShown;

    /// <summary>
    /// Together with _showInternet this picks the server tab: LAN when both are false.
    /// ShowServerTab never leaves both true.
    /// </summary>
    private bool _showFavourites;

    // The shared server list: the public games behind the master server.

    private bool _showInternet = true;
    /// <summary>
    /// Queried for the internet tab, and also consulted for favourites that give no direct answer.
    /// </summary>
    private MasterBrowser _master;

    /// <summary>
    /// Every read goes through the SteamService found in OnEnable, so nothing that uses it may run
    /// before OnEnable.
    /// </summary>
    private LocalAccount Account => _steam.Account;

    private void OnEnable()
    {
      GameOptions.Apply();
      _steam = SteamService.Find();

      UIDocument document = GetComponent<UIDocument>();
      // This only logs: setup continues, so the callbacks are still bound even when nothing is
      // drawn.
      if (document.panelSettings == null)
      {
        Debug.LogError(name + ": UIDocument has no PanelSettings, so the menu is invisible. Run Tools > Setup > Create Startup Scenes.", this);
      }

      // _root must be assigned before any Find call, because Find queries it.
      _root = document.rootVisualElement;

      // Cleared first so that a second enable does not append duplicate panels.
      _panels.Clear();
      foreach (string panelName in new[]
      {
        "main-panel", "solo-panel", "host-panel", "join-panel", "options-panel"
      })
      {
        // Find throws if a panel is missing, which stops the rest of the setup at this point.
        _panels.Add(Find<VisualElement>(panelName));
      }

      Find<Label>("version-label").text = "v" + Application.version;

      Bind("play-solo-button", () => Show("solo-panel"));
      Bind("host-game-button", () => Show("host-panel"));
      Bind("join-server-button", () => Show("join-panel"));
      Bind("options-button", () => Show("options-panel"));
      Bind("quit-button", GameFlow.Quit);

      foreach (string back in new[] { "solo-back", "host-back", "join-back", "options-back" })
      {
        Bind(back, () => Show("main-panel"));
      }

      Bind("solo-new", CreateSoloWorld);
      Bind("host-new", CreateHostWorld);
      Bind("join-connect", () => StartJoin());
      Bind("servers-lan", () => ShowServerTab(false));
      Bind("servers-favourites", () => ShowServerTab(true));
      Bind("servers-internet", () => ShowServerTab(false, internet: true));
      Bind("servers-refresh", RefreshServers);
      Bind("join-add-favourite", AddTypedFavourite);
      // The toggle reads the current state on each click: hidden means show the section, shown
      // means hide it.
      Bind("join-direct-toggle", () => ShowDirect(Find<VisualElement>("join-direct").ClassListContains(HiddenClass)));

      // Both browsers only mark the list dirty from their events; the rebuild itself happens in
      // Update, and only while the join panel is visible.
      _browser = new ServerBrowser(DiscoveryProtocol.Port);
      _browser.Changed += () => _serverListDirty = true;

      _master = new MasterBrowser();
      _master.Changed += () => _serverListDirty = true;

      Find<TextField>("host-password").isPasswordField = true;
      Find<TextField>("host-admin-password").isPasswordField = true;
      Find<TextField>("join-password").isPasswordField = true;

      // The test-name field matters only when joining without Steam, so it is hidden whenever the
      // toggle is off.
      Find<Toggle>("join-without-steam").RegisterValueChangedCallback(e =>
      {
        Find<TextField>("join-test-name").EnableInClassList(HiddenClass, !e.newValue);
      });

      BindDisplayName();
      GameOptions.Bind(_root);

      // A crashed session leaves its reason here: show it, then it is gone.
      string notice = MenuNotice.Take();
      // A null notice hides the label; any other value, even an empty one, leaves it visible.
      Label noticeLabel = Find<Label>("notice");
      noticeLabel.text = notice ?? "";
      noticeLabel.EnableInClassList(HiddenClass, notice == null);

      _updater = new AutoUpdater();
      _updateShown = null;
      // The null-conditional calls keep these buttons harmless after OnDisable has cleared
      // _updater.
      Bind("update-now", () => _updater?.Install());
      Bind("update-later", () => _updater?.Postpone());
      _updater.Start();

      // Showing the main panel last hides the other four panels and fills in the account texts.
      Show("main-panel");
    }

    private void OnDisable()
    {
      // Each owned object is disposed and its field nulled, so Update, the update buttons and
      // FillServerList see null and skip their work after disable.
      _updater?.Dispose();
      _updater = null;

      // A join that is still pending is abandoned here; a join that already connected was cleared
      // in Update before launch, so it is not disposed here.
      if (_joining != null)
      {
        _joining.Dispose();
        _joining = null;
      }

      _browser?.Dispose();
      _browser = null;

      _master?.Dispose();
      _master = null;
    }

    private void Update()
    {
      UpdateUpdater();

      // The browsers are polled only while the join panel is visible, so list rebuilds stop once
      // the player leaves it; _browser is null after OnDisable.
      if (_browser != null && !Find<VisualElement>("join-panel").ClassListContains(HiddenClass))
      {
        _browser.Poll();
        // Unscaled delta time keeps the master poll advancing even when Time.timeScale is zero.
        _master?.Poll(Time.unscaledDeltaTime);

        if (_serverListDirty)
        {
          _serverListDirty = false;
          FillServerList();
        }
      }

      if (_joining == null)
      {
        return;
      }

      _joining.Update(Time.unscaledDeltaTime);
      GameClient client = _joining.Client;

      switch (client.State)
      {
        case ClientState.Connected:
          // _joining is cleared before Launch so that OnDisable, if starting the game disables
          // this component, does not dispose the session just handed to SessionHolder.
          GameSession session = _joining;
          _joining = null;
          Launch(session);
          break;

        case ClientState.Disconnected:
        case ClientState.Rejected:
          // The client's own message is preferred; the fallback covers a failure that carries no
          // message.
          SetJoinStatus(client.StatusMessage ?? "Could not connect.");
          _joining.Dispose();
          _joining = null;
          break;

        default:
          // Any other state counts as still waiting; for example, a join started at unscaled time
          // 100 fails on the first frame after 125.
          if (Time.unscaledTime - _joinStarted > JoinTimeoutSeconds)
          {
            SetJoinStatus("The server did not answer.");
            _joining.Dispose();
            _joining = null;
          }
          break;
      }
    }

    private void PlaySolo(string world, string save)
    {
      ServerHost host = null;
      try
      {
        ServerData data = Account.OpenServerData();
        ServerSettings settings = data.Config.ToSettings();
        settings.MaxPlayers = 1; // Solo plays with itself, whatever the config says.

        // Unlike HostWorld, this opens the host with no identity verifier, with listen set to
        // false and with MaxPlayers forced to 1.
        host = ServerHost.Open(_definitions, data, settings, null, world, save, listen: false);
        Launch(GameSession.StartLocal(SessionMode.Solo, host, _steam.CreateLocalLogin()));
      }
      catch (Exception exception) when (exception is IOException || exception is InvalidDataException || exception is InvalidOperationException || exception is UnauthorizedAccessException)
      {
        // host is still null if Open threw, so only a host that was actually opened is disposed.
        host?.Dispose();
        ShowNotice("Could not start \"" + world + "\": " + exception.Message);
      }
    }

    private void CreateSoloWorld()
    {
      // CreateWorld shows its own notice and returns null on a bad seed, so nothing is started in
      // that case.
      WorldInfo world = CreateWorld(Find<TextField>("solo-world-name").value, Find<TextField>("solo-seed").value);
      if (world != null)
      {
        PlaySolo(world.Name, null);
      }
    }

    // ------------------------------------------------------------------
    //  Hosting
    // ------------------------------------------------------------------

    private void HostWorld(string world, string save)
    {
      int port;
      // Rejects non-numbers and anything outside 1..65535; "0", "70000" and "abc" all stop here
      // before any config is touched.
      if (!int.TryParse(Find<TextField>("host-port").value, out port) || port < 1 || port > 65535)
      {
        ShowNotice("The port must be a number between 1 and 65535.");
        return;
      }

      ServerData data = Account.OpenServerData();
      data.Config.Network.Port = port;
      data.Config.Network.Password = Find<TextField>("host-password").value;
      data.Config.Network.AdminPassword = Find<TextField>("host-admin-password").value;
      data.Config.Network.AllowNonSteam = Find<Toggle>("host-allow-nosteam").value;
      // The typed network settings are saved before the host is opened, so they are kept even if
      // opening fails, and the host panel shows them next time.
      data.SaveConfig();

      ServerSettings settings = data.Config.ToSettings();
      settings.PauseWhenEmpty = false; // Hosting from the menu: people expect the world to keep running.

      IIdentityVerifier verifier = _steam.CreateHostVerifier();
      ServerHost host = null;

      try
      {
        host = ServerHost.Open(_definitions, data, settings, verifier, world, save, listen: true);
        host.StartMasterLink("host");
        Launch(GameSession.StartLocal(SessionMode.Host, host, _steam.CreateLocalLogin()));
      }
      catch (Exception exception)
      {
        // If a host was created, that host is disposed; otherwise the verifier, which no host
        // received, is disposed directly when it implements IDisposable.
        if (host != null)
        {
          host.Dispose();
        }
        else if (verifier is IDisposable)
        {
          ((IDisposable)verifier).Dispose();
        }

        ShowNotice(string.Format("Could not host on port {0}: {1}", port, exception.Message));
      }
    }

    private void CreateHostWorld()
    {
      WorldInfo world = CreateWorld(Find<TextField>("host-world-name").value, Find<TextField>("host-seed").value);
      if (world != null)
      {
        HostWorld(world.Name, null);
      }
    }

    private WorldInfo CreateWorld(string name, string seedText)
    {
      // Null input and surrounding spaces are accepted; an empty result keeps seed at 0 and skips
      // parsing.
      string trimmedSeed = (seedText ?? "").Trim();

      ulong seed = 0;
      // ulong.TryParse refuses signs, fractions and overflow, so "-5", "1.5" and
      // "18446744073709551616" are rejected, while "42" gives 42.
      if (trimmedSeed.Length > 0 && !ulong.TryParse(trimmedSeed, out seed))
      {
        ShowNotice("The seed must be a whole number, or empty for a random world.");
        return null;
      }

      // A blank name falls back to "New world", and the world is stamped with the current UTC
      // time.
      ServerData data = Account.OpenServerData();
      return data.Worlds.Create(
        string.IsNullOrWhiteSpace(name) ? "New world" : name,
        ServerHost.SeedOr(seed),
        data.Config.World.NewWorldHalfSize,
        DateTime.UtcNow,
        7);
    }

    // ------------------------------------------------------------------
    //  Joining
    // ------------------------------------------------------------------

    private void StartJoin(MasterProtocol.GameInfo throughMaster = null)
    {
      // A second Join click during a pending attempt is ignored, so at most one GameSession is in
      // flight.
      if (_joining != null)
      {
        return; // Already waiting on an answer.
      }

      // The address and port are read and validated even for a master join, which ignores them for
      // the connection but still saves them to the profile below.
      string address = Find<TextField>("join-address").value.Trim();

      int port;
      if (!int.TryParse(Find<TextField>("join-port").value, out port) || port < 1 || port > 65535)
      {
        SetJoinStatus("The port must be a number between 1 and 65535.");
        return;
      }

      bool withoutSteam = Find<Toggle>("join-without-steam").value;
      string testName = Find<TextField>("join-test-name").value.Trim();

      // Steam joins need Steam to be available; joins without Steam skip this check.
      if (!withoutSteam && !_steam.IsAvailable)
      {
        SetJoinStatus("Steam is not running. Start Steam, or tick \"Connect without Steam\".");
        return;
      }

      // Remember what was typed, next time.
      LocalProfile profile = Account.Profile;
      // The profile is saved before connecting, so the typed values are kept whether or not the
      // connection succeeds.
      profile.JoinAddress = address;
      profile.JoinPort = port;
      profile.ConnectWithoutSteam = withoutSteam;
      profile.TestName = testName;
      Account.SaveProfile();

      // When no test name is typed, the status shows the account's display name instead.
      SetJoinStatus(withoutSteam
        ? string.Format("Connecting to {0}:{1} without Steam as \"{2}\"...", address, port, testName.Length > 0 ? testName : Account.DisplayName)
        : string.Format("Connecting to {0}:{1} with Steam...", address, port));

      ClientLogin login = _steam.CreateJoinLogin(withoutSteam, testName, Find<TextField>("join-password").value);

      if (throughMaster != null)
      {
        // This replaces the address-based status set just above.
        SetJoinStatus("Connecting to \"" + throughMaster.Name + "\" through the master server" + (withoutSteam ? " without Steam" : "") + "...");
        // A master join uses the fixed master endpoint and names the game by its id rather than by
        // the address fields.
        _joining = GameSession.JoinThroughMaster(_definitions, DefaultMasterServer, throughMaster.GameId, login);
      }
      else
      {
        _joining = GameSession.Join(_definitions, address, port, login);
      }

      // Set after the session is created; Update measures the timeout from this moment.
      _joinStarted = Time.unscaledTime;
    }

    private void ShowDirect(bool show)
    {
      Find<VisualElement>("join-direct").EnableInClassList(HiddenClass, !show);
      Find<Button>("join-direct-toggle").text = show ? "Hide the address fields" : "Connect by address...";
    }

    /// <summary>True (and asks for the password) when this server needs one we do not have.</summary>
    private bool NeedsPassword(bool hasPassword)
    {
      // The only case that prompts is a server with a password while the password field is empty;
      // every other combination returns false.
      if (!hasPassword || Find<TextField>("join-password").value.Length > 0)
      {
        return false;
      }

      // The password field sits in the direct-connect section, so that section is opened before
      // the field is focused.
      ShowDirect(true);
      Find<TextField>("join-password").Focus();
      SetJoinStatus("This server has a password: type it in Password, then press Join again.");
      return true;
    }

    // ------------------------------------------------------------------
    //  Server lists
    // ------------------------------------------------------------------

    private void ShowServerTab(bool favourites, bool internet = false)
    {
      // Internet wins over favourites, so ShowServerTab(true, true) shows the internet tab.
      _showFavourites = favourites && !internet;
      _showInternet = internet;
      // The LAN tab is marked active only when neither of the other tabs is chosen.
      Find<Button>("servers-lan").EnableInClassList("server-tab--active", !favourites && !internet);
      Find<Button>("servers-favourites").EnableInClassList("server-tab--active", _showFavourites);
      Find<Button>("servers-internet").EnableInClassList("server-tab--active", internet);
      FillServerList();
    }

    /// <summary>
    /// Adds a single hint in place of rows while the master query is pending or has failed.
    /// </summary>
    private void FillInternetList(ScrollView list)
    {
      if (_master == null)
      {
        return;
      }

      if (!_master.Done)
      {
        list.Add(new Label("Asking " + MasterHost + " for the games that are running...").WithClass("save-row__hint"));
        return;
      }

      if (_master.Error != null)
      {
        list.Add(new Label("The master server could not be reached: " + _master.Error).WithClass("save-row__hint"));
        return;
      }

      foreach (MasterProtocol.GameInfo game in _master.Games)
      {
        list.Add(InternetRow(game));
      }

      // The hint follows an empty loop, so an empty game list shows only this hint.
      if (_master.Games.Count == 0)
      {
        list.Add(new Label("No games are running on the master server right now. Host one, and it shows up here.").WithClass("save-row__hint"));
      }
    }

    private VisualElement InternetRow(MasterProtocol.GameInfo game)
    {
      var row = new VisualElement();
      row.AddToClassList("save-row");

      // Games on another protocol version stay listed, but they get a style class, an "other
      // version" note and a disabled Join button.
      bool compatible = game.GameProtocol == NetMessages.ProtocolVersion;
      row.EnableInClassList("server-row--other-version", !compatible);

      // Relay games show the master instead of an endpoint, since they are joined by game id.
      string where = game.Relay ? "through " + MasterHost : string.Format("{0}:{1}", game.Address, game.Port);
      row.Add(new Label(string.Format("{0}   ·   {1}   ·   {2}/{3}   ·   {4}", game.Name, game.World, game.Players, game.MaxPlayers, where) + (game.HasPassword ? "   ·   password" : "") + (compatible ? "" : "   ·   other version")).WithClass("save-row__label"));

      Button join = ActionButton("Join", () =>
      {
        // Checked first, so a password-protected game is never joined from this row with an empty
        // password.
        if (NeedsPassword(game.HasPassword))
        {
          return;
        }

        if (game.Relay)
        {
          StartJoin(game);
          return;
        }

        // Direct games write their endpoint into the join fields without firing change callbacks,
        // and StartJoin then reads them back.
        Find<TextField>("join-address").SetValueWithoutNotify(game.Address);
        Find<TextField>("join-port").SetValueWithoutNotify(game.Port.ToString());
        StartJoin();
      });

      join.SetEnabled(compatible);
      row.Add(join);

      // The favourite is keyed on the listed address and port, relay games included.
      row.Add(FavouriteButton(game.Address, game.Port, game.Name));
      return row;
    }

    /// <summary>The game in the master list that is at this address and port, if any.</summary>
    private MasterProtocol.GameInfo MasterGameAt(string address, int port)
    {
      // Returns null unless a master query has finished without error, so favourites keep their
      // plain row while the master list is loading.
      if (_master == null || !_master.Done || _master.Error != null)
      {
        return null;
      }

      foreach (MasterProtocol.GameInfo game in _master.Games)
      {
        // Same matching rule as FindFavourite: the port must match exactly, and the address is
        // compared trimmed and case-insensitively.
        if (game.Port == port && string.Equals(game.Address.Trim(), address.Trim(), StringComparison.OrdinalIgnoreCase))
        {
          return game;
        }
      }

      return null;
    }

    private Button FavouriteButton(string address, int port, string name)
    {
      // The state is read once, when the row is built; the rebuild after each click gives the next
      // row a fresh label.
      bool isFavourite = FindFavourite(address, port) != null;

      return ActionButton(isFavourite ? "Forget" : "Favourite", () =>
      {
        if (isFavourite)
        {
          // The favourite is looked up again rather than kept as a reference, so the current entry
          // for this address and port is the one removed.
          Account.Profile.Favourites.Remove(FindFavourite(address, port));
        }
        else
        {
          // A null name is stored as empty, and ServerRow then shows the address in its place.
          Account.Profile.Favourites.Add(new FavouriteServer { Name = name ?? "", Address = address, Port = port });
        }

        Account.SaveProfile();
        RefreshServers();
      });
    }

    /// <summary>Asks the LAN, the saved list and the master server, all at once.</summary>
    private void RefreshServers()
    {
      // The favourite endpoints are handed to the LAN browser here; FillServerList later asks it
      // for each one's status through FavouriteStatus.
      var saved = new List<(string Address, int Port)>();
      foreach (FavouriteServer favourite in Account.Profile.Favourites)
      {
        saved.Add((favourite.Address, favourite.Port));
      }

      _browser?.Refresh(saved);
      _master?.Refresh(DefaultMasterServer);
      // The list is rebuilt at once so it shows the pending state; answers arrive later through
      // Changed and the dirty flag.
      FillServerList();
    }

    private void FillServerList()
    {
      ScrollView list = Find<ScrollView>("server-list");
      // Cleared before the null check, so after OnDisable the list is left empty.
      list.Clear();

      if (_browser == null)
      {
        return;
      }

      if (_showInternet)
      {
        FillInternetList(list);
        return;
      }

      if (_showFavourites)
      {
        foreach (FavouriteServer favourite in Account.Profile.Favourites)
        {
          // A null status means this favourite has not answered; only then is the master list
          // searched for it.
          ServerAnnouncement status = _browser.FavouriteStatus(favourite.Address, favourite.Port);

          // One that came up through the master says what Join needs: the game
          // id. Joining back through the master keeps it working when two
          // games share one address, eg. behind one port forward.
          MasterProtocol.GameInfo viaMaster = status == null ? MasterGameAt(favourite.Address, favourite.Port) : null;
          list.Add(viaMaster != null ? InternetRow(viaMaster) : ServerRow(status, favourite.Address, favourite.Port, favourite.Name));
        }

        if (Account.Profile.Favourites.Count == 0)
        {
          list.Add(new Label("No favourites yet. Press Favourite on a server in Internet or Local network, or use Connect by address.").WithClass("save-row__hint"));
        }
      }
      else
      {
        foreach (ServerAnnouncement server in _browser.LocalServers)
        {
          list.Add(ServerRow(server, server.Address, server.GamePort, server.Name));
        }

        if (_browser.LocalServers.Count == 0)
        {
          list.Add(new Label("Looking for servers on your network... (servers answer on UDP port 27020)").WithClass("save-row__hint"));
        }
      }
    }

    private VisualElement ServerRow(ServerAnnouncement status, string address, int port, string fallbackName)
    {
      var row = new VisualElement();
      row.AddToClassList("save-row");

      // A server that has not answered counts as compatible, so its Join button stays enabled.
      bool compatible = status == null || status.ProtocolVersion == NetMessages.ProtocolVersion;
      row.EnableInClassList("server-row--other-version", !compatible);

      // For a silent server, the saved name is shown, or the address when no name was saved,
      // followed by the endpoint and "no answer".
      string label = status == null
        ? string.Format("{0}   ·   {1}:{2}   ·   no answer", fallbackName.Length > 0 ? fallbackName : address, address, port)
        : string.Format("{0}   ·   {1}   ·   {2}/{3}   ·   {4} ms   ·   {5}:{6}", status.Name, status.World, status.Players, status.MaxPlayers, status.PingMilliseconds, address, port) + (status.HasPassword ? "   ·   password" : "") + (compatible ? "" : "   ·   other version");

      row.Add(new Label(label).WithClass("save-row__label"));

      Button join = ActionButton("Join", () =>
      {
        // The endpoint is written into the join fields first, so the password prompt opens the
        // direct section with this server already filled in.
        Find<TextField>("join-address").SetValueWithoutNotify(address);
        Find<TextField>("join-port").SetValueWithoutNotify(port.ToString());
        if (NeedsPassword(status != null && status.HasPassword))
        {
          return;
        }
        StartJoin();
      });

      join.SetEnabled(compatible);
      row.Add(join);

      // For a new favourite, the announced name is preferred over the saved one.
      row.Add(FavouriteButton(address, port, status?.Name ?? fallbackName));
      return row;
    }

    private void AddTypedFavourite()
    {
      string address = Find<TextField>("join-address").value.Trim();

      int port;
      // Both checks share one message; an empty address or a port outside 1..65535 stops here.
      if (address.Length == 0 || !int.TryParse(Find<TextField>("join-port").value, out port) || port < 1 || port > 65535)
      {
        SetJoinStatus("Type an address and a port first.");
        return;
      }

      // An existing entry is left as it is, so a second press adds no duplicate; the status
      // message is shown either way.
      if (FindFavourite(address, port) == null)
      {
        Account.Profile.Favourites.Add(new FavouriteServer { Address = address, Port = port });
        Account.SaveProfile();
      }

      SetJoinStatus(string.Format("{0}:{1} is in your favourites.", address, port));
      // Switching tabs and then refreshing puts the new favourite on screen and queries it.
      ShowServerTab(favourites: true);
      RefreshServers();
    }

    private FavouriteServer FindFavourite(string address, int port)
    {
      // The port must match exactly, while the address ignores surrounding spaces and letter case,
      // so two entries that differ only in those count as one favourite.
      return Account.Profile.Favourites.Find(f => f.Port == port && string.Equals(f.Address.Trim(), address.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    private void UpdateUpdater()
    {
      if (_updater == null)
      {
        return;
      }

      // The updater is not advanced while a join is pending, but its current text is still
      // mirrored below.
      if (_joining == null)
      {
        _updater.Poll(Time.unscaledDeltaTime);
      }

      string text = _updater.Text;
      // Comparing against the last shown text keeps the labels from being rewritten every frame.
      if (text == _updateShown)
      {
        return;
      }

      _updateShown = text;
      Find<Label>("update-text").text = text ?? "";
      // Null or empty text hides the whole box; the button row and the Later button follow
      // CanInstall and CountingDown independently.
      Find<VisualElement>("update-box").EnableInClassList(HiddenClass, string.IsNullOrEmpty(text));
      Find<VisualElement>("update-buttons").EnableInClassList(HiddenClass, !_updater.CanInstall);
      Find<Button>("update-later").EnableInClassList(HiddenClass, !_updater.CountingDown);
    }

    private void Launch(GameSession session)
    {
      // Solo play, hosting and a connected join all end here.
      SessionHolder.Create(session);
      GameFlow.StartNewGame();
    }

    private void Show(string panelName)
    {
      foreach (VisualElement panel in _panels)
      {
        // Hides every panel whose name differs, so an unknown name hides all five panels.
        panel.EnableInClassList(HiddenClass, panel.name != panelName);
      }

      // Account texts are rewritten on every panel switch, so a name changed in Options appears on
      // the next panel.
      RefreshAccountTexts();

      switch (panelName)
      {
        case "solo-panel":
          FillWorldList(Find<ScrollView>("solo-worlds"), host: false);
          break;

        case "host-panel":
          // The host fields are reloaded from the saved config each time the panel opens, so
          // values that were typed but never used for hosting are replaced.
          NetworkConfig network = Account.OpenServerData().Config.Network;
          Find<TextField>("host-port").SetValueWithoutNotify(network.Port.ToString());
          Find<TextField>("host-password").SetValueWithoutNotify(network.Password);
          Find<TextField>("host-admin-password").SetValueWithoutNotify(network.AdminPassword);
          Find<Toggle>("host-allow-nosteam").SetValueWithoutNotify(network.AllowNonSteam);
          FillWorldList(Find<ScrollView>("host-worlds"), host: true);
          break;

        case "join-panel":
          LocalProfile joinProfile = Account.Profile;
          Find<TextField>("join-address").SetValueWithoutNotify(joinProfile.JoinAddress);
          Find<TextField>("join-port").SetValueWithoutNotify(joinProfile.JoinPort.ToString());

          // Joining without Steam is switched on whenever Steam is unavailable, whatever the saved
          // choice.
          bool withoutSteam = joinProfile.ConnectWithoutSteam || !_steam.IsAvailable;
          Find<Toggle>("join-without-steam").SetValueWithoutNotify(withoutSteam);
          Find<TextField>("join-test-name").SetValueWithoutNotify(joinProfile.TestName.Length > 0 ? joinProfile.TestName : Account.DisplayName);
          Find<TextField>("join-test-name").EnableInClassList(HiddenClass, !withoutSteam);

          SetJoinStatus("");
          ShowDirect(show: !_steam.IsAvailable);
          // Reapplies the last chosen tab, which is Internet on the first open because
          // _showInternet starts true.
          ShowServerTab(_showFavourites, _showInternet);
          RefreshServers();
          break;
      }
    }

    private void RefreshAccountTexts()
    {
      string name = Account.DisplayName;

      Find<Label>("steam-status").text = _steam.IsAvailable
        ? "Signed in with Steam as " + Account.SteamName + "  ·  you play as \"" + name + "\""
        : "Steam is not running: you can play solo and host. To join a server, tick \"Connect without Steam\".";

      Find<Label>("host-as").text = "You host as \"" + name + "\"" + (_steam.IsAvailable ? " (Steam)" : " (without Steam)") + ". Change your name in Options.";
      Find<Label>("join-as").text = _steam.IsAvailable
        ? "You join as \"" + name + "\" with your Steam account. Change your name in Options."
        : "Steam is not running, so you can only join without Steam.";
    }

    private void BindDisplayName()
    {
      TextField displayName = Find<TextField>("opt-display-name");
      displayName.maxLength = 24;
      displayName.SetValueWithoutNotify(Account.DisplayName);

      Find<Label>("opt-display-name-note").text = _steam.IsAvailable
        ? "Saved for your Steam account (" + Account.SteamName + "). Others see it, and it shows on what you build."
        : "Saved on this computer. Others see it, and it shows on what you build.";

      displayName.RegisterCallback<FocusOutEvent>(_ =>
      {
        // Typing exactly the Steam name (after trimming) stores an empty string instead of a copy
        // of it. The field is then reset from Account.DisplayName, which shows the name that is
        // actually in effect.
        Account.Profile.DisplayName = displayName.value.Trim() == Account.SteamName ? "" : displayName.value.Trim();
        Account.SaveProfile();
        displayName.SetValueWithoutNotify(Account.DisplayName);
        RefreshAccountTexts();
      });
    }

    // ------------------------------------------------------------------
    //  World and save lists
    // ------------------------------------------------------------------

    private void FillWorldList(ScrollView list, bool host)
    {
      // Rebuilt from scratch on every call; the Delete button calls it again to drop the deleted
      // world.
      list.Clear();

      ServerData data = Account.OpenServerData();
      IReadOnlyList<WorldInfo> worlds = data.Worlds.List();

      if (worlds.Count == 0)
      {
        var empty = new Label("No worlds yet. Create one below.");
        empty.AddToClassList("save-row__hint");
        list.Add(empty);
        return;
      }

      foreach (WorldInfo world in worlds)
      {
        var group = new VisualElement();

        var row = new VisualElement();
        row.AddToClassList("save-row");

        var label = new Label(string.Format("{0}   ·   seed {1}   ·   {2:yyyy-MM-dd HH:mm}   ·   ", world.Name, world.Seed, world.LastPlayedUtc.ToLocalTime()) + ServerConsole.PlayTime(world.Tick));
        label.AddToClassList("save-row__label");
        row.Add(label);

        // Copied into a local so that each row's callbacks keep their own world name.
        string worldName = world.Name;
        row.Add(ActionButton(host ? "Host" : "Play", () =>
        {
          if (host)
          {
            HostWorld(worldName, null);
          }
          else
          {
            PlaySolo(worldName, null);
          }
        }));

        var saves = new VisualElement();
        // The saves group starts hidden and is filled only when it is opened.
        saves.AddToClassList(HiddenClass);

        Button savesButton = ActionButton("Saves", null);
        savesButton.clicked += () =>
        {
          // opened is true when the group was hidden before this click; each opening reads the
          // saves again, and closing only hides them.
          bool opened = saves.ClassListContains(HiddenClass);
          saves.EnableInClassList(HiddenClass, !opened);
          if (opened)
          {
            FillSaves(saves, worldName, host, list);
          }
        };
        row.Add(savesButton);

        // Needs two clicks; see ConfirmButton.
        row.Add(ConfirmButton("Delete", () =>
        {
          Account.OpenServerData().Worlds.Delete(worldName);
          FillWorldList(list, host);
        }));

        group.Add(row);
        group.Add(saves);
        list.Add(group);
      }
    }

    private void FillSaves(VisualElement container, string world, bool host, ScrollView list)
    {
      container.Clear();

      // The store is captured by this list's Delete buttons, which delete through it and then
      // refill the same container.
      SaveStore store = Account.OpenServerData().Worlds.Saves(world);
      IReadOnlyList<SaveInfo> saves = store.List();

      if (saves.Count == 0)
      {
        var empty = new Label("No saves yet: the world starts fresh.");
        empty.AddToClassList("save-row__hint");
        container.Add(empty);
        return;
      }

      foreach (SaveInfo save in saves)
      {
        var row = new VisualElement();
        row.AddToClassList("save-row");
        row.AddToClassList("save-row--sub");

        var label = new Label(string.Format("{0}   ·   {1:yyyy-MM-dd HH:mm}   ·   {2}", save.Name, save.SavedAt, ServerConsole.PlayTime(save.Tick)));
        label.AddToClassList("save-row__label");
        row.Add(label);

        string saveName = save.Name;
        // Hosting or loading here passes this save's name, whereas the world row passes null.
        row.Add(ActionButton(host ? "Host" : "Load", () =>
        {
          if (host)
          {
            HostWorld(world, saveName);
          }
          else
          {
            PlaySolo(world, saveName);
          }
        }));

        row.Add(ConfirmButton("Delete", () =>
        {
          store.Delete(saveName);
          FillSaves(container, world, host, list);
        }));

        container.Add(row);
      }
    }

    // ------------------------------------------------------------------
    //  Small UI helpers
    // ------------------------------------------------------------------

    private static Button ActionButton(string text, Action action)
    {
      var button = new Button { text = text, focusable = false };
      button.AddToClassList("action-button");
      if (action != null)
      {
        button.clicked += action;
      }

      return button;
    }

    /// <summary>A button's second click is the confirmation (it says "Sure?" after the first).</summary>
    private static Button ConfirmButton(string text, Action action)
    {
      Button button = ActionButton(text, null);
      button.AddToClassList("danger");
      button.clicked += () =>
      {
        // The first click only relabels the button; once it reads "Sure?", every further click
        // runs the action. Rows rebuilt after a delete get fresh buttons.
        if (button.text != "Sure?")
        {
          button.text = "Sure?";
          return;
        }

        action();
      };
      return button;
    }

    private void ShowNotice(string message)
    {
      Label notice = Find<Label>("notice");
      notice.text = message;
      notice.EnableInClassList(HiddenClass, false);
      // Every notice also sends the menu back to the main panel.
      Show("main-panel");
    }

    private void SetJoinStatus(string text)
    {
      Find<Label>("join-status").text = text;
    }

    private void Bind(string buttonName, Action action)
    {
      Button button = Find<Button>(buttonName);
      button.focusable = false;
      button.clicked += action;
    }

    private T Find<T>(string elementName) where T : VisualElement
    {
      // Q returns the first descendant that has this name and type, or null.
      var element = _root.Q<T>(elementName);
      if (element == null)
      {
        // Failing loudly here turns a renamed UXML element into an immediate error rather than a
        // null reference later.
        throw new InvalidOperationException("MainMenuController: no " + typeof(T).Name + " named '" + elementName + "' in the UXML.");
      }

      return element;
    }
  }
}
