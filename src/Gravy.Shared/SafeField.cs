using System.Reflection;

namespace Gravy.Shared
{
    /// <summary>
    /// Reads a non-public instance field of <typeparamref name="TOwner"/>. When the field is
    /// missing or of another type, it is unavailable and one warning says the feature is off.
    /// </summary>
    internal class SafeField<TOwner, TField>
    {
        private readonly FieldInfo _field;

        public SafeField(string fieldName, string feature)
        {
            FieldInfo field = typeof(TOwner).GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);

            if (field != null && field.FieldType == typeof(TField))
            {
                _field = field;
            }
            else
            {
                SharedLog.Source.LogWarning($"{typeof(TOwner).Name}.{fieldName} is missing or not a {typeof(TField).Name}, so {feature} is off.");
            }
        }

        public bool Available => _field != null;

        /// <summary>False when the field is unavailable or the owner is null.</summary>
        public bool TryGet(TOwner owner, out TField value)
        {
            if (_field == null || owner == null)
            {
                value = default;
                return false;
            }

            value = (TField)_field.GetValue(owner);
            return true;
        }
    }
}
