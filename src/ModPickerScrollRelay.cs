using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TorsaZo;

/// <summary>
/// Forwards scroll events received by this object to the assigned <see cref="ScrollRect"/>.
/// </summary>
internal sealed class ModPickerScrollRelay : MonoBehaviour, IScrollHandler
{
  private ScrollRect? _scroll;

  internal void Init(ScrollRect scroll) => _scroll = scroll;

  public void OnScroll(PointerEventData eventData)
  {
    // Unity's == also treats a destroyed ScrollRect as null, so scrolls before Init or after
    // teardown are ignored.
    if (_scroll == null)
    {
      return;
    }

    _scroll.OnScroll(eventData);
  }
}
