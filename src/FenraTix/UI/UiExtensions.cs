using UnityEngine.UIElements;

namespace FenraTix.UI
{
    /// <summary>
    /// Small conveniences for building UI code-first, without a UXML file.
    /// </summary>
    public static class UiExtensions
    {
        /// <summary>Adds a uss class and returns the element: <c>new Label().WithClass("play-button")</c>.</summary>
        public static T WithClass<T>(this T element, string className) where T : VisualElement
        {
            // Returning the same typed element lets the calls chain inside constructors.
            element.AddToClassList(className);
            return element;
        }
    }
}
