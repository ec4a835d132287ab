using UnityEngine;
using UnityEngine.UIElements;

namespace FenraTix.UI
{
    /// <summary>
    /// Tells whether a screen position is over the game's own interface, because with
    /// the new input system a click would otherwise build or select through whatever
    /// button it landed on.
    /// </summary>
    public static class UiPointer
    {
        /// <summary>
        /// True when an element of the document, other than its root, is picked at
        /// that position.
        /// </summary>
        public static bool IsOverUi(UIDocument document, Vector2 screenPosition)
        {
            if (document == null) return false;
            var root = document.rootVisualElement;
            var panel = root?.panel;
            if (panel == null) return false;
            // Screen space has its origin at the bottom left, the panel's at the top left.
            var position = new Vector2(screenPosition.x, Screen.height - screenPosition.y);
            return panel.Pick(RuntimePanelUtils.ScreenToPanel(panel, position)) is { } element
                   && element != root && root.Contains(element);
        }
    }
}
