// Stand-in for UnityEngine's AssetBundle: LoadFromFile reads the placeholder bundle, a text file listing textures, materials, animator controllers and prefab hierarchies.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    // Placeholder format, one item a line, fields split by " | ", nesting by two-space indents,
    // '#' starts a comment line:
    //   texture NAME | W H                                   blank (transparent) texture
    //   material NAME | SHADER [| PROPERTY VALUE...]...       value: 4 numbers colour, 1 number float, else a texture name
    //   controller NAME                                       then indented param/layer/state/go lines (see RuntimeAnimatorController.Parse)
    //   prefab NAME [| PART]...                               then indented "node NAME [| PART]..." children
    // PARTs: pos X Y Z, rot X Y Z (Euler), scale X Y Z, inactive, Animator CONTROLLER,
    // MeshRenderer MAT... or SkinnedMeshRenderer MAT... (on a box mesh sized by a "box SX SY SZ [CX CY CZ]"
    // part), Light R G B INTENSITY RANGE, and +TYPE [member=value]... for any other component type by
    // name (values: numbers, "x,y,z" vectors, true/false, enum names or text).
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError($"Unable to open archive file: {path}");
                return null;
            }
            // Loading the same path again builds a second, separate bundle with its own holder
            // here, whereas Unity refuses a bundle that is already loaded, logs an error and
            // returns null.
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            bundle.Read(File.ReadAllLines(path));
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;

        /// <summary>
        /// A null name gives null here, where Unity throws a NullReferenceException.
        /// </summary>
        public Object LoadAsset(string name, Type type) =>
            name != null && assets.TryGetValue(name, out Object asset) && type.IsInstanceOfType(asset) ? asset : null;

        private sealed class Line
        {
            public int indent;
            public string keyword, name;
            public string[] fields;
            public List<Line> children = new List<Line>();
        }

        private void Read(string[] text)
        {
            var roots = new List<Line>();
            var open = new List<Line>();
            foreach (string raw in text)
            {
                string trimmed = raw.Trim();
                if (trimmed.Length == 0 || trimmed[0] == '#') continue;
                string[] parts = trimmed.Split(new[] { " | " }, StringSplitOptions.None).Select(p => p.Trim()).ToArray();
                int space = parts[0].IndexOf(' ');
                var line = new Line
                {
                    indent = (raw.Length - raw.TrimStart(' ').Length) / 2,
                    keyword = space < 0 ? parts[0] : parts[0].Substring(0, space),
                    name = space < 0 ? "" : parts[0].Substring(space + 1).Trim(),
                    fields = parts.Skip(1).ToArray(),
                };
                while (open.Count > line.indent) open.RemoveAt(open.Count - 1);
                if (line.indent == 0) roots.Add(line);
                else if (open.Count == line.indent) open[open.Count - 1].children.Add(line);
                else throw new FormatException($"{name}: '{trimmed}' is indented too far.");
                open.Add(line);
            }
            // Prefabs live under an inactive holder that survives scene changes, like loaded assets.
            var holder = new GameObject("AssetBundle " + name);
            holder.SetActive(false);
            // Each prefab root is parented to this holder, so its transform.parent is the holder
            // rather than null as it is for a prefab asset loaded from a Unity bundle.
            DontDestroyOnLoad(holder);
            foreach (string kind in new[] { "texture", "material", "controller", "prefab" })
                foreach (Line line in roots.Where(l => l.keyword == kind))
                    assets[line.name] = kind switch
                    {
                        "texture" => MakeTexture(line),
                        "material" => MakeMaterial(line),
                        "controller" => RuntimeAnimatorController.Parse(line.name, Preorder(line.children)),
                        _ => Node(line, holder.transform),
                    };
            foreach (Line line in roots.Where(l => !new[] { "texture", "material", "controller", "prefab" }.Contains(l.keyword)))
                throw new FormatException($"{name}: unknown item '{line.keyword}'.");
        }

        // Controller lines nest each layer's states one level down; the parser takes them in file order.
        private static IEnumerable<(string, string, string[])> Preorder(List<Line> lines) =>
            lines.SelectMany(l => new[] { (l.keyword, l.name, l.fields) }.Concat(Preorder(l.children)));

        private static Texture2D MakeTexture(Line line)
        {
            float[] size = Numbers(line.fields[0]);
            return new Texture2D((int)size[0], (int)size[1], TextureFormat.RGBA32, false) { name = line.name };
        }

        private Material MakeMaterial(Line line)
        {
            var material = new Material(Shader.Find(line.fields[0])) { name = line.name };
            foreach (string field in line.fields.Skip(1))
            {
                int space = field.IndexOf(' ');
                string property = field.Substring(0, space), value = field.Substring(space + 1).Trim();
                float[] n = TryNumbers(value);
                if (n != null && n.Length == 4) material.SetColor(property, new Color(n[0], n[1], n[2], n[3]));
                else if (n != null && n.Length == 1) material.SetFloat(property, n[0]);
                else material.SetTexture(property, Need<Texture>(value));
            }
            return material;
        }

        private GameObject Node(Line line, Transform parent)
        {
            var go = new GameObject(line.name);
            go.transform.SetParent(parent, false);
            Vector3 boxSize = new Vector3(0.3f, 0.3f, 0.3f), boxCentre = Vector3.zero;
            foreach (string field in line.fields.Where(f => f.StartsWith("box ")))
            {
                float[] n = Numbers(field.Substring(4));
                boxSize = new Vector3(n[0], n[1], n[2]);
                if (n.Length >= 6) boxCentre = new Vector3(n[3], n[4], n[5]);
            }
            bool active = true;
            foreach (string field in line.fields)
            {
                string[] w = field.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                string rest = field.Substring(w[0].Length).Trim();
                switch (w[0])
                {
                    case "pos": go.transform.localPosition = Vector(rest); break;
                    case "rot": Vector3 e = Vector(rest); go.transform.localRotation = Quaternion.Euler(e.x, e.y, e.z); break;
                    case "scale": go.transform.localScale = Vector(rest); break;
                    case "inactive": active = false; break;
                    case "box": break;
                    case "Animator": go.AddComponent<Animator>().runtimeAnimatorController = Need<RuntimeAnimatorController>(rest); break;
                    case "MeshRenderer":
                        go.AddComponent<MeshFilter>().sharedMesh = Box(line.name, boxSize, boxCentre);
                        go.AddComponent<MeshRenderer>().sharedMaterials = w.Skip(1).Select(Need<Material>).ToArray();
                        break;
                    case "SkinnedMeshRenderer":
                        var skinned = go.AddComponent<SkinnedMeshRenderer>();
                        skinned.sharedMesh = Box(line.name, boxSize, boxCentre);
                        skinned.sharedMaterials = w.Skip(1).Select(Need<Material>).ToArray();
                        break;
                    case "Light":
                        float[] l = Numbers(rest);
                        var light = go.AddComponent<Light>();
                        light.color = new Color(l[0], l[1], l[2], 1f);
                        light.intensity = l[3];
                        light.range = l[4];
                        break;
                    default:
                        if (w[0][0] != '+') throw new FormatException($"{name}: unknown part '{field}' on {line.name}.");
                        AddByName(go, w[0].Substring(1), w.Skip(1));
                        break;
                }
            }
            foreach (Line child in line.children)
            {
                if (child.keyword != "node") throw new FormatException($"{name}: '{child.keyword}' under {line.name} should be a node.");
                Node(child, go.transform);
            }
            go.SetActive(active);
            return go;
        }

        private void AddByName(GameObject go, string typeName, IEnumerable<string> members)
        {
            Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName) ?? a.GetType("UnityEngine." + typeName))
                .FirstOrDefault(t => t != null) ?? throw new FormatException($"{name}: no component type {typeName}.");
            Component component = go.AddComponent(type);
            foreach (string member in members)
            {
                string[] kv = member.Split('=');
                const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                MemberInfo m = (MemberInfo)type.GetField(kv[0], all) ?? type.GetProperty(kv[0], all) ?? throw new FormatException($"{name}: {typeName} has no {kv[0]}.");
                Type t = m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;
                object value = t == typeof(float) ? float.Parse(kv[1], CultureInfo.InvariantCulture)
                    : t == typeof(int) ? int.Parse(kv[1], CultureInfo.InvariantCulture)
                    : t == typeof(bool) ? bool.Parse(kv[1])
                    : t == typeof(Vector3) ? Vector(kv[1].Replace(',', ' '))
                    : t.IsEnum ? Enum.Parse(t, kv[1])
                    : (object)kv[1];
                if (m is FieldInfo field) field.SetValue(component, value);
                else ((PropertyInfo)m).SetValue(component, value);
            }
        }

        // An axis-aligned box of 8 corners and 12 triangles, standing in for the missing mesh.
        private static Mesh Box(string name, Vector3 size, Vector3 centre)
        {
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++)
                v[i] = centre + new Vector3(((i & 1) - 0.5f) * size.x, (((i >> 1) & 1) - 0.5f) * size.y, (((i >> 2) & 1) - 0.5f) * size.z);
            var mesh = new Mesh
            {
                name = name + "Mesh",
                vertices = v,
                triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 },
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private T Need<T>(string assetName) where T : Object =>
            assets.TryGetValue(assetName, out Object o) && o is T t ? t : throw new FormatException($"{name}: no {typeof(T).Name} named '{assetName}' above its use.");

        private static Vector3 Vector(string text) { float[] n = Numbers(text); return n.Length == 1 ? new Vector3(n[0], n[0], n[0]) : new Vector3(n[0], n[1], n[2]); }
        private static float[] Numbers(string text) => TryNumbers(text) ?? throw new FormatException($"'{text}' is not a list of numbers.");

        private static float[] TryNumbers(string text)
        {
            string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var n = new float[words.Length];
            for (int i = 0; i < words.Length; i++)
                if (!float.TryParse(words[i], NumberStyles.Float, CultureInfo.InvariantCulture, out n[i])) return null;
            return words.Length > 0 ? n : null;
        }
    }
}
