// Stand-in for TextMeshPro's TMP_FontAsset and TMP_Settings (Unity.TextMeshPro): a named font asset
// with its fallback list (Resources loads one as a placeholder), and the global fallback list.
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    /// <summary>A font for TextMeshPro text.</summary>
    public class TMP_FontAsset : Object
    {
        [SerializeField] private List<TMP_FontAsset> m_FallbackFontAssetTable = new List<TMP_FontAsset>();

        public List<TMP_FontAsset> fallbackFontAssetTable { get { return m_FallbackFontAssetTable; } set { m_FallbackFontAssetTable = value; } }
    }

    /// <summary>Project-wide TextMeshPro settings.</summary>
    public class TMP_Settings
    {
        private static readonly List<TMP_FontAsset> s_FallbackFontAssets = new List<TMP_FontAsset>();

        /// <summary>Fonts searched for characters missing from a text's own font and its fallbacks.</summary>
        public static List<TMP_FontAsset> fallbackFontAssets { get { return s_FallbackFontAssets; } }
    }
}
