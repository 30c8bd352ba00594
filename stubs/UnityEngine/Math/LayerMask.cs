// Stand-in for Unity's LayerMask and Debug, not the real UnityEngine: a fixed layer-name table and log lines written to the console.
using System;

namespace UnityEngine
{
    public struct LayerMask
    {
        private static readonly string[] Names = BuildNames();

        private int m_Mask;

        /// <summary>
        /// Layer names come from this fixed table, unlike Unity, where the project's layer settings
        /// define them.
        /// </summary>
        private static string[] BuildNames()
        {
            string[] names = new string[32];
            names[0] = "Default";
            names[4] = "Water";
            names[8] = "piece";
            names[9] = "piece_nonsolid";
            names[10] = "terrain";
            names[11] = "vehicle";
            names[12] = "character";
            names[13] = "static_solid";
            names[14] = "character_net";
            names[15] = "Default_small";
            names[16] = "item";
            names[17] = "character_noenv";
            return names;
        }

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public static class Debug
    {
        /// <summary>
        /// These print to standard output with a prefix, unlike Unity, which writes to its log.
        /// </summary>
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }
}
