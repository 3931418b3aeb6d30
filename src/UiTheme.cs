using UnityEngine;

namespace TorsaZo
{
    /// <summary>
    /// Palette for the mod's GUI: yellow labels, white values, orange accents.
    /// </summary>
    internal static class UiTheme
    {
        /// <summary>Bright yellow for setting names.</summary>
        internal static readonly Color LabelYellow = new Color(1f, 0.92f, 0.25f, 1f);

        /// <summary>White for readable values inside steppers.</summary>
        internal static readonly Color ValueWhite = new Color(0.96f, 0.96f, 0.96f, 1f);

        /// <summary>Orange accent for focus states and pinned hints.</summary>
        internal static readonly Color AccentOrange = new Color(1f, 0.72f, 0.28f, 1f);

        /// <summary>Dark warm background for input fields.</summary>
        internal static readonly Color FieldBackground = new Color(0.11f, 0.08f, 0.05f, 0.94f);

        /// <summary>Warm border for input fields.</summary>
        internal static readonly Color FieldBorder = new Color(0.82f, 0.52f, 0.16f, 0.95f);

        /// <summary>Muted placeholder text in input fields (e.g. "e.g. 2").</summary>
        internal static readonly Color PlaceholderMuted = new Color(0.62f, 0.55f, 0.45f, 0.85f);
    }
}
