/*
 * Markup extension that supplies a fixed value to a dependency property, with a separate value
 * used in the designer; both default to the double 100. When the value's type doesn't match the
 * property, it is converted with the property type's TypeConverter, so a string "5" set on a
 * double property yields 5.0.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

namespace TubeWpfControls
{
    public class ValueExtension : MarkupExtension
    {
        private const double d = 100d;

        public ValueExtension() { }

        public ValueExtension(object value)
        {
            this.Value = value;
        }

        [ConstructorArgument("value")]
        public object Value
        {
            get;
            set;
        } = d;

        public object DesignValue
        {
            get;
            set;
        } = d;

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            IProvideValueTarget provideValueTarget =
                (IProvideValueTarget)serviceProvider.GetService(typeof(IProvideValueTarget));

            DependencyProperty targetPropertyInfo = provideValueTarget.TargetProperty as DependencyProperty;
            DependencyObject targetObject = provideValueTarget.TargetObject as DependencyObject;

            // Targets that are not a dependency property on a dependency object get a marker
            // string instead of a value, as do null, unset and markup-extension values below.
            if (targetObject == null || targetPropertyInfo == null)
                return "ups0";

            object value = null;
            // Setting DesignValue to DependencyProperty.UnsetValue makes the designer fall back to
            // Value.
            if (DesignerProperties.GetIsInDesignMode(targetObject) && this.DesignValue != DependencyProperty.UnsetValue)
                value = this.DesignValue;
            else
                value = Value;

            if (value == DependencyProperty.UnsetValue || value == null)
                return "ups1";

            if (value is MarkupExtension)
                return "ups3";

            if (targetPropertyInfo.PropertyType.IsInstanceOfType(value))
                return value;

            return TypeDescriptor.GetConverter(targetPropertyInfo.PropertyType).ConvertFrom(value);
        }
    }
}
