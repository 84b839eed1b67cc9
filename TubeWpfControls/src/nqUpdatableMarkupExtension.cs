/*
 * Base markup extension that records the object and property it is applied to, so a subclass can
 * later push a new value with UpdateValue. Dependency properties are set on the target's
 * dispatcher thread, other properties through reflection.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

namespace TubeWpfControls
{
    public class nqUpdatableMarkupExtension : MarkupExtension
    {
        private object _targetObject;
        private object _targetProperty;

        protected object TargetObject { get { return _targetObject; } }
        protected object TargetProperty { get { return _targetProperty; } }

        public sealed override object ProvideValue(IServiceProvider serviceProvider)
        {
            IProvideValueTarget provideValueTarget = serviceProvider.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
            if (provideValueTarget != null)
            {
                _targetObject = provideValueTarget.TargetObject;
                _targetProperty = provideValueTarget.TargetProperty;
            }

            // Returns the target object itself rather than a value; if the value-target service is
            // missing, the previously stored target, possibly null, is returned.
            return _targetObject;
        }

        /// <summary>
        /// Does nothing until ProvideValue has recorded a target. When called off the UI thread,
        /// Dispatcher.Invoke blocks until the property has been set.
        /// </summary>
        protected void UpdateValue(object value)
        {
            if (_targetObject != null)
            {
                if (_targetProperty is DependencyProperty)
                {
                    DependencyObject d = _targetObject as DependencyObject;
                    DependencyProperty p = _targetProperty as DependencyProperty;
                    Action a = () => d.SetValue(p, value);
                    if (d.CheckAccess())
                        a();
                    else
                        d.Dispatcher.Invoke(a);
                }
                else
                {
                    (_targetProperty as PropertyInfo).SetValue(_targetObject, value, null);
                }
            }
        }

        protected object ProvideValueInternal(IServiceProvider serviceProvider)
        {
            IProvideValueTarget target = (IProvideValueTarget)serviceProvider.GetService(typeof(IProvideValueTarget));
            DependencyProperty dependencyProperty = target.TargetProperty as DependencyProperty;

            // Targets other than a dependency property on a dependency object get the extension
            // itself back.
            if (!(target.TargetObject is DependencyObject) || dependencyProperty == null)
                return this;

            object result = null;

            if (result is MarkupExtension)
                return ((MarkupExtension)result).ProvideValue(serviceProvider);

            if (dependencyProperty.PropertyType.IsInstanceOfType(result))
                return result;

            return TypeDescriptor.GetConverter(dependencyProperty.PropertyType).ConvertFrom(result);
        }
    }
}
