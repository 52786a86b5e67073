// Stand-in of Silverlight's XAML reader: Application.LoadComponent builds a page's tree from its markup,
// embedded in the app's assembly, and DataTemplate.LoadContent builds a template's tree anew.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Data;
using System.Windows.Markup;
using System.Xml.Linq;

namespace System.Windows
{
    internal static class XamlLoader
    {
        private const string PresentationNs = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private const string XamlNs = "http://schemas.microsoft.com/winfx/2006/xaml";

        private static readonly string[] defaultNamespaces =
        {
            "System.Windows", "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows.Shapes",
            "System.Windows.Media", "System.Windows.Media.Imaging", "System.Windows.Data"
        };

        private static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();

        /// <summary>Where handlers are hooked, and the name scope that x:Name fills.</summary>
        private class Context
        {
            public object Root;
            public Dictionary<string, object> NameScope;
        }

        private static Assembly AppAssembly
        {
            get { return Application.Current != null ? Application.Current.GetType().Assembly : Assembly.GetEntryAssembly(); }
        }

        /// <summary>"/Page.xaml" or "/Assembly;component/Page.xaml".</summary>
        private static XDocument ReadMarkup(string path)
        {
            string name = path.TrimStart('/');
            int component = name.IndexOf(";component/", StringComparison.Ordinal);
            // Any assembly named before ;component/ is dropped, and the markup is read from the
            // app's assembly as an embedded resource; Silverlight loads it from the named
            // assembly.
            if (component >= 0) name = name.Substring(component + ";component/".Length);
            using (var stream = AppAssembly.GetManifestResourceStream(name))
            {
                if (stream == null) throw new InvalidOperationException("No XAML at " + path);
                return XDocument.Load(stream);
            }
        }

        public static Type ClassOf(string path)
        {
            var doc = ReadMarkup(path);
            var className = (string)doc.Root.Attribute(XName.Get("Class", XamlNs));
            return AppAssembly.GetType(className, true);
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            var doc = ReadMarkup(resourceLocator.OriginalString);
            var context = new Context { Root = component, NameScope = new Dictionary<string, object>() };
            var element = component as FrameworkElement;
            if (element != null) element.NameScope = context.NameScope;
            Fill(component, doc.Root, context);
        }

        private static FrameworkElement LoadTemplate(XElement markup, object root)
        {
            var context = new Context { Root = root, NameScope = new Dictionary<string, object>() };
            var element = (FrameworkElement)Create(markup, context);
            element.NameScope = context.NameScope;
            return element;
        }

        public static Type ResolveType(XName name)
        {
            string key = name.ToString();
            Type type;
            if (typeCache.TryGetValue(key, out type)) return type;
            string ns = name.NamespaceName;
            IEnumerable<string> candidates;
            if (ns == PresentationNs)
            {
                candidates = defaultNamespaces.Select(n => n + "." + name.LocalName);
            }
            else if (ns.StartsWith("clr-namespace:"))
            {
                // Anything after the first semicolon, such as assembly=, is dropped and every
                // loaded assembly is searched; Silverlight looks only in the assembly that is
                // named.
                string clr = ns.Substring("clr-namespace:".Length).Split(';')[0];
                candidates = new[] { clr + "." + name.LocalName };
            }
            else
            {
                throw new XamlParseException("Unknown XAML namespace " + ns);
            }
            foreach (var candidate in candidates)
            {
                type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(candidate)).FirstOrDefault(t => t != null);
                if (type != null) break;
            }
            if (type == null) throw new XamlParseException("Unknown element " + name);
            typeCache[key] = type;
            return type;
        }

        private static object Create(XElement markup, Context context)
        {
            var type = ResolveType(markup.Name);
            if (type == typeof(string)) return markup.Value;
            if (type == typeof(DataTemplate))
            {
                var content = markup.Elements().Single();
                var root = context.Root;
                return new DataTemplate { Build = () => LoadTemplate(content, root) };
            }
            var instance = Activator.CreateInstance(type);
            Fill(instance, markup, context);
            return instance;
        }

        public static PropertyInfo PropertyOf(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var property = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (property != null) return property;
            }
            return null;
        }

        private static void Fill(object instance, XElement markup, Context context)
        {
            var type = instance.GetType();
            foreach (var attribute in markup.Attributes())
            {
                if (attribute.IsNamespaceDeclaration) continue;
                string ns = attribute.Name.NamespaceName;
                string name = attribute.Name.LocalName;
                if (ns == XamlNs)
                {
                    if (name == "Name") SetName(instance, attribute.Value, context);
                    continue;
                }
                if (name == "Name")
                {
                    SetName(instance, attribute.Value, context);
                    continue;
                }
                object value = attribute.Value;
                if (attribute.Value.StartsWith("{"))
                {
                    value = MarkupExtension(attribute.Value, instance, context);
                    // A StaticResource that is not found leaves the property unset here;
                    // Silverlight fails the load with a XamlParseException.
                    if (value == null) continue;
                }
                if (name.Contains("."))
                {
                    var owner = ResolveType(XName.Get(name.Substring(0, name.IndexOf('.')), ns == "" ? markup.GetDefaultNamespace().NamespaceName : ns));
                    SetAttached(owner, name.Substring(name.IndexOf('.') + 1), instance, value);
                    continue;
                }
                var ev = type.GetEvent(name);
                if (ev != null)
                {
                    var method = context.Root.GetType().GetMethod((string)value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (method == null) throw new XamlParseException("No handler " + value + " for " + name);
                    ev.AddEventHandler(instance, Delegate.CreateDelegate(ev.EventHandlerType, context.Root, method));
                    continue;
                }
                var property = PropertyOf(type, name);
                if (property == null) throw new XamlParseException("Unknown property " + type.Name + "." + name);
                if (value is Binding)
                {
                    ((FrameworkElement)instance).AddBinding(new BindingExpression((FrameworkElement)instance, property, (Binding)value));
                    continue;
                }
                property.SetValue(instance, ConvertValue(value, property.PropertyType));
            }

            var content = new List<object>();
            foreach (var node in markup.Nodes())
            {
                var text = node as XText;
                if (text != null)
                {
                    if (!string.IsNullOrWhiteSpace(text.Value)) content.Add(text.Value.Trim());
                    continue;
                }
                var child = node as XElement;
                if (child == null) continue;
                if (child.Name.LocalName.Contains("."))
                {
                    SetPropertyElement(instance, child, context);
                    continue;
                }
                content.Add(Create(child, context));
            }
            if (content.Count > 0)
            {
                var attribute = (ContentPropertyAttribute)type.GetCustomAttributes(typeof(ContentPropertyAttribute), true).FirstOrDefault();
                if (attribute == null) throw new XamlParseException(type.Name + " takes no content");
                AddTo(instance, PropertyOf(type, attribute.Name), content, null);
            }
        }

        private static void SetName(object instance, string name, Context context)
        {
            var property = PropertyOf(instance.GetType(), "Name");
            if (property != null && property.CanWrite) property.SetValue(instance, name);
            context.NameScope[name] = instance;
        }

        private static void SetPropertyElement(object instance, XElement markup, Context context)
        {
            string local = markup.Name.LocalName;
            string name = local.Substring(local.IndexOf('.') + 1);
            var owner = ResolveType(XName.Get(local.Substring(0, local.IndexOf('.')), markup.Name.NamespaceName));
            var values = markup.Elements().Select(e => new KeyValuePair<string, object>((string)e.Attribute(XName.Get("Key", XamlNs)), Create(e, context))).ToList();
            var property = owner.IsInstanceOfType(instance) ? PropertyOf(instance.GetType(), name) : null;
            if (property == null)
            {
                SetAttached(owner, name, instance, values.Single().Value);
                return;
            }
            AddTo(instance, property, values.Select(v => v.Value).ToList(), values.Select(v => v.Key).ToList());
        }

        /// <summary>A collection property takes each value; any other property the single one.</summary>
        private static void AddTo(object instance, PropertyInfo property, IList<object> values, IList<string> keys)
        {
            var current = property.GetValue(instance);
            if (current is IDictionary)
            {
                for (int i = 0; i < values.Count; i++) ((IDictionary)current)[keys[i]] = values[i];
            }
            else if (current is IList && !(current is string))
            {
                foreach (var value in values) ((IList)current).Add(value);
            }
            else if (current != null && current.GetType().GetMethod("Add") != null && !(values.Single() is string && property.PropertyType == typeof(string)))
            {
                foreach (var value in values) current.GetType().GetMethod("Add").Invoke(current, new[] { value });
            }
            else
            {
                property.SetValue(instance, ConvertValue(values.Single(), property.PropertyType));
            }
        }

        private static void SetAttached(Type owner, string name, object instance, object value)
        {
            var setter = owner.GetMethod("Set" + name, BindingFlags.Public | BindingFlags.Static);
            if (setter == null) throw new XamlParseException("Unknown attached property " + owner.Name + "." + name);
            setter.Invoke(null, new[] { instance, ConvertValue(value, setter.GetParameters()[1].ParameterType) });
        }

        /// <summary>{Binding ...} gives a Binding; {StaticResource key} the resource, or null where it doesn't exist.</summary>
        private static object MarkupExtension(string text, object instance, Context context)
        {
            var inner = text.Trim('{', '}').Trim();
            int space = inner.IndexOf(' ');
            string kind = space < 0 ? inner : inner.Substring(0, space);
            string args = space < 0 ? "" : inner.Substring(space + 1).Trim();
            if (kind == "Binding")
            {
                var binding = new Binding();
                // Only a bare path, Path= and Mode= are read; other settings such as Converter or
                // ElementName are dropped, where Silverlight would apply them.
                foreach (var part in args.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()))
                {
                    int eq = part.IndexOf('=');
                    if (eq < 0) binding.Path = part;
                    else if (part.Substring(0, eq).Trim() == "Path") binding.Path = part.Substring(eq + 1).Trim();
                    else if (part.Substring(0, eq).Trim() == "Mode") binding.Mode = (BindingMode)Enum.Parse(typeof(BindingMode), part.Substring(eq + 1).Trim());
                }
                return binding;
            }
            if (kind == "StaticResource")
            {
                var root = context.Root as FrameworkElement;
                // Only the root's and the application's resources are searched; Silverlight also
                // looks in the resources of the enclosing elements.
                if (root != null && root.Resources.Contains(args)) return root.Resources[args];
                var app = Application.Current;
                return app != null && app.Resources.Contains(args) ? app.Resources[args] : null;
            }
            throw new XamlParseException("Unknown markup extension " + text);
        }

        public static object ConvertValue(object value, Type type)
        {
            if (value == null) return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value)) return value;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            var text = value as string;
            if (text == null)
            {
                if (target == typeof(string)) return value.ToString();
                return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            }
            if (target.IsEnum) return Enum.Parse(target, text, true);
            if (target == typeof(Uri)) return new Uri(text, UriKind.RelativeOrAbsolute);
            if (target == typeof(Media.FontFamily)) return new Media.FontFamily(text);
            if (target == typeof(Media.ImageSource)) return new Media.Imaging.BitmapImage(new Uri(text, UriKind.RelativeOrAbsolute));
            // Text converts only to enums, Uri, FontFamily, ImageSource, types with a public
            // static Parse(string) and what Convert.ChangeType handles; Silverlight also goes
            // through type converters, for example for brushes and thicknesses.
            var parse = target.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
            if (parse != null && !target.IsPrimitive) return parse.Invoke(null, new object[] { text });
            return Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
        }
    }
}
