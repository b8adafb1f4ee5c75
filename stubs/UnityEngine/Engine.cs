// Stand-in for the Unity engine, which this machine lacks: only the members that src/ calls, and the
// frame loop (PlayerLoop) that the player stand-in drives. Lifecycle methods are called by name, as
// the engine does, and exceptions in them are logged, not thrown.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Object overloads == so that a destroyed object equals null; this stub has no such
    /// overload, so only a real null reference compares equal.
    /// </summary>
    public class Object
    {
        public string name;

        public static T FindObjectOfType<T>() where T : Object
        {
            return PlayerLoop.ActiveComponents().OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        internal bool awoken, started;
    }

    public class MonoBehaviour : Component
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeSelf)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine { routine = routine };
            lock (coroutines) coroutines.Add(coroutine);
            coroutine.Step(this);
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            lock (coroutines) coroutines.Remove(coroutine);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public bool activeSelf { get; internal set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            PlayerLoop.Add(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            component.name = name;
            lock (components) components.Add(component);
            if (activeSelf) PlayerLoop.Enable(component);
            return component;
        }

        public void SetActive(bool value)
        {
            if (value == activeSelf) return;
            activeSelf = value;
            Component[] list;
            lock (components) list = components.ToArray();
            foreach (var component in list)
            {
                if (value) PlayerLoop.Enable(component);
                else PlayerLoop.Send(component, "OnDisable");
            }
        }
    }

    /// <summary>The frame loop: Start before a component's first Update, Update, then coroutines.</summary>
    public static class PlayerLoop
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static DateTime lastFrame = DateTime.UtcNow;

        internal static void Add(GameObject gameObject)
        {
            lock (objects) objects.Add(gameObject);
        }

        internal static List<Component> ActiveComponents()
        {
            var list = new List<Component>();
            lock (objects)
                foreach (var gameObject in objects.Where(o => o.activeSelf))
                    lock (gameObject.components) list.AddRange(gameObject.components);
            return list;
        }

        internal static void Enable(Component component)
        {
            if (!component.awoken)
            {
                component.awoken = true;
                Send(component, "Awake");
            }
            Send(component, "OnEnable");
        }

        internal static void Send(Component component, string message)
        {
            for (var type = component.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(component, null); }
                catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
                return;
            }
        }

        public static void RunFrame()
        {
            var now = DateTime.UtcNow;
            Time.deltaTime = (float)(now - lastFrame).TotalSeconds;
            lastFrame = now;
            var list = ActiveComponents();
            foreach (var component in list.Where(c => !c.started && c.gameObject.activeSelf))
            {
                component.started = true;
                Send(component, "Start");
            }
            foreach (var component in list.Where(c => c.gameObject.activeSelf)) Send(component, "Update");
            foreach (var behaviour in list.OfType<MonoBehaviour>().Where(c => c.gameObject.activeSelf))
            {
                Coroutine[] coroutines;
                lock (behaviour.coroutines) coroutines = behaviour.coroutines.ToArray();
                foreach (var coroutine in coroutines)
                    if (!coroutine.wait()) coroutine.Step(behaviour);
            }
            Input.pressed = null;
        }

        /// <summary>What the engine does on quit: OnApplicationQuit and OnDisable everywhere, then the scene is gone.</summary>
        internal static void Quit()
        {
            var list = ActiveComponents();
            foreach (var component in list) Send(component, "OnApplicationQuit");
            foreach (var component in list) Send(component, "OnDisable");
            lock (objects)
            {
                foreach (var gameObject in objects) gameObject.activeSelf = false;
                objects.Clear();
            }
        }
    }

    public class Coroutine
    {
        internal IEnumerator routine;
        internal Func<bool> wait = () => false;

        internal void Step(MonoBehaviour owner)
        {
            try
            {
                if (routine.MoveNext())
                {
                    // Here anything that is not a YieldInstruction, a Coroutine or nested
                    // IEnumerator included, resumes on the next frame; Unity waits for a yielded
                    // Coroutine or nested IEnumerator to finish first.
                    wait = routine.Current is YieldInstruction instruction ? instruction.keepWaiting : () => false;
                    return;
                }
            }
            catch (Exception e) { Debug.LogError(e); }
            owner.StopCoroutine(this);
        }
    }

    public class YieldInstruction
    {
        internal Func<bool> keepWaiting = () => false;
    }

    public class WaitForSeconds : YieldInstruction
    {
        public WaitForSeconds(float seconds)
        {
            // This counts wall-clock time; Unity's WaitForSeconds counts scaled game time, so
            // Time.timeScale would stretch the wait there.
            var end = DateTime.UtcNow.AddSeconds(seconds);
            keepWaiting = () => DateTime.UtcNow < end;
        }
    }

    public class WaitUntil : YieldInstruction
    {
        public WaitUntil(Func<bool> predicate)
        {
            keepWaiting = () => !predicate();
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public static class Time
    {
        public static float deltaTime;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static class Application
    {
        public static bool runInBackground;
        public static event Action quitting;

        /// <summary>
        /// Here the path can be set and is read from PERSISTENT_DATA_PATH; in Unity the property is
        /// read-only and fixed by the platform.
        /// </summary>
        public static string persistentDataPath { get; set; } = Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH")
            ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unity3d", "UpdateTool");

        public static string version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3);

        public static NetworkReachability internetReachability =>
            NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                ? NetworkReachability.ReachableViaLocalAreaNetwork : NetworkReachability.NotReachable;

        public static void Quit()
        {
            PlayerLoop.Quit();
            quitting?.Invoke();
        }
    }

    public enum KeyCode { Escape }

    public static class Input
    {
        internal static KeyCode? pressed;

        /// <summary>Presses the key for the next frame.</summary>
        public static void Press(KeyCode key) => pressed = key;

        public static bool GetKeyDown(KeyCode key) => pressed == key;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public class Texture2D : Object
    {
        public int width, height;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>Takes the size from the PNG header; the pixels are not decoded.</summary>
        public bool LoadImage(byte[] data)
        {
            if (data.Length < 24) return false;
            // PNG keeps width and height as big-endian 32-bit integers at bytes 16 to 23, so
            // 0,0,0,128 gives 128; any input of 24 or more bytes gives true here, with no check of
            // the PNG signature.
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;

        /// <summary>
        /// The pivot is dropped here; Unity's sprite keeps it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }
}

namespace UnityEngine.UI
{
    public class Image : Component
    {
        public Sprite sprite;
        public float fillAmount;

        /// <summary>The console has no layout: the sprite's rect is the size shown.</summary>
        public void SetNativeSize() { }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button;
    }

    public interface IDragHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IPointerDownHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Component
    {
        public string text = "";
    }
}
