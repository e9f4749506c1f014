// Stand-in for the game's own classes that the plug-in touches: its graphics presets and how it applies them, its camera,
// player, lights and Settings window, and a small level to run them in. The game's values follow the config's descriptions.
using System;
using Cinemachine;
using HorizonBasedAmbientOcclusion;
using LazyBearTechnology;
using PI.NGSS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public enum GamePlatform { Pc, PS5 }
public enum PlatformShadowMode { Disabled, Unity, NGSS }
public enum PlatformUnityShadowPreset { Low, Console, High }
public enum PlatformRenderMode { Full, PixelArt }
public enum PlatformWaterTier { SimpleSpecular, Reflective }
public enum PlatformHBAOQuality { Disabled, QualityZero, QualityOne }
public enum PlatformPointLightMode { Real, Faked }
public enum GraphicsTier { Lowest, Low, Medium, High }

public class PlatformFeatureEntry
{
    public GamePlatform platform;
    public PlatformShadowMode shadowMode;
    public PlatformUnityShadowPreset unityShadowPreset;
    public PlatformRenderMode renderMode;
    public PlatformWaterTier waterTier;
    public PlatformHBAOQuality hbaoQuality;
    public PlatformPointLightMode pointLightMode;
    public bool postProcessing;

    public PlatformFeatureEntry Clone() => (PlatformFeatureEntry)MemberwiseClone();
}

public class GameSettings
{
    public static GameSettings Instance;

    public GraphicsTier graphicsTier = GraphicsTier.High;
}

public static class GraphicsTierConfig
{
    // High is the base entry itself; each lower tier is a copy of it with less.
    public static PlatformFeatureEntry ApplyTier(PlatformFeatureEntry baseEntry)
    {
        var tier = GameSettings.Instance.graphicsTier;
        if (tier == GraphicsTier.High)
            return baseEntry;
        var entry = baseEntry.Clone();
        entry.hbaoQuality = PlatformHBAOQuality.QualityZero;
        if (tier <= GraphicsTier.Low)
            entry.pointLightMode = PlatformPointLightMode.Faked;
        if (tier == GraphicsTier.Lowest)
        {
            entry.renderMode = PlatformRenderMode.PixelArt;
            entry.waterTier = PlatformWaterTier.SimpleSpecular;
        }
        return entry;
    }
}

public static class PlatformFeatures
{
    // The PC base entry, shared by every tier: NGSS soft shadows, the full-resolution world, real lamps and HBAO.
    public static readonly PlatformFeatureEntry PcEntry = new PlatformFeatureEntry
    {
        platform = GamePlatform.Pc, shadowMode = PlatformShadowMode.NGSS, unityShadowPreset = PlatformUnityShadowPreset.High,
        renderMode = PlatformRenderMode.Full, waterTier = PlatformWaterTier.Reflective, hbaoQuality = PlatformHBAOQuality.QualityOne,
        pointLightMode = PlatformPointLightMode.Real, postProcessing = true,
    };

    // Each preset's shadows, by PlatformUnityShadowPreset; High is the one NGSS draws over, reaching 3000 in 4 cascades.
    static readonly (ShadowQuality shadows, float distance, int cascades, ShadowResolution resolution, int pixelLights)[] Presets =
    {
        (ShadowQuality.HardOnly, 100f, 0, ShadowResolution.Medium, 2),
        (ShadowQuality.All, 150f, 2, ShadowResolution.High, 4),
        (ShadowQuality.All, 3000f, 4, ShadowResolution.VeryHigh, 8),
    };

    public static PlatformFeatureEntry Current { get; private set; }

    public static void ReapplyAll()
    {
        Current = GraphicsTierConfig.ApplyTier(PcEntry);
        CameraSystem.Instance.MainCamera.SetRenderType(Current.renderMode);
        ApplyShadowSettings();
        ApplyHBAO();
        foreach (var light in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
        {
            if (light.type == LightType.Directional)
                continue;
            // Faked lamps are painted into a texture, so the light itself is off.
            light.enabled = Current.pointLightMode == PlatformPointLightMode.Real;
            SwitchLightPolicy.ApplyLocalLightShadowPolicy(light);
        }
    }

    public static PlatformUnityShadowPreset GetActiveUnityShadowPreset() =>
        Current.shadowMode == PlatformShadowMode.NGSS ? PlatformUnityShadowPreset.High : Current.unityShadowPreset;

    public static void ApplyShadowSettings()
    {
        var sun = LightsSystem.Instance.SunLight;
        sun.GetComponent<NGSS_Directional>().enabled = Current.shadowMode == PlatformShadowMode.NGSS;
        if (Current.shadowMode == PlatformShadowMode.Disabled)
        {
            QualitySettings.shadows = ShadowQuality.Disable;
            sun.shadows = LightShadows.None;
            return;
        }
        var preset = Presets[(int)GetActiveUnityShadowPreset()];
        QualitySettings.shadows = preset.shadows;
        QualitySettings.shadowDistance = preset.distance;
        QualitySettings.shadowCascades = preset.cascades;
        QualitySettings.shadowResolution = preset.resolution;
        QualitySettings.pixelLightCount = preset.pixelLights;
        sun.shadows = preset.shadows == ShadowQuality.HardOnly ? LightShadows.Hard : LightShadows.Soft;
    }

    public static void ApplyHBAO()
    {
        var hbao = CameraSystem.Instance.MainCamera.GetComponent<HBAO>();
        hbao.enabled = Current.hbaoQuality != PlatformHBAOQuality.Disabled;
        hbao.SetQuality(Current.hbaoQuality == PlatformHBAOQuality.QualityZero ? HBAO.Quality.Lowest : HBAO.Quality.Medium);
    }
}

public static class SwitchLightPolicy
{
    // A lit lamp casts shadows while the shadows are on, except on the console preset, which has no lamp shadows.
    public static void ApplyLocalLightShadowPolicy(Light light)
    {
        light.shadows = light.enabled && QualitySettings.shadows != ShadowQuality.Disable
            && PlatformFeatures.GetActiveUnityShadowPreset() != PlatformUnityShadowPreset.Console ? LightShadows.Soft : LightShadows.None;
    }
}

public static class ResolutionConfig
{
    // Screen pixels to a pixel of the art: 2 at 1080p, 4 at 4K.
    public static int PixelSize => Mathf.Max(1, Screen.height / 540);
}

public static class VisualConsts
{
    // Art pixels to a world unit: the camera shows 20 units of 540 art pixels at 1080p.
    public static readonly Vector3 XYZ_STEP_INV = new Vector3(27f, 27f, 27f);

    // Each axis rounded to a multiple of `steps` art pixels divided by `divisions`.
    public static Vector3 GetRoundedPosXYZ(Vector3 pos, int divisions, int steps)
    {
        float Round(float value, float inv) => Mathf.Round(value * inv * divisions / steps) * steps / (inv * divisions);
        return new Vector3(Round(pos.x, XYZ_STEP_INV.x), Round(pos.y, XYZ_STEP_INV.y), Round(pos.z, XYZ_STEP_INV.z));
    }
}

public class MainGame : MonoBehaviour
{
    public static MainGame Instance { get; private set; }
    public static PlayerController PlayerController { get; private set; }

    // The game starts with its settings and applies its graphics tier.
    void Awake()
    {
        Instance = this;
        GameSettings.Instance = new GameSettings();
        PlayerController = FindObjectsByType<PlayerController>(FindObjectsSortMode.None)[0];
        PlatformFeatures.ReapplyAll();
    }
}

public class PlayerController : MonoBehaviour
{
    public PlayerPhysicalBody PhysicalBody;
}

public class PlayerPhysicalBody : MonoBehaviour
{
    public Rigidbody Rb => GetComponent<Rigidbody>();
}

// The character's picture, a child of its body, placed on the pixel grid each frame.
public class PlayerView : MonoBehaviour
{
    int pixelSizeForPosRounding = 1;

    void LateUpdate() => transform.position = VisualConsts.GetRoundedPosXYZ(transform.parent.position, 1, pixelSizeForPosRounding);
}

public class LightsSystem : MonoBehaviour
{
    public static LightsSystem Instance { get; private set; }

    public Light SunLight;

    void Awake() => Instance = this;
}

public class CameraSystem : MonoBehaviour
{
    public static CameraSystem Instance { get; private set; }

    public MainCamera MainCamera;
    public CameraController ActiveCameraController;

    // The ground point the camera looks at.
    public Vector3 CameraGroundPos => ActiveCameraController.VirtualCamera.Follow.position;

    void Awake() => Instance = this;
}

public class MainCamera : MonoBehaviour
{
    PlatformRenderMode renderType;

    public Camera Camera => GetComponent<Camera>();
    public RenderTexture RenderTexture { get; private set; }

    public PlatformRenderMode GetRenderType() => renderType;

    // Pixel art draws the world into a texture at the art's resolution, scaled up to the screen.
    public void SetRenderType(PlatformRenderMode mode)
    {
        renderType = mode;
        RenderTexture = mode == PlatformRenderMode.PixelArt
            ? new RenderTexture(Screen.width / ResolutionConfig.PixelSize, Screen.height / ResolutionConfig.PixelSize, 24) : null;
    }
}

// Places the world camera at its virtual camera's follow target each frame, on the pixel grid.
public class CameraController : MonoBehaviour
{
    static bool canMoveBySubpixel;
    internal static bool subpixelPosition = true;
    static readonly int CameraOffset = Shader.PropertyToID("_CameraOffset");

    public CinemachineVirtualCamera VirtualCamera;
    // Up and back from the target, for a camera looking down at it at 45 degrees.
    public Vector3 offset = new Vector3(0f, 20f, -20f);

    void LateUpdate()
    {
        // Subpixel moves only while the world is drawn at full resolution.
        var main = CameraSystem.Instance.MainCamera;
        canMoveBySubpixel = main.GetRenderType() == PlatformRenderMode.Full;
        main.transform.position = GetRoundedCameraPosition(VirtualCamera.Follow.position + offset, true);
    }

    // Rounded to half an art pixel; while subpixel moves are allowed, what the rounding drops goes to the shaders.
    public static Vector3 GetRoundedCameraPosition(Vector3 position, bool writeOffsetToShader)
    {
        var rounded = VisualConsts.GetRoundedPosXYZ(position, 2, 1);
        if (writeOffsetToShader && canMoveBySubpixel)
            Shader.SetGlobalVector(CameraOffset, Vector3.Scale(position - rounded, VisualConsts.XYZ_STEP_INV) * (ResolutionConfig.PixelSize / 2f));
        return rounded;
    }
}

// The level as the plug-in meets it, built before the plug-in loads.
public static class GameLevel
{
    public static UIGameSettingsWindow SettingsWindow { get; private set; }

    public static void Build()
    {
        var player = new GameObject("Player");
        player.AddComponent<Rigidbody>();
        player.AddComponent<PlayerController>().PhysicalBody = player.AddComponent<PlayerPhysicalBody>();
        new GameObject("PlayerView").AddComponent<PlayerView>().transform.parent = player.transform;

        var follow = new GameObject("CM vcam").AddComponent<CinemachineVirtualCamera>();
        follow.Follow = player.transform;
        var controller = follow.gameObject.AddComponent<CameraController>();
        controller.VirtualCamera = follow;
        var view = new GameObject("Main Camera");
        view.transform.position = controller.offset;
        view.transform.forward = new Vector3(0f, -1f, 1f).normalized;
        view.AddComponent<Camera>().orthographicSize = 10f;
        view.AddComponent<CinemachineBrain>();
        view.AddComponent<HBAO>();
        var cameras = new GameObject("CameraSystem").AddComponent<CameraSystem>();
        cameras.MainCamera = view.AddComponent<MainCamera>();
        cameras.ActiveCameraController = controller;

        var sun = new GameObject("Sun").AddComponent<Light>();
        sun.type = LightType.Directional;
        sun.gameObject.AddComponent<NGSS_Directional>();
        new GameObject("LightsSystem").AddComponent<LightsSystem>().SunLight = sun;
        for (var i = 0; i < 3; i++)
            new GameObject("Lamp " + i).AddComponent<Light>().transform.position = new Vector3(i * 6f, 2f, 4f);

        SettingsWindow = SettingsWindowOnCanvas();
        new GameObject("MainGame").AddComponent<MainGame>();
    }

    // Closed until opened: a block of rows, each a header and a switch, the Graphics row then the FPS lock row.
    static UIGameSettingsWindow SettingsWindowOnCanvas()
    {
        var canvas = Ui("Canvas", null, Screen.height);
        canvas.gameObject.AddComponent<Canvas>();
        var window = Ui("Settings", canvas, Screen.height).gameObject.AddComponent<UIGameSettingsWindow>();
        var rows = Ui("Rows", window.transform, 0f);
        rows.gameObject.AddComponent<VerticalLayoutGroup>();
        window.graphicsTierButton = SwitchRow("Graphics", rows);
        window.fpsLockButton = SwitchRow("FPS lock", rows);
        window.graphicsTierButton.gamepadNavigationItem.down = window.fpsLockButton.gamepadNavigationItem;
        window.fpsLockButton.gamepadNavigationItem.up = window.graphicsTierButton.gamepadNavigationItem;
        window.gameObject.SetActive(false);
        return window;
    }

    static UISwitchButton SwitchRow(string header, Transform rows)
    {
        var row = Ui(header, rows, 128f);
        var label = Ui("Header", row, 128f).gameObject.AddComponent<TextMeshProUGUI>();
        label.gameObject.AddComponent<LocalizedLabel>().key = header;
        var button = Ui("Switch", row, 128f).gameObject.AddComponent<UISwitchButton>();
        button.headerLabel = label;
        button.amountLabel = Ui("Amount", button.transform, 128f).gameObject.AddComponent<TextMeshProUGUI>();
        button.gamepadNavigationItem = button.gameObject.AddComponent<GamepadNavigationItem>();
        return button;
    }

    static RectTransform Ui(string name, Transform parent, float height)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.parent = parent;
        rect.rect = new Rect(0f, 0f, Screen.width, height);
        return rect;
    }
}

namespace LazyBearTechnology
{
    public enum GameKey { Left, Right }

    public class LazyWidgetDataBase { }

    // Shows its key's text in the player's language each frame; the one language here is the keys' own.
    public class LocalizedLabel : MonoBehaviour
    {
        public string key;
        public bool IgnoreLocalize;

        void LateUpdate()
        {
            if (!IgnoreLocalize)
                GetComponent<TextMeshProUGUI>().text = key;
        }
    }

    public class GamepadNavigationItem : MonoBehaviour
    {
        // Set by hand where the automatic direction would pick the wrong neighbour.
        public GamepadNavigationItem up, down;

        public void ResetCustomDirections() => up = down = null;
    }

    public class UISwitchButton : Selectable
    {
        internal TextMeshProUGUI headerLabel, amountLabel;
        internal GamepadNavigationItem gamepadNavigationItem;

        Action<int> onChanged;
        string[] fields;
        GameKey[] decreaseKeys, increaseKeys;
        bool loop;

        public int CurrentFieldIndex { get; private set; }

        public void Initialize(Action<int> onChanged, string[] fields, int current, string header, GameKey[] decreaseKeys, GameKey[] increaseKeys, bool loop)
        {
            this.onChanged = onChanged;
            this.fields = fields;
            this.decreaseKeys = decreaseKeys;
            this.increaseKeys = increaseKeys;
            this.loop = loop;
            if (headerLabel != null)
                headerLabel.text = header;
            UpdateField(current, false);
        }

        public void UpdateField(int index, bool notify)
        {
            CurrentFieldIndex = index;
            amountLabel.text = fields[index];
            if (notify)
                onChanged(index);
        }

        // The player's key press steps the switch by one field, stopping at the ends unless it loops.
        public void OnKeyPressed(GameKey key)
        {
            var index = CurrentFieldIndex + (Array.IndexOf(increaseKeys, key) >= 0 ? 1 : Array.IndexOf(decreaseKeys, key) >= 0 ? -1 : 0);
            index = loop ? (index + fields.Length) % fields.Length : Math.Clamp(index, 0, fields.Length - 1);
            if (index != CurrentFieldIndex)
                UpdateField(index, true);
        }
    }

    public class UIGameSettingsWindow : MonoBehaviour
    {
        static GameKey[] decreaseKeys = { GameKey.Left };
        static GameKey[] increaseKeys = { GameKey.Right };
        static readonly int[] FpsLocks = { -1, 30, 60, 120 };

        internal UISwitchButton graphicsTierButton, fpsLockButton;

        public void Init()
        {
            graphicsTierButton?.Initialize(i => { GameSettings.Instance.graphicsTier = (GraphicsTier)i; PlatformFeatures.ReapplyAll(); },
                Enum.GetNames(typeof(GraphicsTier)), (int)GameSettings.Instance.graphicsTier, "Graphics", decreaseKeys, increaseKeys, false);
            fpsLockButton?.Initialize(i => Application.targetFrameRate = FpsLocks[i], new[] { "Off", "30", "60", "120" },
                Math.Max(0, Array.IndexOf(FpsLocks, Application.targetFrameRate)), "FPS lock", decreaseKeys, increaseKeys, false);
        }

        public void Open(LazyWidgetDataBase data) => gameObject.SetActive(true);
    }
}
