/*
 * Builds the setup tab of the plugin panel. It loads the setup JSON, shows a fixed-height notice
 * line and the approach card, then opens at most one page below them, chosen by `_setupOpen`. A
 * diagnostic UI probe card is added first when uiprobe.txt exists. `SetupRouteOk` reads the chat
 * settings file to decide whether the selected provider can run and which status line to show. It
 * caches the command-line tool lookup between calls in static fields.
 */
using System;
using System.IO;
using System.Text.Json;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;
using FMDofProbe.Pipeline;

namespace FMDofProbe {
	public partial class Plugin : BasePlugin {

		// -- The setup tab: route status, the approach card, and the open page ------
		// ---- Setup tab. Reads the engine's resolved setup.json and writes via
		// Core.LiveSetConfig. Every value is typeable; the hard floors are enforced
		// on save, never clamped.

		// Built only when uiprobe.txt sits beside the mod: checks hover events, a label's
		// background image and a scroll view nested inside the panel.
		static void BuildUiProbeCard() {
			// The whole card sits in one outer try so a failure only logs a warning and the tab
			// keeps building. Each of the three checks has its own try, so one failing check does
			// not stop the others.
			try {
				var card = new VisualElement();
				StyleCard(card);
				card.style.width = new StyleLength(new Length(100f, LengthUnit.Percent));
				AddPanelTitle(card, "UI probe (uiprobe.txt present)");

				var hover = new Label();
				hover.text = "1. Move the mouse over this row. It should light up, and the log should say UIPROBE: hover enter / leave.";
				hover.style.color = new StyleColor(COL_TEXT);
				hover.style.fontSize = new StyleLength(13f);
				hover.style.paddingLeft = new StyleLength(6f);
				hover.style.paddingTop = new StyleLength(6f);
				hover.style.paddingBottom = new StyleLength(6f);
				hover.style.marginBottom = new StyleLength(8f);
				hover.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
				Rounded(hover.style, 6f);
				try {
					// Entering tints the row with the interact colour at 0.25 alpha. It logs only
					// the first enter, guarded by `_probeHoverLogged`, while leave clears the tint
					// and logs every time.
					Action<PointerEnterEvent> enter = _ => {
						try {
							hover.style.backgroundColor = new StyleColor(new Color(COL_INTERACT.r, COL_INTERACT.g, COL_INTERACT.b, 0.25f));
							if (!_probeHoverLogged) {
								_probeHoverLogged = true;
								Log.LogInfo("UIPROBE: hover enter fired (PointerEnterEvent)");
							}
						} catch {
						}
					};
					Action<PointerLeaveEvent> leave = _ => {
						try {
							hover.style.backgroundColor = new StyleColor(new Color(0f, 0f, 0f, 0f));
							Log.LogInfo("UIPROBE: hover leave fired (PointerLeaveEvent)");
						} catch {
						}
					};
					// ConvertDelegate wraps each managed Action as an IL2CPP EventCallback. Both
					// the Actions and the converted callbacks are stored in `_panelCallbacks`, so
					// references to them outlive this method while the panel still uses them.
					var enterCallback = DelegateSupport.ConvertDelegate<EventCallback<PointerEnterEvent>>(enter);
					var leaveCallback = DelegateSupport.ConvertDelegate<EventCallback<PointerLeaveEvent>>(leave);
					_panelCallbacks.Add(enter);
					_panelCallbacks.Add(leave);
					_panelCallbacks.Add(enterCallback);
					_panelCallbacks.Add(leaveCallback);
					hover.RegisterCallback<PointerEnterEvent>(enterCallback, TrickleDown.NoTrickleDown);
					hover.RegisterCallback<PointerLeaveEvent>(leaveCallback, TrickleDown.NoTrickleDown);
					Log.LogInfo("UIPROBE: hover callbacks registered");
				} catch (Exception ex) {
					Log.LogWarning($"UIPROBE: hover registration FAILED: {ex.Message}");
				}
				card.Add(hover);

				var badge = new Label();
				badge.text = "2. This label should show the club badge behind this text.";
				badge.style.color = new StyleColor(COL_TEXT);
				badge.style.fontSize = new StyleLength(13f);
				// The fixed 64px height and 72px left padding keep the text clear of the left part
				// of the label, where the badge image is meant to be visible.
				badge.style.height = new StyleLength(64f);
				badge.style.paddingLeft = new StyleLength(72f);
				badge.style.marginBottom = new StyleLength(8f);
				badge.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleLeft);
				try {
					// A null texture only logs a warning, and the label is still added without an
					// image.
					Texture2D tex = LoadTexture(_panelBadgePath);
					if (tex != null) {
						badge.style.backgroundImage = new StyleBackground(tex);
						Log.LogInfo("UIPROBE: label background image SET (badge texture); check it renders");
					} else {
						Log.LogWarning("UIPROBE: no badge texture to test the label image with");
					}
				} catch (Exception ex) {
					Log.LogWarning($"UIPROBE: label background image FAILED: {ex.Message}");
				}
				card.Add(badge);

				try {
					AddPanelLine(card, "3. The box below should scroll on its own (30 lines in 120px), with the page behind it staying put.", true);
					var scroll = new ScrollView();
					// Thirty lines inside a 120px-high box overflow it, which is what forces the
					// nested view to scroll.
					scroll.style.height = new StyleLength(120f);
					scroll.style.backgroundColor = new StyleColor(new Color(0f, 0f, 0f, 0.25f));
					Rounded(scroll.style, 6f);
					for (int i = 1; i <= 30; i++)
						AddPanelLine(scroll, $"nested line {i}", i % 2 == 0);
					card.Add(scroll);
					Log.LogInfo("UIPROBE: nested ScrollView built (30 lines in 120px); check it scrolls independently");
				} catch (Exception ex) {
					Log.LogWarning($"UIPROBE: nested ScrollView FAILED: {ex.Message}");
				}
				// The card is appended to the panel body only after all three checks have been
				// attempted.
				_panelBody.Add(card);
			} catch (Exception ex) {
				Log.LogWarning($"UIPROBE: card failed: {ex.Message}");
			}
		}

		static void BuildSetupTab() {
			try {
				// `LoadSetupJson` fills `_panelConfig`. With no value the tab shows a single line
				// and stops, so neither the probe card nor the approach card is built.
				LoadSetupJson();
				if (!_panelConfig.HasValue) {
					AddPanelLine(_panelBody, Tr.T("setup.no_file"), true);
					return;
				}
				if (File.Exists(Path.Combine(ModDir, "uiprobe.txt")))
					BuildUiProbeCard();

				string templateName = null;
				// The template name is taken only from a string at template.name. A missing
				// property, another value kind or an exception leaves it null.
				try {
					if (_panelConfig is JsonElement config
						&& config.TryGetProperty("template", out var template)
						&& template.TryGetProperty("name", out var name)
						&& name.ValueKind == JsonValueKind.String)
						templateName = name.GetString();
				} catch {
				}

				// The notice line keeps its height even when empty, so the cards below don't jump.
				var notice = AddPanelLine(_panelBody, _setupNotice ?? "\u00A0", true);
				try {
					// The notice is held to one line and truncated with an ellipsis, so a long
					// notice cannot add height.
					notice.style.width = new StyleLength(new Length(100f, LengthUnit.Percent));
					notice.style.color = new StyleColor(COL_STRETCH);
					notice.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.NoWrap);
					notice.style.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
					notice.style.textOverflow = new StyleEnum<TextOverflow>(TextOverflow.Ellipsis);
				} catch {
				}

				// A failing route forces the route page open unless the user has already chosen a
				// page. A pending `_routeChoice` forces it open in every case. For example,
				// provider api with no key gives routeOk false, so the route page opens when
				// `_setupOpenChosen` is false.
				bool routeOk = SetupRouteOk(out string routeLine);
				if (!_setupOpenChosen && !routeOk)
					_setupOpen = "route";
				if (_routeChoice != null)
					_setupOpen = "route";
				BuildApproachCard(_panelBody, templateName, routeLine, routeOk);
				// With nothing open, only the notice and the approach card are shown.
				if (_setupOpen == null)
					return;

				var page = new VisualElement();
				try {
					page.style.width = new StyleLength(new Length(100f, LengthUnit.Percent));
				} catch {
				}
				// Every page except route gets the edit help line above it.
				if (_setupOpen != "route")
					AddPanelLine(page, Tr.T("setup.edit_help"), true);
				_panelBody.Add(page);
				// An unrecognised `_setupOpen` value leaves the page holding only the help line.
				switch (_setupOpen) {
				case "templates":
					BuildTemplatesCard(page);
					break;
				case "route":
					BuildHostedCard(page);
					break;
				case "profiles":
					BuildProfilesCard(page);
					break;
				case "rules":
					BuildPolicyCard(page);
					break;
				case "philosophy":
					BuildPhilosophyCard(page);
					break;
				}
			} catch (Exception ex) {
				// An exception here logs a warning and leaves whatever was already added to the
				// panel body in place.
				Log.LogWarning($"SETUP: tab build error: {ex.Message}");
			}
		}

		// Whether the chosen route can run as it stands, and the status line that says so.
		static bool SetupRouteOk(out string line) {
			// With no chat settings path, the route is reported as ok with the yml line.
			line = null;
			string ymlPath = ChatYmlPath;
			if (ymlPath == null) {
				line = Tr.T("setup.route.yml");
				return true;
			}
			ChatSettings chat;
			try {
				// If loading fails, a default ChatSettings is used, so the switch below runs on
				// default values.
				chat = Pipeline.Config.LoadChat(ymlPath);
			} catch {
				chat = new ChatSettings();
			}
			switch (chat.Provider) {
			case "hosted": {
				// A hosted provider without a token is not usable. With a token, the line falls
				// back to the plain hosted text unless the last quota result is Ok. In that case
				// it picks trial or month wording and passes MonthLeft as n.
				if (string.IsNullOrEmpty(chat.Token)) {
					line = Tr.T("setup.route.hosted_unlinked");
					return false;
				}
				var quota = _hostedLast;
				line = quota is null || !quota.Ok
					? Tr.T("setup.route.hosted")
					: Tr.T(quota.Lifetime ? "setup.route.hosted_trial" : "setup.route.hosted_month",
						("n", quota.MonthLeft));
				return true;
			}
			case "api":
				// The api route is usable only with a non-empty key, and the line reflects the
				// same test.
				line = Tr.T(!string.IsNullOrEmpty(chat.ApiKey) ? "setup.route.api" : "setup.route.api_none");
				return !string.IsNullOrEmpty(chat.ApiKey);
			case "openai":
				// The openai line depends only on whether a model is set. Usability depends only
				// on a non-empty base URL, so a model with no URL still returns false.
				line = chat.OpenAiModel == null
					? Tr.T("setup.route.openai")
					: Tr.T("setup.route.openai_model", ("model", chat.OpenAiModel));
				return !string.IsNullOrEmpty(chat.OpenAiBaseUrl);
			default:
				// The command-line tool is looked up again every 3 s, or as soon as the search state changes.
				if (DateTime.UtcNow > _cliFoundAt || _cliFoundPending != CliProvider.Pending) {
					// Each lookup schedules the next one 3 s later and records the Pending state.
					// For example, a lookup at t sets the next one for t+3 s, but if Pending flips
					// at t+1 s, the lookup repeats on the next call.
					_cliFoundAt = DateTime.UtcNow.AddSeconds(3d);
					_cliFoundPending = CliProvider.Pending;
					_cliFound = CliProvider.Locate(chat.ClaudePath) != null;
				}
				// Found gives the cli line. Otherwise a search still pending gives the looking
				// line, and a finished search gives the missing line. Only a found tool counts as
				// ok.
				line = Tr.T(_cliFound
					? "setup.route.cli"
					: CliProvider.Pending ? "setup.route.cli_looking" : "setup.route.cli_missing");
				return _cliFound;
			}
		}
	}
}
