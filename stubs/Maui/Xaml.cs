// Stand-in for MAUI's XAML loader (Microsoft.Maui.Controls.Xaml): builds the element tree of an embedded .xaml
// file, registers x:Name names, wires events to the root's methods, fills resource dictionaries, resolves
// {StaticResource}, {x:Static}, {x:Type} and {x:Reference}, sets plain values on the properties the stand-in
// declares, and records {Binding} and {AppThemeBinding} without evaluating them. Nothing is drawn.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls.Xaml
{
    public class XamlParseException : Exception
    {
        public XamlParseException(string message) : base(message) { }
    }

    public enum XamlCompilationOptions { Skip = 1, Compile = 2 }

    /// <summary>
    /// The attribute has no effect here, whereas in MAUI the Compile option makes the build compile
    /// the XAML ahead of time.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions) => XamlCompilationOptions = xamlCompilationOptions;

        public XamlCompilationOptions XamlCompilationOptions { get; }
    }

    public static class Extensions
    {
        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType) where TXaml : notnull
        {
            var (path, document) = XamlResources.ForClass(callingType);
            new XamlLoader(view, callingType.Assembly, path).Load(view, document.Root!);
            return view;
        }

        /// <summary>
        /// Loads the XAML embedded at <paramref name="path"/> in <paramref name="assembly"/> into <paramref name="view"/>;
        /// the host (or a test) uses it to give its Application the resources of the app's App.xaml.
        /// </summary>
        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Assembly assembly, string path) where TXaml : notnull
        {
            var (resolved, document) = XamlResources.ForPath(assembly, path);
            new XamlLoader(view, assembly, resolved).Load(view, document.Root!);
            return view;
        }
    }

    /// <summary>The .xaml files embedded in an assembly, by path and by x:Class.</summary>
    internal static class XamlResources
    {
        public static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2009/xaml";

        public static (string Path, XDocument Document) ForClass(Type type) =>
            All(type.Assembly).FirstOrDefault(r => (string?)r.Document.Root!.Attribute(X + "Class") == type.FullName) is { Document: not null } found
                ? found
                : throw new XamlParseException($"No XAML resource has x:Class=\"{type.FullName}\".");

        public static (string Path, XDocument Document) ForPath(Assembly assembly, string path) =>
            All(assembly).FirstOrDefault(r => r.Path.Equals(path, StringComparison.OrdinalIgnoreCase)) is { Document: not null } found
                ? found
                : throw new XamlParseException($"No XAML resource at '{path}'.");

        static IEnumerable<(string Path, XDocument Document)> All(Assembly assembly) =>
            assembly.GetManifestResourceNames()
                .Where(n => n.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
                .Select(n =>
                {
                    using var stream = assembly.GetManifestResourceStream(n)!;
                    return (n.Replace('\\', '/'), XDocument.Load(stream, LoadOptions.SetLineInfo));
                });
    }

    internal sealed class XamlLoader
    {
        const string MauiNamespace = "http://schemas.microsoft.com/dotnet/2021/maui";
        static readonly string[] MauiClrNamespaces = { "Microsoft.Maui.Controls", "Microsoft.Maui.Controls.Shapes", "Microsoft.Maui", "Microsoft.Maui.Graphics" };

        readonly object _root;
        readonly Assembly _assembly;
        readonly string _path;
        readonly List<ResourceDictionary> _scopes;
        Dictionary<string, object> _names = new();

        public XamlLoader(object root, Assembly assembly, string path, IEnumerable<ResourceDictionary>? scopes = null)
        {
            _root = root;
            _assembly = assembly;
            _path = path;
            _scopes = scopes?.ToList() ?? new List<ResourceDictionary>();
        }

        public void Load(object target, XElement element)
        {
            if (target is Element root)
                root.NameScope = _names;
            Fill(target, element);
        }

        // ---- elements ----

        object Create(XElement element)
        {
            if (element.Name == XamlResources.X + "String")
                return element.Value;
            if (element.Name == XamlResources.X + "Array")
            {
                var typeName = (string)element.Attribute("Type")!;
                var itemType = IsMarkup(typeName) ? (Type)ProvideValue(MarkupExtension.Parse(typeName), element, null)! : ResolveType(element, typeName);
                var items = element.Elements().Select(Create).ToArray();
                var array = Array.CreateInstance(itemType, items.Length);
                Array.Copy(items, array, items.Length);
                return array;
            }

            var type = ResolveType(element.Name, element);
            if (type == typeof(DataTemplate))
                return CreateTemplate(element);
            if (type == typeof(ResourceDictionary) && element.Attribute("Source") is { } source)
                return LoadDictionary(source.Value);
            if (!element.HasElements && !string.IsNullOrWhiteSpace(element.Value) && !element.Attributes().Any(a => a.Name.Namespace != XamlResources.X))
                return ConvertText(element.Value.Trim(), type, element);

            var instance = Activator.CreateInstance(type)
                           ?? throw new XamlParseException($"Cannot create {type.Name}.");
            Fill(instance, element);
            return instance;
        }

        void Fill(object target, XElement element)
        {
            if (element.Attribute(XamlResources.X + "Name") is { } name)
            {
                _names[name.Value] = target;
                if (target is Element named)
                    named.StyleId ??= name.Value;
            }

            // Resources first, so that the element's own attributes and children can use them.
            var resources = element.Elements().Where(e => e.Name.LocalName.EndsWith(".Resources")).ToList();
            foreach (var child in resources)
                SetPropertyElement(target, child);

            var scoped = target switch
            {
                VisualElement visual => visual.Resources,
                Application app => app.Resources,
                ResourceDictionary dictionary => dictionary,
                _ => null,
            };
            if (scoped != null)
                _scopes.Add(scoped);
            try
            {
                foreach (var attribute in element.Attributes())
                    SetAttribute(target, element, attribute);

                foreach (var child in element.Elements().Except(resources))
                {
                    if (child.Name.LocalName.Contains('.'))
                        SetPropertyElement(target, child);
                    else
                        AddContent(target, child);
                }
            }
            finally
            {
                if (scoped != null)
                    _scopes.Remove(scoped);
            }
        }

        void AddContent(object target, XElement child)
        {
            if (target is ResourceDictionary dictionary)
            {
                var value = Create(child);
                var key = (string?)child.Attribute(XamlResources.X + "Key");
                if (value is ResourceDictionary merged && key == null)
                    dictionary.MergedDictionaries.Add(merged);
                else
                    dictionary[key ?? (value as Style)?.TargetType?.FullName
                               ?? throw new XamlParseException($"Resource {child.Name.LocalName} has no x:Key.")] = value;
                return;
            }

            var contentName = target.GetType().GetCustomAttribute<ContentPropertyAttribute>(true)?.Name
                              ?? throw new XamlParseException($"{target.GetType().Name} has no content property for <{child.Name.LocalName}>.");
            AssignOrAdd(target, target.GetType().GetProperty(contentName)!, new[] { Create(child) });
        }

        void SetPropertyElement(object target, XElement element)
        {
            var (ownerName, propertyName) = Split(element.Name.LocalName);
            var owner = ResolveType(element.Name.Namespace + ownerName, element);
            var property = owner.IsInstanceOfType(target) ? target.GetType().GetProperty(propertyName) : null;
            var children = element.Elements().ToList();
            if (property == null)
            {
                // An attached property (or one the stand-in leaves out): set it through the owner's setter if any.
                var values = children.Select(Create).ToList();
                if (values.Count == 1)
                    owner.GetMethod("Set" + propertyName, BindingFlags.Public | BindingFlags.Static)?.Invoke(null, new[] { target, values[0] });
                return;
            }
            if (property.PropertyType == typeof(ResourceDictionary) && !(children.Count == 1 && ElementType(children[0]) == typeof(ResourceDictionary)))
            {
                var dictionary = (ResourceDictionary)property.GetValue(target)!;
                foreach (var child in children)
                    AddContent(dictionary, child);
                return;
            }
            if (children.Count == 1 && property.CanWrite && property.PropertyType.IsAssignableFrom(ElementType(children[0])))
            {
                property.SetValue(target, Create(children[0]));
                return;
            }
            // A collection: each child is added as soon as it is built, so that later children can use earlier ones.
            AssignOrAdd(target, property, Array.Empty<object>());
            var list = (IList)property.GetValue(target)!;
            foreach (var child in children)
                list.Add(Create(child));
        }

        Type ElementType(XElement element) =>
            element.Name == XamlResources.X + "Array" ? typeof(Array) : ResolveType(element.Name, element);

        static void AssignOrAdd(object target, PropertyInfo property, IList<object> values)
        {
            if (values.Count == 1 && property.CanWrite && (values[0] == null || property.PropertyType.IsInstanceOfType(values[0])))
            {
                property.SetValue(target, values[0]);
                return;
            }
            if (property.GetValue(target) is not IList list)
                throw new XamlParseException($"Cannot set {property.Name} of {target.GetType().Name}.");
            foreach (var value in values)
                list.Add(value);
        }

        DataTemplate CreateTemplate(XElement element)
        {
            var content = element.Elements().SingleOrDefault()
                          ?? throw new XamlParseException("A DataTemplate needs one element.");
            var scopes = _scopes.ToList();
            return new DataTemplate(() =>
            {
                var loader = new XamlLoader(_root, _assembly, _path, scopes);
                var created = loader.Create(content);
                if (created is Element root)
                    root.NameScope = loader._names;
                return created;
            });
        }

        /// <summary>
        /// Source is read only as a path relative to the current file's folder, whereas MAUI also
        /// accepts a leading slash for the project root and an ";assembly=" suffix.
        /// </summary>
        ResourceDictionary LoadDictionary(string source)
        {
            var folder = Path.GetDirectoryName(_path)?.Replace('\\', '/');
            var path = string.IsNullOrEmpty(folder) ? source : folder + "/" + source;
            var (resolved, document) = XamlResources.ForPath(_assembly, path);
            var dictionary = new ResourceDictionary();
            new XamlLoader(_root, _assembly, resolved, _scopes).Fill(dictionary, document.Root!);
            return dictionary;
        }

        // ---- attributes ----

        void SetAttribute(object target, XElement element, XAttribute attribute)
        {
            if (attribute.IsNamespaceDeclaration || attribute.Name.Namespace == XamlResources.X)
                return;

            var local = attribute.Name.LocalName;
            if (local.Contains('.'))
            {
                SetAttached(target, element, local, attribute.Value);
                return;
            }

            var type = target.GetType();
            if (type.GetEvent(local) is { } eventInfo)
            {
                var handler = _root.GetType().GetMethod(attribute.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                              ?? throw new XamlParseException($"No method {attribute.Value} on {_root.GetType().Name} for the {local} event.");
                eventInfo.AddEventHandler(target, Delegate.CreateDelegate(eventInfo.EventHandlerType!, _root, handler));
                return;
            }

            var property = type.GetProperty(local);
            var value = IsMarkup(attribute.Value)
                ? ProvideValue(MarkupExtension.Parse(attribute.Value), element, property?.PropertyType)
                : property == null ? null : ConvertText(attribute.Value, property.PropertyType, element);

            if (value is BindingBase binding && !(property != null && property.PropertyType.IsInstanceOfType(binding)))
            {
                if (target is BindableObject bindable)
                    bindable.Bindings[local] = binding;
                return;
            }
            // An attribute with no matching writable property is skipped silently here, whereas
            // MAUI's loader reports it as a XamlParseException.
            if (property?.CanWrite == true)
                property.SetValue(target, ConvertValue(value, property.PropertyType, element));
        }

        void SetAttached(object target, XElement element, string name, string text)
        {
            var (ownerName, propertyName) = Split(name);
            var prefix = ownerName.Contains(':') ? ownerName[..ownerName.IndexOf(':')] : null;
            var owner = ResolveType((prefix == null ? element.GetDefaultNamespace() : element.GetNamespaceOfPrefix(prefix)!) + ownerName[(ownerName.IndexOf(':') + 1)..], element);
            var value = IsMarkup(text) ? ProvideValue(MarkupExtension.Parse(text), element, null) : text;
            if (value is BindingBase binding)
            {
                if (target is BindableObject bindable)
                    bindable.Bindings[name] = binding;
                return;
            }
            var setter = owner.GetMethod("Set" + propertyName, BindingFlags.Public | BindingFlags.Static);
            if (setter != null)
                setter.Invoke(null, new[] { target, ConvertValue(value, setter.GetParameters()[1].ParameterType, element) });
        }

        // ---- markup extensions ----

        static bool IsMarkup(string text) => text.StartsWith('{') && !text.StartsWith("{}");

        object? ProvideValue(MarkupExtension markup, XElement element, Type? targetType)
        {
            object? Arg(string name, int position = -1) => markup.Get(name, position) switch
            {
                MarkupExtension nested => ProvideValue(nested, element, null),
                string text => text,
                _ => null,
            };

            switch (markup.Name)
            {
                case "StaticResource":
                    var key = (string)Arg("Key", 0)!;
                    return LookupResource(key, out var found) ? found : throw new XamlParseException($"StaticResource not found for key {key}");
                // The resource is looked up once while loading, giving null if it is missing,
                // whereas MAUI keeps the property tied to the key so later changes to the resource
                // reach it.
                case "DynamicResource":
                    return LookupResource((string)Arg("Key", 0)!, out var dynamic) ? dynamic : null;
                case "x:Static":
                    var member = (string)Arg("Member", 0)!;
                    var dot = member.LastIndexOf('.');
                    var owner = ResolveType(element, member[..dot]);
                    var name = member[(dot + 1)..];
                    return owner.GetProperty(name, BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                           ?? owner.GetField(name, BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                           ?? throw new XamlParseException($"x:Static member {member} not found.");
                case "x:Type":
                    return ResolveType(element, (string)Arg("TypeName", 0)!);
                case "x:Null":
                    return null;
                case "x:Reference":
                    return _names.GetValueOrDefault((string)Arg("Name", 0)!);
                case "DataTemplate":
                    var templateType = ResolveType(element, (string)Arg("TypeName", 0)!);
                    return new DataTemplate(templateType);
                case "RelativeSource":
                    return new RelativeBindingSource(
                        Enum.Parse<RelativeBindingSourceMode>((string?)Arg("Mode", 0) ?? nameof(RelativeBindingSourceMode.FindAncestorBindingContext)),
                        Arg("AncestorType") as Type);
                case "Binding":
                    return new Binding((string?)Arg("Path", 0) ?? ".",
                        Arg("Mode") is string mode ? Enum.Parse<BindingMode>(mode) : BindingMode.Default,
                        Arg("Converter") as IValueConverter, Arg("ConverterParameter"), Arg("StringFormat") as string, Arg("Source"));
                case "AppThemeBinding":
                    return new AppThemeBinding { Light = Arg("Light"), Dark = Arg("Dark"), Default = Arg("Default") };
                // Only the extensions above are known here, whereas MAUI also handles others such
                // as OnPlatform and OnIdiom, and custom classes implementing IMarkupExtension.
                default:
                    throw new XamlParseException($"Unknown markup extension {{{markup.Name}}}.");
            }
        }

        bool LookupResource(string key, out object value)
        {
            for (var i = _scopes.Count - 1; i >= 0; i--)
                if (_scopes[i].TryGetValue(key, out value))
                    return true;
            value = null!;
            return Application.Current?.Resources.TryGetValue(key, out value) == true;
        }

        // ---- types and values ----

        Type ResolveType(XElement element, string qualifiedName)
        {
            var colon = qualifiedName.IndexOf(':');
            var ns = colon < 0 ? element.GetDefaultNamespace() : element.GetNamespaceOfPrefix(qualifiedName[..colon])
                     ?? throw new XamlParseException($"Unknown prefix in {qualifiedName}.");
            return ResolveType(ns + qualifiedName[(colon + 1)..], element);
        }

        Type ResolveType(XName name, XElement element)
        {
            var uri = name.NamespaceName;
            IEnumerable<string> namespaces;
            IEnumerable<Assembly> assemblies = AppDomain.CurrentDomain.GetAssemblies().Prepend(typeof(Color).Assembly).Prepend(typeof(Element).Assembly);
            if (uri.StartsWith("clr-namespace:"))
            {
                var parts = uri["clr-namespace:".Length..].Split(';');
                namespaces = new[] { parts[0] };
                var assemblyName = parts.Skip(1).FirstOrDefault(p => p.StartsWith("assembly="))?["assembly=".Length..];
                assemblies = assemblyName == null ? assemblies.Prepend(_assembly) : new[] { Assembly.Load(assemblyName) };
            }
            else if (uri.Contains("/maui/toolkit"))
            {
                namespaces = new[] { "CommunityToolkit.Maui.Views", "CommunityToolkit.Maui.Converters", "CommunityToolkit.Maui.Behaviors" };
                assemblies = assemblies.Append(Assembly.Load("CommunityToolkit.Maui")); // loaded even before the app's code touches it
            }
            else if (uri == MauiNamespace || uri.Length == 0)
                namespaces = MauiClrNamespaces;
            else if (uri == XamlResources.X.NamespaceName)
                return name.LocalName switch
                {
                    "String" => typeof(string),
                    "Int32" => typeof(int),
                    "Double" => typeof(double),
                    "Boolean" => typeof(bool),
                    _ => throw new XamlParseException($"Unknown type x:{name.LocalName}."),
                };
            else
                throw new XamlParseException($"Unknown XML namespace {uri}.");

            foreach (var assembly in assemblies)
                foreach (var ns in namespaces)
                    if (assembly.GetType(ns + "." + name.LocalName) is { } type)
                        return type;
            throw new XamlParseException($"Type {name.LocalName} not found in {uri} (line {((System.Xml.IXmlLineInfo)element).LineNumber}).");
        }

        object? ConvertValue(object? value, Type type, XElement element)
        {
            if (value is string text && type != typeof(string) && type != typeof(object))
                return ConvertText(text, type, element);
            // A value of another type (a Color resource for a Brush property) goes through the type's implicit conversion.
            if (value != null && !type.IsInstanceOfType(value)
                && type.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m =>
                       m.Name == "op_Implicit" && m.ReturnType == type && m.GetParameters()[0].ParameterType.IsInstanceOfType(value)) is { } implicitOp)
                return implicitOp.Invoke(null, new[] { value });
            return value;
        }

        object? ConvertText(string text, Type type, XElement element)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string) || type == typeof(object))
                return text;
            if (type.IsEnum)
                return Enum.Parse(type, text, ignoreCase: true);
            if (type == typeof(Type))
                return ResolveType(element, text);
            if (type == typeof(ImageSource))
                return ImageSource.FromFile(text);
            if (type == typeof(Color))
                return typeof(Colors).GetField(text, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase)?.GetValue(null) as Color
                       ?? Color.Parse(text);
            if (type.IsPrimitive || type == typeof(decimal))
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            if (type.GetMethod("Parse", new[] { typeof(string) }) is { IsStatic: true } parse)
                return parse.Invoke(null, new object[] { text });
            // A type made from another one (a Brush from a colour name): convert the text to that one first.
            if (type.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == type) is { } implicitOp)
                return implicitOp.Invoke(null, new[] { ConvertText(text, implicitOp.GetParameters()[0].ParameterType, element) });
            throw new XamlParseException($"Cannot convert \"{text}\" to {type.Name}.");
        }

        static (string Owner, string Property) Split(string name)
        {
            var dot = name.LastIndexOf('.');
            return (name[..dot], name[(dot + 1)..]);
        }
    }

    /// <summary>A parsed "{Name positional, Key=Value, ...}"; values are strings or nested extensions.</summary>
    internal sealed class MarkupExtension
    {
        public string Name { get; private init; } = string.Empty;
        public List<object> Positional { get; } = new();
        public Dictionary<string, object> Named { get; } = new();

        public object? Get(string name, int position) =>
            Named.TryGetValue(name, out var value) ? value
            : position >= 0 && position < Positional.Count ? Positional[position] : null;

        public static MarkupExtension Parse(string text)
        {
            var index = 0;
            return Parse(text, ref index);
        }

        static MarkupExtension Parse(string text, ref int index)
        {
            index++; // '{'
            var start = index;
            while (index < text.Length && !char.IsWhiteSpace(text[index]) && text[index] != '}')
                index++;
            var markup = new MarkupExtension { Name = text[start..index] };
            while (index < text.Length && text[index] != '}')
            {
                if (char.IsWhiteSpace(text[index]) || text[index] == ',')
                {
                    index++;
                    continue;
                }
                var value = ReadValue(text, ref index, out var key);
                if (key == null)
                    markup.Positional.Add(value);
                else
                    markup.Named[key] = value;
            }
            index++; // '}'
            return markup;
        }

        static object ReadValue(string text, ref int index, out string? key)
        {
            key = null;
            var start = index;
            while (index < text.Length && text[index] is not (',' or '}' or '=' or '{' or '\''))
                index++;
            if (index < text.Length && text[index] == '=')
            {
                key = text[start..index].Trim();
                index++;
                while (char.IsWhiteSpace(text[index]))
                    index++;
                start = index;
            }
            if (text[index] == '{')
                return Parse(text, ref index);
            if (text[index] == '\'')
            {
                var end = text.IndexOf('\'', index + 1);
                var quoted = text[(index + 1)..end];
                index = end + 1;
                return quoted;
            }
            while (index < text.Length && text[index] is not (',' or '}'))
                index++;
            return text[start..index].Trim();
        }
    }
}

namespace Microsoft.Maui.Controls
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) => Name = name;

        public string Name { get; }
    }

    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name)
        {
            for (Element? current = element; current != null; current = current.Parent)
                if (current.NameScope != null)
                    return current.NameScope.TryGetValue(name, out var found) ? (T)found : default!;
            return default!;
        }
    }

    public class AppThemeBinding : BindingBase
    {
        public object? Light { get; set; }
        public object? Dark { get; set; }
        public object? Default { get; set; }
    }

    public enum RelativeBindingSourceMode { Self, FindAncestor, FindAncestorBindingContext, TemplatedParent }

    public sealed class RelativeBindingSource
    {
        /// <summary>
        /// ancestorLevel is ignored and not kept, whereas MAUI's RelativeBindingSource exposes it
        /// as AncestorLevel.
        /// </summary>
        public RelativeBindingSource(RelativeBindingSourceMode mode, Type? ancestorType = null, int ancestorLevel = 1)
        {
            Mode = mode;
            AncestorType = ancestorType;
        }

        public RelativeBindingSourceMode Mode { get; }
        public Type? AncestorType { get; }
    }
}
