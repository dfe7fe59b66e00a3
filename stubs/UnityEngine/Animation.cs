// Stand-in for UnityEngine's Animator, RuntimeAnimatorController and AnimatorStateInfo: layers of states that play, cross-fade and follow their transitions by game time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;
        public int nameHash => Animator.StringToHash(name);
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash, shortNameHash;
        public float normalizedTime, length, speed;
        public bool loop;
        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == fullPathHash || h == shortNameHash; }
    }

    // The controller as data: parameters, and layers of states with their clip lengths, exit
    // transitions (a non-looping state moves to "next" when it ends) and parameter transitions.
    // Stand-in-only: built from text lines by Parse (the placeholder bundle uses it).
    public class RuntimeAnimatorController : Object
    {
        internal sealed class State { public string name; public int hash, fullHash; public float length = 1f; public bool loop; public string next; public float exitFade; public int speedParam = -1; public string speedName; }
        internal sealed class Go { public int from = -1, to; public List<(int param, char op, float value)> when = new List<(int, char, float)>(); public float fade; }
        internal sealed class Layer { public string name; public float weight; public List<State> states = new List<State>(); public List<Go> gos = new List<Go>(); public int Find(int hash) => states.FindIndex(s => s.hash == hash || s.fullHash == hash);
            public int Need(string state, string controller)
            {
                int i = states.FindIndex(s => s.name == state);
                return i >= 0 ? i : throw new FormatException($"Animator controller {controller}: layer '{name}' has no state '{state}'.");
            }
        }

        internal readonly List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
        internal readonly List<Layer> layers = new List<Layer>();

        internal int Param(int hash) => parameters.FindIndex(p => p.nameHash == hash);

        // Lines: "param NAME | bool|float|int|trigger [| default]", "layer NAME [| weight]",
        // "state NAME | LENGTH | loop" or "| next STATE [FADE]" [| speed PARAM], and
        // "go FROM|* | TO | COND COND... [| FADE]" where COND is p, !p, p>v or p<v.
        public static RuntimeAnimatorController Parse(string name, IEnumerable<(string keyword, string name, string[] fields)> lines)
        {
            var c = new RuntimeAnimatorController { name = name };
            var gos = new List<(Layer, string, string[])>();
            foreach (var (keyword, item, f) in lines)
            {
                Layer layer = c.layers.Count > 0 ? c.layers[c.layers.Count - 1] : null;
                switch (keyword)
                {
                    case "param":
                        var p = new AnimatorControllerParameter { name = item, type = (AnimatorControllerParameterType)Enum.Parse(typeof(AnimatorControllerParameterType), f[0], true) };
                        float d = f.Length > 1 ? Num(f[1]) : 0f;
                        p.defaultFloat = d; p.defaultInt = (int)d; p.defaultBool = d != 0f;
                        c.parameters.Add(p);
                        break;
                    case "layer":
                        c.layers.Add(new Layer { name = item, weight = f.Length > 0 ? Num(f[0]) : (c.layers.Count == 0 ? 1f : 0f) });
                        break;
                    case "state":
                        var s = new State { name = item, hash = Animator.StringToHash(item), fullHash = Animator.StringToHash(layer.name + "." + item), length = Num(f[0]) };
                        foreach (string field in f)
                        {
                            string[] w = field.Split(' ');
                            if (w[0] == "loop") s.loop = true;
                            else if (w[0] == "next") { s.next = w[1]; s.exitFade = w.Length > 2 ? Num(w[2]) : 0f; }
                            else if (w[0] == "speed") s.speedName = w[1];
                        }
                        layer.states.Add(s);
                        break;
                    case "go":
                        gos.Add((layer, item, f));
                        break;
                    default:
                        throw new FormatException($"Animator controller {name}: unknown line '{keyword}'.");
                }
            }
            // Names are resolved once every state and parameter is known.
            foreach (var (layer, item, f) in gos)
            {
                var go = new Go { from = item == "*" ? -1 : layer.Need(item, name), to = layer.Need(f[0], name), fade = f.Length > 2 ? Num(f[2]) : 0f };
                foreach (string cond in f.Length > 1 ? f[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) : new string[0])
                {
                    int at = cond.IndexOfAny(new[] { '>', '<' });
                    if (at > 0) go.when.Add((c.Need(cond.Substring(0, at)), cond[at], Num(cond.Substring(at + 1))));
                    else if (cond[0] == '!') go.when.Add((c.Need(cond.Substring(1)), '!', 0f));
                    else go.when.Add((c.Need(cond), '=', 0f));
                }
                layer.gos.Add(go);
            }
            foreach (Layer layer in c.layers)
                foreach (State s in layer.states)
                {
                    if (s.next != null) layer.Need(s.next, name);
                    if (s.speedName != null) s.speedParam = c.Need(s.speedName);
                }
            return c;
        }

        private int Need(string param)
        {
            int i = Param(Animator.StringToHash(param));
            return i >= 0 ? i : throw new FormatException($"Animator controller {name}: no parameter '{param}'.");
        }

        private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    }

    // The animator advances lazily: every call first brings it up to the current game time
    // (Time.time, times speed), so it moves only while its object is active and enabled.
    public class Animator : Behaviour
    {
        private struct LayerState { public int cur, next; public float t, nt, fade, faded, weight; }

        private RuntimeAnimatorController controller;
        private float speedValue = 1f;
        private int owner;
        private float last;
        private LayerState[] layers;
        private float[] values;
        [NonSerialized] private List<(Transform bone, Vector3 position, Quaternion rotation)> pose;

        /// <summary>
        /// The culling mode is stored but never read, so this animator keeps advancing whether or
        /// not its renderers are visible, unlike Unity, where CullCompletely stops an animator
        /// whose renderers are off-screen.
        /// </summary>
        public AnimatorCullingMode cullingMode { get; set; }

        // The engine writes each playing animator's pose between Update and LateUpdate, so what
        // scripts add to the bones in LateUpdate lasts one frame. The placeholder controllers carry
        // no curves: the pose written is the bones' local pose when the animator first played.
        internal static void WritePoses()
        {
            foreach (Animator a in EngineLoop.SceneComponents<Animator>())
            {
                if (!a.enabled || a.controller == null) continue;
                if (a.pose == null)
                {
                    a.pose = new List<(Transform, Vector3, Quaternion)>();
                    foreach (Transform t in a.GetComponentsInChildren<Transform>(true))
                        if (t != a.transform) a.pose.Add((t, t.localPosition, t.localRotation));
                }
                foreach (var (bone, position, rotation) in a.pose)
                    if (bone != null && bone.IsChildOf(a.transform)) { bone.localPosition = position; bone.localRotation = rotation; }
            }
        }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set { controller = value; owner = 0; }
        }

        public float speed { get { Sync(); return speedValue; } set { Sync(); speedValue = value; } }

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return (int)~crc;
        }

        public AnimatorControllerParameter[] parameters => controller == null ? new AnimatorControllerParameter[0] : controller.parameters.ToArray();
        public int GetLayerIndex(string layerName) => controller == null ? -1 : controller.layers.FindIndex(l => l.name == layerName);
        public bool HasState(int layerIndex, int stateID) => controller != null && layerIndex >= 0 && layerIndex < controller.layers.Count && controller.layers[layerIndex].Find(stateID) >= 0;

        public void SetFloat(string name, float value) => Set(StringToHash(name), name, value);
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => Damp(StringToHash(name), name, value, dampTime, deltaTime);
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => Damp(id, null, value, dampTime, deltaTime);
        public void SetBool(int id, bool value) => Set(id, null, value ? 1f : 0f);

        // Damped toward the target with time constant dampTime.
        private void Damp(int id, string name, float target, float dampTime, float deltaTime)
        {
            float now = Value(id, name);
            Set(id, name, dampTime <= 0f ? target : now + (target - now) * (1f - Mathf.Exp(-deltaTime / dampTime)));
        }

        private float Value(int id, string name)
        {
            int i = Sync() ? controller.Param(id) : -1;
            if (i < 0) { Missing(id, name); return 0f; }
            return values[i];
        }

        private void Set(int id, string name, float value)
        {
            int i = Sync() ? controller.Param(id) : -1;
            if (i < 0) { Missing(id, name); return; }
            values[i] = value;
            // Advancing by zero here takes any parameter transition that the new value enables at
            // once, within this call, whereas Unity evaluates transitions only in its next
            // animator update.
            Advance(0f);
        }

        private void Missing(int id, string name)
        {
            // With no controller assigned this stub stays silent, while Unity logs a warning that
            // the Animator is not playing an AnimatorController.
            if (controller != null) Debug.LogWarning($"Parameter '{name ?? "Hash " + id}' does not exist.");
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => Sync() ? Info(layerIndex, layers[layerIndex].cur, layers[layerIndex].t) : default;
        public bool IsInTransition(int layerIndex) => Sync() && layers[layerIndex].next >= 0;

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            if (!Locate(stateNameHash, ref layer, out int state)) return;
            ref LayerState l = ref layers[layer];
            float t = float.IsNegativeInfinity(normalizedTime) ? (l.cur == state && l.next < 0 ? l.t : 0f) : normalizedTime;
            l.cur = state; l.t = t; l.next = -1;
            // The new state is in place as soon as Play returns, so GetCurrentAnimatorStateInfo
            // reports it right away, whereas in Unity Play takes effect at the next animator
            // update and the old state is still reported until then.
            Advance(0f);
        }

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            int target = layer;
            if (!Locate(StringToHash(stateName), ref target, out int state)) return;
            // As with Play, the cross-fade starts immediately rather than at Unity's next animator
            // update, and IsInTransition is true straight after this call.
            Fade(target, state, fixedTransitionDuration, fixedTimeOffset / Math.Max(1e-4f, Seconds(target, state)));
        }

        private bool Locate(int hash, ref int layer, out int state)
        {
            state = -1;
            if (!Sync()) return false;
            for (int i = 0; i < controller.layers.Count && state < 0; i++)
                if (layer < 0 || layer == i)
                {
                    state = controller.layers[i].Find(hash);
                    if (state >= 0) layer = i;
                }
            if (state < 0) Debug.LogWarning($"Animator.GotoState: State could not be found ({name}, hash {hash}).");
            return state >= 0;
        }

        private void Fade(int layer, int state, float seconds, float offset)
        {
            ref LayerState l = ref layers[layer];
            if (seconds <= 0f) { l.cur = state; l.t = offset; l.next = -1; }
            else { l.next = state; l.nt = offset; l.fade = seconds; l.faded = 0f; }
            Advance(0f);
        }

        private AnimatorStateInfo Info(int layer, int state, float t)
        {
            var s = controller.layers[layer].states[state];
            float rate = Rate(s);
            return new AnimatorStateInfo
            {
                fullPathHash = s.fullHash, shortNameHash = s.hash, normalizedTime = t, loop = s.loop,
                speed = rate * s.length, length = rate != 0f ? Math.Abs(1f / rate) : float.PositiveInfinity,
            };
        }

        // Normalised time per second of the state (before the animator's speed).
        private float Rate(RuntimeAnimatorController.State s) => (s.speedParam >= 0 ? values[s.speedParam] : 1f) / Math.Max(1e-4f, s.length);
        private float Seconds(int layer, int state) { float r = Rate(controller.layers[layer].states[state]); return r != 0f ? Math.Abs(1f / r) : 0f; }

        private bool Sync()
        {
            if (controller == null) return false;
            if (owner != GetInstanceID())
            {
                owner = GetInstanceID();
                last = Time.time;
                values = new float[controller.parameters.Count];
                for (int i = 0; i < values.Length; i++) values[i] = controller.parameters[i].type == AnimatorControllerParameterType.Float ? controller.parameters[i].defaultFloat : controller.parameters[i].defaultInt;
                layers = new LayerState[controller.layers.Count];
                for (int i = 0; i < layers.Length; i++) layers[i] = new LayerState { next = -1, weight = controller.layers[i].weight };
                Advance(0f);
            }
            // Time.time steps back to the fixed time inside FixedUpdate, so only forward moves count.
            float dt = Time.time - last;
            if (dt <= 0f) return true;
            last = Time.time;
            if (enabled && gameObject.activeInHierarchy) Advance(dt * speedValue);
            return true;
        }

        private void Advance(float dt)
        {
            for (int li = 0; li < layers.Length; li++)
            {
                var def = controller.layers[li];
                ref LayerState l = ref layers[li];
                float left = dt;
                for (int guard = 0; guard < 64; guard++)
                {
                    var s = def.states[l.cur];
                    if (l.next >= 0)
                    {
                        float h = Math.Min(left, l.fade - l.faded);
                        l.t += Rate(s) * h; l.nt += Rate(def.states[l.next]) * h; l.faded += h; left -= h;
                        if (l.faded >= l.fade) { l.cur = l.next; l.t = l.nt; l.next = -1; continue; }
                        break;
                    }
                    if (TryGo(def, ref l)) continue;
                    float rate = Rate(s);
                    if (!s.loop && s.next != null && rate > 0f && (1f - l.t) / rate <= left)
                    {
                        left -= Math.Max(0f, (1f - l.t) / rate);
                        l.t = Math.Max(l.t, 1f);
                        int to = def.states.FindIndex(x => x.name == s.next);
                        if (s.exitFade > 0f) { l.next = to; l.nt = 0f; l.fade = s.exitFade; l.faded = 0f; }
                        else { l.cur = to; l.t = 0f; }
                        continue;
                    }
                    l.t += rate * left;
                    break;
                }
            }
        }

        // The first parameter transition (from this state or any state) whose conditions hold;
        // triggers it uses are consumed.
        private bool TryGo(RuntimeAnimatorController.Layer def, ref LayerState l)
        {
            foreach (var go in def.gos)
            {
                if (go.from >= 0 ? go.from != l.cur : go.to == l.cur) continue;
                bool ok = true;
                foreach (var (p, op, v) in go.when)
                    ok &= op == '>' ? values[p] > v : op == '<' ? values[p] < v : op == '!' ? values[p] == 0f : values[p] != 0f;
                if (!ok) continue;
                foreach (var (p, op, _) in go.when)
                    if (op == '=' && controller.parameters[p].type == AnimatorControllerParameterType.Trigger) values[p] = 0f;
                if (go.fade > 0f) { l.next = go.to; l.nt = 0f; l.fade = go.fade; l.faded = 0f; }
                else { l.cur = go.to; l.t = 0f; }
                return true;
            }
            return false;
        }
    }
}
