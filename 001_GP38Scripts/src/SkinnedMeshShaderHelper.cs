/*
 * On Start, finds every shared material on this object's SkinnedMeshRenderer whose shader has one
 * exact name. For each, it switches to the shader held by CarShaderHelper.Instance and assigns
 * that helper's wear noise and wear normal textures. It stops with an error if the helper or the
 * renderer is missing.
 */
using Model;
using UnityEngine;

public class SkinnedMeshShaderHelper : MonoBehaviour
{
    private void Start()
    {
        var carShader = CarShaderHelper.Instance;
        if (carShader == null)
        {
            Debug.LogError("CarShaderHelper instance not found!");
            return;
        }

        var skinnedMeshRenderer = GetComponent<SkinnedMeshRenderer>();
        if (skinnedMeshRenderer == null)
        {
            Debug.LogError("No SkinnedMeshRenderer found on object!");
            return;
        }
        
        // These are shared materials, so the changes reach every renderer that uses the same
        // material assets.
        var materials = skinnedMeshRenderer.sharedMaterials;
        
        for (int i = 0; i < materials.Length; i++)
        {
            var mat = materials[i];
            if (mat == null)
            {
                Debug.LogWarning($"Found null material at index {i} on {gameObject.name}");
                continue;
            }
            
            // Only an exact shader name match is changed; null materials are skipped with a
            // warning.
            if (mat.shader.name == "Railroader/Standard Car Shader (Shared)")
            {
                mat.shader = carShader.shader;
                mat.SetTexture("_WearNoise", carShader.noiseDirtTexture);
                mat.SetTexture("_WearNormalNoise", carShader.noiseNormalTexture);
            }
        }
    }
}
