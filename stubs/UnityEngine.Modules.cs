// Stand-in for the rest of the Unity engine that the game calls: Debug, Application, Screen, Input,
// Camera, Physics, the renderer, audio and animation components, assets (art is blank) and the
// inspector attributes. Nothing is drawn or played.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine(message);

        public static void LogError(object message) => Console.Error.WriteLine(message);

        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public static class Application
    {
        static string _persistentDataPath;

        /// <summary>
        /// The game's Assets folder; set by the host.
        /// </summary>
        public static string dataPath { get; set; }

        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        /// <summary>
        /// Created when read; set by the host.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                Directory.CreateDirectory(_persistentDataPath);
                return _persistentDataPath;
            }
            set => _persistentDataPath = value;
        }

        public static bool isEditor => false;

        /// <summary>
        /// Hands the address to the desktop's opener when there is one, else logs it.
        /// </summary>
        public static void OpenURL(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false });
            }
            catch (Exception)
            {
                Debug.Log("OpenURL: " + url);
            }
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        /// <summary>
        /// The size changes at once and fullscreen is ignored. Unity applies a resolution switch
        /// only when the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public enum KeyCode
    {
        Backspace = 8,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        LeftShift = 304,
    }

    /// <summary>
    /// Holds the keys, mouse buttons, pointer and scroll of the current frame, as the player-input
    /// stand-in sets them. Screen coordinates here are the world's x and z.
    /// </summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> _keys = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> _keysDown = new HashSet<KeyCode>();
        static readonly bool[] _buttons = new bool[3];
        static readonly bool[] _buttonsDown = new bool[3];

        public static Vector3 mousePosition { get; internal set; }
        public static Vector2 mouseScrollDelta { get; internal set; }

        public static bool GetKey(KeyCode key) => _keys.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _keysDown.Contains(key);
        public static bool GetMouseButton(int button) => _buttons[button];
        public static bool GetMouseButtonDown(int button) => _buttonsDown[button];

        static readonly List<KeyCode> _keysForOneFrame = new List<KeyCode>();
        static readonly List<int> _buttonsForOneFrame = new List<int>();

        internal static void PressForOneFrame(KeyCode key)
        {
            SetKey(key, true);
            _keysForOneFrame.Add(key);
        }

        internal static void PressForOneFrame(int button)
        {
            SetMouseButton(button, true);
            _buttonsForOneFrame.Add(button);
        }

        internal static void SetKey(KeyCode key, bool held)
        {
            if (held && _keys.Add(key))
            {
                _keysDown.Add(key);
            }
            else if (!held)
            {
                _keys.Remove(key);
            }
        }

        internal static void SetMouseButton(int button, bool held)
        {
            _buttonsDown[button] = held && !_buttons[button];
            _buttons[button] = held;
        }

        internal static void EndFrame()
        {
            _keysForOneFrame.ForEach(k => _keys.Remove(k));
            _buttonsForOneFrame.ForEach(b => _buttons[b] = false);
            _keysForOneFrame.Clear();
            _buttonsForOneFrame.Clear();
            _keysDown.Clear();
            Array.Clear(_buttonsDown, 0, _buttonsDown.Length);
            mouseScrollDelta = Vector2.zero;
        }

        internal static void Reset()
        {
            EndFrame();
            _keys.Clear();
            Array.Clear(_buttons, 0, _buttons.Length);
            mousePosition = Vector3.zero;
        }
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Picks the first enabled camera on an active object, with no tag check. Unity's
        /// Camera.main returns the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>(false).FirstOrDefault(c => c.enabled);

        /// <summary>
        /// The camera looks straight down: the screen's x and y are the world's x and z.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 position) => new Ray(new Vector3(position.x, 1000f, position.y), new Vector3(0, -1, 0));
    }

    public static class Physics
    {
        /// <summary>
        /// Hits the highest enabled collider whose one-unit x/z square holds the ray's x/z.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo)
        {
            // The ray's direction is not used, and a collider counts by its transform's position
            // alone, not its shape. Unity's raycast tests along the direction against collider
            // geometry.
            var hit = Object.FindObjectsOfType<Collider>(false)
                .Where(c => c.enabled && Math.Abs(c.transform.position.x - ray.origin.x) <= 0.5f && Math.Abs(c.transform.position.z - ray.origin.z) <= 0.5f)
                .OrderByDescending(c => c.transform.position.y)
                .FirstOrDefault();
            hitInfo = new RaycastHit { collider = hit };
            return hit != null;
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material material;
        /// <summary>
        /// Both names reach one field, so no copy is ever made. In Unity, reading material
        /// instantiates a copy of the shared material for this renderer.
        /// </summary>
        public Material sharedMaterial { get => material; set => material = value; }
        public int sortingOrder;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    /// <summary>
    /// Art is blank: assets are named placeholders.
    /// </summary>
    public class Material : Object
    {
        public Material(string name)
        {
            this.name = name;
        }
    }

    public class Texture : Object
    {
        public int width = 1;
        public int height = 1;
    }

    public class Sprite : Object
    {
        public Sprite(string name)
        {
            this.name = name;
        }

        public Texture texture { get; } = new Texture();
    }

    public class Font : Object
    {
        public Font(string name)
        {
            this.name = name;
        }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text)
        {
            this.text = text;
        }

        public string text { get; }

        public byte[] bytes => Encoding.UTF8.GetBytes(text);
    }

    public class AudioClip : Object
    {
        public AudioClip(string name, float length)
        {
            this.name = name;
            this.length = length;
        }

        public float length { get; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;
        public bool isPlaying { get; private set; }

        /// <summary>
        /// isPlaying stays true until Stop or Pause, even for a clip that does not loop. Unity
        /// turns it false once such a clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void Pause() => isPlaying = false;
        public void UnPause() => isPlaying = clip != null;

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
        }
    }

    public class AnimationClip : Object
    {
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
    }

    public class Animator : Behaviour
    {
        string _state = "";

        public void Play(string stateName) => _state = stateName;

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            // layerIndex is ignored, and one clip named after the last state passed to Play is
            // always returned, even before any Play. Unity reports the clips of the current state.
            return new[] { new AnimatorClipInfo { clip = new AnimationClip { name = _state } } };
        }
    }

    public class Canvas : Behaviour
    {
        /// <summary>
        /// There is no layout to compute.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TextAreaAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ContextMenu : Attribute
    {
        public ContextMenu(string itemName)
        {
            menuItem = itemName;
        }

        public string menuItem { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName;
        public string menuName;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredType)
        {
            this.requiredType = requiredType;
        }

        public Type requiredType { get; }
    }
}
