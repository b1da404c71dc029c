// Stand-in for MAUI's Entry handler on Android (Microsoft.Maui.Handlers): the mapper keeps the mappings appended to
// it; no native view is made or drawn here, so none is run.
using AndroidX.AppCompat.Widget;

namespace Microsoft.Maui
{
    public class PropertyMapper<TVirtualView, TViewHandler>
    {
        private readonly Dictionary<string, Action<TViewHandler, TVirtualView>> _mappings = new();

        public void AppendToMapping(string key, Action<TViewHandler, TVirtualView> method) => _mappings[key] = method;
    }
}

namespace Microsoft.Maui.Handlers
{
    public class EntryHandler
    {
        public static PropertyMapper<IView, EntryHandler> Mapper { get; } = new();

        public AppCompatEditText PlatformView { get; } = new();
    }
}
