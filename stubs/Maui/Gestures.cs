// Stand-in for MAUI's gesture recognizers (Microsoft.Maui.Controls): a test taps, drags and drops through the
// Send* helpers, which raise the events the user's gesture raises.
namespace Microsoft.Maui.Controls
{
    public interface IGestureRecognizer { }

    public class GestureRecognizer : Element, IGestureRecognizer { }

    public class TappedEventArgs : EventArgs
    {
        public TappedEventArgs(object? parameter) => Parameter = parameter;

        public object? Parameter { get; }
    }

    public class TapGestureRecognizer : GestureRecognizer
    {
        public event EventHandler<TappedEventArgs>? Tapped;

        /// <summary>What a tap on <paramref name="sender"/> (the view holding this recognizer) does.</summary>
        public void SendTapped(View sender) => Tapped?.Invoke(sender, new TappedEventArgs(null));
    }

    public class DataPackagePropertySet : Dictionary<string, object> { }

    public class DataPackage
    {
        public DataPackagePropertySet Properties { get; } = new();
    }

    /// <summary>What the drop target sees of the dragged data.</summary>
    public class DataPackageView
    {
        internal DataPackageView(DataPackage package) => Properties = package.Properties;

        public IReadOnlyDictionary<string, object> Properties { get; }
    }

    public class DragStartingEventArgs : EventArgs
    {
        public DataPackage Data { get; } = new();
    }

    public class DropEventArgs : EventArgs
    {
        public DropEventArgs(DataPackageView data) => Data = data;

        public DataPackageView Data { get; }
    }

    public class DragGestureRecognizer : GestureRecognizer
    {
        public event EventHandler<DragStartingEventArgs>? DragStarting;

        /// <summary>What the start of a drag does; returns the data the handlers put in the package.</summary>
        public DataPackage SendDragStarting()
        {
            var args = new DragStartingEventArgs();
            DragStarting?.Invoke(this, args);
            return args.Data;
        }
    }

    public class DropGestureRecognizer : GestureRecognizer
    {
        public event EventHandler<DropEventArgs>? Drop;

        /// <summary>What dropping the dragged <paramref name="data"/> here does.</summary>
        public void SendDrop(DataPackage data) => Drop?.Invoke(this, new DropEventArgs(new DataPackageView(data)));
    }
}
