// Stand-in of Silverlight's data binding: {Binding} and {Binding Path} from the inherited DataContext,
// following its changes; TwoWay writes the target's change back.
using System.ComponentModel;
using System.Reflection;

namespace System.Windows.Data
{
    /// <summary>
    /// Each BindingExpression reads its element's inherited DataContext and follows the source's
    /// PropertyChanged. It converts the value through XamlLoader and sets the target property. The
    /// updating flag keeps TwoWay write-back from echoing that set. Unlike Silverlight, Path names
    /// a single property, so a dotted path gives null.
    /// </summary>
    public enum BindingMode { OneWay, OneTime, TwoWay }

    public class Binding
    {
        public Binding() { }
        public Binding(string path) { Path = path; }

        public string Path { get; set; }
        public BindingMode Mode { get; set; }
    }

    internal class BindingExpression
    {
        private readonly FrameworkElement target;
        private readonly PropertyInfo targetProperty;
        private readonly Binding binding;
        private object source;
        private bool updating;

        public BindingExpression(FrameworkElement target, PropertyInfo targetProperty, Binding binding)
        {
            this.target = target;
            this.targetProperty = targetProperty;
            this.binding = binding;
        }

        private PropertyInfo SourceProperty
        {
            get { return string.IsNullOrEmpty(binding.Path) || source == null ? null : source.GetType().GetProperty(binding.Path); }
        }

        public void Update()
        {
            var newSource = target.DataContext;
            if (!ReferenceEquals(newSource, source))
            {
                var old = source as INotifyPropertyChanged;
                if (old != null) old.PropertyChanged -= SourceChanged;
                source = newSource;
                var now = source as INotifyPropertyChanged;
                if (now != null) now.PropertyChanged += SourceChanged;
            }
            object value = source;
            if (!string.IsNullOrEmpty(binding.Path))
            {
                var property = SourceProperty;
                value = property != null ? property.GetValue(source) : null;
            }
            updating = true;
            try
            {
                targetProperty.SetValue(target, XamlLoader.ConvertValue(value, targetProperty.PropertyType));
            }
            finally
            {
                updating = false;
            }
        }

        private void SourceChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == binding.Path) Update();
        }

        public void WriteBack(string property)
        {
            if (updating || binding.Mode != BindingMode.TwoWay || property != targetProperty.Name) return;
            var sourceProperty = SourceProperty;
            if (sourceProperty == null || !sourceProperty.CanWrite) return;
            sourceProperty.SetValue(source, XamlLoader.ConvertValue(targetProperty.GetValue(target), sourceProperty.PropertyType));
        }
    }
}
