/*
 * Runs the randomizer page: it maps the page's messages to handlers, builds the JSON state that
 * SendState pushes back, saves the player's choices, installs the tool and asks it to check those
 * choices. The handlers share randoSchema, randoValues (guarded by randoGate) and randoChoices.
 * RandoOpen must load the saved choices before RandoLoadSchema runs, because the schema load
 * adopts randoChoices.Values. The setting list goes to the page once per schema, tracked by
 * randoSchemaSent; after that only the live rows travel.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Photino.NET;
using Sellanix.Logic;

namespace Sellanix.Launcher;

// ---------------------------------------------------------------------------
// The randomizer: OOTRR, the Ocarina of Time Remake randomizer.
// Every one of its settings is read from the tool itself.
// ---------------------------------------------------------------------------
public sealed partial class Backend
{
	private void RegisterRandomizer()
	{
		// Each message name maps to one handler. Both preset messages reach RandoPreset, and
		// "rando.pick" reuses RandoSet with the context as the setting id and the picked id as a
		// string value.
		OnAsync("rando.open", _ => RandoOpen());
		OnAsync("rando.install", _ => RandoInstallAsk());
		// The confirm dialog answers with the chosen button's id, and only "go" starts the
		// download.
		OnAsync("rando.install.go", m => (string?)m["id"] == "go" ? RandoInstall() : Task.CompletedTask);
		On("rando.set", m => RandoSet((string?)m["id"], m["value"]));
		On("rando.pick", m => RandoSet((string?)m["ctx"], JsonValue.Create((string?)m["id"])));
		On("rando.preset", m => RandoPreset((string?)m["id"]));
		On("rando.preset.pick", m => RandoPreset((string?)m["id"]));
		On("rando.cos.pick", m => RandoCos((string?)m["ctx"], (string?)m["id"]));
		On("rando.reset", _ =>
		{
			if (randoSchema is { } s)
			{
				// Reset swaps every value for the schema's defaults under the lock, then saves and
				// rechecks. Without a schema, the page is only resent.
				lock (randoGate) randoValues = s.Defaults();
				RandoKeep();
				RandoCheckSoon();
			}
			SendRando();
		});
		On("rando.seed", m => RandoSeedText((string?)m["text"] ?? ""));
		On("rando.reseed", _ =>
		{
			// Only the seed string changes here, and the tool check reads just randoValues, so no
			// check is scheduled.
			randoChoices.Seed = Randomizer.RandomSeed();
			RandoKeep();
			SendRando();
		});
		On("rando.cos", m => RandoCos((string?)m["key"], (string?)m["value"]));
		OnAsync("rando.decode", m => RandoDecode((string?)m["text"] ?? ""));
		OnAsync("rando.make", _ => RandoMake());
		// When nothing is being made, randoCts is null and this does nothing. Errors from Cancel
		// are dropped.
		On("rando.stop", _ => { try { randoCts?.Cancel(); } catch { } });
		On("rando.use", m => RandoSeedDo((string?)m["id"], "use"));
		On("rando.off", _ => RandoAllOff());
		On("rando.remove", m => RandoSeedDo((string?)m["id"], "remove"));
		On("rando.copy", m => RandoSeedDo((string?)m["id"], "copy"));
		On("rando.folder", m => RandoSeedDo((string?)m["id"], "folder"));
		On("rando.spoiler", m =>
		{
			var id = (string?)m["id"];
			// The dialog is offered only for a seed that RandoFind knows. Its id is passed as the
			// dialog's context and comes back as "ctx" in "rando.spoiler.go".
			if (RandoFind(id) is null) return;
			Ask("Open the spoiler log?", "<p>It lists where every item of this seed is, and one way through the game. Open it only if you want to know.</p>",
				"rando.spoiler.go", [("no", "Keep it closed", false), ("go", "Open it", true)], id);
		});
		On("rando.spoiler.go", m =>
		{
			if ((string?)m["id"] == "go") RandoSeedDo((string?)m["ctx"], "spoiler");
		});
		On("rando.page", _ => OpenLink("https://github.com/ootrando/ootrr"));
	}

	// ---------------------------------------------------------------- the page's state

	/// <summary>What the randomizer page needs. The schema travels once per tool version;
	/// after that only the live rows do, since one of them is rebuilt on every keystroke.</summary>
	private JsonObject RandoPageState(bool withSchema)
	{
		// GameDir is read once, so the "game" flag, the seed list and the note all agree.
		var game = GameDir;
		var tool = Rando.Tool;
		var state = new JsonObject
		{
			["tool"] = new JsonObject
			{
				["have"] = tool.Have,
				["version"] = Randomizer.Version,
				["size"] = Size(tool.File.Size),
				["busy"] = randoToolBusy,
				["frac"] = randoToolFrac,
				["line"] = randoToolLine,
			},
			["game"] = game is not null,
			["busy"] = randoCts is not null,
			["line"] = randoLine,
			["schemaV"] = randoSchemaV,
			["problem"] = randoProblem,
			["schemaError"] = randoSchemaError,
			["maxSeed"] = 200,
			["seed"] = randoChoices.Seed,
			["cos"] = new JsonObject
			{
				["music"] = randoChoices.Cosmetics.Music,
				["sfx"] = randoChoices.Cosmetics.Sfx,
				["colors"] = randoChoices.Cosmetics.Colors,
				["title"] = randoChoices.Cosmetics.Title,
			},
		};
		if (randoSchema is { } schema)
		{
			JsonObject values;
			// Values are cloned under the lock, so the rows are built from one snapshot while
			// other handlers keep editing randoValues.
			lock (randoGate) values = (JsonObject)randoValues.DeepClone();
			var eff = schema.Effective(values);

			var rows = new JsonObject();
			foreach (var set in schema.Settings)
			{
				if (set.Legacy) continue;
				// The state is worked out from the effective values, which Effective derives from
				// the stored ones.
				var st = schema.StateOf(set, eff);
				var row = new JsonObject
				{
					["st"] = st == RandoState.Held ? "held" : st == RandoState.Open ? "open" : "hidden",
					["v"] = eff[set.Id]?.DeepClone(),
					["show"] = RandoSchema.Show(set, eff[set.Id]),
				};
				// The maximum is computed against the effective values, because MaxOf takes them
				// into account.
				if (set.Kind == "number") row["max"] = schema.MaxOf(set, eff);
				if (st == RandoState.Held)
					row["why"] = "Set by " + string.Join(", ", set.Deps.Select(d => schema.Find(d.On)?.Label ?? d.On).Distinct());
				rows[set.Id] = row;
			}

			state["rows"] = rows;
			state["preset"] = schema.PresetOf(values);
			// "changed" counts the entries that ForOotrr returns for the current values.
			state["changed"] = schema.ForOotrr(values).Count;
			// The list lives in the tool and cannot change while it runs, so it travels
			// once per tool version, not on every keystroke.
			if (withSchema)
			{
				state["schema"] = new JsonObject
				{
					["prefix"] = schema.StringPrefix,
					["groups"] = new JsonArray([.. schema.Groups.Select(x => (JsonNode)new JsonObject { ["id"] = x.Id, ["label"] = x.Label, ["tip"] = x.Tip })]),
					["presets"] = new JsonArray([.. schema.Presets.Select(x => (JsonNode)new JsonObject { ["id"] = x.Id, ["name"] = x.Name, ["tip"] = x.Tip })]),
					["settings"] = new JsonArray([.. schema.Settings.Where(x => !x.Legacy && x.Kind != "list").Select(x =>
					{
						var j = new JsonObject
						{
							["id"] = x.Id,
							["label"] = x.Label,
							["group"] = x.Group,
							["kind"] = x.Kind,
							["tip"] = x.Tip,
							["tag"] = x.Tag,
							["unsupported"] = x.Unsupported,
						};
						if (x.Choices.Count > 0)
							// A choice OOTRR won't accept is sent anyway, marked as not live.
							j["choices"] = new JsonArray([.. x.Choices.Select(c => (JsonNode)new JsonObject { ["id"] = c.Id, ["label"] = c.Label, ["tip"] = c.Tip, ["live"] = x.IsLive(c.Id) })]);
						// A toggle whose "true" is not live is flagged, so the page can mark it as
						// one that cannot be switched on.
						if (x.Kind == "toggle" && !x.IsLive("true")) j["noOn"] = true;
						if (x.Kind == "number")
						{
							j["min"] = x.Min; j["max"] = x.Max; j["step"] = x.Step;
							if (x.Times > 0) j["times"] = x.Times;
						}
						return j;
					})])
				};
				// Later calls to SendRando without withSchema then leave the catalogue out.
				randoSchemaSent = true;
			}
		}
		state["seeds"] = RandoSeedsState(game);
		state["note"] = game is null ? "Build the game first: seeds go into its mods folder." : "";
		return state;
	}

	private JsonArray RandoSeedsState(string? game)
	{
		var list = new JsonArray();
		if (game is null) return list;
		List<RandoSeed> seeds;
		// A failure to list seeds is logged and gives an empty list, not an error on the page.
		try { seeds = Rando.Seeds(game); }
		catch (Exception ex) { Log.Write("randomizer: seeds: " + ex.Message); return list; }

		// Newest seeds come first. A seed with no Made time sorts as DateTime.MinValue, which puts
		// it last.
		foreach (var seed in seeds.OrderByDescending(x => x.Made ?? DateTime.MinValue))
		{
			var notes = new List<string> { seed.Mod.On ? "On" : "Off" };
			if (seed.Preset.Length > 0) notes.Add(seed.Preset);
			// The time is formatted with the invariant culture, so month names and layout do not
			// change with the PC's locale.
			if (seed.Made is { } made) notes.Add("made " + made.ToLocalTime().ToString("d MMM yyyy, HH:mm", System.Globalization.CultureInfo.InvariantCulture));
			if (seed.Version.Length > 0) notes.Add("OOTRR " + seed.Version);
			if (seed.Mod.OffAbove is { } parked) notes.Add("off with its folder " + parked);

			list.Add(new JsonObject
			{
				["id"] = seed.Mod.Rel,
				["seed"] = seed.Seed,
				["on"] = seed.Mod.On,
				["sub"] = string.Join(" · ", notes),
				["settings"] = seed.Settings,
				["spoiler"] = File.Exists(seed.Spoiler),
				["cos"] = string.Join(", ", new[]
				{
					seed.Cosmetics.Music != "off" ? "music " + seed.Cosmetics.Music : "",
					seed.Cosmetics.Sfx != "off" ? "sounds " + seed.Cosmetics.Sfx : "",
					seed.Cosmetics.Colors != "off" ? "colors " + seed.Cosmetics.Colors : "",
				}.Where(t => t.Length > 0)),
			});
		}
		return list;
	}

	private void SendRando(bool withSchema = false)
	{
		JsonObject state;
		// The catalogue is also included whenever it has not been sent yet. If building the state
		// throws, a minimal state carrying the message is sent so the page still updates.
		try { state = RandoPageState(withSchema || !randoSchemaSent); }
		catch (Exception ex)
		{
			Log.Write("randomizer: " + ex);
			state = new JsonObject { ["note"] = ex.Message, ["seeds"] = new JsonArray() };
		}
		SendState(new JsonObject { ["rando"] = state });
	}

	/// <summary>Keep what the page asked for safely, so it is there next time the app opens.</summary>
	private void RandoKeep()
	{
		lock (randoGate)
		{
			// Values are kept in the form ForOotrr returns. Before a schema exists, the previously
			// saved values stay untouched. Save failures are only logged.
			randoChoices.Values = randoSchema is { } s ? s.ForOotrr(randoValues) : randoChoices.Values;
			try { Rando.SaveChoices(randoChoices); }
			catch (Exception ex) { Log.Write("randomizer: " + ex.Message); }
		}
	}

	/// <summary>The randomizer page has been opened: remember what the player left last time.</summary>
	private async Task RandoOpen()
	{
		// Saved choices are loaded on the first open only, and an empty seed gets a random one.
		if (!randoLoaded)
		{
			randoChoices = Rando.LoadChoices();
			if (randoChoices.Seed.Length == 0) randoChoices.Seed = Randomizer.RandomSeed();
			randoLoaded = true;
		}

		// Clear what an earlier run left in the mods folder, unless a seed is being made now.
		var game = GameDir;
		// Leftovers are cleared only while randoMaking is zero, so files from a seed being made
		// right now are spared.
		if (game is not null && Volatile.Read(ref randoMaking) == 0) Rando.LeftOvers(Mods.FolderOf(game));

		// Awaiting the schema first lets the first state sent already carry the catalogue.
		await RandoLoadSchema();
		SendRando(withSchema: true);
	}

	/// <summary>Read the tool's settings. Done once.</summary>
	private async Task RandoLoadSchema()
	{
		// The quick check skips the gate. The second check inside the gate makes sure that
		// concurrent callers, such as open and install, load the schema once.
		if (randoSchema is not null || !Rando.Tool.Have) return;
		await randoSchemaGate.WaitAsync();
		try
		{
			if (randoSchema is not null) return;
			var schema = await Rando.SchemaAsync(CancellationToken.None);
			lock (randoGate)
			{
				randoSchema = schema;
				// With no saved values and at least one preset, the first preset is used.
				// Otherwise the saved values are adopted.
				randoValues = randoChoices.Values is null && schema.Presets.Count > 0
					? schema.WithPreset(schema.Presets[0].Id)
					: schema.Adopt(randoChoices.Values);
				// The version counter lets the page tell that a new schema arrived.
				randoSchemaV++;
				randoSchemaError = null;
			}
			RandoCheckSoon();
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			Log.Write("randomizer: settings: " + ex);
			// Cancellation is not caught here. After another error the schema stays null, so the
			// next call tries again.
			randoSchemaError = ex.Message;
			Toast("The randomizer's settings could not be read: " + H(ex.Message), "error");
		}
		finally { randoSchemaGate.Release(); }
	}

	private void RandoSeedText(string text)
	{
		// Control characters are stripped and the text is trimmed. A 250-letter entry keeps its
		// first 200 letters, matching maxSeed, and is trimmed again.
		var clean = new string([.. text.Where(c => !char.IsControl(c))]).Trim();
		if (clean.Length > 200) { clean = clean[..200].Trim(); Toast("A seed is " + 200 + " letters at most: the rest was left out."); }
		randoChoices.Seed = clean;
		RandoKeep();
		SendRando();
	}

	private Task RandoInstallAsk()
	{
		// No dialog is shown when the tool is present or is already being installed.
		if (Rando.Tool.Have || randoToolBusy) return Task.CompletedTask;
		Ask("Get the randomizer",
			"<p>Sellanix's randomizer is <b>OOTRR</b>, the Ocarina of Time Remake Randomizer by its own team (free software, GPL-3.0, as Sellanix is).</p>" +
			"<p><b>" + H(Rando.Tool.File.Name) + "</b>, " + Size(Rando.Tool.File.Size) + ", is downloaded from its release on GitHub, checked against the fingerprint Sellanix knows for it, and unpacked into the launcher's tools folder. It reads your game files on this PC only; nothing is uploaded.</p>",
			"rando.install.go", [("no", "Not now", false), ("go", "Download", true)]);
		return Task.CompletedTask;
	}

	private async Task RandoInstall()
	{
		// CompareExchange lets only one install run at a time. The flag returns to zero in the
		// finally block.
		if (Rando.Tool.Have || Interlocked.CompareExchange(ref randoInstalling, 1, 0) != 0) return;
		randoToolBusy = true; randoToolFrac = 0; randoToolLine = "Downloading";
		SendRando();
		var last = DateTime.MinValue;
		try
		{
			await Rando.Tool.InstallAsync(http, p =>
			{
				randoToolFrac = p.Fraction;
				randoToolLine = "Downloading, " + (int)(p.Fraction * 100) + " %";
				// The fraction is always recorded, but the page is pushed at most once every 400
				// ms. For example, 0.427 shows as "Downloading, 42 %".
				if ((DateTime.UtcNow - last).TotalMilliseconds >= 400) { last = DateTime.UtcNow; SendRando(); }
			}, CancellationToken.None);
			randoToolLine = "Reading its settings";
			SendRando();
			// RandoLoadSchema handles its own errors, so the success toast follows even when the
			// settings could not be read.
			await RandoLoadSchema();
			Toast("<b>&#9670;</b> The randomizer is ready · OOTRR " + H(Randomizer.Version), "success");
			Sfx("success");
		}
		catch (Exception ex) when (ex is OotrrException or HttpRequestException or IOException or UnauthorizedAccessException or InvalidOperationException or TaskCanceledException or NoRoomException or InvalidDataException)
		{ Log.Write("randomizer: install: " + ex); Toast("The randomizer could not be installed: " + H(ex.Message), "error"); }
		finally
		{
			randoToolBusy = false; randoToolLine = ""; Interlocked.Exchange(ref randoInstalling, 0);
			// The catalogue is forced, so the page receives a schema that was loaded during the
			// install.
			SendRando(withSchema: true);
		}
	}

	// ---------------------------------------------------------------- editing the choices

	/// <summary>One setting changed. A value the tool will not accept is refused, and the
	/// player is told why.</summary>
	private void RandoSet(string? id, JsonNode? value)
	{
		// The message is ignored when there is no schema, no id, an unknown setting or a legacy
		// one.
		if (randoSchema is not { } schema || id is null) return;
		var set = schema.Find(id);
		if (set is null || set.Legacy) return;

		var cleaned = RandoSchema.Clean(set, value);
		if (cleaned is null)
		{
			// A string value is tested as it stands, and any other JSON as its JSON text. A live
			// value that fails Clean did not fit; a value that is not live is one this tool
			// version cannot apply.
			var raw = (value as JsonValue)?.TryGetValue<string>(out var s) == true ? s : value?.ToJsonString() ?? "";
			Toast(set.IsLive(raw)
				? "That value does not fit " + H(set.Label) + "."
				: "OOTRR " + H(Randomizer.Version) + " cannot apply <b>" + H(RandoSchema.Show(set, value)) + "</b> for " + H(set.Label) + " yet.", "error");
			// Resending puts the page's control back to the stored value.
			SendRando();
			return;
		}

		// The tool does not read a number above the one shown as its maximum, so never
		// keep one either: show an 80 rather than save a 100 that is ignored later.
		if (set.Kind == "number" && RandoSchema.Whole(cleaned) is { } n)
		{
			JsonObject eff;
			lock (randoGate) eff = schema.Effective(randoValues);
			var max = schema.MaxOf(set, eff);
			// For example, with a maximum of 80, a 100 is replaced by Snap(set, 80).
			if (n > max) cleaned = JsonValue.Create(RandoSchema.Snap(set, max));
		}

		lock (randoGate) randoValues[id] = cleaned;
		RandoKeep();
		RandoCheckSoon();
		SendRando();
	}

	/// <summary>Ask the tool what it thinks of the current choices, a beat after the last
	/// keystroke. Anything that changes while it is asking starts the question again.</summary>
	private void RandoCheckSoon()
	{
		if (randoSchema is not { } schema || !Rando.Tool.Have) return;
		// A newer change cancels any pending check. The values are snapshotted now, so the check
		// sees the state at this keystroke.
		try { randoCheckCts?.Cancel(); } catch { }
		var cts = randoCheckCts = new CancellationTokenSource();
		JsonObject values;
		lock (randoGate) values = (JsonObject)randoValues.DeepClone();

		_ = Task.Run(async () =>
		{
			try
			{
				// The 250 ms wait is the debounce: a call arriving during it cancels this one.
				await Task.Delay(250, cts.Token);
				// The gate lets only one tool check run at a time.
				await randoCheckGate.WaitAsync(cts.Token);
				string? result;
				try { result = await Rando.CheckAsync(schema, values, cts.Token); }
				finally { randoCheckGate.Release(); }
				// The result of a cancelled check is thrown away even if it finished. The page is
				// resent only when the problem text changes.
				if (cts.IsCancellationRequested) return;
				if (result != randoProblem) { randoProblem = result; SendRando(); }
			}
			catch (OperationCanceledException) { }
			catch (Exception ex) { Log.Write("randomizer: check: " + ex.Message); }
		});
	}
}
