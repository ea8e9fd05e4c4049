namespace Veldabex.Core.Properties
{
    /// <summary>
    /// A value of a view model: unset until a value is given, read as its base type (Value is the
    /// base type's default while unset), with the resource key of the label it is shown with.
    /// </summary>
    public class PropertyValue<T, TBase>
    {
        private T _value;

        public bool HasValue { get; private set; }

        public TBase Value => HasValue ? (TBase)(object)_value : default(TBase);

        public Resources Label { get; set; }

        public void SetValue(T value)
        {
            _value = value;
            HasValue = value != null;
        }

        /// <summary>
        /// A label given by the key of its resource string.
        /// </summary>
        public class Resources
        {
            public Resources(string key)
            {
                Key = key;
            }

            public string Key { get; }
        }
    }
}
