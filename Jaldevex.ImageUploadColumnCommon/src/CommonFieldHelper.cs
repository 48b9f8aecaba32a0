using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;

using Microsoft.SharePoint;

namespace Jaldevex.ImageUploadColumnCommon
{
    /// <summary>
    /// Typed custom properties of a field, registered with their defaults.
    /// </summary>
    public class CommonFieldHelper
    {
        /// <summary>
        /// Values set on a field that is being created, by field title, until it is added to its list.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<string, Dictionary<string, object>> _pending;

        private readonly SPField _field;
        /// <summary>
        /// Name → (shown in the settings, default value).
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<bool, object>> _properties = new Dictionary<string, KeyValuePair<bool, object>>();

        public CommonFieldHelper(SPField field)
        {
            _field = field;
        }

        /// <summary>
        /// True while a list or site is being saved as a template.
        /// </summary>
        public static bool InSavedToTemplateState
        {
            get
            {
                HttpContext context = HttpContext.Current;
                return context != null && context.Request.Path.EndsWith("/_layouts/savetmpl.aspx", StringComparison.OrdinalIgnoreCase);
            }
        }

        private string PendingKey
        {
            get
            {
                return _field.Title ?? _field.InternalName ?? "";
            }
        }

        /// <summary>
        /// Nothing to do: the field makes its registrations before calling this.
        /// </summary>
        public void Init()
        {
        }

        public void RegisterFieldProperty(string name, bool shown)
        {
            RegisterFieldProperty(name, shown, null);
        }

        public void RegisterFieldProperty(string name, bool shown, object defaultValue)
        {
            _properties[name] = new KeyValuePair<bool, object>(shown, defaultValue);
        }

        public object GetPropertyValue(string name)
        {
            return GetPropertyValue(name, null);
        }

        /// <summary>
        /// The stored value, converted to the type of the registered default (an enum default reads as its
        /// underlying integer); the given default, else the registered one, when nothing is stored.
        /// </summary>
        public object GetPropertyValue(string name, object defaultValue)
        {
            KeyValuePair<bool, object> property;
            _properties.TryGetValue(name, out property);
            object result = defaultValue ?? property.Value;
            object value = _field.GetCustomProperty(name);
            if (value == null)
            {
                return result;
            }
            object typed = property.Value ?? defaultValue;
            Type type = typed == null ? null : typed.GetType();
            if (type != null && type.IsEnum)
            {
                type = Enum.GetUnderlyingType(type);
            }
            if (type == null || type.IsInstanceOfType(value))
            {
                return value;
            }
            return "".Equals(value) ? result : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sets the property; for a field being created the value is kept until AfterFieldAdded.
        /// </summary>
        public void SetPropertyValue(string name, object value, bool isNewField)
        {
            if (!isNewField)
            {
                _field.SetCustomProperty(name, value);
                return;
            }
            if (_pending == null)
            {
                _pending = new Dictionary<string, Dictionary<string, object>>();
            }
            Dictionary<string, object> values;
            if (!_pending.TryGetValue(PendingKey, out values))
            {
                _pending[PendingKey] = values = new Dictionary<string, object>();
            }
            values[name] = value;
        }

        /// <summary>
        /// Writes the values kept for this field while it was being created, and updates it once.
        /// </summary>
        public void AfterFieldAdded()
        {
            Dictionary<string, object> values;
            if (_pending == null || !_pending.TryGetValue(PendingKey, out values))
            {
                return;
            }
            _pending.Remove(PendingKey);
            foreach (KeyValuePair<string, object> value in values)
            {
                _field.SetCustomProperty(value.Key, value.Value);
            }
            _field.Update();
        }

        /// <summary>
        /// Nothing to do: values are written straight into the field.
        /// </summary>
        public void BeforeUpdate()
        {
        }

        public void AfterUpdate()
        {
        }

        public void OnUpdated()
        {
        }
    }
}
