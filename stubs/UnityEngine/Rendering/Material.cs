// Stand-in for Unity's Material, Shader and Font (the engine cannot be had here; no rendering is done): a material
// keeps the properties and keywords set on it; a shader is only a name with the property names such a shader has.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public class Material : Object
{
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();
    private readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
    private readonly HashSet<string> keywords = new HashSet<string>();
    internal Renderer owner;   // the renderer whose instance this is (see Renderer.materials)

    public Material(Shader shader)
    {
        this.shader = shader;
    }

    public Material(Material source)
    {
        shader = source.shader;
        name = source.name;
        doubleSidedGI = source.doubleSidedGI;
        values = new Dictionary<string, object>(source.values);
        offsets = new Dictionary<string, Vector2>(source.offsets);
        keywords = new HashSet<string>(source.keywords);
    }

    public Shader shader { get; set; }
    public bool doubleSidedGI { get; set; }

    // The main texture is _MainTex, or HDRP Lit's _BaseColorMap when that is what is set.
    public Texture mainTexture => GetTexture("_MainTex") ?? GetTexture("_BaseColorMap");

    public bool HasProperty(string name) =>
        name != null && (values.ContainsKey(name) || offsets.ContainsKey(name) || (shader != null && shader.Has(name)));

    public void SetColor(string name, Color value) => values[name] = value;

    // An unset colour is the shader's default: white for the base colours, else zero.
    public Color GetColor(string name) =>
        values.TryGetValue(name, out object value) && value is Color color ? color
        : (name == "_BaseColor" || name == "_Color") && HasProperty(name) ? Color.white : new Color(0f, 0f, 0f, 0f);

    public void SetFloat(string name, float value) => values[name] = value;

    public void SetTexture(string name, Texture value) => values[name] = value;

    public Texture GetTexture(string name)
    {
        Texture texture = values.TryGetValue(name, out object value) ? value as Texture : null;
        return texture != null ? texture : null;   // a destroyed texture reads as null
    }

    public void SetTextureOffset(string name, Vector2 value) => offsets[name] = value;

    public void EnableKeyword(string keyword) => keywords.Add(keyword);
}

public sealed class Shader : Object
{
    private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
    private static readonly string[] litNames =
    {
        "_BaseColor", "_BaseColorMap", "_Color", "_MainTex", "_Metallic", "_Smoothness", "_NormalMap", "_NormalScale",
        "_MaskMap", "_EmissiveColor", "_EmissiveColorMap", "_EmissiveColorLDR", "_EmissiveExposureWeight",
        "_UseEmissiveIntensity", "_EmissionColor", "_DoubleSidedEnable", "_CullMode", "_CullModeForward"
    };
    private static readonly string[] standardNames =
        { "_Color", "_MainTex", "_Metallic", "_Glossiness", "_BumpMap", "_EmissionColor", "_EmissionMap" };
    private static readonly string[] plainNames = { "_Color", "_MainTex" };

    private Shader(string name)
    {
        this.name = name;
    }

    // Every name finds a shader here (there is no shader library to miss in); the same name gives the same shader.
    public static Shader Find(string name)
    {
        if (name == null) return null;
        if (!found.TryGetValue(name, out Shader shader) || shader == null) found[name] = shader = new Shader(name);
        return shader;
    }

    internal bool Has(string property)
    {
        string[] known = name.Contains("Lit") ? litNames : name == "Standard" ? standardNames : plainNames;
        return Array.IndexOf(known, property) >= 0;
    }
}

public sealed class Font : Object
{
    public Material material { get; set; }
}
