// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering): materials and shaders. A
// shader is made by the host with its name, the keywords it declares and its properties; a
// material keeps the property values set on it.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly (string name, ShaderPropertyType type)[] NoProperties = new (string, ShaderPropertyType)[0];

        private readonly HashSet<string> keywords;
        private readonly (string name, ShaderPropertyType type)[] properties;

        public Shader(string name, string[] keywords = null, (string name, ShaderPropertyType type)[] properties = null)
        {
            this.name = name;
            this.keywords = new HashSet<string>(keywords ?? new string[0]);
            this.properties = properties != null ? ((string, ShaderPropertyType)[])properties.Clone() : NoProperties;
        }

        public LocalKeywordSpace keywordSpace => new LocalKeywordSpace(keywords);

        public int GetPropertyCount() => properties.Length;

        public string GetPropertyName(int propertyIndex) => properties[propertyIndex].name;

        public ShaderPropertyType GetPropertyType(int propertyIndex) => properties[propertyIndex].type;
    }

    public class Material : Object
    {
        /// <summary>
        /// Only values passed to the setters are stored. In Unity, a property that was never set
        /// reads as the default its shader declares, but these getters never consult the shader.
        /// </summary>
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Shader shader { get; set; }

        public bool enableInstancing { get; set; }

        // Values never set read as zero, black or none.
        public float GetFloat(string name) => floats.TryGetValue(name, out float value) ? value : 0f;
        public void SetFloat(string name, float value) => floats[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color value) ? value : new Color(0f, 0f, 0f, 0f);
        public void SetColor(string name, Color value) => colors[name] = value;
        public Vector4 GetVector(string name) => vectors.TryGetValue(name, out Vector4 value) ? value : Vector4.zero;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture value) ? value : null;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color,
        Vector,
        Float,
        Range,
        Texture,
        Int,
    }

    // The keywords a shader declares.
    public readonly struct LocalKeywordSpace
    {
        private readonly HashSet<string> declared;

        internal LocalKeywordSpace(HashSet<string> declared)
        {
            this.declared = declared;
        }

        // A keyword the shader doesn't declare comes back not valid.
        public LocalKeyword FindKeyword(string name) =>
            new LocalKeyword(declared != null && declared.Contains(name));
    }

    public readonly struct LocalKeyword
    {
        internal LocalKeyword(bool isValid)
        {
            this.isValid = isValid;
        }

        public bool isValid { get; }
    }
}
