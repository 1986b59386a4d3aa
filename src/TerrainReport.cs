using UnityEngine;
using UnityEngine.Rendering;

namespace PerformantWorld
{
  // The settings of the shader the loaded terrain draws with: the material's shader name, then
  // each of the shader's properties with the material's value.
  internal static class TerrainReport
  {
    internal static void Print(Terminal context)
    {
      Material material = FindTerrainMaterial();
      if (material == null || material.shader == null)
      {
        Report(context, "no terrain loaded");
        return;
      }

      Shader shader = material.shader;
      Report(context, "terrain shader " + shader.name + ", " + shader.GetPropertyCount() + " properties:");
      for (int i = 0; i < shader.GetPropertyCount(); i++)
      {
        string name = shader.GetPropertyName(i);
        Report(context, "  " + name + " = " + ValueOf(material, name, shader.GetPropertyType(i)));
      }
    }

    private static void Report(Terminal context, string line)
    {
      context.AddString(line);
      PerformantWorldPlugin.Log.LogInfo(line);
    }

    // Every loaded zone draws with the same material, so the first heightmap with one answers.
    private static Material FindTerrainMaterial()
    {
      foreach (Heightmap heightmap in Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None))
      {
        MeshRenderer renderer = heightmap.GetComponent<MeshRenderer>();
        if (renderer != null && renderer.sharedMaterial != null)
        {
          return renderer.sharedMaterial;
        }
      }

      return null;
    }

    private static string ValueOf(Material material, string name, ShaderPropertyType type)
    {
      switch (type)
      {
        case ShaderPropertyType.Color:
          return material.GetColor(name).ToString();
        case ShaderPropertyType.Vector:
          return material.GetVector(name).ToString();
        case ShaderPropertyType.Texture:
          Texture texture = material.GetTexture(name);
          return texture != null ? texture.name : "none";
        default:
          return material.GetFloat(name).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
      }
    }
  }
}
