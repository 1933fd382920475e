/*
 * Builds a Unity object tree from a binary glTF (GLB) file: Load reads the file, ParseGLB splits
 * it into its JSON and binary chunks, and ParseGLTF deserializes the JSON into the private GLTF*
 * classes and turns meshes, materials, textures and nodes into GameObjects. The accessor readers
 * decode raw vertex, UV and index data from the binary chunk. Positions and normals are mirrored
 * along Z, triangle winding and V are flipped, and node rotations are adjusted to match. Every
 * failure is logged and returns null rather than throwing, and partly built objects are destroyed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace SafeHarbor
{
    /// <summary>
    /// Lightweight GLB parser that builds Unity GameObjects from a glTF binary file.
    /// Handles meshes, materials (textures) and node transforms.
    /// </summary>
    public static class DockGlb
    {
        /// <summary>
        /// Returns the model's root GameObject, or null when the path is empty, the file is missing
        /// or unreadable, or parsing fails; the caller gets no other error signal.
        /// </summary>
        public static GameObject Load(string glbPath, Shader shader)
        {
            if (string.IsNullOrEmpty(glbPath) || !File.Exists(glbPath))
            {
                Jotunn.Logger.LogWarning($"Safe Harbor: model file not found: {glbPath}");
                return null;
            }
            Jotunn.Logger.LogInfo($"Safe Harbor: loading model: {glbPath}");
            byte[] data;
            try { data = File.ReadAllBytes(glbPath); }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"Safe Harbor: could not read model file: {e.Message}");
                return null;
            }
            return ParseGLB(data, shader, glbPath);
        }

        /// <summary>
        /// A GLB starts with a 12-byte header (magic, version, total length) followed by chunks,
        /// each an 8-byte length-and-type header plus padded data. Fewer than 20 bytes cannot hold
        /// the header and one chunk header.
        /// </summary>
        private static GameObject ParseGLB(byte[] data, Shader shader, string path)
        {
            if (data == null || data.Length < 20) return null;
            uint magic = BitConverter.ToUInt32(data, 0);
            if (magic != 0x46546C67u) // "glTF"
            {
                Jotunn.Logger.LogWarning($"Safe Harbor: '{path}' is not a GLB file (bad magic).");
                return null;
            }
            // The version is only logged and is not checked, so any version with the right magic
            // goes on to chunk parsing.
            uint version = BitConverter.ToUInt32(data, 4);
            Jotunn.Logger.LogInfo($"Safe Harbor: GLB version {version}, total length {data.Length}");

            int offset = 12;
            string jsonStr = null;
            byte[] binData = null;
            // The loop needs a full 8-byte chunk header to be left; a trailing fragment shorter
            // than that is ignored.
            while (offset + 8 <= data.Length)
            {
                uint chunkLen = BitConverter.ToUInt32(data, offset);
                uint chunkType = BitConverter.ToUInt32(data, offset + 4);
                offset += 8;
                // A length larger than the remaining bytes ends the scan instead of reading past
                // the array; the comparison is unsigned, so a length of 2^31 or more ends it too.
                if (chunkLen > (uint)(data.Length - offset)) break;
                // The chunk type matched here is decoded as UTF-8 JSON text and the next one is
                // kept as the binary buffer; if a type appears more than once, the later chunk
                // replaces the earlier one, and chunks of other types are skipped.
                if (chunkType == 0x4E4F534Au)
                    jsonStr = System.Text.Encoding.UTF8.GetString(data, offset, (int)chunkLen);
                else if (chunkType == 0x004E4942u)
                {
                    binData = new byte[chunkLen];
                    Buffer.BlockCopy(data, offset, binData, 0, (int)chunkLen);
                }
                offset += (int)chunkLen;
                // Rounds the offset up to a multiple of 4 so the next chunk header is read at its
                // aligned position, e.g. 13 becomes 16 and 16 stays 16.
                offset = (offset + 3) & ~3;
            }
            // A file without a binary chunk still goes on with binData null; only the JSON chunk
            // is required here.
            if (string.IsNullOrEmpty(jsonStr))
            {
                Jotunn.Logger.LogWarning("Safe Harbor: no JSON chunk found in GLB.");
                return null;
            }
            return ParseGLTF(jsonStr, binData, shader);
        }

        private static GameObject ParseGLTF(string json, byte[] binData, Shader shader)
        {
            // If the JSON fails to parse or an exception is thrown, this root object and what was
            // built under it are destroyed before null is returned.
            GameObject root = new GameObject("SafeHarborModel");
            try
            {
                var gltf = JsonConvert.DeserializeObject<GLTFRoot>(json);
                if (gltf == null)
                {
                    Jotunn.Logger.LogWarning("Safe Harbor: failed to parse GLTF JSON.");
                    UnityEngine.Object.Destroy(root);
                    return null;
                }
                Jotunn.Logger.LogInfo($"Safe Harbor: GLTF {(gltf.meshes != null ? gltf.meshes.Length : 0)} meshes, {(gltf.nodes != null ? gltf.nodes.Length : 0)} nodes, {(gltf.materials != null ? gltf.materials.Length : 0)} materials.");

                // Sections the JSON leaves out come back as null from deserialization, so each is
                // replaced by an empty array and the index range checks below work without null
                // tests.
                GLTFBufferView[] bufferViews = gltf.bufferViews ?? new GLTFBufferView[0];
                GLTFAccessor[] accessors = gltf.accessors ?? new GLTFAccessor[0];
                GLTFMesh[] meshes = gltf.meshes ?? new GLTFMesh[0];
                GLTFMaterial[] materials = gltf.materials ?? new GLTFMaterial[0];
                GLTFNode[] nodes = gltf.nodes ?? new GLTFNode[0];
                GLTFTexture[] textures = gltf.textures ?? new GLTFTexture[0];
                GLTFImage[] images = gltf.images ?? new GLTFImage[0];

                var texCache = new Dictionary<int, Texture2D>();
                // Loads each image at most once, keyed by image index, so several textures or
                // materials pointing at the same image share one Texture2D. A failed decode is not
                // cached, so a later request for the same image tries again.
                Func<int, Texture2D> getTexture = (imageIndex) =>
                {
                    if (imageIndex < 0 || imageIndex >= images.Length) return null;
                    if (texCache.TryGetValue(imageIndex, out Texture2D cached)) return cached;
                    var img = images[imageIndex];
                    if (img.bufferView < 0 || img.bufferView >= bufferViews.Length) return null;
                    var bv = bufferViews[img.bufferView];
                    // The image bytes are copied out of the binary chunk by their buffer view's
                    // offset and length; a view reaching past the chunk's end yields no texture.
                    if (bv.byteOffset + bv.byteLength > binData.Length) return null;
                    byte[] imgData = new byte[bv.byteLength];
                    Buffer.BlockCopy(binData, bv.byteOffset, imgData, 0, bv.byteLength);
                    // The 2x2 size is only a placeholder: LoadImage replaces it with the decoded
                    // image's own size and format.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!tex.LoadImage(imgData)) { UnityEngine.Object.Destroy(tex); return null; }
                    tex.name = !string.IsNullOrEmpty(img.name) ? img.name : $"img_{imageIndex}";
                    texCache[imageIndex] = tex;
                    return tex;
                };

                // mesh index -> name of the first node using it, for sensible mesh-object names
                var meshNodeName = new Dictionary<int, string>();
                // The first node in array order that uses a mesh gives its name; later nodes using
                // the same mesh do not change it.
                if (nodes != null)
                    for (int i = 0; i < nodes.Length; i++)
                    {
                        var nd = nodes[i];
                        if (nd != null && nd.mesh >= 0 && !meshNodeName.ContainsKey(nd.mesh))
                            meshNodeName[nd.mesh] = nd.name;
                    }

                // Build one GameObject per mesh, named after its node, with one
                // child GameObject per primitive.
                var meshGOs = new Dictionary<int, GameObject>();
                for (int mi = 0; mi < meshes.Length; mi++)
                {
                    var mesh = meshes[mi];
                    if (mesh == null || mesh.primitives == null || mesh.primitives.Length == 0) continue;
                    // Names fall back in order: the first node's name, then the mesh's own name,
                    // then "Mesh_" plus the index, e.g. an unnamed mesh 3 used by no node becomes
                    // "Mesh_3".
                    string meshGoName = meshNodeName.TryGetValue(mi, out var nn)
                        && !string.IsNullOrEmpty(nn)
                        ? nn
                        : (!string.IsNullOrEmpty(mesh.name) ? mesh.name : $"Mesh_{mi}");
                    var meshGO = new GameObject(meshGoName);
                    meshGO.transform.SetParent(root.transform, false);

                    // Each primitive becomes its own child object with its own Mesh, so a mesh
                    // with three primitives yields three renderers.
                    for (int pi = 0; pi < mesh.primitives.Length; pi++)
                    {
                        var prim = mesh.primitives[pi];
                        if (prim == null) continue;
                        var primGO = new GameObject(meshGoName + "_p" + pi);
                        primGO.transform.SetParent(meshGO.transform, false);
                        var filter = primGO.AddComponent<MeshFilter>();
                        var renderer = primGO.AddComponent<MeshRenderer>();
                        var m = new Mesh();
                        // 32-bit indices allow more than 65535 vertices per primitive.
                        m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                        m.name = $"{mesh.name ?? $"Mesh_{mi}"}_{pi}";
                        // Each attribute is read only when its accessor index lies in range; a
                        // value of -1 (key absent in the JSON) leaves that channel unset.
                        if (prim.attributes != null && prim.attributes.POSITION >= 0 && prim.attributes.POSITION < accessors.Length)
                            m.vertices = ReadVec3Accessor(accessors[prim.attributes.POSITION], bufferViews, binData);
                        if (prim.attributes != null && prim.attributes.TEXCOORD_0 >= 0 && prim.attributes.TEXCOORD_0 < accessors.Length)
                            m.uv = ReadVec2Accessor(accessors[prim.attributes.TEXCOORD_0], bufferViews, binData);
                        if (prim.indices >= 0 && prim.indices < accessors.Length)
                        {
                            int[] tris = ReadIndicesAccessor(accessors[prim.indices], bufferViews, binData);
                            if (tris != null)
                            {
                                // Swaps the first two indices of every triangle, e.g. (0, 1, 2)
                                // becomes (1, 0, 2), reversing the winding to match the Z
                                // mirroring applied to positions and normals, so faces keep facing
                                // outward. A trailing group of fewer than three indices is left as
                                // is.
                                for (int i = 0; i + 2 < tris.Length; i += 3)
                                { int t = tris[i]; tris[i] = tris[i + 1]; tris[i + 1] = t; }
                                m.triangles = tris;
                            }
                        }
                        // Missing normals are recalculated from the triangles, so only once they are set.
                        if (prim.attributes != null && prim.attributes.NORMAL >= 0 && prim.attributes.NORMAL < accessors.Length)
                            m.normals = ReadVec3Accessor(accessors[prim.attributes.NORMAL], bufferViews, binData);
                        else
                            m.RecalculateNormals();
                        // Every vertex gets white vertex color, a neutral value for any shader
                        // that multiplies by vertex color.
                        int nv = m.vertexCount;
                        if (nv > 0) { var cols = new Color[nv]; for (int c = 0; c < nv; c++) cols[c] = Color.white; m.colors = cols; }
                        // Bounds are recalculated after vertices are final so the renderer's
                        // culling box matches the mesh.
                        m.RecalculateBounds();
                        filter.mesh = m;
                        if (prim.material >= 0 && prim.material < materials.Length)
                        {
                            var mat = materials[prim.material];
                            Texture2D tex = null;
                            // Only the base color texture is used; a material without one, or
                            // whose index is out of range, gets no texture.
                            int baseTexIdx = mat.pbrMetallicRoughness?.baseColorTexture?.index ?? -1;
                            if (baseTexIdx >= 0 && baseTexIdx < textures.Length)
                                tex = getTexture(textures[baseTexIdx].source);
                            renderer.sharedMaterials = CreateMaterial(mat, shader, tex);
                        }
                        else
                        {
                            // Primitives with no valid material index still render, with an
                            // untextured material from the given shader.
                            renderer.sharedMaterial = CreateFallbackMaterial(shader);
                        }
                    }
                    meshGOs[mi] = meshGO;
                }

                // Build node transforms and link meshes.
                if (nodes.Length > 0)
                {
                    // All node objects are created first so that children can be attached by index
                    // in the second pass regardless of array order.
                    GameObject[] nodeGOs = new GameObject[nodes.Length];
                    for (int i = 0; i < nodes.Length; i++)
                        nodeGOs[i] = new GameObject(!string.IsNullOrEmpty(nodes[i].name) ? nodes[i].name : $"Node_{i}");
                    for (int i = 0; i < nodes.Length; i++)
                    {
                        var nd = nodes[i];
                        var go = nodeGOs[i];
                        if (nd.translation != null && nd.translation.Length == 3)
                            go.transform.localPosition = new Vector3(nd.translation[0], nd.translation[1], -nd.translation[2]);
                        if (nd.rotation != null && nd.rotation.Length == 4)
                            go.transform.localRotation = new Quaternion(nd.rotation[0], nd.rotation[1], -nd.rotation[2], -nd.rotation[3]);
                        if (nd.scale != null && nd.scale.Length == 3)
                            go.transform.localScale = new Vector3(nd.scale[0], nd.scale[1], nd.scale[2]);
                        // The mesh object is moved under this node; if several nodes use one mesh,
                        // it ends up under the last of them in array order, and the other nodes
                        // keep no geometry.
                        if (nd.mesh >= 0 && nd.mesh < meshes.Length && meshGOs.TryGetValue(nd.mesh, out GameObject mGO))
                            mGO.transform.SetParent(go.transform, false);
                        if (nd.children != null)
                            for (int c = 0; c < nd.children.Length; c++)
                            {
                                int ci = nd.children[c];
                                // A child index listed under more than one parent ends up under
                                // the last parent processed.
                                if (ci >= 0 && ci < nodeGOs.Length)
                                    nodeGOs[ci].transform.SetParent(go.transform, false);
                            }
                    }
                    // Attach root nodes to Model.
                    bool attachedToScene = false;
                    if (gltf.scenes != null)
                    {
                        // The outer loop stops after the first scene that attaches at least one
                        // valid node, but all valid root nodes of that scene are attached.
                        for (int s = 0; s < gltf.scenes.Length && !attachedToScene; s++)
                        {
                            var scene = gltf.scenes[s];
                            if (scene != null && scene.nodes != null)
                            {
                                for (int sn = 0; sn < scene.nodes.Length; sn++)
                                {
                                    int ni = scene.nodes[sn];
                                    if (ni >= 0 && ni < nodeGOs.Length)
                                    {
                                        // Only the first scene that contributes at least one valid
                                        // node is attached; nodes outside it are destroyed below.
                                        nodeGOs[ni].transform.SetParent(root.transform, false);
                                        attachedToScene = true;
                                    }
                                }
                            }
                        }
                    }
                    // With no usable scene, every node that no other node claimed as a child
                    // becomes a root-level node.
                    if (!attachedToScene)
                    {
                        for (int i = 0; i < nodeGOs.Length; i++)
                        {
                            if (nodeGOs[i].transform.parent == null)
                                nodeGOs[i].transform.SetParent(root.transform, false);
                        }
                    }
                    else
                    {
                        // Destroying an unparented node also destroys everything below it,
                        // including mesh objects attached to it.
                        for (int i = 0; i < nodeGOs.Length; i++)
                        {
                            if (nodeGOs[i].transform.parent == null)
                                UnityEngine.Object.Destroy(nodeGOs[i]);
                        }
                    }
                }
                else
                {
                    // Without any nodes, the mesh objects are placed directly under the root with
                    // identity transforms.
                    foreach (var kv in meshGOs)
                        kv.Value.transform.SetParent(root.transform, false);
                }

                // Log renderer count
                int totalPrims = 0;
                var renderers = root.GetComponentsInChildren<MeshRenderer>(true);
                // Each renderer built here has one material, so this total equals the renderer
                // count unless more materials are added elsewhere.
                for (int i = 0; i < renderers.Length; i++)
                    totalPrims += renderers[i].sharedMaterials != null ? renderers[i].sharedMaterials.Length : 0;

                Bounds bounds = default;
                bool first = true;
                foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers whose world bounds are nearly empty are skipped, e.g. a size of
                    // 0.005 on each axis gives a squared size of 0.000075, below the 0.0001 limit.
                    if (r.bounds.size.sqrMagnitude < 0.0001f) continue;
                    if (first) { bounds = r.bounds; first = false; }
                    else bounds.Encapsulate(r.bounds);
                }
                Jotunn.Logger.LogInfo($"Safe Harbor: model ready - {renderers.Length} renderers, {totalPrims} primitives, bounds {(first ? "none" : $"{bounds.size.x:0.##} x {bounds.size.y:0.##} x {bounds.size.z:0.##}")}");
                return root;
            }
            catch (Exception e)
            {
                // Any exception while building, including one from bad indices or a missing binary
                // chunk, lands here, and the root with everything built so far is destroyed.
                Jotunn.Logger.LogError($"Safe Harbor: error parsing GLTF: {e}");
                UnityEngine.Object.Destroy(root);
                return null;
            }
        }

        #region Accessor readers
        /// <summary>
        /// Reads three floats per element starting at the buffer view's offset plus the accessor's
        /// offset; a stride of 0 means tightly packed 12-byte elements. For example, offset 100 and
        /// stride 12 put element 3 at byte 136. Elements running past the chunk are left as zero
        /// vectors, and Z is negated to mirror the model.
        /// </summary>
        private static Vector3[] ReadVec3Accessor(GLTFAccessor accessor, GLTFBufferView[] bufferViews, byte[] binData)
        {
            if (accessor == null || accessor.bufferView < 0 || accessor.bufferView >= bufferViews.Length || accessor.count <= 0) return null;
            var bv = bufferViews[accessor.bufferView];
            int offset = bv.byteOffset + accessor.byteOffset;
            int count = accessor.count;
            int stride = bv.byteStride > 0 ? bv.byteStride : 12;
            Vector3[] result = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                int pos = offset + i * stride;
                if (pos + 12 <= binData.Length)
                    result[i] = new Vector3(BitConverter.ToSingle(binData, pos), BitConverter.ToSingle(binData, pos + 4), -BitConverter.ToSingle(binData, pos + 8));
            }
            return result;
        }

        /// <summary>
        /// Same layout rules as the Vec3 reader with 8-byte packed elements; V is flipped to 1
        /// minus V, e.g. 0.25 becomes 0.75, so textures are not upside down in Unity's UV space.
        /// </summary>
        private static Vector2[] ReadVec2Accessor(GLTFAccessor accessor, GLTFBufferView[] bufferViews, byte[] binData)
        {
            if (accessor == null || accessor.bufferView < 0 || accessor.bufferView >= bufferViews.Length || accessor.count <= 0) return null;
            var bv = bufferViews[accessor.bufferView];
            int offset = bv.byteOffset + accessor.byteOffset;
            int count = accessor.count;
            int stride = bv.byteStride > 0 ? bv.byteStride : 8;
            Vector2[] result = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                int pos = offset + i * stride;
                if (pos + 8 <= binData.Length)
                    result[i] = new Vector2(BitConverter.ToSingle(binData, pos), 1f - BitConverter.ToSingle(binData, pos + 4));
            }
            return result;
        }

        /// <summary>
        /// Reads indices as 32-bit, 16-bit or 8-bit values according to the accessor's component
        /// type, each with its own packed size when no stride is given. Any other component type
        /// leaves all indices zero, and elements past the chunk's end stay zero.
        /// </summary>
        private static int[] ReadIndicesAccessor(GLTFAccessor accessor, GLTFBufferView[] bufferViews, byte[] binData)
        {
            if (accessor == null || accessor.bufferView < 0 || accessor.bufferView >= bufferViews.Length || accessor.count <= 0) return null;
            var bv = bufferViews[accessor.bufferView];
            int offset = bv.byteOffset + accessor.byteOffset;
            int count = accessor.count;
            int[] result = new int[count];
            if (accessor.componentType == 5125) // UNSIGNED_INT
            {
                int stride = bv.byteStride > 0 ? bv.byteStride : 4;
                for (int i = 0; i < count; i++)
                {
                    int pos = offset + i * stride;
                    if (pos + 4 <= binData.Length) result[i] = BitConverter.ToInt32(binData, pos);
                }
            }
            else if (accessor.componentType == 5123) // UNSIGNED_SHORT
            {
                int stride = bv.byteStride > 0 ? bv.byteStride : 2;
                for (int i = 0; i < count; i++)
                {
                    int pos = offset + i * stride;
                    if (pos + 2 <= binData.Length) result[i] = BitConverter.ToUInt16(binData, pos);
                }
            }
            else if (accessor.componentType == 5121) // UNSIGNED_BYTE
            {
                int stride = bv.byteStride > 0 ? bv.byteStride : 1;
                for (int i = 0; i < count; i++)
                {
                    int pos = offset + i * stride;
                    if (pos < binData.Length) result[i] = binData[pos];
                }
            }
            return result;
        }
        #endregion

        #region Materials
        /// <summary>
        /// Builds a single material from the given shader, starting from white, non-metallic,
        /// near-matte defaults and then applying the glTF base color, metallic and roughness
        /// factors where present.
        /// </summary>
        private static Material[] CreateMaterial(GLTFMaterial mat, Shader shader, Texture2D baseTexture)
        {
            Material m = CreateBaseMaterial(shader);
            m.name = !string.IsNullOrEmpty(mat.name) ? mat.name : "DockMaterial";
            if (baseTexture != null)
                m.mainTexture = baseTexture;
            m.color = Color.white;
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.15f);  // near-matte
            if (m.HasProperty("_Cutoff")) m.SetFloat("_Cutoff", 0f);
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
            // Alpha testing is disabled and the cutoff set to 0 so texture transparency does not
            // cut holes in the surface.
            m.DisableKeyword("_ALPHATEST_ON");
            if (mat.pbrMetallicRoughness != null)
            {
                var pbr = mat.pbrMetallicRoughness;
                if (pbr.baseColorFactor != null && pbr.baseColorFactor.Length == 4)
                    m.color = new Color(pbr.baseColorFactor[0], pbr.baseColorFactor[1], pbr.baseColorFactor[2], pbr.baseColorFactor[3]);
                if (pbr.metallicFactor.HasValue) m.SetFloat("_Metallic", pbr.metallicFactor.Value);
                // Roughness is turned into glossiness by subtracting from 1, e.g. roughness 0.8
                // gives glossiness 0.2.
                if (pbr.roughnessFactor.HasValue) m.SetFloat("_Glossiness", 1f - pbr.roughnessFactor.Value);
            }
            return new[] { m };
        }

        /// <summary>
        /// Used for primitives without a material: the shader's defaults, with no color or texture
        /// set.
        /// </summary>
        private static Material CreateFallbackMaterial(Shader shader)
        {
            return CreateBaseMaterial(shader);
        }

        private static Material CreateBaseMaterial(Shader shader)
        {
            // A null shader falls back to Unity's internal error shader, so the model still
            // appears, drawn in magenta, rather than failing.
            if (shader == null)
            {
                Jotunn.Logger.LogWarning("Safe Harbor: no usable shader; material will render magenta.");
                shader = Shader.Find("Hidden/InternalErrorShader");
            }
            return new Material(shader);
        }
        #endregion

        #region GLTF classes
        /// <summary>
        /// Deserialization targets for the glTF JSON; only the fields listed here are read and all
        /// other keys are ignored.
        /// </summary>
        [Serializable] private class GLTFRoot { public GLTFMesh[] meshes; public GLTFNode[] nodes; public GLTFMaterial[] materials; public GLTFAccessor[] accessors; public GLTFBufferView[] bufferViews; public GLTFImage[] images; public GLTFTexture[] textures; public GLTFScene[] scenes; }
        [Serializable] private class GLTFMesh { public string name; public GLTFPrimitive[] primitives; }
        /// <summary>
        /// Index fields default to -1 so a key missing from the JSON reads as absent, and every use
        /// checks for a non-negative, in-range value.
        /// </summary>
        [Serializable] private class GLTFPrimitive { public GLTFAttributes attributes; public int indices = -1; public int material = -1; }
        [Serializable] private class GLTFAttributes { public int POSITION = -1; public int NORMAL = -1; public int TEXCOORD_0 = -1; }
        [Serializable] private class GLTFNode { public string name; public float[] translation; public float[] rotation; public float[] scale; public int[] children; public int mesh = -1; }
        [Serializable] private class GLTFMaterial { public string name; public GLTFPBR pbrMetallicRoughness; public GLTFTextureInfo normalTexture; }
        /// <summary>
        /// Nullable factors tell a missing value apart from an explicit zero, so the material keeps
        /// its defaults when a factor is absent.
        /// </summary>
        [Serializable] private class GLTFPBR { public float[] baseColorFactor; public float? metallicFactor; public float? roughnessFactor; public GLTFTextureInfo baseColorTexture; }
        [Serializable] private class GLTFTextureInfo { public int index = -1; }
        [Serializable] private class GLTFImage { public string mimeType; public string name; public string uri; public int bufferView = -1; }
        [Serializable] private class GLTFTexture { public int source = -1; }
        /// <summary>
        /// A missing byteOffset reads as 0, the start of the buffer view.
        /// </summary>
        [Serializable] private class GLTFAccessor { public int bufferView; public int byteOffset; public int componentType; public int count; public string type; }
        /// <summary>
        /// A byteStride of 0 means the readers use each element type's packed size.
        /// </summary>
        [Serializable] private class GLTFBufferView { public int buffer; public int byteOffset; public int byteLength; public int byteStride; }
        [Serializable] private class GLTFScene { public int[] nodes; }
        #endregion
    }
}
