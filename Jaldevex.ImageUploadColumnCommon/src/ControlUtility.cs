using System.Web.UI;

namespace Jaldevex.ImageUploadColumnCommon
{
    /// <summary>
    /// Typed view state values with a default.
    /// </summary>
    public static class ControlUtility
    {
        public static T GetViewStateValue<T>(StateBag viewState, string key, T defaultValue)
        {
            object value = viewState[key];
            return value == null ? defaultValue : (T)value;
        }

        /// <summary>
        /// Stores the value; the default is not stored, so the key is removed.
        /// </summary>
        public static void SetViewStateValue<T>(StateBag viewState, string key, T value, T defaultValue)
        {
            if (Equals(value, defaultValue))
            {
                viewState.Remove(key);
            }
            else
            {
                viewState[key] = value;
            }
        }
    }
}
