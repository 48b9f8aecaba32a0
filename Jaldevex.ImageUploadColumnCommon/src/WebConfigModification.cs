using Microsoft.SharePoint.Administration;

namespace Jaldevex.ImageUploadColumnCommon
{
    /// <summary>
    /// A web.config change: Value (raw XML) as the child Name of the element at Path.
    /// </summary>
    public class WebConfigModification
    {
        private readonly SPWebConfigModification _inner;

        public WebConfigModification(string path, string name, string value)
        {
            Path = path;
            Name = name;
            Value = value ?? "";
            // Made once, so the web application's collection finds the same object again.
            _inner = new SPWebConfigModification(name, path);
            _inner.Value = Value;
            _inner.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
            _inner.Owner = typeof(WebConfigModification).Assembly.GetName().Name;
        }

        public string Path { get; private set; }

        public string Name { get; private set; }

        public string Value { get; private set; }

        public SPWebConfigModification InnerModification
        {
            get
            {
                return _inner;
            }
        }
    }
}
