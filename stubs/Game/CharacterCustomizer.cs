// Stand-in for the bundled PsychoticLab CharacterCustomizer: builds a character's look from its parts and one shared material.
using System.Collections.Generic;
using UnityEngine;

namespace PsychoticLab
{
    public class CharacterCustomizer : MonoBehaviour
    {
        public Material mat;
        private List<GameObject> parts = new List<GameObject>();

        private void Start()
        {
            BuildLists();
        }

        /// <summary>Gathers the character's part objects, each drawn with the shared material.</summary>
        private void BuildLists()
        {
            parts.Clear();
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                parts.Add(renderer.gameObject);
                if (mat) renderer.sharedMaterial = mat;
            }
        }
    }
}
