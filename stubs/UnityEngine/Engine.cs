// Stand-in for the Unity engine: what only the engine or its host does. The host builds a scene
// in code, then steps frames, pauses, unloads the scene or chooses the platform through this class.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<Object> _objects = new List<Object>();
        private static readonly List<Object> _pendingDestroy = new List<Object>();
        private static readonly HashSet<Behaviour> _started = new HashSet<Behaviour>();
        private static readonly List<(Behaviour Owner, IEnumerator Routine, int Frame)> _coroutines = new List<(Behaviour, IEnumerator, int)>();
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
        private static bool _loaded;

        public static int FrameCount { get; private set; }

        public static void SetPlatform(RuntimePlatform platform)
        {
            Application.platform = platform;
        }

        /// <summary>
        /// Runs whole frames: Start for new behaviours, Update, coroutines, rendering, then the
        /// destruction of what Destroy marked.
        /// </summary>
        public static void Step(int frames = 1)
        {
            LoadScripts();
            for (int frame = 0; frame < frames; frame++)
            {
                var behaviours = _objects.OfType<Behaviour>().ToList();
                foreach (var behaviour in behaviours)
                {
                    if (IsRunning(behaviour) && _started.Add(behaviour) && Send(behaviour, "Start") is IEnumerator coroutine && coroutine.MoveNext())
                    {
                        _coroutines.Add((behaviour, coroutine, FrameCount));
                    }
                }
                foreach (var behaviour in behaviours)
                {
                    if (IsRunning(behaviour) && _started.Contains(behaviour))
                    {
                        // Update is the only per-frame message sent here; Unity would also send
                        // LateUpdate after every Update, and FixedUpdate on its own timer, but
                        // Step never sends either.
                        Send(behaviour, "Update");
                    }
                }
                // A coroutine goes on after the Updates of the frame that follows its yield.
                foreach (var coroutine in _coroutines.Where(c => c.Frame < FrameCount).ToList())
                {
                    // Here every yielded value counts as one frame, so a routine that yields
                    // WaitForSeconds resumes on the next frame. The same goes for any other yield
                    // instruction that Unity would time.
                    if (coroutine.Owner._destroyed || !coroutine.Routine.MoveNext())
                    {
                        _coroutines.Remove(coroutine);
                    }
                }
                Render();
                foreach (var obj in _pendingDestroy.ToList())
                {
                    Destroy(obj, true);
                }
                _pendingDestroy.Clear();
                FrameCount++;
            }
        }

        public static void Pause(bool paused)
        {
            foreach (var behaviour in _objects.OfType<Behaviour>().ToList())
            {
                Send(behaviour, "OnApplicationPause", paused);
            }
        }

        public static void UnloadScene()
        {
            foreach (var gameObject in _objects.OfType<GameObject>().Where(g => g.transform.parent == null).Reverse().ToList())
            {
                Destroy(gameObject, true);
            }
            _pendingDestroy.Clear();
            _coroutines.Clear();
        }

        /// <summary>
        /// Unloads the scene and puts back everything the host had set, as a new start of the player.
        /// </summary>
        public static void Restart()
        {
            UnloadScene();
            Application.Reset();
            Screen.width = 1280;
            Screen.height = 720;
            Screen.orientation = ScreenOrientation.LandscapeLeft;
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.OpenGLCore;
            SystemInfo.deviceName = "Stand-in Device";
            GraphicsSettings.renderPipelineAsset = null;
            RenderPipelineManager.Reset();
            GL.invertCulling = false;
            Graphics.Drawn.Clear();
            Input.gyro = new Gyroscope();
            WebCamTexture.RemoveDevices();
        }

        private static bool IsRunning(Behaviour behaviour)
        {
            return !behaviour._destroyed && behaviour.enabled;
        }

        private static void Render()
        {
            Graphics.Drawn.Clear();
            var cameras = _objects.OfType<Camera>().Where(IsRunning).OrderBy(camera => camera.depth).ToList();
            foreach (var camera in cameras)
            {
                if (GraphicsSettings.renderPipelineAsset)
                {
                    RenderPipelineManager.Render(camera);
                    continue;
                }
                var behaviours = camera.gameObject._components.OfType<Behaviour>().Where(IsRunning).ToList();
                behaviours.ForEach(behaviour => Send(behaviour, "OnPreRender"));
                behaviours.ForEach(behaviour => Send(behaviour, "OnPostRender"));
            }
        }

        // Unity loads every script assembly of the project at start and runs their load methods.
        private static void LoadScripts()
        {
            if (_loaded)
            {
                return;
            }
            _loaded = true;
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                try
                {
                    Assembly.Load(AssemblyName.GetAssemblyName(file));
                }
                catch (Exception)
                {
                }
            }
            var scripts = AppDomain.CurrentDomain.GetAssemblies().Where(assembly => assembly.GetReferencedAssemblies().Any(name => name.Name == "UnityEngine"));
            foreach (var method in scripts.SelectMany(assembly => assembly.GetTypes()).SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
            {
                // The attribute's load type is not read, so each such method runs at the first
                // Step, after the Awake and OnEnable of objects already attached. This includes
                // methods that Unity would run before the scene loads.
                if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)))
                {
                    method.Invoke(null, null);
                }
            }
        }

        /// <summary>
        /// Calls the message method of that name, looked up from the most derived type, as Unity
        /// does; returns what it returned, or null where the object has no such method.
        /// </summary>
        internal static object Send(Object target, string message, params object[] arguments)
        {
            var key = (target.GetType(), message);
            if (!_messages.TryGetValue(key, out var method))
            {
                for (var type = target.GetType(); method == null && type != null; type = type.BaseType)
                {
                    method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == arguments.Length);
                }
                _messages[key] = method;
            }
            try
            {
                return method?.Invoke(target, arguments);
            }
            catch (TargetInvocationException exception)
            {
                // Like Unity, an exception in a script is logged and the frame goes on.
                Application.Log(exception.InnerException.ToString(), LogType.Exception);
                return null;
            }
        }

        internal static void Attach(Component component, GameObject gameObject)
        {
            component.gameObject = gameObject;
            gameObject._components.Add(component);
            _objects.Add(component);
            if (component is Behaviour behaviour)
            {
                Send(behaviour, "Awake");
                behaviour._awake = true;
                if (behaviour.enabled)
                {
                    Send(behaviour, "OnEnable");
                }
            }
        }

        internal static void Register(GameObject gameObject)
        {
            _objects.Add(gameObject);
        }

        internal static T Find<T>() where T : Object
        {
            return _objects.OfType<T>().FirstOrDefault(obj => !obj._destroyed);
        }

        internal static GameObject Clone(GameObject original, Transform parent, bool worldPositionStays, string suffix)
        {
            var copy = new GameObject(original.name + suffix);
            copy.transform.localPosition = worldPositionStays ? original.transform.position : original.transform.localPosition;
            copy.transform.localRotation = worldPositionStays ? original.transform.rotation : original.transform.localRotation;
            copy.transform.localScale = worldPositionStays ? original.transform.lossyScale : original.transform.localScale;
            copy.transform.SetParent(parent, worldPositionStays);
            foreach (var component in original._components.Where(c => c != original.transform && !c._destroyed).ToList())
            {
                var clone = (Component)component.CloneObject();
                if (clone is Behaviour behaviour)
                {
                    behaviour._awake = false;
                }
                Attach(clone, copy);
            }
            for (int i = 0; i < original.transform.childCount; i++)
            {
                Clone(original.transform.GetChild(i).gameObject, copy.transform, false, "");
            }
            return copy;
        }

        internal static void Destroy(Object obj, bool immediate)
        {
            if (!obj)
            {
                return;
            }
            if (!immediate)
            {
                if (!_pendingDestroy.Contains(obj))
                {
                    _pendingDestroy.Add(obj);
                }
                return;
            }
            switch (obj)
            {
                case GameObject gameObject:
                    while (gameObject.transform.childCount > 0)
                    {
                        Destroy(gameObject.transform.GetChild(gameObject.transform.childCount - 1).gameObject, true);
                    }
                    foreach (var component in gameObject._components.Where(c => c != gameObject.transform).ToList())
                    {
                        Destroy(component, true);
                    }
                    gameObject.transform.SetParent(null, false);
                    gameObject.transform._destroyed = true;
                    _objects.Remove(gameObject.transform);
                    break;
                // Destroying a Transform is silently ignored here, while Unity logs an error
                // saying the Transform can't be destroyed and the GameObject should be destroyed
                // instead.
                case Transform transform:
                    return;
                case Component component:
                    if (component is Behaviour behaviour && behaviour.enabled && behaviour._awake)
                    {
                        Send(behaviour, "OnDisable");
                    }
                    Send(component, "OnDestroy");
                    component.gameObject._components.Remove(component);
                    break;
                case ScriptableObject scriptableObject:
                    Send(scriptableObject, "OnDisable");
                    Send(scriptableObject, "OnDestroy");
                    break;
            }
            obj._destroyed = true;
            _objects.Remove(obj);
        }
    }
}
