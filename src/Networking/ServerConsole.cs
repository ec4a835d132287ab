/*
 * Turns one typed command line into answer lines: Execute splits off a lowercase command word, and
 * Run switches on it. Run then either reads state into text (players, profiles, saves, worlds,
 * bans) or changes it through the host, its game server and its settings. Each settings change is
 * followed by StoreSettings on the host. Item, material and blueprint changes are not applied here
 * but queued on the server as system commands. A caller whose Name is null stands for the console:
 * it is shown as "Server" or "The server" in broadcasts, and it skips the "yourself" and "(you)"
 * checks.
 */
namespace FenraTix.Networking;

using FenraTix.Networking.Data;
using FenraTix.Networking.Identity;
using FenraTix.Networking.Protocol;
using FenraTix.Networking.Saves;
using FenraTix.Simulation;
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Items;

/// <summary>
/// The commands typed at the server, both in its console window and to an admin who is playing
/// (<see cref="MessageType.AdminCommand"/>).
/// </summary>
public sealed class ServerConsole
{
    /// <summary>
    /// The only state this class keeps. Server and Settings below are read from the host on every
    /// access and are never cached, so each command acts on whatever the host holds at that moment.
    /// </summary>
    private readonly ServerHost _host;

    public ServerConsole(ServerHost host)
    {
        _host = host;
    }

    private GameServer Server => _host.Server;
    private ServerSettings Settings => _host.Settings;

    /// <summary>
    /// Runs one command and returns its answer lines.
    /// </summary>
    public IReadOnlyList<string> Execute(string line, bool fromConsole = false, PlayerInfo caller = default)
    {
        var output = new List<string>();

        // A null line is treated as empty. Splitting with RemoveEmptyEntries collapses runs of
        // spaces, so "  kick  3  afk " gives ["kick", "3", "afk"]. Only the command word is
        // lowercased below; arguments keep their case.
        var parts = (line ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var command = parts.Length > 0 ? parts[0].ToLowerInvariant() : null;
        // An empty or all-blank line produces no answer lines at all, not even an error.
        if (command == null)
        {
            return output;
        }

        // Lets the slash be left out, so "save 2" and "/save 2" run the same case.
        if (!command.StartsWith("/"))
        {
            command = "/" + command;
        }

        // Because the tokens are rejoined with single spaces, "/say hi   there" broadcasts "hi
        // there". Commands that take free text use rest, while commands that take ids use parts.
        var rest = parts.Length > 1 ? string.Join(" ", parts.Skip(1)) : "";

        try
        {
            // Only these four exception types become an answer line; any other exception from a
            // command propagates to the caller of Execute.
            Run(command, parts, rest, fromConsole, caller, output);
        }
        catch (Exception error) when (error is InvalidOperationException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            output.Add(error.Message);
        }

        return output;
    }

    /// <summary>
    /// parts[0] is the original, un-normalised command token; command is the normalised one. Cases
    /// that index parts count the command as index 0.
    /// </summary>
    private void Run(string command, string[] parts, string rest, bool fromConsole, PlayerInfo caller, List<string> output)
    {
        switch (command)
        {
            case "/help":
                output.Add("Players: /players  /profiles  /say <text>  /kick <id> [reason]  /ban <id> [reason]");
                output.Add("         /banip <address or steam:id> [reason]  /unban <address, id or name>  /bans  /op <id>  /deop <id>  /forget <id> (delete an offline player's profile)");
                output.Add("Admin:   /give <id> <item> <count>  /unlimited <id> [on|off]  /learn <node id|all>");
                output.Add($"Worlds:  /status  /worlds  /saves  /save [slot 1-{Settings.ManualSaveSlots} or name]  /load <save>");
                output.Add("         /world <name> [save]  /newworld <name> [seed]");
                output.Add("Server:  /pause  /resume  /autosave <minutes>  /maxplayers <1-6>  /password <text|off>");
                // /quit is only advertised to the console, matching the check in the /quit case.
                output.Add("         /nosteam <on|off>  /motd <text|off>  /give <player id> <item> <count>" + (fromConsole ? "  /quit" : ""));
                break;

            case "/status":
                var uptime = DateTime.UtcNow - _host.StartedUtc;
                // The state reads "running" when the server runs. Otherwise it reads "paused" when
                // the pause flag is set, and "paused (nobody connected)" when the server is
                // stopped without the flag.
                output.Add($"World \"{_host.CurrentWorld.Name}\" (seed {Server.World.Map.Seed}), tick {Server.World.Tick}, {_host.Ups:0.0} UPS, {(Server.IsRunning ? "running" : Server.IsPaused ? "paused" : "paused (nobody connected)")}.");
                // The world checksum is computed fresh on every /status call.
                output.Add($"{Server.Players.Count}/{Settings.MaxPlayers} players, CRC32 {Server.World.ComputeChecksum():X8}, " +
                           $"autosave every {Settings.AutosaveMinutes} min, up {(int)uptime.TotalHours} h {uptime.Minutes:00} min.");
                output.Add($"Steam logins: {(Server.Verifier?.IsAvailable == true ? "checked by Steam" : "unavailable")}; " +
                           $"without Steam: {(Settings.AllowNonSteam ? "allowed" : "refused")}.");
                break;

            case "/players":
                foreach (var player in Server.Players)
                {
                    // Because the console caller has no Name, the console never sees a player
                    // marked "(you)".
                    output.Add($"{player.Id}: {player.Name}  [{Describe(player.Identity)}]{(player.IsAdmin ? "  admin" : "")}{(player.Id == caller.Id && caller.Name != null ? "  (you)" : "")}");
                }

                if (Server.Players.Count == 0)
                {
                    output.Add("Nobody is connected.");
                }
                break;

            case "/profiles":
                foreach (var profile in Server.Profiles.All)
                {
                    // Play time is split from seconds; for example, 5430 s gives 5430/3600 = 1 h
                    // and 5430/60 % 60 = 30, so "1 h 30 min".
                    output.Add($"{profile.Id}: {profile.DisplayName}  [{Describe(profile.Identity)}]" +
                               $"  last here {profile.LastSeenUtc.ToLocalTime():yyyy-MM-dd HH:mm}, {profile.PlaySeconds / 3600} h {profile.PlaySeconds / 60 % 60:00} min" +
                               $"{(profile.IsAdmin ? ", admin" : "")}{(Server.IsOnline(profile.Id) ? ", online" : "")}");
                }

                // Run always starts with an empty list, so an empty output here means no profiles
                // were listed.
                if (output.Count == 0)
                {
                    output.Add("No players have joined yet.");
                }
                break;

            case "/say":
                if (rest.Length == 0)
                {
                    output.Add("Usage: /say <text>");
                    break;
                }
                // In-game admins are named in the broadcast; the console speaks as "Server".
                Server.Broadcast($"[{caller.Name ?? "Server"}] {rest}");
                output.Add($"Said: {rest}");
                break;

            case "/save":
                string saved;
                // With no argument, the game is saved to manual slot 1.
                if (rest.Length == 0)
                {
                    saved = _host.SaveManualSlot(1);
                }
                else if (int.TryParse(rest, out var slot))
                {
                    // Any text that parses as an integer is taken as a slot number, so "/save 0"
                    // is refused rather than saved under the name "0".
                    if (slot < 1 || slot > Settings.ManualSaveSlots)
                    {
                        output.Add($"Manual slots are 1-{Settings.ManualSaveSlots}.");
                        break;
                    }
                    saved = _host.SaveManualSlot(slot);
                }
                else
                {
                    // Non-numeric text becomes a named save. The host returns the name it actually
                    // used, and the messages below show that name.
                    saved = _host.Save(rest);
                }

                Server.Broadcast($"The server saved the game ({saved}).");
                output.Add($"Saved {_host.CurrentWorld.Name}/{saved}.");
                break;

            case "/saves":
                var store = _host.Saves;
                // No save store means the host has nowhere on disk to list saves from.
                if (store == null)
                {
                    output.Add("This game is not saved to disk.");
                    break;
                }

                output.Add($"Saves of \"{_host.CurrentWorld.Name}\" (newest first):");
                foreach (var info in store.List())
                {
                    output.Add($"  {info.Name,-20} {info.SavedAt:yyyy-MM-dd HH:mm}  {PlayTime(info.Tick)}");
                }
                break;

            case "/load":
                if (rest.Length == 0)
                {
                    output.Add("Usage: /load <save>  (see /saves; another world: /world <name> [save])");
                    break;
                }
                _host.LoadSave(rest);
                // The messages show the name as SaveStore.Sanitize turns it, not the raw text.
                Server.Broadcast($"{caller.Name ?? "The server"} loaded {_host.CurrentWorld.Name}/{SaveStore.Sanitize(rest)}.");
                output.Add($"Loaded {SaveStore.Sanitize(rest)}.");
                break;

            case "/worlds":
                if (_host.Data.Worlds == null)
                {
                    output.Add("This game has no world folder.");
                    break;
                }

                foreach (var world in _host.Data.Worlds.List())
                {
                    output.Add($"{(world.Name == _host.CurrentWorld.Name ? "* " : "  ")}{world.Name,-20} seed {world.Seed}, " +
                               $"last played {world.LastPlayedUtc.ToLocalTime():yyyy-MM-dd HH:mm}, {PlayTime(world.Tick)}");
                }
                break;

            case "/world":
                if (parts.Length < 2)
                {
                    output.Add("Usage: /world <name> [save]  (see /worlds)");
                    break;
                }

                // The part after the world's name may be a save to load into it, but only if that world and save
                // really exist.
                var worldName = rest;
                string save = null;
                // For example, "/world My Base auto" loads save "auto" into world "My Base", but
                // only if both exist. If they do not, the whole text "My Base auto" is passed on
                // as the world name with no save.
                if (parts.Length > 2 && _host.Data.Worlds != null)
                {
                    var combined = string.Join(" ", parts.Skip(1).Take(parts.Length - 2));
                    if (_host.Data.Worlds.Exists(combined) && _host.Data.Worlds.Saves(combined).Exists(parts[^1]))
                    {
                        worldName = combined;
                        save = parts[^1];
                    }
                }

                _host.SwitchWorld(worldName, save);
                Server.Broadcast($"{caller.Name ?? "The server"} switched to the world \"{_host.CurrentWorld.Name}\".");
                output.Add($"Running \"{_host.CurrentWorld.Name}\".");
                break;

            case "/newworld":
                if (parts.Length < 2)
                {
                    output.Add("Usage: /newworld <name> [seed]");
                    break;
                }

                // The seed is a trailing token if it parses as one.
                ulong newSeed = 0;
                var newName = rest;
                // NumberStyles.None accepts digits only, with no sign or spaces. "/newworld Alpha
                // 42" gives world "Alpha" with seed 42, while "/newworld Alpha -5" gives a world
                // named "Alpha -5" with seed 0.
                if (parts.Length > 2 && ulong.TryParse(parts[^1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var typedSeed))
                {
                    newSeed = typedSeed;
                    newName = string.Join(" ", parts.Skip(1).Take(parts.Length - 2));
                }

                var created = _host.NewWorld(newName, newSeed, 0);
                Server.Broadcast($"{caller.Name ?? "The server"} started a new world, \"{created.Name}\" (seed {created.Seed}).");
                output.Add($"Created and running \"{created.Name}\" (seed {created.Seed}).");
                break;

            case "/kick":
            case "/ban":
                var ban = command == "/ban";
                // A kick needs a player who is connected now; a ban only needs a known profile, so
                // offline players can be banned. A non-numeric or unknown id falls back to the
                // usage line.
                if (parts.Length < 2 || !int.TryParse(parts[1], out var kickId) ||
                    (!ban ? !Server.IsOnline(kickId) : Server.Profiles.Find(kickId) == null))
                {
                    output.Add($"Usage: {command} <id> [reason]  (ids: {(!ban ? "/players" : "/players or /profiles")})");
                    break;
                }

                // Only in-game callers are stopped from targeting themselves; the console has no
                // id of its own here.
                if (caller.Name != null && kickId == caller.Id)
                {
                    output.Add($"You cannot {command[1..]} yourself.");
                    break;
                }

                // The reason is the text after the id. Without one, a default reason is used that
                // matches the action.
                var reason = parts.Length > 2 ? string.Join(" ", parts.Skip(2)) : ban ? "Banned by an admin." : "Kicked by an admin.";
                if (ban)
                {
                    // Ban returns false for the host, and this line reports that case instead of a
                    // success.
                    output.Add(Server.Ban(kickId, reason) ? $"Banned player {kickId}." : "The host cannot be banned.");
                }
                else
                {
                    Server.Kick(kickId, reason);
                    output.Add($"Kicked player {kickId}.");
                }
                break;

            case "/banip":
                if (parts.Length < 2)
                {
                    output.Add("Usage: /banip <address or steam:id> [reason]");
                    break;
                }

                var banReason = parts.Length > 2 ? string.Join(" ", parts.Skip(2)) : "Banned by an admin.";
                // parts[1] is passed as typed. BanValue returning false is reported as the value
                // already being on the ban list.
                output.Add(Server.BanValue(parts[1], banReason) ? $"Banned {parts[1]}." : $"{parts[1]} is already banned.");
                break;

            case "/unban":
                if (rest.Length == 0)
                {
                    output.Add("Usage: /unban <address, steam:id or name>  (see /bans)");
                    break;
                }

                var unbanned = Server.Unban(rest);
                // Unban returns how many entries it lifted; zero means nothing matched the text.
                output.Add(unbanned > 0 ? $"Lifted {unbanned} ban(s) on {rest}." : $"{rest} is not banned.");
                break;

            case "/bans":
                foreach (var entry in Server.Bans.All)
                {
                    output.Add($"{entry.Value}{(entry.Name.Length > 0 ? $" ({entry.Name})" : "")}  {entry.BannedUtc.ToLocalTime():yyyy-MM-dd}{(entry.Reason.Length > 0 ? $"  {entry.Reason}" : "")}");
                }

                // As in /profiles, an empty output means the ban list produced no lines.
                if (output.Count == 0)
                {
                    output.Add("Nobody is banned.");
                }
                break;

            case "/op":
            case "/deop":
                // The target must have a profile, so /op and /deop also work on offline players.
                if (parts.Length < 2 || !int.TryParse(parts[1], out var opTarget) || Server.Profiles.Find(opTarget) == null)
                {
                    output.Add($"Usage: {command} <id>  (ids: /profiles)");
                    break;
                }

                var admin = command == "/op";
                Server.SetAdmin(opTarget, admin);
                // The profile is looked up again after SetAdmin, so the message uses its display
                // name.
                output.Add($"{Server.Profiles.Find(opTarget).DisplayName} is {(admin ? "now" : "no longer")} an admin.");
                break;

            case "/unlimited":
                var unlimitedParts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // The id must be a positive integer; zero and negative ids fall back to the usage
                // line.
                if (unlimitedParts.Length < 1 || !int.TryParse(unlimitedParts[0], out var unlimitedId) || unlimitedId <= 0)
                {
                    output.Add("Usage: /unlimited <player id> [on|off]");
                    break;
                }
                // Any second word other than "off", in any case, turns unlimited materials on. For
                // example, "/unlimited 2 maybe" turns them on for player 2.
                var unlimitedOn = unlimitedParts.Length < 2 || !unlimitedParts[1].Equals("off", StringComparison.OrdinalIgnoreCase);
                Server.QueueSystemCommand(new SetUnlimitedMaterialsCommand(0, unlimitedId, unlimitedOn));
                output.Add($"Unlimited materials {(unlimitedOn ? "on" : "off")} for player {unlimitedId}.");
                break;

            case "/learn":
                var learnIds = new List<int>();
                // "all" queues one unlock command for every node in the matrix, in the matrix's
                // order.
                if (rest.Trim().Equals("all", StringComparison.OrdinalIgnoreCase))
                {
                    learnIds.AddRange(BlueprintMatrix.Nodes.Select(n => n.Id));
                }
                else if (int.TryParse(rest.Trim(), out var singleId) && BlueprintMatrix.Find(singleId) != null)
                {
                    learnIds.Add(singleId);
                }
                else
                {
                    output.Add("Usage: /learn <node id|all>   (" + string.Join(", ", BlueprintMatrix.Nodes.Select(n => $"{n.Id} {n.Name}")) + ")");
                    break;
                }
                foreach (var id in learnIds)
                {
                    Server.QueueSystemCommand(new UnlockNodeCommand(0, id));
                }
                // The singular message is chosen by the count of ids, not by whether "all" was
                // typed.
                output.Add(learnIds.Count == 1 ? $"Learned {BlueprintMatrix.Find(learnIds[0]).Name} (and what it needs)." : "Learned the whole Blueprint Matrix.");
                break;

            case "/forget":
                if (parts.Length < 2 || !int.TryParse(parts[1], out var forgetId) || Server.Profiles.Find(forgetId) == null)
                {
                    output.Add("Usage: /forget <id>  (ids: /profiles)");
                    break;
                }

                // Only offline profiles may be deleted; an online player must be kicked first.
                if (Server.IsOnline(forgetId))
                {
                    output.Add("That player is online. Kick them first.");
                    break;
                }

                var forgotten = Server.Profiles.Find(forgetId).DisplayName;
                Server.Profiles.Delete(forgetId);
                output.Add($"Deleted the profile of {forgotten} (id {forgetId}). What they built stays in the world.");
                break;

            case "/pause":
                Server.IsPaused = true;
                Server.Broadcast("An admin paused the game.");
                output.Add("Paused.");
                break;

            case "/resume":
                Server.IsPaused = false;
                Server.Broadcast("The game is running again.");
                // Clearing the pause flag does not start the simulation on its own when nobody is
                // connected, and the reply says so.
                output.Add("Running" + (!Server.IsRunning ? " once someone is connected." : "."));
                break;

            case "/autosave":
                // The interval must be a whole number of minutes from 1 to 120; anything else only
                // shows the current value.
                if (!int.TryParse(rest, out var minutes) || minutes < 1 || minutes > 120)
                {
                    output.Add($"Usage: /autosave <minutes 1-120>  (now {Settings.AutosaveMinutes})");
                    break;
                }
                Settings.AutosaveMinutes = minutes;
                _host.StoreSettings();
                output.Add($"Autosave every {minutes} min.");
                break;

            case "/maxplayers":
                if (!int.TryParse(rest, out var max) || max < 1 || max > ServerSettings.MaxPlayerLimit)
                {
                    output.Add($"Usage: /maxplayers <1-6>  (now {Settings.MaxPlayers})");
                    break;
                }
                Settings.MaxPlayers = max;
                _host.StoreSettings();
                output.Add($"Up to {max} players.");
                break;

            case "/password":
                if (rest.Length == 0)
                {
                    output.Add("Usage: /password <text>  or  /password off");
                    break;
                }
                // "off", in any case, stores an empty password, which the reply treats as "no
                // password needed". Any other text becomes the password exactly as rejoined in
                // rest.
                Settings.Password = rest.Equals("off", StringComparison.OrdinalIgnoreCase) ? "" : rest;
                _host.StoreSettings();
                // The reply says the password is for new connections.
                output.Add(Settings.Password.Length != 0 ? "Password set (for new connections)." : "No password needed to join.");
                break;

            case "/nosteam":
                // rest is never null here, so TryParseOnOff can trim it directly.
                if (!TryParseOnOff(rest, out var allow))
                {
                    output.Add($"Usage: /nosteam <on|off>  (now {(Settings.AllowNonSteam ? "on" : "off")})");
                    break;
                }
                Settings.AllowNonSteam = allow;
                _host.StoreSettings();
                output.Add(allow ? "Players may connect without Steam." : "Only Steam players may connect from now on.");
                break;

            case "/give":
                var giveParts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Exactly three tokens are required. Underscores are removed before a
                // case-insensitive enum parse, so "cast_iron" matches CastIron. IsDefined rejects
                // numeric text such as "999", which Enum.TryParse would otherwise accept as a
                // value. None is refused as an item.
                if (giveParts.Length != 3 || !int.TryParse(giveParts[0], out var giveTo) || !int.TryParse(giveParts[2], out var giveCount) || giveCount <= 0 ||
                    !Enum.TryParse<ItemType>(giveParts[1].Replace("_", ""), true, out var giveItem) || giveItem == ItemType.None ||
                    !Enum.IsDefined(typeof(ItemType), giveItem))
                {
                    output.Add("Usage: /give <player id> <item> <count>   e.g. /give 1 CastIron 200 (items: " +
                        string.Join(", ", Enum.GetNames(typeof(ItemType)).Skip(1)) + ")");
                    break;
                }

                // The grant is queued rather than applied. The reply's wording leaves room for a
                // partial grant when the player's stacks are full.
                Server.QueueSystemCommand(new GiveItemsCommand(0, giveTo, giveItem, giveCount));
                output.Add($"Gave player {giveTo} {giveCount} {giveItem} (as far as their 20 stacks have room).");
                break;

            case "/motd":
                if (rest.Length == 0)
                {
                    output.Add($"Usage: /motd <text|off>  (now: {(Settings.WelcomeMessage.Length > 0 ? Settings.WelcomeMessage : "none")})");
                    break;
                }

                // As with /password, "off" stores an empty message, which the reply treats as
                // having no welcome message.
                Settings.WelcomeMessage = rest.Equals("off", StringComparison.OrdinalIgnoreCase) ? "" : rest;
                _host.StoreSettings();
                output.Add(Settings.WelcomeMessage.Length != 0 ? "Welcome message set." : "No welcome message.");
                break;

            case "/quit":
                // In-game admins cannot stop the server; only the console may.
                if (!fromConsole)
                {
                    output.Add("/quit only works in the server program itself.");
                    break;
                }
                // This only sets a flag on the host; the command itself stops nothing.
                _host.QuitRequested = true;
                output.Add("Shutting down.");
                break;

            default:
                output.Add("Unknown command. Type /help.");
                break;
        }
    }

    /// <summary>A save's age as a tick as "<n> min" or "<h> h <mm> min", as the game menu shows it.</summary>
    public static string PlayTime(long tick)
    {
        // Ticks are divided by 3600 to get whole minutes. For example, tick 270000 gives 75
        // minutes, which shows as "1 h 15 min"; tick 1800 gives "0 min".
        var minutes = tick / 3600;
        return minutes < 60 ? $"{minutes} min" : $"{minutes / 60} h {minutes % 60:00} min";
    }

    /// <summary>A login's readable form for the lists, or the identity as it is if it cannot be parsed.</summary>
    private static string Describe(string identity) =>
        PlayerIdentity.TryParse(identity, out var parsed) ? parsed.Describe() : identity;

    /// <summary>
    /// Matching ignores case and surrounding spaces. "on", "yes", "true" and "1" give true; "off",
    /// "no", "false" and "0" give false. Anything else returns false, with value also false.
    /// </summary>
    private static bool TryParseOnOff(string text, out bool value)
    {
        switch (text.Trim().ToLowerInvariant())
        {
            case "on" or "yes" or "true" or "1":
                value = true;
                return true;
            case "off" or "no" or "false" or "0":
                value = false;
                return true;
            default:
                value = false;
                return false;
        }
    }
}
