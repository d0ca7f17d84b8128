/*
 * Builds runtime materials for code-made objects on a lit shader that is looked up once, and makes
 * 1x1 textures for them. Every builder gets the shader through Find, either directly or through
 * another builder. Each one creates a material and writes only the properties that shader
 * declares, checked with HasProperty, so the same calls work on HDRP/Lit and on Standard. Each
 * ends with Validate, which runs HDRP's material validation through reflection when it was found.
 * The layered Painted overloads start from the simpler overload's result and add maps to it.
 * Find's results and the shared white texture are static, so they are resolved once per process.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace JetCheatMod
{
    // Materials for things made of code. They use HDRP/Lit, falling back to
    // Standard, and call ValidateMaterial when the HDRP offers it.
    internal static class Gfx
    {
        /// <summary>
        /// Set on the first Find call whether or not anything was found, so a failed lookup is
        /// never repeated and lit and validate keep whatever that first call found.
        /// </summary>
        private static bool looked;
        private static Shader lit;
        /// <summary>
        /// Bound to HDMaterial.ValidateMaterial(Material) when the HDRP runtime type resolves;
        /// Validate clears it after the first failed call, so later materials skip validation.
        /// </summary>
        private static MethodInfo validate;
        private static Texture2D white;
        private static void Find()
        {
            // Every builder calls Find, so all calls after the first return here at once.
            if (looked)
            {
                return;
            }

            looked = true;
            // HDRP/Lit is tried first and Standard second; if neither is found, lit stays null.
            lit = Shader.Find("HDRP/Lit");
            if (lit == null)
            {
                lit = Shader.Find("Standard");
            }

            // Resolved by assembly-qualified name through reflection, so the method is bound only
            // when the HDRP runtime assembly is loaded; otherwise Type.GetType gives null and
            // validate stays null.
            Type hd = Type.GetType("UnityEngine.Rendering.HighDefinition.HDMaterial, Unity.RenderPipelines.HighDefinition.Runtime");
            if (hd != null)
            {
                // Only a public static overload taking exactly one Material is accepted.
                validate = hd.GetMethod("ValidateMaterial", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(Material) }, null);
            }

            Plugin.Log.LogInfo("Jet shader: " + (lit != null ? lit.name : "none") + (validate != null ? " (validated)" : ""));
        }

        internal static Material Solid(Color color, float metallic, float smoothness)
        {
            // Passes selfLight 0, so the four-argument form writes no emissive colour.
            return Solid(color, metallic, smoothness, 0f);
        }

        internal static Material Solid(Color color, float metallic, float smoothness, float selfLight)
        {
            Find();
            Material material = new Material(lit);
            // The HDRP lit shader draws its base colour from _BaseColor, not _Color.
            Set(material, "_BaseColor", color);
            // Also sets _Color for the Standard fallback; Set skips whichever of the two the
            // shader lacks.
            Set(material, "_Color", color);
            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", metallic);
            }

            if (material.HasProperty("_Smoothness"))
            {
                material.SetFloat("_Smoothness", smoothness);
            }

            if (selfLight > 0f)
            {
                // The emissive colour is the base colour times selfLight times 10. For example,
                // selfLight 0.15, as used for the fallback moon spheres, gives colour × 1.5.
                Set(material, "_EmissiveColor", color * selfLight * 10f);
                // Every builder here that writes _EmissiveColor also zeroes these two properties.
                if (material.HasProperty("_EmissiveExposureWeight"))
                {
                    material.SetFloat("_EmissiveExposureWeight", 0f);
                }

                if (material.HasProperty("_UseEmissiveIntensity"))
                {
                    material.SetFloat("_UseEmissiveIntensity", 0f);
                }
            }

            // Validation comes after all properties and keywords are set, so it works from the
            // final values.
            Validate(material);
            return material;
        }

        // A texture on a neutral diffuse.
        internal static Material Painted(Texture texture, float metallic, float smoothness)
        {
            Find();
            Material material = new Material(lit);
            // White base colour, so the texture shows untinted.
            Set(material, "_BaseColor", Color.white);
            Set(material, "_Color", Color.white);
            // The texture goes into both HDRP's _BaseColorMap and Standard's _MainTex, wherever
            // each exists.
            if (material.HasProperty("_BaseColorMap"))
            {
                material.SetTexture("_BaseColorMap", texture);
            }

            if (material.HasProperty("_MainTex"))
            {
                material.SetTexture("_MainTex", texture);
            }

            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", metallic);
            }

            if (material.HasProperty("_Smoothness"))
            {
                material.SetFloat("_Smoothness", smoothness);
            }

            Validate(material);
            return material;
        }

        // The paint, its normal map and its mask.
        internal static Material Painted(Texture color, Texture normal, Texture mask)
        {
            // Base colour and texture come from the single-texture overload, with metallic fixed at
            // 0.4 and smoothness at 0.55.
            Material material = Painted(color, 0.4f, 0.55f);
            // Each map is applied only when it is non-null and the shader has its slot. With a
            // null normal and a null mask, the result is the single-texture material validated a
            // second time.
            if (normal != null && material.HasProperty("_NormalMap"))
            {
                material.SetTexture("_NormalMap", normal);
                if (material.HasProperty("_NormalScale"))
                {
                    material.SetFloat("_NormalScale", 1f);
                }

                // The keywords are enabled together with the texture, so the shader variant that
                // samples the normal map is selected.
                material.EnableKeyword("_NORMALMAP");
                material.EnableKeyword("_NORMALMAP_TANGENT_SPACE");
            }

            if (mask != null && material.HasProperty("_MaskMap"))
            {
                material.SetTexture("_MaskMap", mask);
                material.EnableKeyword("_MASKMAP");
            }

            // Validated again because the maps and keywords added here came after the inner
            // Painted call's validation.
            Validate(material);
            return material;
        }

        // The same, with a map of its own driving the glow.
        internal static Material Painted(Texture color, Texture normal, Texture mask, Texture glowMap, float glowStrength)
        {
            Material material = Painted(color, normal, mask);
            // Glow needs both a map and an _EmissiveColorMap slot. Otherwise the plain painted
            // material is returned, already validated, which is why Validate sits inside this
            // branch.
            if (glowMap != null && material.HasProperty("_EmissiveColorMap"))
            {
                material.SetTexture("_EmissiveColorMap", glowMap);
                // White scaled by glowStrength, so the map supplies the hue and glowStrength only
                // its brightness; for example, 2 gives (2,2,2).
                Set(material, "_EmissiveColor", Color.white * glowStrength);
                if (material.HasProperty("_EmissiveExposureWeight"))
                {
                    material.SetFloat("_EmissiveExposureWeight", 0f);
                }

                if (material.HasProperty("_UseEmissiveIntensity"))
                {
                    material.SetFloat("_UseEmissiveIntensity", 0f);
                }

                material.EnableKeyword("_EMISSIVE_COLOR_MAP");
                Validate(material);
            }

            return material;
        }

        // Draw a surface from both sides.
        internal static Material DoubleSided(Material material)
        {
            // Changes the passed material in place and returns it, so it can wrap a builder call.
            // Cull mode 0 is CullMode.Off, and each property is skipped where the shader lacks it.
            if (material.HasProperty("_DoubleSidedEnable"))
            {
                material.SetFloat("_DoubleSidedEnable", 1f);
            }

            if (material.HasProperty("_CullMode"))
            {
                material.SetFloat("_CullMode", 0f);
            }

            if (material.HasProperty("_CullModeForward"))
            {
                material.SetFloat("_CullModeForward", 0f);
            }

            material.EnableKeyword("_DOUBLESIDED_ON");
            // Lets global illumination treat back faces as well as front faces.
            material.doubleSidedGI = true;
            Validate(material);
            return material;
        }

        // A glowing surface that shows a texture.
        internal static Material Screen(Texture texture)
        {
            Find();
            Material material = new Material(lit);
            Set(material, "_BaseColor", Color.white);
            Set(material, "_Color", Color.white);
            if (material.HasProperty("_BaseColorMap"))
            {
                material.SetTexture("_BaseColorMap", texture);
            }

            if (material.HasProperty("_MainTex"))
            {
                material.SetTexture("_MainTex", texture);
            }

            // The same texture drives both colour and emission, so the screen glows in the
            // texture's own colours at 1.6 × white.
            if (material.HasProperty("_EmissiveColorMap"))
            {
                material.SetTexture("_EmissiveColorMap", texture);
            }

            Set(material, "_EmissiveColor", Color.white * 1.6f);
            if (material.HasProperty("_EmissiveExposureWeight"))
            {
                material.SetFloat("_EmissiveExposureWeight", 0f);
            }

            if (material.HasProperty("_UseEmissiveIntensity"))
            {
                material.SetFloat("_UseEmissiveIntensity", 0f);
            }

            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", 0f);
            }

            if (material.HasProperty("_Smoothness"))
            {
                material.SetFloat("_Smoothness", 0.85f);
            }

            material.EnableKeyword("_EMISSIVE_COLOR_MAP");
            Validate(material);
            return material;
        }

        internal static Material Glow(Color color, float strength)
        {
            Find();
            Material material = new Material(lit);
            // The base colour is kept at a fifth of the colour, so most of what shows comes from
            // emission. For example, colour (1,0.5,0) with strength 4 gives a base of (0.2,0.1,0)
            // and an emissive colour of (4,2,0).
            Set(material, "_BaseColor", color * 0.2f);
            Set(material, "_Color", color * 0.2f);
            Set(material, "_EmissiveColor", color * strength);
            // The LDR slot keeps the unscaled colour next to the HDR _EmissiveColor.
            Set(material, "_EmissiveColorLDR", color);
            if (material.HasProperty("_EmissiveExposureWeight"))
            {
                material.SetFloat("_EmissiveExposureWeight", 0f);
            }

            if (material.HasProperty("_UseEmissiveIntensity"))
            {
                material.SetFloat("_UseEmissiveIntensity", 0f);
            }

            // _EmissionColor and the _EMISSION keyword serve the Standard fallback; HDRP uses the
            // _Emissive properties above.
            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", color * strength);
            }

            material.EnableKeyword("_EMISSION");
            Validate(material);
            return material;
        }

        /// <summary>
        /// Writes a colour only where the shader declares the property, so one list of calls suits
        /// either shader.
        /// </summary>
        private static void Set(Material material, string name, Color color)
        {
            if (material.HasProperty(name))
            {
                material.SetColor(name, color);
            }
        }

        private static void Validate(Material material)
        {
            if (validate == null)
            {
                return;
            }

            // The first exception is logged and turns validation off for every later material; the
            // current material is returned unvalidated.
            try
            {
                validate.Invoke(null, new object[] { material });
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("ValidateMaterial failed: " + error.Message);
                validate = null;
            }
        }

        // A shared 1x1 white texture.
        internal static Texture2D White
        {
            get
            {
                // Made on first use and kept afterwards; it is remade if the texture was
                // destroyed, since a destroyed Unity object compares equal to null.
                if (white == null)
                {
                    white = Plain(Color.white);
                }

                return white;
            }
        }

        internal static Texture2D Plain(Color color)
        {
            // One RGBA32 pixel with no mipmaps; Apply uploads the pixel to the GPU.
            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.SetPixel(0, 0, color);
            texture.Apply();
            // HideAndDontSave keeps the texture out of the hierarchy and stops it being unloaded
            // as unused, so its lifetime rests with the caller.
            texture.hideFlags = HideFlags.HideAndDontSave;
            return texture;
        }
    }
}
