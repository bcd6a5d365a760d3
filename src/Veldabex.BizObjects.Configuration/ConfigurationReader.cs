/*
 * Base type and helpers for every settings reader. ConfigurationReader holds the delegate that
 * maps a key to its raw string. DynamicConfigurationValue builds a key from a format string and
 * placeholders. FallbackConfigurationReader resolves a typed value by trying a specific key, then
 * a fallback key, then a default.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Configuration
{
    [ComVisible(true)]
    public class ConfigurationReader
    {
        protected Func<String, String> _settingReader;

        /// <summary>
        /// Every reader in this namespace passes through here, so the null check guards all of
        /// them.
        /// </summary>
        public ConfigurationReader(Func<String, String> settingReader)
        {
            if (settingReader == null)
            {
                throw new ArgumentException("missing parameter for ConfigurationReader, 'settingReader' is mandatory to retrieve specific configuration information");
            }
            _settingReader = settingReader;
        }
    }

    [ComVisible(true)]
    public class ItemTypeAccessRight
    {
        Func<String, String> _resource;
        public ItemTypeAccessRight(Func<String, String> resource)
        {
            _resource = resource;
        }

        /// <summary>
        /// Builds the key "AdminTool.Components.ItemAuthorization.{level}.{type}", with a null
        /// entryType treated as All. If the value is not an integer and type is not All, it
        /// recurses once with All. If the All value is not an integer either, it returns
        /// Right.write. Any parsed integer is cast to Right without a range check.
        /// </summary>
        public Right GetItemTypeAccessRight(ItemType? entryType, AuthorizationLevel level)
        {
            var type = entryType ?? ItemType.All;
            string objectAccessRightKey = string.Format("AdminTool.Components.ItemAuthorization.{0}.{1}", level.ToString(), type.ToString());
            var existingAccess = int.TryParse(_resource(objectAccessRightKey), out var accessRight);
            var accessType = !existingAccess && type != ItemType.All
                ? GetItemTypeAccessRight(ItemType.All, level)
                : (!existingAccess && type == ItemType.All)
                    ? Right.write
                    : (Right)accessRight;

            return accessType;
        }
    }

    [ComVisible(true)]
    public class DynamicConfigurationValue
    {
        public string Key { get; set; }
        public object[] Placeholders { get; set; }

        /// <summary>
        /// A null Placeholders is replaced with an empty array and stored, so a key with no {0}
        /// formats to itself.
        /// </summary>
        public override string ToString()
        {
            if (Placeholders == null)
            {
                Placeholders = new object[0];
            }
            return String.Format(Key, Placeholders);
        }
    }

    [ComVisible(true)]
    public class FallbackConfigurationReader<T> : ConfigurationReader
    {
        public FallbackConfigurationReader(Func<String, String> setting)
            : base(setting)
        {
            SpecificValue = new DynamicConfigurationValue();
        }

        public DynamicConfigurationValue SpecificValue { get; set; }
        public DynamicConfigurationValue FallbackValue { get; set; }
        public T DefaultValue { get; set; }

        /// <summary>
        /// An empty string counts the same as a missing key at both steps. The found string is
        /// converted with the invariant-culture TypeConverter for T, so enum names and
        /// "true"/"false" parse. A value the converter rejects throws instead of falling back to
        /// DefaultValue.
        /// </summary>
        public T Value
        {
            get
            {
                var value = _settingReader(SpecificValue.ToString());
                if (String.IsNullOrEmpty(value) && FallbackValue != null)
                {
                    value = _settingReader(FallbackValue.ToString());
                }
                if (String.IsNullOrEmpty(value))
                {
                    return DefaultValue;
                }

                TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
                return (T)converter.ConvertFromInvariantString(value);
            }
        }
    }
}
