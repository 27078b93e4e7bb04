/*
 * Loads a binary glTF container and turns its JSON and binary chunks into flat per-primitive
 * vertex arrays, a node hierarchy, skins, the samplers and channels of the first animation,
 * embedded image bytes and a humanoid bone-name map. Accessor data is located through AccInfo,
 * bounds-checked by CheckRange and unpacked by the Read* helpers. Each posing method first writes
 * the nodes' CurT/CurR/CurS, then builds global matrices through ComputeGlobal, then multiplies by
 * inverse-bind matrices. That current pose is shared state, so each call sees whatever the
 * previous one left on nodes it does not overwrite. All matrices are column-major float[16] built
 * by the nested Mat class.
 */
using System.Text.Json;

namespace GcsX.Controls;

/// <summary>
/// glTF 2.0 binary (.glb / .vrm) loader: mesh + skinning + animation + texture data.
/// A .vrm is just a glb, with the humanoid bone map under extensions.VRM (or VRMC_vrm).
/// </summary>
public sealed class GlbModel
{
    /// <summary>
    /// One glTF mesh primitive with each vertex attribute flattened component by component. Indices
    /// stays empty for a non-indexed primitive, and BaseColor keeps its default when the primitive
    /// has no material.
    /// </summary>
    public sealed class Primitive
    {
        public float[] Positions = Array.Empty<float>();      // xyz
        public float[] Normals = Array.Empty<float>();        // xyz
        public float[] UVs = Array.Empty<float>();            // uv
        public uint[] Indices = Array.Empty<uint>();
        public float[] BaseColor = { 0.8f, 0.8f, 0.85f, 1f };
        public int ImageIndex = -1;                           // base-color texture, -1 = none
        public ushort[] Joints = Array.Empty<ushort>();       // 4 per vertex (empty if rigid)
        public float[] Weights = Array.Empty<float>();        // 4 per vertex
        /// <summary>
        /// Stays -1 when the primitive has no JOINTS_0 data or the file has no skins. Otherwise
        /// Load sets it to 0, then replaces it with the skin of any node that references this
        /// primitive's mesh.
        /// </summary>
        public int SkinIndex = -1;
    }

    /// <summary>
    /// T/R/S hold the rest pose read from the file, and CurT/CurR/CurS hold the pose being
    /// evaluated. ComputeGlobal uses Matrix whenever it is non-null, so animation and offsets have
    /// no effect on such a node.
    /// </summary>
    public sealed class Node
    {
        public float[]? Matrix;                              // 16, null when TRS is used
        public float[] T = { 0, 0, 0 };
        public float[] R = { 0, 0, 0, 1 };
        public float[] S = { 1, 1, 1 };
        public List<int> Children = new();
        public int Mesh = -1;
        public int Skin = -1;
        /// <summary>
        /// Separate arrays from T/R/S, so posing can overwrite them and the rest pose is still
        /// there to reset from.
        /// </summary>
        public float[] CurT = { 0, 0, 0 };
        public float[] CurR = { 0, 0, 0, 1 };
        public float[] CurS = { 1, 1, 1 };
    }

    /// <summary>
    /// InverseBind[k] belongs to Joints[k], and both arrays always have the same length.
    /// </summary>
    public sealed class Skin
    {
        public int[] Joints = Array.Empty<int>();            // node indices
        public float[][] InverseBind = Array.Empty<float[]>(); // 16 each, column-major
    }

    /// <summary>
    /// Values holds Comps floats per entry of Times, so keyframe i starts at i * Comps.
    /// </summary>
    private sealed class Sampler
    {
        public float[] Times = Array.Empty<float>();
        public float[] Values = Array.Empty<float>();
        public int Comps;
        public string Interp = "LINEAR";
    }

    /// <summary>
    /// Node stays 0 when the target names no node. Paths other than translation, rotation and scale
    /// are kept but ignored during sampling.
    /// </summary>
    private sealed class Channel
    {
        public int Sampler;
        public int Node;
        public string Path = "";
    }

    public List<Primitive> Primitives { get; } = new();
    public List<Node> Nodes { get; } = new();
    public List<Skin> Skins { get; } = new();
    public List<byte[]> Images { get; } = new();
    /// <summary>
    /// Filled only from the VRM or VRMC_vrm extension. A later entry for the same bone name
    /// overwrites an earlier one.
    /// </summary>
    public Dictionary<string, int> HumanoidBones { get; } = new();

    private readonly List<Sampler> _samplers = new();
    private readonly List<Channel> _channels = new();
    /// <summary>
    /// Nodes listed by the default scene. Stays empty unless both "scenes" and "scene" are present,
    /// in which case every node is later evaluated as a root in index order.
    /// </summary>
    private int[] _rootNodes = Array.Empty<int>();
    /// <summary>
    /// Largest keyframe time over all samplers of the first animation, or 0 when there is none.
    /// </summary>
    public float AnimationDuration { get; private set; }
    public bool HasAnimation => _channels.Count > 0;
    public bool IsSkinned { get; private set; }
    public int JointCount => Skins.Count > 0 ? Skins[0].Joints.Length : 0;

    /// <summary>
    /// Bounding box of the raw vertex positions of every primitive, before any node transform. It
    /// keeps these extreme initial values when no primitive has POSITION data.
    /// </summary>
    public float MinX = float.MaxValue, MinY = float.MaxValue, MinZ = float.MaxValue;
    public float MaxX = float.MinValue, MaxY = float.MinValue, MaxZ = float.MinValue;

    /// <summary>
    /// The glb header is read as magic, version and total length, followed by the first chunk's
    /// length and type. The first chunk is taken as JSON and any following chunk as BIN, without
    /// checking the chunk types.
    /// </summary>
    public static GlbModel Load(string path)
    {
        using var fs = File.OpenRead(path);
        using var r = new BinaryReader(fs);
        // Rejects files whose first four bytes are not the glb magic.
        if (r.ReadUInt32() != 0x46546C67) throw new InvalidDataException("Not a glb file");
        r.ReadUInt32(); // version
        r.ReadUInt32(); // total length
        uint jsonLen = r.ReadUInt32();
        r.ReadUInt32(); // type
        // Checks the declared length against the bytes remaining before the int cast, so ReadBytes
        // cannot be asked for data past the end of the file.
        if (jsonLen > fs.Length - fs.Position) throw new InvalidDataException("JSON chunk exceeds file length");
        byte[] jsonBytes = r.ReadBytes((int)jsonLen);
        byte[] bin = Array.Empty<byte>();
        // The BIN chunk is optional. When absent, bin stays empty and any accessor with a nonzero
        // count then fails CheckRange.
        if (fs.Position < fs.Length)
        {
            uint binLen = r.ReadUInt32();
            r.ReadUInt32(); // type
            if (binLen > fs.Length - fs.Position) throw new InvalidDataException("BIN chunk exceeds file length");
            bin = r.ReadBytes((int)binLen);
        }

        using var doc = JsonDocument.Parse(jsonBytes);
        var root = doc.RootElement;
        // accessors and bufferViews are required; GetProperty throws when either is missing.
        var acc = root.GetProperty("accessors");
        var bvs = root.GetProperty("bufferViews");
        bool hasMats = root.TryGetProperty("materials", out var mats);

        var m = new GlbModel();

        // Embedded images, in declaration order.
        if (root.TryGetProperty("images", out var images))
        {
            // Exactly one entry is added per image, including an empty array for images without a
            // bufferView, so indices into Images match glTF image indices.
            foreach (var img in images.EnumerateArray())
            {
                if (img.TryGetProperty("bufferView", out var biv))
                {
                    var bv = bvs[biv.GetInt32()];
                    int off = bv.TryGetProperty("byteOffset", out var o) ? o.GetInt32() : 0;
                    int len = bv.GetProperty("byteLength").GetInt32();
                    // Written as off > bin.Length - len, which avoids overflow in off + len.
                    // Example: bin length 100, off 90, len 20 gives 90 > 80, so it throws.
                    if (off < 0 || len < 0 || off > bin.Length - len)
                        throw new InvalidDataException("Image buffer view out of range");
                    byte[] data = new byte[len];
                    Array.Copy(bin, off, data, 0, len);
                    m.Images.Add(data);
                }
                else m.Images.Add(Array.Empty<byte>());
            }
        }
        // Maps a texture index to its image index, with -1 where a texture has no source.
        int[] texImage = Array.Empty<int>();
        if (root.TryGetProperty("textures", out var textures))
        {
            var list = new List<int>();
            foreach (var t in textures.EnumerateArray())
                list.Add(t.TryGetProperty("source", out var s) ? s.GetInt32() : -1);
            texImage = list.ToArray();
        }

        // Nodes are added in JSON order, because children, skins, channels and bone maps all refer
        // to nodes by that index.
        if (root.TryGetProperty("nodes", out var nodes))
            foreach (var n in nodes.EnumerateArray())
            {
                var node = new Node();
                if (n.TryGetProperty("translation", out var tr)) node.T = ReadFloats(tr, 3);
                if (n.TryGetProperty("rotation", out var rt)) node.R = ReadFloats(rt, 4);
                if (n.TryGetProperty("scale", out var sc)) node.S = ReadFloats(sc, 3);
                if (n.TryGetProperty("matrix", out var mx)) node.Matrix = ReadFloats(mx, 16);
                if (n.TryGetProperty("children", out var ch))
                    foreach (var c in ch.EnumerateArray()) node.Children.Add(c.GetInt32());
                if (n.TryGetProperty("mesh", out var mesh)) node.Mesh = mesh.GetInt32();
                if (n.TryGetProperty("skin", out var skin)) node.Skin = skin.GetInt32();
                // The current pose starts as a copy of the rest pose.
                Array.Copy(node.T, node.CurT, 3);
                Array.Copy(node.R, node.CurR, 4);
                Array.Copy(node.S, node.CurS, 3);
                m.Nodes.Add(node);
            }

        // Scene root nodes.
        var roots = new List<int>();
        if (root.TryGetProperty("scenes", out var scenes) && root.TryGetProperty("scene", out var si))
        {
            var scene = scenes[si.GetInt32()];
            if (scene.TryGetProperty("nodes", out var sn))
                foreach (var c in sn.EnumerateArray()) roots.Add(c.GetInt32());
        }
        m._rootNodes = roots.ToArray();

        // Inverse-bind data is one MAT4 accessor with 16 floats per joint, split into one array
        // per joint. Without it, each joint gets an identity matrix.
        if (root.TryGetProperty("skins", out var skins))
            foreach (var s in skins.EnumerateArray())
            {
                var sk = new Skin();
                var joints = new List<int>();
                foreach (var j in s.GetProperty("joints").EnumerateArray()) joints.Add(j.GetInt32());
                sk.Joints = joints.ToArray();
                if (s.TryGetProperty("inverseBindMatrices", out var ibm))
                {
                    var flat = ReadFloatVec(bin, acc, bvs, ibm.GetInt32(), 16);
                    sk.InverseBind = new float[sk.Joints.Length][];
                    for (int k = 0; k < sk.Joints.Length; k++)
                    {
                        sk.InverseBind[k] = new float[16];
                        Array.Copy(flat, k * 16, sk.InverseBind[k], 0, 16);
                    }
                }
                else
                {
                    sk.InverseBind = new float[sk.Joints.Length][];
                    for (int k = 0; k < sk.Joints.Length; k++) sk.InverseBind[k] = Mat.Identity();
                }
                m.Skins.Add(sk);
            }

        // First animation only.
        if (root.TryGetProperty("animations", out var anims) && anims.GetArrayLength() > 0)
        {
            // Only the first animation is read, and other animations are ignored.
            var anim = anims[0];
            foreach (var s in anim.GetProperty("samplers").EnumerateArray())
            {
                var sampler = new Sampler
                {
                    Times = ReadFloatVec(bin, acc, bvs, s.GetProperty("input").GetInt32(), 1),
                };
                int outIdx = s.GetProperty("output").GetInt32();
                // The output accessor's type gives the number of floats per keyframe, for example
                // VEC4 for rotation and VEC3 for translation or scale.
                int comps = AccessorComps(acc, outIdx);
                sampler.Comps = comps;
                sampler.Values = ReadFloatVec(bin, acc, bvs, outIdx, comps);
                if (s.TryGetProperty("interpolation", out var interp)) sampler.Interp = interp.GetString() ?? "LINEAR";
                m._samplers.Add(sampler);
                foreach (float t in sampler.Times) if (t > m.AnimationDuration) m.AnimationDuration = t;
            }
            foreach (var ch in anim.GetProperty("channels").EnumerateArray())
            {
                var c = new Channel { Sampler = ch.GetProperty("sampler").GetInt32() };
                var target = ch.GetProperty("target");
                if (target.TryGetProperty("node", out var nd)) c.Node = nd.GetInt32();
                c.Path = target.GetProperty("path").GetString() ?? "";
                m._channels.Add(c);
            }
        }

        // Parallel to Primitives: primMesh[k] is the index of the mesh that Primitives[k] came
        // from, which the skin assignment below uses to match nodes to primitives.
        var primMesh = new List<int>();
        // Unlike the other top-level arrays, meshes is required, and GetProperty throws when it is
        // missing.
        var meshesArr = root.GetProperty("meshes");
        for (int mi = 0; mi < meshesArr.GetArrayLength(); mi++)
            foreach (var prim in meshesArr[mi].GetProperty("primitives").EnumerateArray())
            {
                var p = new Primitive();
                var attrs = prim.GetProperty("attributes");
                if (attrs.TryGetProperty("POSITION", out var pi))
                {
                    p.Positions = ReadFloatVec(bin, acc, bvs, pi.GetInt32(), 3);
                    // The k + 2 < Length test steps over complete xyz triples only.
                    for (int k = 0; k + 2 < p.Positions.Length; k += 3)
                    {
                        float x = p.Positions[k], y = p.Positions[k + 1], z = p.Positions[k + 2];
                        if (x < m.MinX) m.MinX = x;
                        if (x > m.MaxX) m.MaxX = x;
                        if (y < m.MinY) m.MinY = y;
                        if (y > m.MaxY) m.MaxY = y;
                        if (z < m.MinZ) m.MinZ = z;
                        if (z > m.MaxZ) m.MaxZ = z;
                    }
                }
                if (attrs.TryGetProperty("NORMAL", out var ni))
                    p.Normals = ReadFloatVec(bin, acc, bvs, ni.GetInt32(), 3);
                if (attrs.TryGetProperty("TEXCOORD_0", out var uv))
                    p.UVs = ReadFloatVec(bin, acc, bvs, uv.GetInt32(), 2);
                // Joint indices are widened to ushort whether they are stored as bytes or as
                // shorts.
                if (attrs.TryGetProperty("JOINTS_0", out var ji))
                    p.Joints = ReadUShortVec(bin, acc, bvs, ji.GetInt32(), 4);
                if (attrs.TryGetProperty("WEIGHTS_0", out var wi))
                    p.Weights = ReadFloatVec(bin, acc, bvs, wi.GetInt32(), 4);
                if (prim.TryGetProperty("indices", out var idx))
                    p.Indices = ReadIndices(bin, acc, bvs, idx.GetInt32());
                if (hasMats && prim.TryGetProperty("material", out var matIdx))
                {
                    var mat = mats[matIdx.GetInt32()];
                    if (mat.TryGetProperty("pbrMetallicRoughness", out var pbr))
                    {
                        if (pbr.TryGetProperty("baseColorFactor", out var bcf))
                        {
                            int k = 0;
                            // At most four factor components are copied, and any extra entries are
                            // ignored.
                            foreach (var c in bcf.EnumerateArray()) { if (k < 4) p.BaseColor[k] = c.GetSingle(); k++; }
                        }
                        if (pbr.TryGetProperty("baseColorTexture", out var tex) && tex.TryGetProperty("index", out var ti))
                        {
                            int t = ti.GetInt32();
                            // An out-of-range texture index leaves ImageIndex at -1. The texImage
                            // entry itself may also be -1 when the texture had no source.
                            if (t >= 0 && t < texImage.Length) p.ImageIndex = texImage[t];
                        }
                    }
                }
                m.Primitives.Add(p);
                primMesh.Add(mi);
            }

        // This runs in two passes. Every primitive with joints first defaults to skin 0, then each
        // node with both a mesh and a valid skin reassigns that mesh's primitives. When several
        // nodes share a mesh, the last node in order wins.
        if (m.Skins.Count > 0)
        {
            foreach (var p in m.Primitives)
                if (p.Joints.Length > 0) { p.SkinIndex = 0; m.IsSkinned = true; }
            foreach (var node in m.Nodes)
                if (node.Mesh >= 0 && node.Skin >= 0 && node.Skin < m.Skins.Count)
                    for (int k = 0; k < m.Primitives.Count; k++)
                        if (primMesh[k] == node.Mesh && m.Primitives[k].Joints.Length > 0)
                            m.Primitives[k].SkinIndex = node.Skin;
        }

        // VRM humanoid bone map: bone name -> node index.
        if (root.TryGetProperty("extensions", out var exts))
        {
            // VRM 0.x stores humanBones as an array of {bone, node} objects, while VRMC_vrm stores
            // an object keyed by bone name. The second form is read only when the first chain of
            // properties is not found.
            if (exts.TryGetProperty("VRM", out var vrm) &&
                vrm.TryGetProperty("humanoid", out var hum) &&
                hum.TryGetProperty("humanBones", out var bones))
                foreach (var b in bones.EnumerateArray())
                {
                    if (b.TryGetProperty("bone", out var bn) && b.TryGetProperty("node", out var nd))
                    {
                        string? name = bn.GetString();
                        if (!string.IsNullOrEmpty(name)) m.HumanoidBones[name] = nd.GetInt32();
                    }
                }
            else if (exts.TryGetProperty("VRMC_vrm", out var vrmc) &&
                vrmc.TryGetProperty("humanoid", out var humc) &&
                humc.TryGetProperty("humanBones", out var bonesc))
                foreach (var b in bonesc.EnumerateObject())
                {
                    var prop = b.Value;
                    if (prop.TryGetProperty("node", out var nd))
                        m.HumanoidBones[b.Name] = nd.GetInt32();
                }
        }

        return m;
    }

    /// <summary>
    /// Joint matrices for skinning at a given animation time, driven by the glTF animation
    /// track. Column-major 4x4 per joint: global · inverseBind.
    /// </summary>
    public float[][] ComputeJointMatrices(int skinIndex, float time)
    {
        // Writes each channel's sampled value into its node's current pose. Nodes without a
        // channel are not reset and keep the pose left by an earlier call, which is the rest pose
        // before any posing. Times outside the keyframe range clamp to the first or last key.
        if (HasAnimation)
            foreach (var ch in _channels)
            {
                var sp = _samplers[ch.Sampler];
                float[] v = SampleAt(sp, time);
                var node = Nodes[ch.Node];
                if (ch.Path == "translation") Array.Copy(v, node.CurT, 3);
                else if (ch.Path == "scale") Array.Copy(v, node.CurS, 3);
                else if (ch.Path == "rotation") Array.Copy(v, node.CurR, 4);
            }

        var global = new float[Nodes.Count][];
        // Evaluates from the scene roots first, then treats any node not yet reached as a root
        // with an identity parent.
        foreach (int r in _rootNodes) ComputeGlobal(r, Mat.Identity(), global);
        for (int i = 0; i < Nodes.Count; i++)
            if (global[i] == null) ComputeGlobal(i, Mat.Identity(), global);

        // skinIndex must be a valid index into Skins.
        var skin = Skins[skinIndex];
        var result = new float[skin.Joints.Length][];
        for (int j = 0; j < skin.Joints.Length; j++)
        {
            float[] g = global[skin.Joints[j]] ?? Mat.Identity();
            // global · inverseBind maps a vertex from bind-pose space to the joint's current posed
            // position.
            result[j] = Mat.Mul(g, skin.InverseBind[j]);
        }
        return result;
    }

    /// <summary>
    /// Joint matrices for skinning, posed by a per-node LOCAL ROTATION OFFSET instead of by
    /// the glTF animation track. <paramref name="localRotOffsets"/> maps a node index to an
    /// xyzw quaternion applied <b>after</b> that node's rest local rotation, therefore
    /// affecting the node and every descendant (i.e. the whole chain).
    /// </summary>
    public float[][] ComputePosedJointMatrices(int skinIndex, IReadOnlyDictionary<int, float[]> localRotOffsets)
    {
        // Reset the current pose from the rest pose every call, then layer the offsets on top.
        foreach (var node in Nodes)
        {
            // Resetting every node each call means offsets from a previous call, or animation
            // values, never carry over.
            Array.Copy(node.T, node.CurT, 3);
            Array.Copy(node.R, node.CurR, 4);
            Array.Copy(node.S, node.CurS, 3);
        }
        foreach (var kv in localRotOffsets)
        {
            // Out-of-range node keys are skipped silently.
            if (kv.Key < 0 || kv.Key >= Nodes.Count) continue;
            var node = Nodes[kv.Key];
            // Because the product is R·offset, the offset's axis is expressed in the node's
            // rest-rotated frame. So an axis such as (1,0,0) from QuatAxisAngle is the node's own
            // local X.
            node.CurR = QuatMul(node.R, kv.Value); // post-multiply: applies after the rest rotation
        }

        var global = new float[Nodes.Count][];
        foreach (int r in _rootNodes) ComputeGlobal(r, Mat.Identity(), global);
        for (int i = 0; i < Nodes.Count; i++)
            if (global[i] == null) ComputeGlobal(i, Mat.Identity(), global);

        var skin = Skins[skinIndex];
        var result = new float[skin.Joints.Length][];
        for (int j = 0; j < skin.Joints.Length; j++)
        {
            float[] g = global[skin.Joints[j]] ?? Mat.Identity();
            result[j] = Mat.Mul(g, skin.InverseBind[j]);
        }
        return result;
    }

    /// <summary>
    /// Build a quaternion for a local-axis rotation of <paramref name="angle"/> radians about
    /// (ax,ay,az), in glTF order {x,y,z,w}.
    /// </summary>
    public static float[] QuatAxisAngle(float ax, float ay, float az, float angle)
    {
        // The result is a unit quaternion only if (ax, ay, az) is unit length. Example: angle π
        // about (0,1,0) gives sin(π/2) = 1 and cos(π/2) ≈ 0, so the result is {0, 1, 0, ≈0}.
        float h = angle * 0.5f;
        float s = MathF.Sin(h);
        return new[] { ax * s, ay * s, az * s, MathF.Cos(h) };
    }

    /// <summary>Hamilton product a*b, glTF {x,y,z,w} order.</summary>
    public static float[] QuatMul(float[] a, float[] b)
    {
        // Multiplying by identity {0,0,0,1} on either side returns the other operand unchanged.
        float ax = a[0], ay = a[1], az = a[2], aw = a[3];
        float bx = b[0], by = b[1], bz = b[2], bw = b[3];
        return new[]
        {
            aw * bx + ax * bw + ay * bz - az * by,
            aw * by - ax * bz + ay * bw + az * bx,
            aw * bz + ax * by - ay * bx + az * bw,
            aw * bw - ax * bx - ay * by - az * bz,
        };
    }

    /// <summary>
    /// Model-space position of the feet at the given pose: per side, the lower (by Y) of the
    /// humanoid foot and toe nodes, averaged over the sides found. Zero if none are mapped.
    /// </summary>
    public float[] AvgFootPos(IReadOnlyDictionary<int, float[]> localRotOffsets)
    {
        // Leaves the current pose untouched when no humanoid bones are mapped. Otherwise it resets
        // the pose and applies the offsets exactly as ComputePosedJointMatrices does, and the
        // resulting pose stays on the nodes afterwards.
        if (HumanoidBones.Count == 0) return new float[3];

        foreach (var node in Nodes)
        {
            Array.Copy(node.T, node.CurT, 3);
            Array.Copy(node.R, node.CurR, 4);
            Array.Copy(node.S, node.CurS, 3);
        }
        foreach (var kv in localRotOffsets)
        {
            if (kv.Key < 0 || kv.Key >= Nodes.Count) continue;
            Nodes[kv.Key].CurR = QuatMul(Nodes[kv.Key].R, kv.Value);
        }

        var global = new float[Nodes.Count][];
        foreach (int r in _rootNodes) ComputeGlobal(r, Mat.Identity(), global);
        for (int i = 0; i < Nodes.Count; i++)
            if (global[i] == null) ComputeGlobal(i, Mat.Identity(), global);

        double ax = 0, ay = 0, az = 0; int n = 0;
        foreach (var (foot, toe) in new[] { ("leftFoot", "leftToes"), ("rightFoot", "rightToes") })
        {
            float[]? g = null;
            if (HumanoidBones.TryGetValue(foot, out int fi) && global[fi] != null) g = global[fi];
            if (HumanoidBones.TryGetValue(toe, out int ti) && global[ti] != null)
                if (g == null || global[ti][13] < g[13]) g = global[ti];
            if (g == null) continue;
            // Sums in double and divides by the number of sides found, so a model with only one
            // mapped side returns that side's point.
            ax += g[12]; ay += g[13]; az += g[14]; n++;
        }
        if (n == 0) return new float[3];
        return new[] { (float)(ax / n), (float)(ay / n), (float)(az / n) };
    }

    /// <summary>
    /// Depth-first evaluation of the global matrix, parent · local. The global array doubles as a
    /// visited set, so a node reachable twice keeps its first result. Storing g before recursing
    /// also ends the walk at any node met again on the same path.
    /// </summary>
    private void ComputeGlobal(int nodeIdx, float[] parent, float[][] global)
    {
        if (global[nodeIdx] != null) return;
        var node = Nodes[nodeIdx];
        float[] local = node.Matrix ?? Mat.TRS(node.CurT, node.CurR, node.CurS);
        float[] g = Mat.Mul(parent, local);
        global[nodeIdx] = g;
        foreach (int c in node.Children) ComputeGlobal(c, g, global);
    }

    private static float[] SampleAt(Sampler sp, float t)
    {
        int n = sp.Times.Length;
        var result = new float[sp.Comps];
        // With no keyframes the result is zeros, except that a four-component value gets w = 1,
        // the identity quaternion.
        if (n == 0) { if (sp.Comps == 4) result[3] = 1f; return result; }
        if (t <= sp.Times[0]) { Array.Copy(sp.Values, 0, result, 0, sp.Comps); return result; }
        if (t >= sp.Times[n - 1])
        {
            Array.Copy(sp.Values, (n - 1) * sp.Comps, result, 0, sp.Comps);
            return result;
        }
        // Finds the segment with Times[i] < t ≤ Times[i+1]. Example: Times {0,1,2} and t = 1.5
        // advance i to 1, giving t0 = 1, t1 = 2 and f = 0.5.
        int i = 0;
        while (i < n - 1 && sp.Times[i + 1] < t) i++;
        float t0 = sp.Times[i], t1 = sp.Times[i + 1];
        // Two keys with the same time would divide by zero, so f falls back to 0 and the left key
        // is used.
        float f = t1 > t0 ? (t - t0) / (t1 - t0) : 0f;
        int a = i * sp.Comps, b = (i + 1) * sp.Comps;
        // Every non-STEP four-component output is blended as a quaternion, which covers rotation
        // channels.
        if (sp.Comps == 4 && sp.Interp != "STEP")
        {
            // Nlerp for quaternions, with shortest-path sign.
            float d = 0f;
            for (int k = 0; k < 4; k++) d += sp.Values[a + k] * sp.Values[b + k];
            // Negating b when the dot product is negative blends along the shorter arc. Example: a
            // = {0,0,0,1} and b = {0,0,0,-1} gives d = -1, so the blend stays at identity instead
            // of passing through zero length.
            float s = d < 0 ? -1 : 1;
            float len = 0f;
            for (int k = 0; k < 4; k++)
            {
                result[k] = sp.Values[a + k] * (1 - f) + sp.Values[b + k] * s * f;
                len += result[k] * result[k];
            }
            len = MathF.Sqrt(len);
            // Renormalizing restores a unit quaternion after the linear blend, and near-zero
            // results are left as they are.
            if (len > 1e-6f) for (int k = 0; k < 4; k++) result[k] /= len;
        }
        else if (sp.Interp == "STEP")
        {
            // STEP holds the left keyframe's value for the whole segment.
            Array.Copy(sp.Values, a, result, 0, sp.Comps);
        }
        else
        {
            for (int k = 0; k < sp.Comps; k++) result[k] = sp.Values[a + k] * (1 - f) + sp.Values[b + k] * f;
        }
        return result;
    }

    // ---------------- accessor helpers ----------------

    private static int AccessorComps(JsonElement accessors, int idx)
    {
        // Types not listed, such as MAT2 or MAT3, are read as one float per element.
        string type = accessors[idx].GetProperty("type").GetString() ?? "SCALAR";
        return type switch
        {
            "SCALAR" => 1,
            "VEC2" => 2,
            "VEC3" => 3,
            "VEC4" => 4,
            "MAT4" => 16,
            _ => 1,
        };
    }

    /// <summary>
    /// Returns the combined bufferView and accessor byte offset. stride is 0 when the bufferView
    /// declares none, and callers replace that with the tightly packed element size. The accessor
    /// must name a bufferView, or GetProperty throws.
    /// </summary>
    private static (int offset, int count, int compType) AccInfo(JsonElement accessors, JsonElement bvs,
        int idx, out int stride)
    {
        var a = accessors[idx];
        int count = a.GetProperty("count").GetInt32();
        int compType = a.GetProperty("componentType").GetInt32();
        int accOffset = a.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0;
        var bv = bvs[a.GetProperty("bufferView").GetInt32()];
        int bvOffset = bv.TryGetProperty("byteOffset", out var bo) ? bo.GetInt32() : 0;
        stride = bv.TryGetProperty("byteStride", out var s) ? s.GetInt32() : 0;
        return (bvOffset + accOffset, count, compType);
    }

    private static float[] ReadFloatVec(byte[] bin, JsonElement acc, JsonElement bvs, int idx, int comps)
    {
        var (offset, count, compType) = AccInfo(acc, bvs, idx, out int stride);
        // glTF component types 5121 (unsigned byte) and 5123 (unsigned short) are read as
        // normalized values. Any other type is read as a 32-bit float.
        int size = compType switch { 5121 => 1, 5123 => 2, _ => 4 };
        if (stride == 0) stride = comps * size;
        // The range is checked before allocating or reading, so a bad accessor throws
        // InvalidDataException instead of reading past the buffer.
        CheckRange(bin, offset, count, stride, comps * size);
        var result = new float[count * comps];
        for (int i = 0; i < count; i++)
            for (int c = 0; c < comps; c++)
            {
                int o = offset + i * stride + c * size;
                // Normalized integers map to 0..1. Example: byte 128 becomes 128 / 255 ≈ 0.502.
                result[i * comps + c] = compType switch
                {
                    5121 => bin[o] / 255f,
                    5123 => BitConverter.ToUInt16(bin, o) / 65535f,
                    _ => BitConverter.ToSingle(bin, o),
                };
            }
        return result;
    }

    private static ushort[] ReadUShortVec(byte[] bin, JsonElement acc, JsonElement bvs, int idx, int comps)
    {
        var (offset, count, compType) = AccInfo(acc, bvs, idx, out int stride);
        // Unsigned bytes take 1 byte per component, and every other type is read as 2 bytes.
        int elem = comps * (compType == 5121 ? 1 : 2);
        if (stride == 0) stride = elem;
        CheckRange(bin, offset, count, stride, elem);
        var result = new ushort[count * comps];
        for (int i = 0; i < count; i++)
            for (int c = 0; c < comps; c++)
                result[i * comps + c] = compType == 5121
                    ? bin[offset + i * stride + c]
                    : BitConverter.ToUInt16(bin, offset + i * stride + c * 2);
        return result;
    }

    private static uint[] ReadIndices(byte[] bin, JsonElement acc, JsonElement bvs, int idx)
    {
        var (offset, count, compType) = AccInfo(acc, bvs, idx, out int stride);
        // Indices are read tightly packed and any byteStride is ignored. An unrecognized component
        // type reads 1-byte steps and yields zeros.
        int size = compType switch { 5123 => 2, 5125 => 4, _ => 1 };
        CheckRange(bin, offset, count, size, size);
        var result = new uint[count];
        for (int i = 0; i < count; i++)
            result[i] = compType switch
            {
                5121 => bin[offset + i],
                5123 => BitConverter.ToUInt16(bin, offset + i * 2),
                5125 => BitConverter.ToUInt32(bin, offset + i * 4),
                _ => 0u,
            };
        return result;
    }

    private static void CheckRange(byte[] bin, int offset, int count, int stride, int elem)
    {
        // The last element's start plus its size must fit in bin, computed in long so large counts
        // cannot overflow int. Example: offset 8, count 3, stride 12 and elem 12 need at least 44
        // bytes. A zero count passes for any non-negative offset.
        if (offset < 0 || count < 0 || stride < 0 ||
            (count > 0 && offset + (long)(count - 1) * stride + elem > bin.Length))
            throw new InvalidDataException("Accessor out of range");
    }

    /// <summary>
    /// Always returns exactly n floats: missing entries stay 0 and extra entries are ignored.
    /// </summary>
    private static float[] ReadFloats(JsonElement arr, int n)
    {
        var arr2 = new float[n];
        int i = 0;
        foreach (var e in arr.EnumerateArray()) { if (i < n) arr2[i] = e.GetSingle(); i++; }
        return arr2;
    }

    // ============================================================ math

    internal static class Mat
    {
        public static float[] Identity()
        {
            var m = new float[16];
            m[0] = m[5] = m[10] = m[15] = 1f;
            return m;
        }

        /// <summary>
        /// Element (row r, column c) is stored at c*4 + r. Mul(parent, local) therefore applies
        /// local first, then parent.
        /// </summary>
        public static float[] Mul(float[] a, float[] b)
        {
            var m = new float[16];
            for (int c = 0; c < 4; c++)
                for (int r = 0; r < 4; r++)
                {
                    float s = 0f;
                    for (int k = 0; k < 4; k++) s += a[k * 4 + r] * b[c * 4 + k];
                    m[c * 4 + r] = s;
                }
            return m;
        }

        /// <summary>
        /// glTF column-major TRS: q = {x,y,z,w} (spec/glTF order).
        /// </summary>
        public static float[] TRS(float[] t, float[] q, float[] s)
        {
            // Builds T·R·S: the rotation matrix of a unit quaternion, with each column scaled by
            // the matching scale and translation in elements 12 to 14. A non-unit quaternion also
            // scales the result.
            float x = q[0], y = q[1], z = q[2], w = q[3];
            float x2 = x * x, y2 = y * y, z2 = z * z;
            float xy = x * y, xz = x * z, yz = y * z;
            float wx = w * x, wy = w * y, wz = w * z;
            var m = Identity();
            m[0] = (1 - 2 * (y2 + z2)) * s[0]; m[1] = 2 * (xy + wz) * s[0]; m[2] = 2 * (xz - wy) * s[0];
            m[4] = 2 * (xy - wz) * s[1]; m[5] = (1 - 2 * (x2 + z2)) * s[1]; m[6] = 2 * (yz + wx) * s[1];
            m[8] = 2 * (xz + wy) * s[2]; m[9] = 2 * (yz - wx) * s[2]; m[10] = (1 - 2 * (x2 + y2)) * s[2];
            m[12] = t[0]; m[13] = t[1]; m[14] = t[2];
            return m;
        }
    }
}
