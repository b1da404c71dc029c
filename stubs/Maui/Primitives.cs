// Stand-in for MAUI's value types, enums and core interfaces (Microsoft.Maui, Microsoft.Maui.Controls):
// plain data, parsed from the text the XAML writes.
using System.Globalization;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui
{
    public readonly record struct Thickness(double Left, double Top, double Right, double Bottom)
    {
        public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize) { }

        public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize) { }

        public static implicit operator Thickness(double uniformSize) => new(uniformSize);

        /// <summary>"10", "20,10" or "0,10,0,5", as XAML writes it.</summary>
        public static Thickness Parse(string text)
        {
            var v = text.Split(',').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            return v.Length switch
            {
                1 => new(v[0]),
                2 => new(v[0], v[1]),
                _ => new(v[0], v[1], v[2], v[3]),
            };
        }
    }

    public readonly record struct CornerRadius(double TopLeft, double TopRight, double BottomLeft, double BottomRight)
    {
        public CornerRadius(double uniformRadius) : this(uniformRadius, uniformRadius, uniformRadius, uniformRadius) { }

        public static implicit operator CornerRadius(double uniformRadius) => new(uniformRadius);

        /// <summary>
        /// Only one number is read in this stub, unlike MAUI's XAML converter, which also accepts
        /// four comma-separated corner values; here "4,4,0,0" fails in double.Parse.
        /// </summary>
        public static CornerRadius Parse(string text) => new(double.Parse(text, CultureInfo.InvariantCulture));
    }

    public enum GridUnitType { Absolute, Star, Auto }

    public readonly record struct GridLength(double Value, GridUnitType GridUnitType)
    {
        public GridLength(double value) : this(value, GridUnitType.Absolute) { }

        public static GridLength Auto { get; } = new(1, GridUnitType.Auto);
        public static GridLength Star { get; } = new(1, GridUnitType.Star);

        public static implicit operator GridLength(double absoluteValue) => new(absoluteValue);

        /// <summary>"Auto", "*", "2*" or "10".</summary>
        public static GridLength Parse(string text)
        {
            text = text.Trim();
            if (text.Equals("Auto", StringComparison.OrdinalIgnoreCase))
                return Auto;
            if (text.EndsWith('*'))
                return new(text.Length == 1 ? 1 : double.Parse(text[..^1], CultureInfo.InvariantCulture), GridUnitType.Star);
            return new(double.Parse(text, CultureInfo.InvariantCulture));
        }
    }

    public enum TextAlignment { Start, Center, End, Justify }

    public enum LineBreakMode { NoWrap, WordWrap, CharacterWrap, HeadTruncation, TailTruncation, MiddleTruncation }

    public class Keyboard
    {
        Keyboard(string name) => Name = name;

        public string Name { get; }

        public static Keyboard Default { get; } = new(nameof(Default));
        public static Keyboard Numeric { get; } = new(nameof(Numeric));

        /// <summary>
        /// Any name other than "Numeric" gives Default in this stub, unlike MAUI, which also has
        /// keyboards such as Email, Telephone, Url, Chat and Text.
        /// </summary>
        public static Keyboard Parse(string text) => text == nameof(Numeric) ? Numeric : Default;
    }

    public interface IActivationState { }

    public interface IApplication { }

    public interface IMauiContext
    {
        IServiceProvider Services { get; }
    }

    public interface IElementHandler
    {
        IMauiContext? MauiContext { get; }
    }

    public class MauiContext : IMauiContext
    {
        public MauiContext(IServiceProvider services) => Services = services;

        public IServiceProvider Services { get; }
    }
}

namespace Microsoft.Maui.Controls
{
    public enum FontAttributes { None, Bold, Italic }

    public enum LayoutAlignment { Start, Center, End, Fill }

    public readonly record struct LayoutOptions(LayoutAlignment Alignment, bool Expands)
    {
        public static LayoutOptions Start { get; } = new(LayoutAlignment.Start, false);
        public static LayoutOptions Center { get; } = new(LayoutAlignment.Center, false);
        public static LayoutOptions End { get; } = new(LayoutAlignment.End, false);
        public static LayoutOptions Fill { get; } = new(LayoutAlignment.Fill, false);

        public static LayoutOptions Parse(string text) => new(Enum.Parse<LayoutAlignment>(text, true), false);
    }

    public abstract class Brush
    {
        public static implicit operator Brush(Color color) => new SolidColorBrush(color);
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) => Color = color;

        public Color Color { get; }
    }

    /// <summary>A drop shadow: declared in XAML, never drawn.</summary>
    public class Shadow { }
}

// Namespaces the app's files import without using anything from them.
namespace Microsoft.Maui.Platform { internal static class NamespaceMarker { } }
namespace Microsoft.Maui.Layouts { internal static class NamespaceMarker { } }
namespace Microsoft.Maui.ApplicationModel.DataTransfer { internal static class NamespaceMarker { } }
