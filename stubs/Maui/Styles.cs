// Stand-in for MAUI styles and triggers (Microsoft.Maui.Controls): kept as data, never applied (nothing is drawn).
namespace Microsoft.Maui.Controls
{
    [ContentProperty(nameof(Setters))]
    public class Style
    {
        public Style() { }

        public Style(Type targetType) => TargetType = targetType;

        public Type? TargetType { get; set; }
        public Style? BasedOn { get; set; }
        public bool ApplyToDerivedTypes { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();
    }

    public class Setter
    {
        /// <summary>
        /// Property holds a name string here, whereas MAUI's Setter.Property is a BindableProperty.
        /// </summary>
        public string? Property { get; set; }
        public object? Value { get; set; }
    }

    public abstract class TriggerBase
    {
        public IList<Setter> Setters { get; } = new List<Setter>();
    }

    [ContentProperty(nameof(Setters))]
    public class DataTrigger : TriggerBase
    {
        public DataTrigger() { }

        public DataTrigger(Type targetType) => TargetType = targetType;

        public Type? TargetType { get; set; }
        public BindingBase? Binding { get; set; }
        public object? Value { get; set; }
    }
}
