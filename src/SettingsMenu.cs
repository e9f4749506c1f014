using HarmonyLib;
using LazyBearTechnology;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GK2Perf
{
	// The options are rows of the game's own Settings window, each a copy of its Graphics switch row.

	internal static class SettingsMenu
	{
		/// <summary>
		/// The key's prefix in each row's name, which is how a later build or opening finds the row
		/// again.
		/// </summary>
		private const string RowPrefix = "GK2Perf ";

		// The share of the screen's height the settings lines may take.
		private const float ScreenShare = 0.94f;

		/// <summary>
		/// Runs at every setup of the window; rows left by an earlier run are found by name and
		/// reused, so a repeated build adds no duplicates.
		/// </summary>
		public static void Build(UIGameSettingsWindow window)
		{
			if (!PerfSettings.InSettingsMenu.Value)
				return;

			// Each option is built from the Graphics switch's row (or the FPS switch's), so it looks and behaves like one.
			var model = GraphicsButton(window) ?? FpsButton(window);
			// Neither switch exists: no rows are added and the options stay in the config file
			// only.
			if (model == null)
			{
				Plugin.Log.LogWarning("The Settings window has no Graphics switch to copy: the options are in the config file only.");
				return;
			}

			var row = RowOf(model, window.transform);
			var block = row.parent;
			var at = row.GetSiblingIndex();

			// The game's own keys for stepping a switch.
			var decreaseKeys = Traverse.Create(typeof(UIGameSettingsWindow)).Field("decreaseKeys").GetValue<GameKey[]>();
			var increaseKeys = Traverse.Create(typeof(UIGameSettingsWindow)).Field("increaseKeys").GetValue<GameKey[]>();

			foreach (var option in PerfSettings.Menu)
			{
				// An item left from an earlier build is reused; otherwise the row is copied.
				var existing = block.Find(RowPrefix + option.Key);
				// Copied under the same parent, so the copy joins the same layout as the model
				// row.
				var item = existing != null ? existing.gameObject : UnityEngine.Object.Instantiate(row.gameObject, block, false);
				item.name = RowPrefix + option.Key;
				// Each row goes right after the one before, starting below the model row, so the
				// options keep the menu's order.
				item.transform.SetSiblingIndex(++at);
				item.SetActive(true);

				// The game's tags exist to be translated - the option has no tags of its own, so it says plainly what it is.
				foreach (var localized in item.GetComponentsInChildren<LocalizedLabel>(true))
					localized.IgnoreLocalize = true;

				var button = item.GetComponentInChildren<UISwitchButton>(true);
				// A switch copied alone still points at the Graphics row's header: cleared, so the copy doesn't rename it.
				if (HeaderLabel(button) != null && !HeaderLabel(button).transform.IsChildOf(item.transform))
					HeaderLabel(button) = null;

				// A copy carries the model's custom gamepad directions: reset them.
				var navigation = NavigationItem(button);
				if (navigation != null)
					navigation.ResetCustomDirections();

				button.Initialize(i => option.Set(i), option.Labels, option.Get(), option.Header, decreaseKeys, increaseKeys, false);

				// The header gets the option's text; without a header field, it is the first label that isn't the amount.
				var header = HeaderLabel(button) ?? item.GetComponentsInChildren<TextMeshProUGUI>(true)
					.FirstOrDefault(t => t != AmountLabel(button));
				if (header != null)
					header.text = option.Header;
			}

			Plugin.Log.LogInfo($"Added {PerfSettings.Menu.Length} options to the Settings window (copies of '{Path(row, window.transform)}', "
				+ $"{row.GetComponentsInChildren<Selectable>(true).Length} controls each).");
		}

		/// <summary>
		/// Brings each row up to date with its option and then fits the block to the screen; does
		/// nothing when the menu option is off or there is no model switch.
		/// </summary>
		public static void Opened(UIGameSettingsWindow window)
		{
			if (!PerfSettings.InSettingsMenu.Value)
				return;

			var model = GraphicsButton(window) ?? FpsButton(window);
			if (model == null)
				return;
			// The same row and parent as in the build, so the rows are found where they were
			// added.
			var block = RowOf(model, window.transform).parent;

			foreach (var option in PerfSettings.Menu)
			{
				var item = block.Find(RowPrefix + option.Key);
				var button = item != null ? item.GetComponentInChildren<UISwitchButton>(true) : null;
				// Updated only when the value changed since the switch last showed it.
				if (button != null && button.CurrentFieldIndex != option.Get())
					button.UpdateField(option.Get(), false);
			}

			// The added rows may make the lines taller than the screen: fitted once this opening's layout has run.
			if (PerfRunner.Instance != null)
				PerfRunner.Instance.StartCoroutine(FitOnScreen(window, block));
		}

		// Shrinks the block that holds the rows when it is taller than its share of the screen.
		private static System.Collections.IEnumerator FitOnScreen(UIGameSettingsWindow window, Transform rows)
		{
			// One frame, so the window's own layout on opening has run.
			yield return null;
			// The window may have closed or been destroyed during the frame waited.
			if (window == null || !window.isActiveAndEnabled || rows == null)
				yield break;

			// Heights are measured in the root canvas's units.
			var canvas = window.GetComponentInParent<Canvas>();
			var canvasRect = canvas != null ? canvas.rootCanvas.transform as RectTransform : null;
			if (canvasRect == null)
				yield break;
			var screen = canvasRect.rect.height;
			// Forced so the heights measured below include the added rows.
			LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)window.transform);

			// The outermost block from the option rows up that is still shorter than the screen, or the rows' own block when
			// even that is taller.
			RectTransform block = null;
			// The climb keeps overwriting the block, so the last one still under the bound wins,
			// which is the outermost.
			for (var node = rows; node != null && node != window.transform; node = node.parent)
				if (node is RectTransform rt && (node == rows || HeightOnScreen(rt, canvasRect) < screen * 0.99f))
					block = rt;
			if (block == null)
				yield break;

			// Measured at the block's own scale: a measure taken of a block left scaled would shrink it further on every opening.
			var id = block.GetInstanceID();
			// Kept by instance id, so a block's first scale is what every later fit starts from.
			if (!ownScales.TryGetValue(id, out var own))
			{
				own = block.localScale;
				ownScales[id] = own;
			}
			block.localScale = own;
			var before = HeightOnScreen(block, canvasRect);
			var area = screen * ScreenShare;

			if (before > area)
			{
				// For example, a block 1100 high on a screen 1080 high gets an area of 1015.2 and
				// a scale of about 0.92.
				var scale = area / before;
				block.localScale = own * scale;
				Plugin.Log.LogInfo($"The Settings panel ({before:0} of {screen:0} high) shrunk to {scale:0.00} to fit the screen.");
			}
		}

		private static float HeightOnScreen(RectTransform rect, RectTransform canvasRect)
		{
			var corners = new Vector3[4];
			rect.GetWorldCorners(corners);
			// The top-left corner minus the bottom-left one, in the root canvas's units, so the
			// block's own scale counts.
			return canvasRect.InverseTransformPoint(corners[1]).y - canvasRect.InverseTransformPoint(corners[0]).y;
		}

		// The row of a switch is its nearest ancestor that also holds its header; without a header, or with the header inside the switch,
		// the switch itself is copied.
		private static Transform RowOf(UISwitchButton button, Transform window)
		{
			var header = HeaderLabel(button);
			var node = button.transform;
			if (header == null || header.transform.IsChildOf(node))
				return node;

			// The climb stops below the window itself.
			while (!header.transform.IsChildOf(node) && node.parent != null && node.parent != window)
				node = node.parent;
			// A node holding more than one switch is a whole block, not a row, so it is not
			// copied.
			if (header.transform.IsChildOf(node) && node.GetComponentsInChildren<UISwitchButton>(true).Length == 1)
				return node;

			Plugin.Log.LogWarning("The Graphics switch's header isn't in its row: copying the switch alone.");
			return button.transform;
		}

		// Where a transform is inside the window, outer ancestors first - the log's trail to a control.
		private static string Path(Transform t, Transform root)
		{
			var path = t.name;
			for (var p = t.parent; p != null && p != root; p = p.parent)
				path = $"{p.name}/{path}";
			return path;
		}

		private static readonly AccessTools.FieldRef<UIGameSettingsWindow, UISwitchButton> GraphicsButton = AccessTools.FieldRefAccess<UIGameSettingsWindow, UISwitchButton>("graphicsTierButton");
		private static readonly AccessTools.FieldRef<UIGameSettingsWindow, UISwitchButton> FpsButton = AccessTools.FieldRefAccess<UIGameSettingsWindow, UISwitchButton>("fpsLockButton");
		private static readonly AccessTools.FieldRef<UISwitchButton, TextMeshProUGUI> HeaderLabel = AccessTools.FieldRefAccess<UISwitchButton, TextMeshProUGUI>("headerLabel");
		private static readonly AccessTools.FieldRef<UISwitchButton, TextMeshProUGUI> AmountLabel = AccessTools.FieldRefAccess<UISwitchButton, TextMeshProUGUI>("amountLabel");
		private static readonly AccessTools.FieldRef<UISwitchButton, GamepadNavigationItem> NavigationItem = AccessTools.FieldRefAccess<UISwitchButton, GamepadNavigationItem>("gamepadNavigationItem");

		// Each fitted block's own scale, by instance.
		private static readonly System.Collections.Generic.Dictionary<int, Vector3> ownScales = new System.Collections.Generic.Dictionary<int, Vector3>();
	}

	// The rows are added when the window is set up.
	[HarmonyPatch(typeof(UIGameSettingsWindow), nameof(UIGameSettingsWindow.Init))]
	internal static class AddSettingsRows
	{
		private static void Postfix(UIGameSettingsWindow __instance)
		{
			// Caught so a failure here leaves the game's own window setup intact.
			try { SettingsMenu.Build(__instance); }
			catch (System.Exception e) { Plugin.Log.LogError($"Adding the options to the Settings window failed: {e}"); }
		}
	}

	// The rows show the current values at each opening.
	[HarmonyPatch(typeof(UIGameSettingsWindow), nameof(UIGameSettingsWindow.Open), typeof(LazyWidgetDataBase))]
	internal static class ShowSettingsRows
	{
		private static void Postfix(UIGameSettingsWindow __instance)
		{
			try { SettingsMenu.Opened(__instance); }
			catch (System.Exception e) { Plugin.Log.LogError($"Showing the options in the Settings window failed: {e}"); }
		}
	}

}
