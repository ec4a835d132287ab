// Stand-in for Unity's UI Toolkit styles and drawing: inline style values are stored (display
// None hides an element); with no layout, resolved sizes are 0, and Painter2D draws nothing.
using System;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword
    {
        Undefined = 0,
        Null = 1,
        Auto = 2,
        None = 3,
        Initial = 4,
    }

    public enum DisplayStyle
    {
        Flex = 0,
        None = 1,
    }

    public enum LengthUnit
    {
        Pixel = 0,
        Percent = 1,
    }

    /// <summary>A length in pixels or percent.</summary>
    public struct Length
    {
        public Length(float value, LengthUnit unit = LengthUnit.Pixel)
        {
            this.value = value;
            this.unit = unit;
        }

        public float value { get; set; }
        public LengthUnit unit { get; set; }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
    }

    /// <summary>A move of an element by two lengths.</summary>
    public struct Translate
    {
        public Translate(Length x, Length y)
        {
            this.x = x;
            this.y = y;
        }

        public Length x { get; }
        public Length y { get; }
    }

    /// <summary>An image behind an element.</summary>
    public struct Background
    {
        public Texture texture { get; private set; }

        /// <summary>
        /// The render texture is kept in texture in this stub; Unity's Background keeps it in
        /// renderTexture and leaves texture null.
        /// </summary>
        public static Background FromRenderTexture(RenderTexture rt) => new Background { texture = rt };
    }

    public struct StyleLength
    {
        public Length value { get; set; }
        public static implicit operator StyleLength(float v) => new StyleLength { value = new Length(v) };
        public static implicit operator StyleLength(Length v) => new StyleLength { value = v };
    }

    public struct StyleFloat
    {
        public float value { get; set; }
        public static implicit operator StyleFloat(float v) => new StyleFloat { value = v };
    }

    public struct StyleColor
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleColor(Color v) => new StyleColor { value = v };
        public static implicit operator StyleColor(StyleKeyword keyword) => new StyleColor { keyword = keyword };
    }

    public struct StyleBackground
    {
        public StyleBackground(Background v) : this() => value = v;
        public Background value { get; set; }
    }

    public struct StyleTranslate
    {
        public Translate value { get; set; }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate { value = v };
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public T value { get; set; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T> { value = v };
    }

    /// <summary>An element's inline style.</summary>
    public interface IStyle
    {
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleColor color { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleLength height { get; set; }
        StyleLength left { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength marginTop { get; set; }
        StyleFloat opacity { get; set; }
        StyleLength top { get; set; }
        StyleTranslate translate { get; set; }
        StyleLength width { get; set; }
    }

    /// <summary>An element's laid-out style; there is no layout here, so sizes are 0.</summary>
    public interface IResolvedStyle
    {
        float width { get; }
    }

    internal sealed class Style : IStyle, IResolvedStyle
    {
        public StyleColor backgroundColor { get; set; }
        public StyleBackground backgroundImage { get; set; }
        public StyleColor color { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleLength height { get; set; }
        public StyleLength left { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleFloat opacity { get; set; }
        public StyleLength top { get; set; }
        public StyleTranslate translate { get; set; }
        public StyleLength width { get; set; }
        float IResolvedStyle.width => 0f;
    }

    /// <summary>Vector drawing for an element; draws nothing.</summary>
    public sealed class Painter2D
    {
        public Color strokeColor { get; set; } = Color.black;
        public float lineWidth { get; set; } = 1f;
        public void BeginPath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Stroke() { }
    }

    /// <summary>What generateVisualContent draws into; never called here, as nothing is drawn.</summary>
    public sealed class MeshGenerationContext
    {
        public Painter2D painter2D { get; } = new Painter2D();
    }
}
