// Part of the stand-in for IIS's Microsoft.Web.Administration: configuration elements over the
// XML of applicationHost.config.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ConfigurationElement
    {
        internal readonly XElement Xml;
        // Called before each change; see Configuration.GetSection.
        private readonly Action _changing;

        internal ConfigurationElement(XElement xml, Action changing)
        {
            Xml = xml;
            _changing = changing ?? (() => { });
        }

        internal void Changing()
        {
            _changing();
        }

        public object this[string sName]
        {
            get { return GetAttributeValue(sName); }
            set { SetAttributeValue(sName, value); }
        }

        /// <summary>
        /// "true" and "false" come back as bool, as IIS's schema types them; other values as text.
        /// </summary>
        public object GetAttributeValue(string sName)
        {
            // An unset attribute gives null here, and only bool is typed; IIS's class returns the
            // schema's default and also types numbers, enums and time spans.
            var sValue = (string)Xml.Attribute(sName);
            bool bValue;
            return bool.TryParse(sValue, out bValue) ? (object)bValue : sValue;
        }

        public void SetAttributeValue(string sName, object value)
        {
            Changing();
            // Any attribute name is accepted and written; IIS's class throws for attributes its
            // schema does not define.
            Xml.SetAttributeValue(sName, value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public ConfigurationElement GetChildElement(string sName)
        {
            // A missing child of any name is created here; IIS's class throws for names its schema
            // lacks.
            var child = Xml.Element(sName);
            if (child == null)
            {
                child = new XElement(sName);
                Xml.Add(child);
            }
            return new ConfigurationElement(child, _changing);
        }

        public ConfigurationElementCollection GetCollection()
        {
            return new ConfigurationElementCollection(Xml, _changing);
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement xml, Action changing) : base(xml, changing)
        {
        }
    }

    public class ConfigurationElementCollectionBase<T> : ConfigurationElement, IEnumerable<T> where T : ConfigurationElement
    {
        private readonly Func<XElement, T> _wrap;
        private readonly string[] _itemNames;
        private readonly string _sKey;

        /// <summary>
        /// The items are the children named in itemNames; sKey, where given, is the attribute
        /// that no two items may share.
        /// </summary>
        internal ConfigurationElementCollectionBase(XElement xml, Action changing, Func<XElement, T> wrap, string sKey, params string[] itemNames)
            : base(xml, changing)
        {
            _wrap = wrap;
            _sKey = sKey;
            _itemNames = itemNames;
        }

        private IEnumerable<XElement> Items
        {
            get { return Xml.Elements().Where(x => _itemNames.Contains(x.Name.LocalName)); }
        }

        public T CreateElement(string sName)
        {
            return _wrap(new XElement(sName));
        }

        public T Add(T element)
        {
            if (_sKey != null && Items.Any(x => string.Equals((string)x.Attribute(_sKey), (string)element.Xml.Attribute(_sKey), StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Cannot add duplicate collection entry of type '" + element.Xml.Name + "' with unique key attribute '" + _sKey + "' set to '" + element.Xml.Attribute(_sKey).Value + "'");
            Changing();
            var last = Items.LastOrDefault();
            if (last != null)
                last.AddAfterSelf(element.Xml);
            else
                Xml.AddFirst(element.Xml);
            return element;
        }

        public void Remove(T element)
        {
            Changing();
            element.Xml.Remove();
        }

        public void Clear()
        {
            foreach (var item in Items.ToList())
                Remove(_wrap(item));
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.Select(_wrap).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A section's own list, such as ipSecurity's "add" or staticContent's "mimeMap" entries.
    /// </summary>
    public class ConfigurationElementCollection : ConfigurationElementCollectionBase<ConfigurationElement>
    {
        internal ConfigurationElementCollection(XElement xml, Action changing)
            : base(xml, changing, x => new ConfigurationElement(x, changing), null, "add", "mimeMap")
        {
        }
    }
}
