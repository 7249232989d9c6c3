// Stand-in for the Unity engine (UnityEngine, with SceneManagement and EventSystems): live objects in
// one registry, components on GameObjects, and frames that the host program runs with Host.RunFrame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new();
        public Object() => Live.Add(this);
        public virtual string name { get; set; } = "";
        // Loading a scene destroys nothing here, so there is nothing to keep.
        public static void DontDestroyOnLoad(Object target) { }
        /// <summary>
        /// Destroys at once, child objects and components first, and then calls OnDestroy; Unity
        /// defers Destroy to the end of the frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (!Live.Remove(target)) return;
            if (target is GameObject owner)
                foreach (var part in Live.Where(o => o is Component c && c.gameObject == owner || o is GameObject g && g.transform.parent == owner.transform).ToList()) Destroy(part);
            else if (target is Component component) component.gameObject.components.Remove(component);
            Host.Call(target, "OnDestroy");
        }
    }
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }
        public Transform transform { get; }
        /// <summary>
        /// Set from the active scene when the object is made and never changed; Unity moves an
        /// object given to DontDestroyOnLoad into a scene named DontDestroyOnLoad.
        /// </summary>
        public Scene scene { get; } = SceneManager.GetActiveScene();
        public bool activeSelf = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            Host.Call(component, "Awake");
            return component;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }
    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public override string name => gameObject.name;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        /// <summary>
        /// Searches every live object, inactive ones included, where Unity skips inactive objects
        /// unless asked to include them.
        /// </summary>
        public T GetComponentInChildren<T>() => Live.OfType<T>().FirstOrDefault(c => c is Component k && k.transform.IsChildOf(transform));
    }
    public sealed class Transform : Component
    {
        public Transform parent;
        public Transform root => parent == null ? this : parent.root;
        public void SetParent(Transform value) => parent = value;
        public bool IsChildOf(Transform value) => this == value || parent != null && parent.IsChildOf(value);
    }
    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }
    public class MonoBehaviour : Behaviour { }
    public class ScriptableObject : Object { }
    public sealed class Canvas : Behaviour { }
    public static class Resources
    {
        /// <summary>
        /// Returns any live object with that name, where Unity loads an asset from a Resources
        /// folder by path.
        /// </summary>
        public static T Load<T>(string path) where T : Object => Object.Live.OfType<T>().FirstOrDefault(o => o.name == path);
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }
    public static class Time
    {
        public static int frameCount;
        public static float unscaledTime;
    }
    public static class Application
    {
        /// <summary>
        /// Destroys every object at once, where Unity quits at the end of the frame and does
        /// nothing in the editor.
        /// </summary>
        public static void Quit() { foreach (var target in Enumerable.Reverse(Object.Live.ToList())) Object.Destroy(target); }
    }
    // The player loop, run by the host program: one call is one frame.
    public static class Host
    {
        public static void RunFrame(float seconds = 1 / 60f)
        {
            // Runs Update and then LateUpdate only; Unity would also call Start before a
            // behaviour's first Update.
            var behaviours = Object.Live.OfType<MonoBehaviour>().ToList();
            foreach (string method in new[] { "Update", "LateUpdate" })
                foreach (var behaviour in behaviours)
                    if (Object.Live.Contains(behaviour) && behaviour.isActiveAndEnabled) Call(behaviour, method);
            Time.frameCount++;
            Time.unscaledTime += seconds;
            Event.Queue.Clear();
        }
        internal static void Call(Object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
    }
    public readonly record struct Color(float r, float g, float b, float a);
    public readonly record struct Color32(byte r, byte g, byte b, byte a)
    {
        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }
    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color) => $"{Byte(color.r):X2}{Byte(color.g):X2}{Byte(color.b):X2}";
        private static int Byte(float value) => (int)Math.Round(value * 255);
    }
    public readonly record struct Vector2(float x, float y);
    public enum IMECompositionMode { Auto, On, Off }
    public enum KeyCode { None, Backspace = 8, Return = 13, Escape = 27, KeypadEnter = 271 }
    public enum EventType { KeyDown = 4 }
    public static class Input
    {
        public static IMECompositionMode imeCompositionMode { set => throw new InvalidOperationException("The legacy input manager is disabled."); }
    }
    public sealed class Event
    {
        internal static readonly Queue<Event> Queue = new();
        public EventType rawType;
        public KeyCode keyCode;
        public char character;
        public string commandName = "";
        public static bool PopEvent(Event outEvent)
        {
            if (!Queue.TryDequeue(out var next)) return false;
            (outEvent.rawType, outEvent.keyCode, outEvent.character, outEvent.commandName) = (next.rawType, next.keyCode, next.character, next.commandName);
            return true;
        }
    }
}
namespace UnityEngine.SceneManagement
{
    public readonly record struct Scene(string name) { public bool IsValid() => name != null; }
    public static class SceneManager
    {
        private static Scene active;
        public static Scene GetActiveScene() => active;
        public static void LoadScene(string sceneName) => active = new Scene(sceneName);
    }
}
namespace UnityEngine.EventSystems
{
    public class BaseEventData { public void Use() { } }
    public interface IUpdateSelectedHandler { void OnUpdateSelected(BaseEventData eventData); }
    public class UIBehaviour : MonoBehaviour { protected virtual void OnDestroy() { } }
    public class BaseInput : UIBehaviour
    {
        public virtual string compositionString => "";
        public virtual IMECompositionMode imeCompositionMode { get; set; }
        public virtual Vector2 compositionCursorPos { get; set; }
    }
    public class BaseInputModule : UIBehaviour
    {
        public BaseInput inputOverride;
        public BaseInput input => inputOverride ?? GetComponent<BaseInput>() ?? gameObject.AddComponent<BaseInput>();
    }
    public class EventSystem : UIBehaviour
    {
        public static EventSystem current;
        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        private void Awake() => current = this;
        private void Update() => currentSelectedGameObject?.GetComponent<IUpdateSelectedHandler>()?.OnUpdateSelected(new BaseEventData());
    }
}
