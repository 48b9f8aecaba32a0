// Stands in for SharePoint 2010's object model: fields, the field collection and the URL and
// multi-column field values with SharePoint's text forms. In memory only.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Xml;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint
{
    public enum SPAddFieldOptions
    {
        /// <summary>
        /// Only Default is defined here, so code cannot pass any other option to this stub;
        /// SharePoint's SPAddFieldOptions also has values such as AddToDefaultContentType and
        /// AddFieldToDefaultView.
        /// </summary>
        Default = 0
    }

    /// <summary>The field object itself is what its list keeps, with its custom properties.</summary>
    public class SPField
    {
        internal readonly Dictionary<string, object> CustomProperties = new Dictionary<string, object>();

        public SPField(SPFieldCollection fields, string fieldName)
        {
            Fields = fields;
            InternalName = Title = fieldName;
            TypeAsString = GetType().Name;
        }

        public SPField(SPFieldCollection fields, string typeName, string displayName)
        {
            Fields = fields;
            TypeAsString = typeName;
            Title = displayName;
        }

        public Guid Id { get; internal set; }

        public string InternalName { get; internal set; }

        public string Title { get; set; }

        public string TypeAsString { get; }

        public bool Required { get; set; }

        public SPFieldCollection Fields { get; internal set; }

        public SPList ParentList { get { return Fields == null ? null : Fields.Owner; } }

        public object GetCustomProperty(string propertyName)
        {
            object value;
            return CustomProperties.TryGetValue(propertyName, out value) ? value : null;
        }

        public void SetCustomProperty(string propertyName, object propertyValue)
        {
            CustomProperties[propertyName] = propertyValue;
        }

        public virtual object GetFieldValue(string value)
        {
            return value;
        }

        public virtual string GetFieldValueAsHtml(object value)
        {
            return SPHttpUtility.HtmlEncode(GetFieldValueAsText(value));
        }

        public virtual string GetFieldValueAsText(object value)
        {
            return value == null ? "" : value.ToString();
        }

        /// <summary>None in the stand-in: host pages edit plain fields themselves.</summary>
        public virtual BaseFieldControl FieldRenderingControl { get { return null; } }

        public virtual Type FieldValueType { get { return typeof(string); } }

        public virtual object PreviewValueTyped { get { return null; } }

        public virtual void OnAdded(SPAddFieldOptions op)
        {
        }

        public virtual void OnDeleting()
        {
        }

        public virtual void OnUpdated()
        {
        }

        /// <summary>Nothing to save (the list holds this object); calls OnUpdated.</summary>
        public virtual void Update()
        {
            OnUpdated();
        }
    }

    public class SPFieldText : SPField
    {
        public SPFieldText(SPFieldCollection fields, string fieldName) : base(fields, fieldName)
        {
        }

        public SPFieldText(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName)
        {
        }
    }

    public class SPFieldMultiLineText : SPField
    {
        public SPFieldMultiLineText(SPFieldCollection fields, string fieldName) : base(fields, fieldName)
        {
        }

        public SPFieldMultiLineText(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName)
        {
        }
    }

    public sealed class SPFieldCollection : ReadOnlyCollection<SPField>
    {
        internal SPFieldCollection(SPList list) : base(new List<SPField>())
        {
            Owner = list;
        }

        internal SPList Owner { get; }

        public SPField this[Guid id]
        {
            get
            {
                foreach (var field in this)
                {
                    if (field.Id == id)
                        return field;
                }
                throw new ArgumentException("There is no field with the id " + id + ".");
            }
        }

        public SPField GetFieldByInternalName(string strName)
        {
            foreach (var field in this)
            {
                if (field.InternalName == strName)
                    return field;
            }
            throw new ArgumentException("There is no field with the internal name " + strName + ".");
        }

        internal SPField Find(string name)
        {
            foreach (var field in this)
            {
                if (field.InternalName == name)
                    return field;
            }
            foreach (var field in this)
            {
                if (field.Title == name)
                    return field;
            }
            return null;
        }

        /// <summary>
        /// Stores the field (with a new Id if it has none and an internal name made from its title if it
        /// has none), then calls its OnAdded. Returns the internal name.
        /// </summary>
        public string Add(SPField field)
        {
            field.Fields = this;
            if (field.Id == Guid.Empty)
                field.Id = Guid.NewGuid();
            if (string.IsNullOrEmpty(field.InternalName))
            {
                var name = XmlConvert.EncodeLocalName(field.Title);
                field.InternalName = name;
                for (var i = 0; Find(field.InternalName) != null; i++)
                    field.InternalName = name + i;
            }
            Items.Add(field);
            field.OnAdded(SPAddFieldOptions.Default);
            return field.InternalName;
        }

        /// <summary>Calls the field's OnDeleting, then removes it and its values.</summary>
        public void Delete(string strName)
        {
            var field = GetFieldByInternalName(strName);
            field.OnDeleting();
            Items.Remove(field);
            Owner.RemoveValues(strName);
        }
    }

    /// <summary>Text form "url, description"; a comma in the URL is doubled.</summary>
    public class SPFieldUrlValue
    {
        public SPFieldUrlValue()
        {
        }

        public SPFieldUrlValue(string fieldValue)
        {
            var url = new StringBuilder();
            for (var i = 0; i < fieldValue.Length; i++)
            {
                var next = i + 1 < fieldValue.Length ? fieldValue[i + 1] : '\0';
                if (fieldValue[i] == ',' && next == ',')
                    url.Append(fieldValue[i++]);
                else if (fieldValue[i] == ',' && next == ' ')
                {
                    Description = fieldValue.Substring(i + 2);
                    break;
                }
                else
                    url.Append(fieldValue[i]);
            }
            Url = url.ToString();
        }

        public string Url { get; set; }

        public string Description { get; set; }

        public override string ToString()
        {
            return (Url ?? "").Replace(",", ",,") + ", " + Description;
        }
    }

    /// <summary>Text form ";#a;#b;#"; a ';' inside a value is doubled.</summary>
    public class SPFieldMultiColumnValue
    {
        private readonly List<string> _values = new List<string>();

        public SPFieldMultiColumnValue(int columns)
        {
            for (var i = 0; i < columns; i++)
                _values.Add("");
        }

        public SPFieldMultiColumnValue(string value)
        {
            var text = value ?? "";
            var current = new StringBuilder();
            for (var i = text.StartsWith(";#") ? 2 : 0; i < text.Length; i++)
            {
                var next = i + 1 < text.Length ? text[i + 1] : '\0';
                if (text[i] == ';' && next == ';')
                    current.Append(text[i++]);
                else if (text[i] == ';' && next == '#')
                {
                    _values.Add(current.ToString());
                    current.Length = 0;
                    i++;
                }
                else
                    current.Append(text[i]);
            }
            if (current.Length > 0)
                _values.Add(current.ToString());
        }

        public string this[int index]
        {
            get { return _values[index]; }
            set { _values[index] = value; }
        }

        public int Count { get { return _values.Count; } }

        public override string ToString()
        {
            var text = new StringBuilder(";#");
            foreach (var value in _values)
                text.Append((value ?? "").Replace(";", ";;")).Append(";#");
            return text.ToString();
        }
    }
}
