// Stand-in for the Unity engine's player loop, Time, coroutines (YieldInstruction, Coroutine, WaitForEndOfFrame,
// WaitForSeconds...), for building and running WeatherOverhaul off the engine.
// The host (example, tests) drives frames with PlayerLoop.Frame/Run and clears the world with PlayerLoop.Reset.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch s_clock = Stopwatch.StartNew();

        public static float time => (float)timeAsDouble;
        public static double timeAsDouble { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static double unscaledTimeAsDouble { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float smoothDeltaTime { get; internal set; }
        public static float timeSinceLevelLoad => time;
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// Only stored here: the frame loop below never sends FixedUpdate, while Unity runs
        /// FixedUpdate steps of this length inside each frame.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_clock.Elapsed.TotalSeconds;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTimeAsDouble += dt;
            deltaTime = Math.Min(dt, maximumDeltaTime) * timeScale;
            timeAsDouble += deltaTime;
            smoothDeltaTime = frameCount == 1 ? deltaTime : smoothDeltaTime + (deltaTime - smoothDeltaTime) * 0.2f;
        }

        internal static void Reset()
        {
            timeAsDouble = 0;
            unscaledTimeAsDouble = 0;
            deltaTime = 0f;
            unscaledDeltaTime = 0f;
            smoothDeltaTime = 0f;
            frameCount = 0;
            timeScale = 1f;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { NextFrame, EndOfFrame, Seconds, Other }

        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Routine;
        internal bool m_Done;
        internal Wait m_Wait;
        internal int m_ResumeFrame;
        internal double m_Until;
        internal Coroutine m_Other;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routine = routine;
        }
    }

    // The frame loop. Each Frame: Time advances; pressed keys show; Start then Update on active, enabled
    // MonoBehaviours; coroutines waiting on a frame or on time; LateUpdate; for each enabled
    // camera Camera.onPreCull, Camera.onPostRender, then OnRenderImage on its enabled behaviours;
    // coroutines waiting on WaitForEndOfFrame; objects given to Destroy go.
    public static class PlayerLoop
    {
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<(Object obj, double at)> s_destroyQueue = new List<(Object, double)>();

        public static bool InFrame { get; private set; }

        // Runs when Reset has cleared the world: other parts of the stand-in clear their statics here.
        public static event Action AfterReset;

        public static void Run(int frames, float dt = 1f / 60f)
        {
            for (int i = 0; i < frames; i++) Frame(dt);
        }

        public static void Frame(float dt = 1f / 60f)
        {
            InFrame = true;
            try
            {
                Time.Advance(dt);
                Input.BeginFrame();
                List<MonoBehaviour> behaviours = Behaviours();
                foreach (MonoBehaviour mb in behaviours)
                {
                    if (mb.m_Started || !mb.isActiveAndEnabled) continue;
                    mb.m_Started = true;
                    if (Messages.Send(mb, "Start") is IEnumerator routine && mb.isActiveAndEnabled) StartCoroutine(mb, routine);
                }
                foreach (MonoBehaviour mb in behaviours)
                {
                    if (mb.m_Started && mb.isActiveAndEnabled) Messages.Send(mb, "Update");
                }
                ResumeCoroutines(false);
                foreach (MonoBehaviour mb in behaviours)
                {
                    if (mb.m_Started && mb.isActiveAndEnabled) Messages.Send(mb, "LateUpdate");
                }
                ParticleSystem.StepAll(Time.deltaTime);
                foreach (Camera cam in Camera.allCameras)
                {
                    if (cam == null || !cam.isActiveAndEnabled) continue;
                    // Nothing is drawn between these two callbacks, and Camera.onPreRender is not
                    // raised in this loop; in Unity the camera renders the scene in between.
                    Camera.onPreCull?.Invoke(cam);
                    Camera.onPostRender?.Invoke(cam);
                    RenderImage(cam);
                }
                Canvas.ForceUpdateCanvases();
                ResumeCoroutines(true);
                // Queued destroys run last, after the cameras and the end-of-frame coroutines, so
                // image effects still see objects destroyed this frame; Unity destroys them after
                // the Update loop and before rendering.
                RunDestroys();
            }
            finally
            {
                Input.EndFrame();
                InFrame = false;
            }
        }

        // Destroys every object (OnDisable/OnDestroy are sent), stops coroutines, and sets
        // Time, Input, Screen, Cursor and SystemInfo back to their start values.
        public static void Reset()
        {
            // OnDisable/OnDestroy may make objects of their own, so a few passes are made.
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (Object o in Object.LiveSnapshot())
                {
                    if (o is GameObject g && g.transform.parent == null) g.DestroyNow();
                }
                foreach (Object o in Object.LiveSnapshot())
                {
                    if (!(o is Component)) o.DestroyNow();
                }
            }
            Object.ForgetAll();
            s_coroutines.Clear();
            s_destroyQueue.Clear();
            Time.Reset();
            Input.Reset();
            Screen.Reset();
            Cursor.Reset();
            SystemInfo.Reset();
            AfterReset?.Invoke();
        }

        // The camera's image effects in component order, each drawing from the last one's output
        // into a temporary of the camera's size, the last one into the camera's target.
        static void RenderImage(Camera cam)
        {
            var effects = new List<MonoBehaviour>();
            foreach (MonoBehaviour mb in cam.GetComponents<MonoBehaviour>())
            {
                if (mb.isActiveAndEnabled && Messages.Find(mb.GetType(), "OnRenderImage", 2) != null) effects.Add(mb);
            }
            if (effects.Count == 0) return;
            // This source is a blank temporary, since no scene is rendered here; in Unity the
            // first effect's source holds the camera's rendered image.
            RenderTexture source = RenderTexture.GetTemporary(cam.pixelWidth, cam.pixelHeight, 24);
            for (int i = 0; i < effects.Count; i++)
            {
                RenderTexture destination = i == effects.Count - 1
                    ? cam.targetTexture : RenderTexture.GetTemporary(cam.pixelWidth, cam.pixelHeight, 24);
                Messages.Send(effects[i], "OnRenderImage", source, destination);
                RenderTexture.ReleaseTemporary(source);
                source = destination;
            }
        }

        static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (Object o in Object.LiveSnapshot())
            {
                if (o is MonoBehaviour mb) list.Add(mb);
            }
            return list;
        }

        internal static void QueueDestroy(Object obj, float t)
        {
            if (obj.m_DestroyQueued && t <= 0f) return;
            obj.m_DestroyQueued = true;
            s_destroyQueue.Add((obj, Time.timeAsDouble + Math.Max(0f, t)));
        }

        static void RunDestroys()
        {
            var due = new List<Object>();
            for (int i = s_destroyQueue.Count - 1; i >= 0; i--)
            {
                if (s_destroyQueue[i].at <= Time.timeAsDouble)
                {
                    due.Add(s_destroyQueue[i].obj);
                    s_destroyQueue.RemoveAt(i);
                }
            }
            for (int i = due.Count - 1; i >= 0; i--)
            {
                if (Object.IsAlive(due[i])) due[i].DestroyNow();
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            s_coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutine(Coroutine c)
        {
            if (c == null) return;
            c.m_Done = true;
            s_coroutines.Remove(c);
        }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in s_coroutines.ToArray())
            {
                if (c.m_Owner == (object)owner && c.m_Routine == routine) StopCoroutine(c);
            }
        }

        internal static void StopCoroutinesOf(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_coroutines.ToArray())
            {
                if (c.m_Owner == (object)owner) StopCoroutine(c);
            }
        }

        internal static void StopCoroutinesOf(GameObject go)
        {
            foreach (Coroutine c in s_coroutines.ToArray())
            {
                if (c.m_Owner.m_GameObject == (object)go) StopCoroutine(c);
            }
        }

        // Runs the routine to its next yield and notes what it waits for.
        static void Step(Coroutine c)
        {
            bool more;
            try
            {
                more = c.m_Routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e, c.m_Owner);
                more = false;
            }
            if (!more || c.m_Done)
            {
                StopCoroutine(c);
                return;
            }
            object y = c.m_Routine.Current;
            c.m_Other = null;
            switch (y)
            {
                case WaitForEndOfFrame _:
                    c.m_Wait = Coroutine.Wait.EndOfFrame;
                    break;
                case WaitForSeconds w:
                    c.m_Wait = Coroutine.Wait.Seconds;
                    c.m_Until = Time.timeAsDouble + w.m_Seconds;
                    break;
                case Coroutine other:
                    c.m_Wait = Coroutine.Wait.Other;
                    c.m_Other = other;
                    break;
                case IEnumerator nested:
                    c.m_Wait = Coroutine.Wait.Other;
                    c.m_Other = StartCoroutine(c.m_Owner, nested);
                    break;
                default:
                    c.m_Wait = Coroutine.Wait.NextFrame;
                    c.m_ResumeFrame = Time.frameCount + 1;
                    break;
            }
        }

        static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (Coroutine c in s_coroutines.ToArray())
            {
                if (c.m_Done || !Object.IsAlive(c.m_Owner)) continue;
                bool ready;
                switch (c.m_Wait)
                {
                    case Coroutine.Wait.EndOfFrame:
                        ready = endOfFrame;
                        break;
                    case Coroutine.Wait.NextFrame:
                        ready = !endOfFrame && Time.frameCount >= c.m_ResumeFrame;
                        break;
                    case Coroutine.Wait.Seconds:
                        ready = !endOfFrame && Time.timeAsDouble >= c.m_Until;
                        break;
                    default:
                        ready = !endOfFrame && c.m_Other.m_Done;
                        break;
                }
                if (ready) Step(c);
            }
        }
    }
}
