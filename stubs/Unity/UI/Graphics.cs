// Stand-in for the Unity engine (UnityEngine.UI): graphics hold their data (no rendering); masks, raycasters and
// effects are plain components.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;
        [SerializeField] private Material m_Material;

        public Color color { get => m_Color; set => m_Color = value; }
        public bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public Material material { get => m_Material; set => m_Material = value; }
        public RectTransform rectTransform => transform as RectTransform;

        // Layout input of the graphic itself (text measures its content; images without art have no size).
        internal virtual float PreferredSize(int axis) => 0f;
    }

    public class MaskableGraphic : Graphic
    {
        [SerializeField] private bool m_Maskable = true;

        public bool maskable { get => m_Maskable; set => m_Maskable = value; }
    }

    /// <summary>
    /// Does not override PreferredSize, so an image measures zero even with a sprite, where Unity's
    /// Image reports the sprite's size.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }

        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }

        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Sprite m_OverrideSprite;
        [SerializeField] private Type m_Type;
        [SerializeField] private bool m_FillCenter = true;
        [SerializeField] private FillMethod m_FillMethod = FillMethod.Radial360;
        [SerializeField] private float m_FillAmount = 1f;
        [SerializeField] private float m_PixelsPerUnitMultiplier = 1f;
        [SerializeField] private bool m_PreserveAspect;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Sprite overrideSprite { get => m_OverrideSprite != null ? m_OverrideSprite : m_Sprite; set => m_OverrideSprite = value; }
        public Type type { get => m_Type; set => m_Type = value; }
        public bool fillCenter { get => m_FillCenter; set => m_FillCenter = value; }
        public FillMethod fillMethod { get => m_FillMethod; set => m_FillMethod = value; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public float pixelsPerUnitMultiplier { get => m_PixelsPerUnitMultiplier; set => m_PixelsPerUnitMultiplier = value; }
        public bool preserveAspect { get => m_PreserveAspect; set => m_PreserveAspect = value; }
    }

    /// <summary>
    /// Has no texture or uvRect, unlike Unity's RawImage.
    /// </summary>
    public class RawImage : MaskableGraphic { }

    public class Text : MaskableGraphic
    {
        [SerializeField] private string m_Text = string.Empty;

        public string text { get => m_Text; set => m_Text = value ?? string.Empty; }
    }

    public class RectMask2D : UIBehaviour { }

    public class GraphicRaycaster : UIBehaviour { }

    public class Shadow : UIBehaviour
    {
        [SerializeField] private Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] private Vector2 m_EffectDistance = new Vector2(1f, -1f);
        [SerializeField] private bool m_UseGraphicAlpha = true;

        public Color effectColor { get => m_EffectColor; set => m_EffectColor = value; }
        public Vector2 effectDistance { get => m_EffectDistance; set => m_EffectDistance = value; }
        public bool useGraphicAlpha { get => m_UseGraphicAlpha; set => m_UseGraphicAlpha = value; }
    }

    public class Outline : Shadow { }
}
