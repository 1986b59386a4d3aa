using System.Collections.Generic;
using UnityEngine;

namespace PerformantWorld
{
  // Which shaders are actually in use in the loaded world, and whether each supports
  // LOD crossfading. Listed by how many renderers use them.
  internal static class ShaderReport
  {
    private const string CrossFadeKeyword = "LOD_FADE_CROSSFADE";

    // A scene with several hundred shaders would otherwise turn one console command
    // into a wall.
    private const int MostShadersListed = 40;

    private sealed class ShaderUse
    {
      internal Shader Shader;
      internal int Renderers;
    }

    internal static void Print(Terminal context)
    {
      List<ShaderUse> uses = CollectShaderUse();
      // Sorted most used first, so the list cut at MostShadersListed keeps the busiest shaders.
      uses.Sort((ShaderUse first, ShaderUse second) => second.Renderers.CompareTo(first.Renderers));

      // Counted over every shader, so the header stays correct even when the list is cut short.
      int supporting = 0;
      foreach (ShaderUse use in uses)
      {
        if (SupportsCrossFade(use.Shader))
        {
          supporting++;
        }
      }

      Report(context, uses.Count + " shaders in use, " + supporting + " support fading in:");

      int listed = 0;
      foreach (ShaderUse use in uses)
      {
        // The header still gives the full count when only the first 40 are listed.
        if (listed++ >= MostShadersListed)
        {
          return;
        }

        string fades = SupportsCrossFade(use.Shader) ? "fades" : "no fade";
        Report(context, "  " + use.Shader.name + " - " + use.Renderers + " renderers - " + fades);
      }
    }

    private static void Report(Terminal context, string line)
    {
      context.AddString(line);
      PerformantWorldPlugin.Log.LogInfo(line);
    }

    private static List<ShaderUse> CollectShaderUse()
    {
      Dictionary<Shader, ShaderUse> byShader = new Dictionary<Shader, ShaderUse>();

      foreach (Renderer renderer in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
      {
        // Only mesh and skinned mesh renderers are counted.
        if ((renderer is MeshRenderer) == false && (renderer is SkinnedMeshRenderer) == false)
        {
          continue;
        }

        // A renderer using one shader on several materials is counted once per material.
        foreach (Material material in renderer.sharedMaterials)
        {
          if (material == null || material.shader == null)
          {
            continue;
          }

          ShaderUse use;
          if (byShader.TryGetValue(material.shader, out use) == false)
          {
            use = new ShaderUse { Shader = material.shader };
            byShader[material.shader] = use;
          }

          use.Renderers++;
        }
      }

      return new List<ShaderUse>(byShader.Values);
    }

    // Whether the shader has the LOD crossfade keyword.
    private static bool SupportsCrossFade(Shader shader)
    {
      // An invalid keyword means the shader declares no crossfade variant.
      return shader.keywordSpace.FindKeyword(CrossFadeKeyword).isValid;
    }
  }
}
