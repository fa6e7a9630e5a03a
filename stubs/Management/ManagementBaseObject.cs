// Stand-in for WMI's method parameter objects (System.Management), used off Windows: named
// properties, each with its value, its CIM type and whether it is an array.
using System.Collections.Generic;

namespace System.Management
{
    public enum CimType
    {
        None,
        String,
        UInt8,
        UInt32
    }

    public class PropertyData
    {
        public PropertyData(object value, CimType type, bool isArray)
        {
            Value = value;
            Type = type;
            IsArray = isArray;
        }

        public object Value { get; }
        public CimType Type { get; }
        public bool IsArray { get; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, PropertyData> mProperties;

        public PropertyDataCollection(Dictionary<string, PropertyData> properties)
        {
            mProperties = properties;
        }

        public PropertyData this[string propertyName]
        {
            get { return mProperties[propertyName]; }
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        private readonly Dictionary<string, PropertyData> mProperties = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            // Here a missing property gives null, and setting one simply adds it. The public
            // ManagementBaseObject throws a ManagementException in both cases.
            get { return mProperties.TryGetValue(propertyName, out PropertyData property) ? property.Value : null; }
            set { SetPropertyValue(propertyName, value); }
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(mProperties); }
        }

        public void SetPropertyValue(string propertyName, object propertyValue)
        {
            Set(propertyName, propertyValue, CimType.None, false);
        }

        internal void Set(string propertyName, object value, CimType type, bool isArray)
        {
            mProperties[propertyName] = new PropertyData(value, type, isArray);
        }

        public void Dispose()
        {
        }
    }
}
