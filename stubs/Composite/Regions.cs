// Stand-in for Microsoft.Practices.Composite.Regions: named regions in the shell, the views
// registered with them, and the RegionName attached property of the CompositeWPF XAML namespace.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://www.codeplex.com/CompositeWPF", "Microsoft.Practices.Composite.Regions")]

namespace Microsoft.Practices.Composite.Regions
{
    public class Region
    {
        public Region(string name)
        {
            Name = name;
            Views = new List<object>();
        }

        public string Name { get; private set; }

        public List<object> Views { get; private set; }
    }

    public interface IRegionManager
    {
        /// <summary>
        /// Regions is a plain dictionary keyed by name in this stub, where the Composite library
        /// exposes an IRegionCollection.
        /// </summary>
        IDictionary<string, Region> Regions { get; }

        IRegionManager RegisterViewWithRegion(string regionName, Type viewType);
    }

    public class RegionManager : IRegionManager
    {
        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager));

        private readonly List<KeyValuePair<string, Type>> _registrations = new List<KeyValuePair<string, Type>>();

        public RegionManager()
        {
            Regions = new Dictionary<string, Region>();
        }

        public IDictionary<string, Region> Regions { get; private set; }

        /// <summary>
        /// This only sets the attached value. In the Composite library, setting RegionName also
        /// arranges for a region to be created for the element; here regions appear only when
        /// FillRegions runs.
        /// </summary>
        public static void SetRegionName(DependencyObject element, string regionName)
        {
            element.SetValue(RegionNameProperty, regionName);
        }

        public static string GetRegionName(DependencyObject element)
        {
            return (string)element.GetValue(RegionNameProperty);
        }

        public IRegionManager RegisterViewWithRegion(string regionName, Type viewType)
        {
            _registrations.Add(new KeyValuePair<string, Type>(regionName, viewType));
            return this;
        }

        /// <summary>
        /// Creates each registered view and puts it into the content control of the shell whose
        /// RegionName matches.
        /// </summary>
        internal void FillRegions(DependencyObject shell, Func<Type, object> createView)
        {
            var hosts = new Dictionary<string, ContentControl>();
            FindHosts(shell, hosts);

            foreach (var registration in _registrations)
            {
                Region region;
                if (!Regions.TryGetValue(registration.Key, out region))
                {
                    region = new Region(registration.Key);
                    Regions.Add(region.Name, region);
                }

                object view = createView(registration.Value);
                region.Views.Add(view);

                ContentControl host;
                if (hosts.TryGetValue(region.Name, out host))
                    host.Content = view;
            }
        }

        private static void FindHosts(DependencyObject element, Dictionary<string, ContentControl> hosts)
        {
            string name = GetRegionName(element);
            if (!string.IsNullOrEmpty(name) && element is ContentControl)
                hosts[name] = (ContentControl)element;

            foreach (object child in LogicalTreeHelper.GetChildren(element))
            {
                if (child is DependencyObject)
                    FindHosts((DependencyObject)child, hosts);
            }
        }
    }
}
