using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace LANTAVIADrvClassLibrary
{
    /// <summary>
    /// Marks a statistics property that a reset of the statistics clears.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class CResetableAttribute : Attribute
    {
    }

    /// <summary>
    /// Publishes a property in one OPC UA category under a browse name. The driver knows the
    /// property under its C# name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class COpcUaCategoryAttribute : Attribute
    {
        public COpcUaCategoryAttribute(string category, string browseName, bool required = true, bool readOnly = true)
        {
            Category = category;
            BrowseName = browseName;
            Required = required;
            ReadOnly = readOnly;
        }

        public string Category { get; }

        public string BrowseName { get; }

        public bool Required { get; }

        public bool ReadOnly { get; }
    }

    /// <summary>
    /// Base of every driver object. The object talks to the driver process through the static
    /// wrapper by its handle; every property is a C# property set by name from the driver's answers.
    /// </summary>
    public class CICSDrvObjectBase : INotifyPropertyChanged
    {
        #region Fields
        public static CICSDrvOLEWrapper ralbeMexOLEWrapper;

        protected string lastErrorString = string.Empty;

        // Names of the properties the driver has delivered for this object
        private readonly HashSet<string> m_drvPropertyNames = new HashSet<string>();
        #endregion

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;

        protected PropertyChangedEventHandler PropertyChangedSubscribers
        {
            get { return PropertyChanged; }
        }
        #endregion

        #region Properties
        public string Name { get; set; }

        public object Tag { get; set; }

        public int Handle { get; set; }

        public int Last_COM_HResult { get; protected set; }

        public string LastErrorString
        {
            get { return lastErrorString; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Reads the one property named by the expression from the driver; true when the driver
        /// knows it.
        /// </summary>
        public bool GetPropertyValue<T>(Expression<Func<T>> propertyExpression)
        {
            object[] propertyValues = null;
            object propertyErrorCodes = null;
            return GetPropertyValues(new object[] { GetPropertyName(propertyExpression) }, ref propertyValues, ref propertyErrorCodes)
                && ((int[])propertyErrorCodes)[0] == 0;
        }

        /// <summary>
        /// Asks the driver for one property group and sets the properties it names.
        /// </summary>
        public bool GetPropertyValues(string propertyGroup)
        {
            object[] args = { Handle, propertyGroup, null, null };
            if (!CallDriver("GetPropertyGroup", args))
            {
                return false;
            }
            object[] names = (object[])args[2];
            object[] values = (object[])args[3];
            for (int i = 0; i < names.Length; i++)
            {
                SetPropertyValue(names[i].ToString(), values[i]);
            }
            return true;
        }

        /// <summary>
        /// Asks the driver for the named properties: values and one error code per name (0 = read).
        /// The properties read are set too.
        /// </summary>
        public bool GetPropertyValues(object[] propertyNames, ref object[] propertyValues, ref object propertyErrorCodes)
        {
            object[] args = { Handle, propertyNames, null, null };
            if (!CallDriver("GetPropertiesByName", args))
            {
                return false;
            }
            propertyValues = (object[])args[2];
            propertyErrorCodes = args[3];
            int[] errorCodes = (int[])args[3];
            for (int i = 0; i < propertyNames.Length; i++)
            {
                if (errorCodes[i] == 0)
                {
                    SetPropertyValue(propertyNames[i].ToString(), propertyValues[i]);
                }
            }
            return true;
        }

        public object GetPropertyValueIntern(string propertyName)
        {
            return GetType().GetProperty(propertyName)?.GetValue(this);
        }

        /// <summary>
        /// Sets the property of that name from a driver value, converted to the property's type.
        /// Names the object has no property for are ignored.
        /// </summary>
        public void SetPropertyValue(string propertyName, object value)
        {
            PropertyInfo property = GetType().GetProperty(propertyName);
            MethodInfo setter = property?.GetSetMethod(true);
            if (setter == null)
            {
                return;
            }

            Type type = property.PropertyType;
            object newValue = value;
            if (value != null && !type.IsInstanceOfType(value))
            {
                if (type.IsEnum)
                {
                    newValue = value is string s ? Enum.Parse(type, s) : Enum.ToObject(type, value);
                }
                else
                {
                    newValue = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                }
            }

            m_drvPropertyNames.Add(propertyName);
            if (!Equals(property.GetValue(this), newValue))
            {
                setter.Invoke(this, new object[] { newValue });
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// True when the driver has delivered this property for this object.
        /// </summary>
        public bool IsPropertyRequired(string propertyName)
        {
            return m_drvPropertyNames.Contains(propertyName);
        }

        /// <summary>
        /// Lists the properties published in one OPC UA category: wrapper names, driver names,
        /// browse names, types, required and read-only flags.
        /// </summary>
        public bool GetPropertiesOfOpcUaCategory(string category, out List<string> properties, out List<string> descriptions, out List<string> browseNames, out List<Type> types, out List<bool> requireds, out List<bool> readOnlys)
        {
            properties = new List<string>();
            descriptions = new List<string>();
            browseNames = new List<string>();
            types = new List<Type>();
            requireds = new List<bool>();
            readOnlys = new List<bool>();

            foreach (PropertyInfo property in GetType().GetProperties())
            {
                foreach (COpcUaCategoryAttribute opcUa in property.GetCustomAttributes<COpcUaCategoryAttribute>().Where(x => x.Category == category))
                {
                    properties.Add(property.Name);
                    descriptions.Add(property.Name);
                    browseNames.Add(opcUa.BrowseName);
                    types.Add(property.PropertyType);
                    requireds.Add(opcUa.Required);
                    readOnlys.Add(opcUa.ReadOnly);
                }
            }
            return true;
        }

        public static string GetPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            Expression body = propertyExpression.Body is UnaryExpression unary ? unary.Operand : propertyExpression.Body;
            return ((MemberExpression)body).Member.Name;
        }

        /// <summary>
        /// Calls the driver late-bound; ref arguments come back in args. Keeps the HRESULT and the
        /// error text.
        /// </summary>
        protected bool CallDriver(string method, object[] args)
        {
            lock (ralbeMexOLEWrapper)
            {
                Last_COM_HResult = ralbeMexOLEWrapper.Invoke(method, args);
                lastErrorString = ralbeMexOLEWrapper.LastErrorString;
            }
            return Last_COM_HResult == (int)CICSDrvOLEWrapper.Hresult.S_OK;
        }
        #endregion
    }

    /// <summary>
    /// A driver object that has its own symbol list.
    /// </summary>
    public class CICSDrvObjectsWhSymbolList : CICSDrvObjectBase
    {
        public ESymbolStruct SymbolStructure { get; protected set; }

        /// <summary>
        /// Symbols below parentSymbol (empty = top level); leafs asks for leaf symbols only.
        /// </summary>
        public bool GetSymbols(string parentSymbol, bool leafs, ref List<uint> symbolHandles, ref List<string> symbolNames)
        {
            object[] args = { Handle, parentSymbol, leafs, null, null };
            if (!CallDriver("GetSymbols", args))
            {
                return false;
            }
            symbolHandles = ((object[])args[3]).Cast<uint>().ToList();
            symbolNames = ((object[])args[4]).Cast<string>().ToList();
            return true;
        }
    }

    /// <summary>
    /// Two-way dictionary: value by key and key by value.
    /// </summary>
    public class CBiDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> m_values = new Dictionary<TKey, TValue>();
        private readonly Dictionary<TValue, TKey> m_keys = new Dictionary<TValue, TKey>();

        public void Add(TKey key, TValue value)
        {
            m_values.Add(key, value);
            m_keys.Add(value, key);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return m_values.TryGetValue(key, out value);
        }

        public bool TryGetKey(TValue value, out TKey key)
        {
            return m_keys.TryGetValue(value, out key);
        }
    }
}
