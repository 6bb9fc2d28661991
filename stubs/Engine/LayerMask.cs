// Stand-in for UnityEngine.LayerMask: a 32-bit layer mask with the layer name table (the engine's built-in
// layers and the game's own, which EngineHost.SetLayerName can change).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        private int m_Mask;

        /// <summary>
        /// The table is built by MakeNames below, not read from project settings; slots it leaves
        /// unnamed hold an empty string.
        /// </summary>
        internal static readonly string[] s_Names = MakeNames();

        private static string[] MakeNames()
        {
            var n = new string[32];
            n[0] = "Default";
            n[1] = "TransparentFX";
            n[2] = "Ignore Raycast";
            n[4] = "Water";
            n[5] = "UI";
            n[8] = "Player";
            n[9] = "Interactable";
            n[10] = "Interactable No Collide";
            for (int i = 0; i < 32; i++) if (n[i] == null) n[i] = "";
            return n;
        }

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_Names[layer] : "";

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return Array.IndexOf(s_Names, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }
}
