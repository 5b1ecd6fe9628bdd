// Stand-in for the Xamarin.Forms.Xaml package: builds an element tree from the embedded .xaml at run time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace Xamarin.Forms.Xaml
{
    public static class Extensions
    {
        static readonly Dictionary<Assembly, Dictionary<string, string>> sources = new Dictionary<Assembly, Dictionary<string, string>>();

        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType)
        {
            var xaml = FindXaml(callingType);
            if (xaml == null)
            {
                throw new XamlParseException("No embedded XAML found for " + callingType.FullName);
            }
            return LoadFromXaml(view, xaml);
        }

        public static TXaml LoadFromXaml<TXaml>(this TXaml view, string xaml)
        {
            new XamlLoader(view).Load(XDocument.Parse(xaml, LoadOptions.SetLineInfo).Root);
            return view;
        }

        // The embedded .xaml of the type's assembly whose root x:Class names the type.
        static string FindXaml(Type type)
        {
            lock (sources)
            {
                Dictionary<string, string> byClass;
                if (!sources.TryGetValue(type.Assembly, out byClass))
                {
                    byClass = new Dictionary<string, string>();
                    foreach (var name in type.Assembly.GetManifestResourceNames().Where(n => n.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase)))
                    {
                        using (var reader = new StreamReader(type.Assembly.GetManifestResourceStream(name)))
                        {
                            var text = reader.ReadToEnd();
                            var cls = (string)XDocument.Parse(text).Root.Attribute(XName.Get("Class", TypeResolver.XamlNamespace));
                            if (cls != null)
                            {
                                byClass[cls] = text;
                            }
                        }
                    }
                    sources[type.Assembly] = byClass;
                }
                string xaml;
                return byClass.TryGetValue(type.FullName, out xaml) ? xaml : null;
            }
        }
    }

    public class XamlParseException : Exception
    {
        public XamlParseException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    // One load of a XAML tree (or of one DataTemplate instance) onto objects.
    internal sealed class XamlLoader
    {
        const string X = TypeResolver.XamlNamespace;
        static readonly XName XName_ = XName.Get("Name", X);
        static readonly XName XArguments = XName.Get("Arguments", X);
        static readonly XName XTypeArguments = XName.Get("TypeArguments", X);

        readonly object root;
        readonly NameScope scope = new NameScope();
        readonly List<object> ancestors = new List<object>();
        readonly List<Action> deferred = new List<Action>();

        public XamlLoader(object root)
        {
            this.root = root;
        }

        // A settable member of a target: a property (bindable or plain) or an attached property.
        sealed class Slot
        {
            public string Name;
            public Type Type;
            public BindableProperty Bindable;
            public Func<object> Get;
            public Action<object> Set;
            public Action<BindingBase> Bind;
        }

        public void Load(XElement element)
        {
            // A second load rebuilds the root: what the first one set is cleared.
            var content = ContentProperty(root.GetType());
            var old = content?.GetValue(root);
            if (old is IList list && !list.IsReadOnly)
            {
                list.Clear();
            }
            else if (content != null && content.CanWrite && !content.PropertyType.IsValueType)
            {
                content.SetValue(root, null);
            }
            (root as Page)?.ToolbarItems.Clear();
            if (root is Element e)
            {
                e.NameScope = scope;
            }
            Populate(root, element);
            Finish();
        }

        void Finish()
        {
            deferred.ForEach(a => a());
            deferred.Clear();
        }

        static PropertyInfo ContentProperty(Type type)
        {
            var attribute = type.GetCustomAttribute<ContentPropertyAttribute>(true);
            return attribute == null ? null : FindProperty(type, attribute.Name);
        }

        static PropertyInfo FindProperty(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (p != null)
                {
                    return p;
                }
            }
            return null;
        }

        static BindableProperty FindBindable(Type type, string name)
        {
            var field = type.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            return field?.GetValue(null) as BindableProperty;
        }

        static Slot Member(object target, string name)
        {
            var property = FindProperty(target.GetType(), name);
            var bindable = FindBindable(target.GetType(), name);
            var bo = target as BindableObject;
            if (bindable != null && bo != null)
            {
                return new Slot { Name = name, Type = bindable.ReturnType, Bindable = bindable, Get = () => bo.GetValue(bindable),
                    Set = v => bo.SetValue(bindable, v), Bind = b => bo.SetBinding(bindable, b) };
            }
            if (property == null)
            {
                return null;
            }
            Action<object> set = null;
            if (property.CanWrite)
            {
                set = v => property.SetValue(target, ValueConverter.Convert(v, property.PropertyType));
            }
            return new Slot { Name = name, Type = property.PropertyType, Get = () => property.GetValue(target), Set = set,
                Bind = bo == null || !property.CanWrite ? (Action<BindingBase>)null : b => bo.SetClrBinding(property, b) };
        }

        // Owner.Name on a target of another type: the owner's static Set/Get methods or its BindableProperty.
        static Slot Attached(object target, Type owner, string name)
        {
            var setter = owner.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "Set" + name && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType.IsInstanceOfType(target));
            var getter = owner.GetMethod("Get" + name, BindingFlags.Public | BindingFlags.Static);
            var bindable = FindBindable(owner, name);
            var bo = target as BindableObject;
            var type = setter?.GetParameters()[1].ParameterType ?? bindable?.ReturnType ?? getter?.ReturnType;
            if (type == null)
            {
                return null;
            }
            return new Slot
            {
                Name = owner.Name + "." + name,
                Type = type,
                Bindable = bindable,
                Get = () => getter != null ? getter.Invoke(null, new[] { target }) : bindable != null && bo != null ? bo.GetValue(bindable) : null,
                Set = setter != null ? v => setter.Invoke(null, new[] { target, ValueConverter.Convert(v, type) })
                    : bindable != null && bo != null ? v => bo.SetValue(bindable, v) : (Action<object>)null,
                Bind = bindable != null && bo != null ? b => bo.SetBinding(bindable, b) : (Action<BindingBase>)null
            };
        }

        static Exception Error(XObject node, string message, Exception inner = null)
        {
            var info = (IXmlLineInfo)node;
            var where = info.HasLineInfo() ? string.Format("Position {0}:{1}. ", info.LineNumber, info.LinePosition) : "";
            return new XamlParseException(where + message, inner);
        }

        static Type ResolveType(XElement context, string qualifiedName, bool extension = false)
        {
            var colon = qualifiedName.IndexOf(':');
            var ns = colon < 0 ? context.GetDefaultNamespace() : context.GetNamespaceOfPrefix(qualifiedName.Substring(0, colon));
            return TypeResolver.Resolve(ns?.NamespaceName, qualifiedName.Substring(colon + 1), extension);
        }

        static Type ElementType(XElement element, string localName)
        {
            var type = TypeResolver.Resolve(element.Name.NamespaceName, localName);
            if (type == null)
            {
                throw Error(element, "Type " + localName + " not found in xmlns " + element.Name.NamespaceName);
            }
            return type;
        }

        // Creates the object an element stands for, populated.
        object CreateValue(XElement element)
        {
            if (element.Name.LocalName == "OnPlatform" && element.Attribute(XTypeArguments) != null)
            {
                var platformType = ResolveType(element, (string)element.Attribute(XTypeArguments));
                // Only an Android or Default attribute is read, whatever platform runs, and <On
                // Platform> children are ignored; Xamarin.Forms picks the value for the running
                // platform.
                var text = (string)element.Attribute(Device.Android) ?? (string)element.Attribute("Default");
                return text == null ? ValueConverter.Convert(null, platformType) : Value(text, platformType, null, null, element);
            }
            var type = ElementType(element, element.Name.LocalName);
            if (type == typeof(DataTemplate))
            {
                var content = element.Elements().FirstOrDefault();
                var outer = ancestors.ToList();
                return new DataTemplate(() => content == null ? null : CreateTemplateContent(content, outer));
            }
            if (!element.HasElements && (type.IsValueType || type == typeof(string)))
            {
                return ValueConverter.FromString(element.Value, type);
            }
            object instance;
            try
            {
                var arguments = element.Element(XArguments)?.Elements().Select(CreateValue).ToArray();
                instance = Activator.CreateInstance(type, arguments ?? new object[0]);
            }
            catch (Exception e)
            {
                throw Error(element, "Cannot create " + type.FullName + ": " + (e.InnerException ?? e).Message, e);
            }
            Populate(instance, element);
            // Markup extensions get a null service provider here; Xamarin.Forms passes one through
            // which they can reach the target object and property, the name scope and resources.
            return instance is IMarkupExtension extension ? extension.ProvideValue(null) : instance;
        }

        // Builds a fresh tree from a DataTemplate's element, with its own name scope.
        object CreateTemplateContent(XElement element, List<object> outer)
        {
            var loader = new XamlLoader(root);
            loader.ancestors.AddRange(outer);
            var value = loader.CreateValue(element);
            if (value is Element e)
            {
                e.NameScope = loader.scope;
            }
            loader.Finish();
            return value;
        }

        // Sets an element's attributes and children on the object made for it.
        void Populate(object target, XElement element)
        {
            ancestors.Add(target);
            foreach (var attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                if (attribute.Name == XName_)
                {
                    scope.RegisterName(attribute.Value, target);
                    if (target is Element named && named.StyleId == null)
                    {
                        named.StyleId = attribute.Value;
                    }
                    continue;
                }
                // Other x: attributes, such as x:FactoryMethod, are skipped here; Xamarin.Forms
                // uses x:FactoryMethod to create the object through a static method.
                if (attribute.Name.NamespaceName == X)
                {
                    continue;
                }
                var name = attribute.Name.LocalName;
                var dot = name.LastIndexOf('.');
                if (dot < 0)
                {
                    SetAttribute(target, name, attribute.Value, attribute, element);
                    continue;
                }
                var ns = attribute.Name.Namespace == XNamespace.None ? element.GetDefaultNamespace() : attribute.Name.Namespace;
                var owner = TypeResolver.Resolve(ns.NamespaceName, name.Substring(0, dot));
                var slot = owner == null ? null : owner.IsInstanceOfType(target) ? Member(target, name.Substring(dot + 1)) : Attached(target, owner, name.Substring(dot + 1));
                if (slot != null)
                {
                    SetText(target, slot, attribute.Value, attribute, element);
                }
            }
            var content = new List<XElement>();
            foreach (var child in element.Elements().Where(c => c.Name != XArguments))
            {
                var local = child.Name.LocalName;
                var dot = local.LastIndexOf('.');
                if (dot < 0)
                {
                    content.Add(child);
                    continue;
                }
                var owner = ElementType(child, local.Substring(0, dot));
                var slot = owner.IsInstanceOfType(target) ? Member(target, local.Substring(dot + 1)) : Attached(target, owner, local.Substring(dot + 1));
                if (slot != null)
                {
                    SetElements(slot, child.Elements().ToList(), child);
                }
            }
            var contentProperty = ContentProperty(target.GetType());
            if (content.Count > 0 && contentProperty == null)
            {
                AddAll(target, content);
            }
            else if (content.Count > 0)
            {
                SetElements(Member(target, contentProperty.Name), content, element);
            }
            else if (!element.HasElements && contentProperty != null && !string.IsNullOrWhiteSpace(element.Value))
            {
                SetText(target, Member(target, contentProperty.Name), element.Value.Trim(), element, element);
            }
            ancestors.RemoveAt(ancestors.Count - 1);
        }

        // A property element or the content: one value, or the items of the property's collection.
        void SetElements(Slot slot, List<XElement> children, XElement context)
        {
            var existing = slot.Get();
            var isCollection = existing is IEnumerable && !(existing is string);
            if (isCollection && (children.Count != 1 || slot.Set == null || !slot.Type.IsAssignableFrom(ElementType(children[0], children[0].Name.LocalName))))
            {
                AddAll(existing, children);
                return;
            }
            if (children.Count != 1)
            {
                throw Error(context, "Property " + slot.Name + " takes one value");
            }
            Assign(slot, CreateValue(children[0]), children[0]);
        }

        void AddAll(object collection, List<XElement> children)
        {
            foreach (var child in children)
            {
                var value = CreateValue(child);
                if (collection is IDictionary dictionary)
                {
                    dictionary[(string)child.Attribute(XName.Get("Key", X))] = value;
                }
                else if (collection is IList list)
                {
                    list.Add(value);
                }
                else
                {
                    var add = collection.GetType().GetMethods().FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1
                        && m.GetParameters()[0].ParameterType.IsInstanceOfType(value));
                    if (add == null)
                    {
                        throw Error(child, "Cannot add to " + collection.GetType().Name);
                    }
                    add.Invoke(collection, new[] { value });
                }
            }
        }

        static void Assign(Slot slot, object value, XObject node)
        {
            if (slot.Set == null)
            {
                return;
            }
            try
            {
                slot.Set(value);
            }
            catch (Exception e)
            {
                throw Error(node, "Cannot set " + slot.Name + ": " + (e.InnerException ?? e).Message, e);
            }
        }

        // An attribute: an event wired to the root's method of that name, else a property.
        void SetAttribute(object target, string name, string text, XObject node, XElement context)
        {
            var ev = target.GetType().GetEvent(name, BindingFlags.Public | BindingFlags.Instance);
            if (ev == null)
            {
                var slot = Member(target, name);
                if (slot != null)
                {
                    SetText(target, slot, text, node, context);
                }
                return;
            }
            MethodInfo method = null;
            for (var t = root.GetType(); t != null && method == null; t = t.BaseType)
            {
                method = t.GetMethod(text, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
            }
            if (method == null)
            {
                throw Error(node, "No method " + text + " on " + root.GetType().Name + " for event " + name);
            }
            ev.AddEventHandler(target, method.IsStatic ? Delegate.CreateDelegate(ev.EventHandlerType, method) : Delegate.CreateDelegate(ev.EventHandlerType, root, method));
        }

        // Text or a markup extension set on a slot: bindings bind, dynamic resources are looked up once the tree is built.
        void SetText(object target, Slot slot, string text, XObject node, XElement context)
        {
            object value;
            try
            {
                value = Value(text, slot.Type, target, slot.Bindable, context);
            }
            catch (Exception e) when (!(e is XamlParseException))
            {
                throw Error(node, "Cannot convert \"" + text + "\" for " + slot.Name + ": " + (e.InnerException ?? e).Message, e);
            }
            if (value is BindingBase binding && !typeof(BindingBase).IsAssignableFrom(slot.Type))
            {
                slot.Bind?.Invoke(binding);
            }
            else if (value is DynamicResource dynamic)
            {
                var at = ancestors.ToList();
                // The resource is looked up once, after the load, and later changes never reach
                // the slot; Xamarin.Forms keeps a dynamic resource linked and updates the property
                // when the resource changes.
                deferred.Add(() =>
                {
                    var resource = FindResource(dynamic.Key, target, at);
                    if (resource != null)
                    {
                        Assign(slot, resource, node);
                    }
                });
            }
            else
            {
                Assign(slot, value, node);
            }
        }

        object Value(string text, Type type, object target, BindableProperty bindable, XElement context)
        {
            if (!IsMarkup(text))
            {
                return ValueConverter.FromString(text, type);
            }
            var value = Markup(context, text, target, bindable, type);
            return value is string s && type != typeof(string) && type != typeof(object) ? ValueConverter.FromString(s, type) : value;
        }

        object FindResource(string key, object target, List<object> at)
        {
            object value = (target as Element)?.FindResource(key);
            foreach (var provider in at.AsEnumerable().Reverse().OfType<IResourcesProvider>())
            {
                if (value == null && provider.IsResourcesCreated && provider.Resources.TryGetValue(key, out value))
                {
                    break;
                }
            }
            return value ?? (Application.Current?.Resources.TryGetValue(key, out value) == true ? value : null);
        }

        static bool IsMarkup(string text)
        {
            // Text that starts with the {} escape is converted with the braces still in it;
            // Xamarin.Forms drops the {} and uses the rest.
            return text != null && text.StartsWith("{") && !text.StartsWith("{}");
        }

        sealed class DynamicResource
        {
            public string Key;
        }

        // A markup extension {Name positional, Key=Value, ...}, possibly nesting others.
        object Markup(XElement context, string text, object target, BindableProperty bindable, Type targetType)
        {
            var inner = text.Trim();
            inner = inner.Substring(1, inner.Length - 2).Trim();
            var space = inner.IndexOfAny(new[] { ' ', '\t', '\r', '\n' });
            var name = space < 0 ? inner : inner.Substring(0, space);
            string first = null;
            var named = new Dictionary<string, string>();
            foreach (var part in Split(space < 0 ? "" : inner.Substring(space + 1), ','))
            {
                var pair = Split(part, '=').ToList();
                if (pair.Count > 1)
                {
                    named[pair[0].Trim()] = Unquote(part.Substring(part.IndexOf('=') + 1).Trim());
                }
                else
                {
                    first = Unquote(part.Trim());
                }
            }
            Func<string, object> arg = v => IsMarkup(v) ? Markup(context, v, null, null, typeof(object)) : v;
            Func<string, string> get = key => first ?? (named.ContainsKey(key) ? named[key] : null);
            var colon = name.IndexOf(':');
            var ns = colon < 0 ? null : context.GetNamespaceOfPrefix(name.Substring(0, colon))?.NamespaceName;
            if (ns == null || ns == X || ns == TypeResolver.FormsNamespace)
            {
                switch (name.Substring(colon + 1))
                {
                    case "Static":
                        return StaticMember(context, get("Member"));
                    case "Reference":
                        return scope.Find(get("Name"));
                    case "StaticResource":
                        return FindResource(get("Key"), target, ancestors) ?? throw Error(context, "StaticResource not found for key " + get("Key"));
                    case "DynamicResource":
                        return new DynamicResource { Key = get("Key") };
                    case "Binding":
                        return MakeBinding(get("Path"), named, arg);
                    case "OnPlatform":
                        string chosen;
                        // On every platform this takes Android first, then Default, then the
                        // positional value; Xamarin.Forms chooses by the running platform.
                        if (!named.TryGetValue(Device.Android, out chosen) && !named.TryGetValue("Default", out chosen))
                        {
                            chosen = first;
                        }
                        if (chosen == null)
                        {
                            return bindable != null ? bindable.DefaultValue : ValueConverter.Convert(null, targetType);
                        }
                        return arg(chosen);
                }
            }
            var type = ResolveType(context, name, true);
            if (type == null || !typeof(IMarkupExtension).IsAssignableFrom(type))
            {
                throw Error(context, "Markup extension " + name + " not found");
            }
            var extension = Activator.CreateInstance(type);
            if (first != null)
            {
                var content = ContentProperty(type) ?? throw Error(context, type.Name + " takes no positional argument");
                content.SetValue(extension, ValueConverter.Convert(arg(first), content.PropertyType));
            }
            foreach (var pair in named)
            {
                var property = FindProperty(type, pair.Key);
                property?.SetValue(extension, ValueConverter.Convert(arg(pair.Value), property.PropertyType));
            }
            // As in CreateValue, ProvideValue gets null instead of the service provider that
            // Xamarin.Forms passes.
            return ((IMarkupExtension)extension).ProvideValue(null);
        }

        static Binding MakeBinding(string path, Dictionary<string, string> named, Func<string, object> arg)
        {
            var binding = new Binding(path ?? ".");
            // Any name other than the five below is dropped without error; in Xamarin.Forms a name
            // that the Binding extension has no property for makes the load fail.
            foreach (var pair in named)
            {
                switch (pair.Key)
                {
                    case "Mode":
                        binding.Mode = (BindingMode)Enum.Parse(typeof(BindingMode), pair.Value);
                        break;
                    case "Converter":
                        binding.Converter = (IValueConverter)arg(pair.Value);
                        break;
                    case "ConverterParameter":
                        binding.ConverterParameter = arg(pair.Value);
                        break;
                    case "StringFormat":
                        binding.StringFormat = pair.Value;
                        break;
                    case "Source":
                        binding.Source = arg(pair.Value);
                        break;
                }
            }
            return binding;
        }

        // {x:Static prefix:Type.Member}: a field, property, const or enum value.
        static object StaticMember(XElement context, string member)
        {
            var dot = member.LastIndexOf('.');
            var type = ResolveType(context, member.Substring(0, dot)) ?? throw Error(context, "Type not found for x:Static " + member);
            var name = member.Substring(dot + 1);
            var field = type.GetField(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            if (field == null && property == null)
            {
                throw Error(context, "x:Static member not found: " + member);
            }
            return field != null ? field.GetValue(null) : property.GetValue(null);
        }

        // Splits at a separator outside nested braces and quotes.
        static IEnumerable<string> Split(string text, char separator)
        {
            int depth = 0, start = 0;
            var quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                var c = text[i];
                quoted ^= c == '\'';
                depth += quoted ? 0 : c == '{' ? 1 : c == '}' ? -1 : 0;
                if (!quoted && depth == 0 && c == separator)
                {
                    yield return text.Substring(start, i - start);
                    start = i + 1;
                }
            }
            if (text.Substring(start).Trim().Length > 0)
            {
                yield return text.Substring(start);
            }
        }

        static string Unquote(string text)
        {
            return text.Length >= 2 && text[0] == '\'' && text[text.Length - 1] == '\'' ? text.Substring(1, text.Length - 2) : text;
        }
    }
}
