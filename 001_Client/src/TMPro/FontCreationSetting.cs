/*
 * Serializable record of font asset creation settings. Sizing, packing, atlas, character set,
 * style and render choices are stored as ints.
 */
using System;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace TMPro
{
    [Serializable]
    public struct FontCreationSetting
    {
        public string fontSourcePath;
        public int fontSizingMode;
        public int fontSize;
        public int fontPadding;
        public int fontPackingMode;
        public int fontAtlasWidth;
        public int fontAtlasHeight;
        public int fontCharacterSet;
        public int fontStyle;
        /// <summary>
        /// The only float field in the struct, while fontStyle beside it is an int.
        /// </summary>
        public float fontStlyeModifier;
        public int fontRenderMode;
        public bool fontKerning;
    }
}
