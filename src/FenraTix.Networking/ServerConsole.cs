/*
 * Parses one typed server command and carries it out against the host and its game server,
 * returning the lines to show whoever typed it. Execute turns the line into a lowercase slash
 * command, the raw words and the rest of the text, then Run dispatches on the command in one
 * switch. Setting changes are written back through the host's StoreSettings, game changes are
 * queued as system commands, and many commands also broadcast a message to connected players. The
 * terminal is told apart from a player by the caller's Name being null, as it is in a default
 * PlayerInfo.
 */
namespace FenraTix.Networking
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using FenraTix.Networking.Data;
    using FenraTix.Networking.Identity;
    using FenraTix.Networking.Saves;
    using FenraTix.Simulation;
    using FenraTix.Simulation.Commands;
    using FenraTix.Simulation.Items;

    /// <summary>
    /// Commands typed to a server, from its console (<c>/save</c>) or by an admin-flagged player
    /// (<c>/op</c>, <c>/kick</c>, <c>/ban</c>, <c>/password</c>, <c>/maxplayers</c>, <c>/load</c>,
    /// <c>/players</c>).
    /// </summary>
    public sealed class ServerConsole
    {
        /// <summary>
        /// The host is the way to the live server, settings, world data and saves; the two
        /// shorthand properties below read through it on each access rather than caching anything.
        /// </summary>
        private readonly ServerHost _host;

        public ServerConsole(ServerHost host)
        {
            _host = host;
        }

        private GameServer Server => _host.Server;

        private ServerSettings Settings => _host.Settings;

        /// <param name="fromConsole">Typed into the server's own terminal, not by a player.</param>
        /// <param name="caller">The player who typed it. Default: the terminal.</param>
        /// <returns>Lines to show the caller.</returns>
        public IReadOnlyList<string> Execute(string line, bool fromConsole = false, PlayerInfo caller = default)
        {
            // Blank or null input yields an empty list and runs nothing.
            var output = new List<string>();
            // Splitting on spaces with empty entries removed collapses runs of spaces, so "/kick
            // 3  griefing" gives the words /kick, 3 and griefing.
            string[] parts = (line ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return output;
            }

            // The command word is matched without regard to case and the slash is optional, so
            // "SAVE", "save" and "/save" all reach the same case.
            string command = parts[0].ToLowerInvariant();
            if (!command.StartsWith("/"))
            {
                command = "/" + command;
            }

            // Everything after the command word, rejoined with single spaces; commands that take
            // free text or a name read this rather than the separate words.
            string rest = parts.Length > 1 ? string.Join(" ", parts.Skip(1)) : "";
            // Only these exception types are turned into a reply line; any other exception
            // propagates out of Execute to its caller.
            try
            {
                Run(command, parts, rest, fromConsole, caller, output);
            }
            catch (Exception exception) when (
                exception is InvalidOperationException or
                System.IO.IOException or System.IO.InvalidDataException or
                UnauthorizedAccessException)
            {
                // The message is appended after any lines the command had already added before it
                // threw.
                output.Add(exception.Message);
            }

            return output;
        }

        /// <summary>
        /// Replies are appended to the list passed in, and /profiles and /bans rely on it still
        /// being empty when they start.
        /// </summary>
        private void Run(
            string command,
            string[] parts,
            string rest,
            bool fromConsole,
            PlayerInfo caller,
            List<string> output)
        {
            switch (command)
            {
                // /quit is listed only for the terminal, matching the check in its own case below.
                case "/help":
                    output.Add("Players: /players  /profiles  /say <text>  /kick <id> [reason]  /ban <id> [reason]");
                    output.Add("         /banip <address or steam:id> [reason]  /unban <address, id or name>  /bans  /op <id>  /deop <id>  /forget <id> (delete an offline player's profile)");
                    output.Add("Admin:   /give <id> <item> <count>  /unlimited <id> [on|off]  /learn <node id|all>");
                    output.Add($"Worlds:  /status  /worlds  /saves  /save [slot 1-{Settings.ManualSaveSlots} or name]  /load <save>");
                    output.Add("         /world <name> [save]  /newworld <name> [seed]");
                    output.Add("Server:  /pause  /resume  /autosave <minutes>  /maxplayers <1-6>  /password <text|off>");
                    output.Add("         /nosteam <on|off>  /motd <text|off>  /give <player id> <item> <count>" + (fromConsole ? "  /quit" : ""));
                    break;

                case "/players":
                    // The "(you)" mark needs a non-null caller name, so the terminal's default
                    // caller, whose Id is 0, never marks a player.
                    foreach (var player in Server.Players)
                    {
                        output.Add($"{player.Id}: {player.Name}  [{Describe(player.Identity)}]{(player.IsAdmin ? "  admin" : "")}" +
                                   (player.Id == caller.Id && caller.Name != null ? "  (you)" : ""));
                    }

                    if (Server.Players.Count == 0)
                    {
                        output.Add("Nobody is connected.");
                    }

                    break;

                case "/profiles":
                    foreach (var profile in Server.Profiles.All)
                    {
                        // Play time is split from seconds, e.g. 7385 seconds gives 7385 / 3600 = 2
                        // hours and 7385 / 60 % 60 = 3 minutes, shown as "2 h 03 min".
                        output.Add($"{profile.Id}: {profile.DisplayName}  [{Describe(profile.Identity)}]  last here {profile.LastSeenUtc.ToLocalTime():yyyy-MM-dd HH:mm}, " +
                                   $"{profile.PlaySeconds / 3600} h {profile.PlaySeconds / 60 % 60:00} min{(profile.IsAdmin ? ", admin" : "")}" +
                                   (Server.IsOnline(profile.Id) ? ", online" : ""));
                    }

                    // The list was empty on entry, so no lines here means no stored profiles.
                    if (output.Count == 0)
                    {
                        output.Add("No players have joined yet.");
                    }

                    break;

                case "/say":
                    if (rest.Length == 0)
                    {
                        output.Add("Usage: /say <text>");
                    }
                    else
                    {
                        // A player's name prefixes the broadcast; the terminal appears as Server.
                        Server.Broadcast("[" + (caller.Name ?? "Server") + "] " + rest);
                        output.Add("Said: " + rest);
                    }

                    break;

                case "/give":
                    string[] give = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Exactly three words are needed. The item name has underscores removed and is
                    // parsed ignoring case, so cast_iron matches CastIron; IsDefined rejects a
                    // number such as 999 that Enum.TryParse accepts without it naming a member,
                    // None is refused, and the count must be positive.
                    if (give.Length != 3 || !int.TryParse(give[0], out int giveTarget) ||
                        !int.TryParse(give[2], out int giveCount) || giveCount <= 0 ||
                        !Enum.TryParse(give[1].Replace("_", ""), ignoreCase: true, out ItemType giveType) ||
                        giveType == ItemType.None || !Enum.IsDefined(typeof(ItemType), giveType))
                    {
                        // The usage text lists every item name except the first one in the enum.
                        output.Add("Usage: /give <player id> <item> <count>   e.g. /give 1 CastIron 200 (items: " +
                                   string.Join(", ", Enum.GetNames(typeof(ItemType)).Skip(1)) + ")");
                    }
                    else
                    {
                        // The gift is only queued here, so the reply reports the request, not the
                        // amount actually given.
                        Server.QueueSystemCommand(new GiveItemsCommand(0, giveTarget, giveType, giveCount));
                        output.Add($"Gave player {giveTarget} {giveCount} {giveType} (as far as their 20 stacks have room).");
                    }

                    break;

                case "/unlimited":
                    string[] unlimited = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (unlimited.Length < 1 || !int.TryParse(unlimited[0], out int unlimitedPlayer) || unlimitedPlayer <= 0)
                    {
                        output.Add("Usage: /unlimited <player id> [on|off]");
                    }
                    else
                    {
                        // Only an explicit "off" revokes: no second word, "on" or any other word
                        // grants, e.g. "/unlimited 3 maybe" turns it on.
                        bool grant = unlimited.Length < 2 || !unlimited[1].Equals("off", StringComparison.OrdinalIgnoreCase);
                        Server.QueueSystemCommand(new SetUnlimitedMaterialsCommand(0, unlimitedPlayer, grant));
                        output.Add($"Unlimited materials {(grant ? "on" : "off")} for player {unlimitedPlayer}.");
                    }

                    break;

                case "/learn":
                    var learnIds = new List<int>();
                    // "all" queues one unlock for each node in the matrix; otherwise the text must
                    // be an id that BlueprintMatrix.Find resolves.
                    if (rest.Trim().Equals("all", StringComparison.OrdinalIgnoreCase))
                    {
                        learnIds.AddRange(BlueprintMatrix.Nodes.Select(node => node.Id));
                    }
                    else if (int.TryParse(rest.Trim(), out int learnId) && BlueprintMatrix.Find(learnId) != null)
                    {
                        learnIds.Add(learnId);
                    }
                    else
                    {
                        output.Add("Usage: /learn <node id|all>   (" + string.Join(", ", BlueprintMatrix.Nodes.Select(node => $"{node.Id} {node.Name}")) + ")");
                        // Leaving the switch here skips both the queueing and the success reply.
                        break;
                    }

                    foreach (int id in learnIds)
                    {
                        Server.QueueSystemCommand(new UnlockNodeCommand(0, id));
                    }

                    // A single id is named in the reply; more than one is reported as the whole
                    // matrix.
                    output.Add(learnIds.Count == 1
                        ? "Learned " + BlueprintMatrix.Find(learnIds[0]).Name + " (and what it needs)."
                        : "Learned the whole Blueprint Matrix.");
                    break;

                case "/forget":
                    // The id must belong to a stored profile, whether the player is online or not.
                    if (parts.Length < 2 || !int.TryParse(parts[1], out int forgotId) ||
                        Server.Profiles.Find(forgotId) == null)
                    {
                        output.Add("Usage: /forget <id>  (ids: /profiles)");
                    }
                    else if (Server.IsOnline(forgotId))
                    {
                        output.Add("That player is online. Kick them first.");
                    }
                    else
                    {
                        // The name is read before Delete so the reply can still name the player
                        // once the profile is gone.
                        string name = Server.Profiles.Find(forgotId).DisplayName;
                        Server.Profiles.Delete(forgotId);
                        output.Add($"Deleted the profile of {name} (id {forgotId}). What they built stays in the world.");
                    }

                    break;

                case "/motd":
                    if (rest.Length == 0)
                    {
                        output.Add("Usage: /motd <text|off>  (now: " +
                                   (Settings.WelcomeMessage.Length > 0 ? Settings.WelcomeMessage : "none") + ")");
                    }
                    else
                    {
                        // "off" in any case clears the message; any other text, spaces included,
                        // becomes the new one and is stored with the settings.
                        Settings.WelcomeMessage = rest.Equals("off", StringComparison.OrdinalIgnoreCase) ? "" : rest;
                        _host.StoreSettings();
                        output.Add(Settings.WelcomeMessage.Length == 0 ? "No welcome message." : "Welcome message set.");
                    }

                    break;

                case "/quit":
                    if (fromConsole)
                    {
                        // Only a flag on the host is set; this method stops nothing itself, and
                        // players get a refusal instead.
                        _host.QuitRequested = true;
                        output.Add("Shutting down.");
                    }
                    else
                    {
                        output.Add("/quit only works in the server program itself.");
                    }

                    break;

                case "/bans":
                    foreach (var entry in Server.Bans.All)
                    {
                        // Name and reason are left out when empty, and the ban date is shown in
                        // local time.
                        output.Add($"{entry.Value}{(entry.Name.Length > 0 ? " (" + entry.Name + ")" : "")}  {entry.BannedUtc.ToLocalTime():yyyy-MM-dd}" +
                                   (entry.Reason.Length > 0 ? "  " + entry.Reason : ""));
                    }

                    if (output.Count == 0)
                    {
                        output.Add("Nobody is banned.");
                    }

                    break;

                case "/nosteam":
                    // TryParseOnOff accepts on, yes, true, 1 and off, no, false, 0; anything else
                    // shows the current setting.
                    if (!TryParseOnOff(rest, out bool allow))
                    {
                        output.Add("Usage: /nosteam <on|off>  (now " + (Settings.AllowNonSteam ? "on" : "off") + ")");
                    }
                    else
                    {
                        Settings.AllowNonSteam = allow;
                        _host.StoreSettings();
                        output.Add(allow ? "Players may connect without Steam." : "Only Steam players may connect from now on.");
                    }

                    break;

                case "/world":
                    if (parts.Length < 2)
                    {
                        output.Add("Usage: /world <name> [save]  (see /worlds)");
                    }
                    else
                    {
                        string worldName = rest;
                        string? save = null;

                        // The last word is the save only when it names one of the world's slots, so
                        // that a world can still be called "castle two".
                        if (parts.Length > 2 && _host.Data.Worlds != null)
                        {
                            // For "/world castle two 3" this gives "castle two"; the split is kept
                            // only if that world exists and has a save named 3, otherwise "castle
                            // two 3" stays the world name and no save is passed.
                            string asSave = string.Join(" ", parts.Skip(1).Take(parts.Length - 2));
                            if (_host.Data.Worlds.Exists(asSave) && _host.Data.Worlds.Saves(asSave).Exists(parts[^1]))
                            {
                                worldName = asSave;
                                save = parts[^1];
                            }
                        }

                        // The save stays null when no trailing save name was recognized.
                        _host.SwitchWorld(worldName, save);
                        // The broadcast and reply read the world name back from the host after the
                        // switch, not from the typed text.
                        Server.Broadcast((caller.Name ?? "The server") + " switched to the world \"" + _host.CurrentWorld.Name + "\".");
                        output.Add("Running \"" + _host.CurrentWorld.Name + "\".");
                    }

                    break;

                case "/newworld":
                    if (parts.Length < 2)
                    {
                        output.Add("Usage: /newworld <name> [seed]");
                    }
                    else
                    {
                        // Without a trailing number the seed stays 0, and "/newworld 42" on its
                        // own names the world 42.
                        ulong seed = 0;
                        string newName = rest;
                        // NumberStyles.None accepts digits only, no sign, and the last word is
                        // taken as the seed whenever other words precede it, so "/newworld Area
                        // 51" makes a world named Area with seed 51.
                        if (parts.Length > 2 && ulong.TryParse(parts[^1], System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out ulong parsedSeed))
                        {
                            seed = parsedSeed;
                            newName = string.Join(" ", parts.Skip(1).Take(parts.Length - 2));
                        }

                        WorldInfo world = _host.NewWorld(newName, seed, 0);
                        // Name and seed in both messages come from the world the host returns.
                        Server.Broadcast($"{caller.Name ?? "The server"} started a new world, \"{world.Name}\" (seed {world.Seed}).");
                        output.Add($"Created and running \"{world.Name}\" (seed {world.Seed}).");
                    }

                    break;

                case "/saves":
                    // A null save store means this host keeps no saves on disk, so nothing is
                    // listed.
                    if (_host.Saves == null)
                    {
                        output.Add("This game is not saved to disk.");
                    }
                    else
                    {
                        output.Add("Saves of \"" + _host.CurrentWorld.Name + "\" (newest first):");
                        foreach (SaveInfo info in _host.Saves.List())
                        {
                            // Save names are left-aligned in 20 characters, and play time comes
                            // from the save's tick through PlayTime.
                            output.Add($"  {info.Name,-20} {info.SavedAt:yyyy-MM-dd HH:mm}  {PlayTime(info.Tick)}");
                        }
                    }

                    break;

                case "/worlds":
                    if (_host.Data.Worlds == null)
                    {
                        output.Add("This game has no world folder.");
                    }
                    else
                    {
                        foreach (WorldInfo world in _host.Data.Worlds.List())
                        {
                            // The running world is marked with an asterisk by comparing names.
                            output.Add($"{(world.Name == _host.CurrentWorld.Name ? "* " : "  ")}{world.Name,-20} seed {world.Seed}, " +
                                       $"last played {world.LastPlayedUtc.ToLocalTime():yyyy-MM-dd HH:mm}, {PlayTime(world.Tick)}");
                        }
                    }

                    break;

                case "/save":
                    if (rest.Length == 0)
                    {
                        // With no argument the game goes into manual slot 1.
                        string file = _host.SaveManualSlot(1);
                        Server.Broadcast("The server saved the game (" + file + ").");
                        output.Add("Saved " + _host.CurrentWorld.Name + "/" + file + ".");
                    }
                    else if (int.TryParse(rest, out int slot))
                    {
                        // Any whole number, even 0 or -3, is taken as a slot and range-checked
                        // rather than used as a save name.
                        if (slot < 1 || slot > Settings.ManualSaveSlots)
                        {
                            output.Add($"Manual slots are 1-{Settings.ManualSaveSlots}.");
                        }
                        else
                        {
                            string file = _host.SaveManualSlot(slot);
                            Server.Broadcast("The server saved the game (" + file + ").");
                            output.Add("Saved " + _host.CurrentWorld.Name + "/" + file + ".");
                        }
                    }
                    else
                    {
                        // Any other text is saved under that name; reply and broadcast show the
                        // file name the host returns.
                        string file = _host.Save(rest);
                        Server.Broadcast("The server saved the game (" + file + ").");
                        output.Add("Saved " + _host.CurrentWorld.Name + "/" + file + ".");
                    }

                    break;

                case "/load":
                    if (rest.Length == 0)
                    {
                        output.Add("Usage: /load <save>  (see /saves; another world: /world <name> [save])");
                    }
                    else
                    {
                        _host.LoadSave(rest);
                        // The loaded name is shown after SaveStore.Sanitize, not as typed.
                        Server.Broadcast((caller.Name ?? "The server") + " loaded " + _host.CurrentWorld.Name + "/" + SaveStore.Sanitize(rest) + ".");
                        output.Add("Loaded " + SaveStore.Sanitize(rest) + ".");
                    }

                    break;

                case "/kick":
                case "/ban":
                    // Kick and ban share their parsing: a ban needs only a stored profile, so
                    // offline players can be banned, while a kick needs the player to be online.
                    bool ban = command == "/ban";
                    if (parts.Length < 2 || !int.TryParse(parts[1], out int target) ||
                        (ban ? Server.Profiles.Find(target) == null : !Server.IsOnline(target)))
                    {
                        output.Add($"Usage: {command} <id> [reason]  (ids: " + (ban ? "/players or /profiles" : "/players") + ")");
                    }
                    else if (caller.Name != null && target == caller.Id)
                    {
                        // Only a player caller is stopped from targeting themself; the terminal's
                        // default caller skips this check.
                        output.Add($"You cannot {command.Substring(1)} yourself.");
                    }
                    else
                    {
                        // Words after the id form the reason; without them a default reason names
                        // the action.
                        string reason = parts.Length > 2 ? string.Join(" ", parts.Skip(2)) : (ban ? "Banned by an admin." : "Kicked by an admin.");
                        if (ban)
                        {
                            // A false result from Ban is reported as the host being the target.
                            output.Add(Server.Ban(target, reason) ? $"Banned player {target}." : "The host cannot be banned.");
                        }
                        else
                        {
                            Server.Kick(target, reason);
                            output.Add($"Kicked player {target}.");
                        }
                    }

                    break;

                case "/banip":
                    if (parts.Length < 2)
                    {
                        output.Add("Usage: /banip <address or steam:id> [reason]");
                    }
                    else
                    {
                        string reason = parts.Length > 2 ? string.Join(" ", parts.Skip(2)) : "Banned by an admin.";
                        // The value is banned exactly as typed, and a false result from BanValue
                        // is reported as an existing ban.
                        output.Add(Server.BanValue(parts[1], reason) ? "Banned " + parts[1] + "." : parts[1] + " is already banned.");
                    }

                    break;

                case "/unban":
                    if (rest.Length == 0)
                    {
                        output.Add("Usage: /unban <address, steam:id or name>  (see /bans)");
                    }
                    else
                    {
                        // The whole rest is passed, so a name with spaces can be given; the
                        // returned count of lifted bans decides the reply.
                        int removed = Server.Unban(rest);
                        output.Add(removed > 0 ? $"Lifted {removed} ban(s) on {rest}." : rest + " is not banned.");
                    }

                    break;

                case "/op":
                case "/deop":
                    // Admin rights can be given to or taken from any stored profile, online or
                    // offline.
                    if (parts.Length < 2 || !int.TryParse(parts[1], out int opTarget) || Server.Profiles.Find(opTarget) == null)
                    {
                        output.Add($"Usage: {command} <id>  (ids: /profiles)");
                    }
                    else
                    {
                        bool admin = command == "/op";
                        Server.SetAdmin(opTarget, admin);
                        output.Add($"{Server.Profiles.Find(opTarget).DisplayName} is {(admin ? "now" : "no longer")} an admin.");
                    }

                    break;

                case "/pause":
                    Server.IsPaused = true;
                    Server.Broadcast("An admin paused the game.");
                    output.Add("Paused.");
                    break;

                case "/resume":
                    Server.IsPaused = false;
                    Server.Broadcast("The game is running again.");
                    // Clearing IsPaused need not start the game: IsRunning can stay false, which
                    // the reply reports as waiting for someone to connect.
                    output.Add("Running" + (Server.IsRunning ? "." : " once someone is connected."));
                    break;

                case "/status":
                    // Uptime uses whole TotalHours so it keeps counting past a day, e.g. 26.5
                    // hours shows as "26 h 30 min".
                    TimeSpan up = DateTime.UtcNow - _host.StartedUtc;
                    output.Add($"World \"{_host.CurrentWorld.Name}\" (seed {Server.World.Map.Seed}), tick {Server.World.Tick}, {_host.Ups:0.0} UPS, " +
                               (Server.IsRunning ? "running" : (Server.IsPaused ? "paused" : "paused (nobody connected)")) + ".");
                    // The world checksum is printed as eight uppercase hex digits.
                    output.Add($"{Server.Players.Count}/{Settings.MaxPlayers} players, CRC32 {Server.World.ComputeChecksum():X8}, " +
                               $"autosave every {Settings.AutosaveMinutes} min, up {(int)up.TotalHours} h {up.Minutes:00} min.");
                    // A missing verifier reads as unavailable, the same as one that reports it is
                    // not available.
                    output.Add("Steam logins: " + (Server.Verifier?.IsAvailable ?? false ? "checked by Steam" : "unavailable") +
                               "; without Steam: " + (Settings.AllowNonSteam ? "allowed" : "refused") + ".");
                    break;

                case "/autosave":
                    // Non-numbers and values outside 1 to 120 show the usage with the current
                    // setting.
                    if (!int.TryParse(rest, out int minutes) || minutes < 1 || minutes > 120)
                    {
                        output.Add($"Usage: /autosave <minutes 1-120>  (now {Settings.AutosaveMinutes})");
                    }
                    else
                    {
                        Settings.AutosaveMinutes = minutes;
                        _host.StoreSettings();
                        output.Add($"Autosave every {minutes} min.");
                    }

                    break;

                case "/maxplayers":
                    // The accepted range runs from 1 to ServerSettings.MaxPlayerLimit.
                    if (!int.TryParse(rest, out int count) || count < 1 || count > ServerSettings.MaxPlayerLimit)
                    {
                        output.Add($"Usage: /maxplayers <1-6>  (now {Settings.MaxPlayers})");
                    }
                    else
                    {
                        Settings.MaxPlayers = count;
                        _host.StoreSettings();
                        output.Add($"Up to {count} players.");
                    }

                    break;

                case "/password":
                    if (rest.Length == 0)
                    {
                        output.Add("Usage: /password <text>  or  /password off");
                    }
                    else
                    {
                        // "off" in any case clears the password; other text becomes the password
                        // and is stored with the settings.
                        Settings.Password = rest.Equals("off", StringComparison.OrdinalIgnoreCase) ? "" : rest;
                        _host.StoreSettings();
                        output.Add(Settings.Password.Length == 0 ? "No password needed to join." : "Password set (for new connections).");
                    }

                    break;

                default:
                    output.Add("Unknown command. Type /help.");
                    break;
            }
        }

        /// <summary>
        /// Converts ticks to play time at 3600 ticks per minute, e.g. 270000 ticks is 75 minutes,
        /// shown as "1 h 15 min"; fewer than 3600 ticks shows "0 min".
        /// </summary>
        public static string PlayTime(long tick)
        {
            long minutes = tick / 3600L;
            return minutes < 60 ? $"{minutes} min" : $"{minutes / 60} h {minutes % 60:00} min";
        }

        /// <summary>
        /// Uses the parsed identity's own description, or the raw string when it does not parse.
        /// </summary>
        private static string Describe(string identity)
        {
            return PlayerIdentity.TryParse(identity, out PlayerIdentity parsed) ? parsed.Describe() : identity;
        }

        /// <summary>
        /// Matches the trimmed, lowercased text against four words for on and four for off; on
        /// failure value is false and the caller shows its usage line.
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
}
