/*
 * Swaps a renderer's materials between those it started with and the serialized Materials set,
 * slot for slot.
 */
using UnityEngine;
using DBG;

namespace Visual
{
    /// <summary>
    /// Материалы из которых состоят модели кустов: стебли и листва . Взаимосвязаны
    /// </summary>
    [RequireComponent(typeof(Renderer))]
    public class BushMaterialSet : MonoBehaviour
    {
        public Material[] Materials;

        private Material[] startMaterials;
        private Renderer cachedRenderer;
        
        void Awake()
        {
            cachedRenderer = GetComponent<Renderer>();
            // Captured in Awake, so RestoreOriginalMaterials returns to the materials present at
            // that time; the assert requires both sets to have the same slot count.
            startMaterials = cachedRenderer.sharedMaterials;
            Diagnostics.Assert(startMaterials.Length == Materials.Length, "{0}: Set of materials for hiding in bush differs in length from set of materials on the Renderer. Ask Jordan or Casey about it", gameObject.name);
        }

        public void SetBushMaterials()
        {
            // Replaces the renderer's material array with the bush set; RestoreOriginalMaterials
            // swaps it back.
            cachedRenderer.materials = Materials;
        }

        public void RestoreOriginalMaterials()
        {
            cachedRenderer.materials = startMaterials;
        }
    }
}
