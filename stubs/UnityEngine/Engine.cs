// Stand-in for the Unity engine's runtime (not the engine): time, log, input, rendering parts and the player loop.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public static class Time
    {
        public static float time, deltaTime, fixedDeltaTime = 0.02f;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    // Input.GetAxis and the buttons read what the player loop sets.
    public static class Input
    {
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        static readonly HashSet<string> pressed = new HashSet<string>();

        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out float value) ? value : 0f;
        public static bool GetButton(string buttonName) => pressed.Contains(buttonName);
        /// <summary>
        /// Here GetButtonDown matches GetButton, and both are true only in the frame after
        /// PressButton. In Unity, GetButton stays true while a button is held, and GetButtonDown is
        /// true only in the frame it goes down.
        /// </summary>
        public static bool GetButtonDown(string buttonName) => pressed.Contains(buttonName);
        public static void SetAxis(string axisName, float value) => axes[axisName] = value;

        // Held for the next frame only.
        public static void PressButton(string buttonName) => pressed.Add(buttonName);

        internal static void EndFrame() => pressed.Clear();

        internal static void Reset()
        {
            axes.Clear();
            pressed.Clear();
        }
    }

    public static class Application
    {
        internal static bool quitting;
        /// <summary>
        /// Unity's Quit ends the player; here it only sets a flag that Run checks before its next
        /// frame.
        /// </summary>
        public static void Quit() => quitting = true;
    }

    public class Camera : MonoBehaviour
    {
        /// <summary>
        /// Unity takes the first enabled camera tagged MainCamera. This takes the Camera of the
        /// first active object that has one, whatever its tag.
        /// </summary>
        public static Camera main => GameObject.scene.Where(g => g.activeInHierarchy).Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null);
    }

    public class Light : MonoBehaviour
    {
        public Color color = Color.white;
    }

    public class Material : Object
    {
        public Color color = Color.white;

        public Material() { }

        public Material(Material source)
        {
            color = source.color;
        }
    }

    public class MeshRenderer : MonoBehaviour
    {
        public Material sharedMaterial;
    }

    public class ParticleSystem : MonoBehaviour
    {
        public float duration = 1f;
        float startTime = float.NegativeInfinity;

        public void Play() => startTime = Time.time;
        public bool isPlaying => Time.time - startTime < duration;
    }

    // Runs frames: network, fixed steps with physics, Start and Update, then the frame's destroys.
    public static class PlayerLoop
    {
        static float fixedTime;
        static bool running;

        public static void Step(float deltaTime)
        {
            if (!running)
            {
                running = true;
                Focus(true);
            }
            Networking.NetworkTransport.Poll();
            for (fixedTime += deltaTime; fixedTime >= Time.fixedDeltaTime; fixedTime -= Time.fixedDeltaTime)
            {
                Time.deltaTime = Time.fixedDeltaTime;
                Time.time += Time.fixedDeltaTime;
                Broadcast("FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
            }
            Time.deltaTime = deltaTime;
            foreach (Component c in Live())
                if (!c.started && c.awake)
                {
                    c.started = true;
                    c.Send("Start");
                }
            Broadcast("Update");
            Input.EndFrame();
            Object.DestroyPending();
        }

        // Real time at 60 frames a second until Application.Quit().
        public static void Run(Action beforeFrame)
        {
            Stopwatch clock = Stopwatch.StartNew();
            for (long frame = 0; !Application.quitting; frame++)
            {
                beforeFrame();
                Step(1f / 60f);
                int wait = (int)((frame + 1) * 1000 / 60 - clock.ElapsedMilliseconds);
                if (wait > 0)
                    Thread.Sleep(wait);
            }
            Quit();
        }

        public static void Focus(bool hasFocus) => Broadcast("OnApplicationFocus", hasFocus);

        // OnApplicationQuit, then every object is destroyed and the loop starts anew.
        public static void Quit()
        {
            Broadcast("OnApplicationQuit");
            foreach (GameObject g in GameObject.scene.Where(g => g.transform.parent == null).ToList())
                Object.Destroy(g);
            Object.DestroyPending();
            Networking.NetworkTransport.Poll();
            Input.Reset();
            running = Application.quitting = false;
            Time.time = fixedTime = 0f;
        }

        internal static List<Component> Live() => GameObject.scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components).ToList();

        static void Broadcast(string message, params object[] args)
        {
            foreach (Component c in Live())
                if (!c.destroyed)
                    c.Send(message, args);
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text = "";
        public Color color = Color.white;
    }
}
