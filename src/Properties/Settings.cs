/*
 * Holds the user's persisted settings in one shared, synchronized instance reached through
 * Default. Each property reads and writes the base indexer under its own name. UserData is stored
 * as XML.
 */
using SollaVo.UserSettings;
using System;
using System.Configuration;

namespace SollaVo.Properties
{
    /// <summary>
    /// The user's settings, kept in the user's configuration file.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default => defaultInstance;

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string username
        {
            // The key comes from nameof, so renaming the property also renames the stored setting.
            get { return (string)this[nameof(username)]; }
            set { this[nameof(username)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string productkey
        {
            get { return (string)this[nameof(productkey)]; }
            set { this[nameof(productkey)] = value; }
        }

        /// <summary>
        /// The empty element deserializes to a UserData holding its initializer defaults, so a
        /// first run gets those values rather than null.
        /// </summary>
        [UserScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Xml)]
        [DefaultSettingValue("<UserData />")]
        public UserData UserData
        {
            get { return (UserData)this[nameof(UserData)]; }
            set { this[nameof(UserData)] = value; }
        }

        /// <summary>
        /// The date of the program's first start, null until the App records it.
        /// </summary>
        [UserScopedSetting]
        public DateTime? FirstStartDate
        {
            // With no default value attribute, this reads null until a date is stored.
            get { return (DateTime?)this[nameof(FirstStartDate)]; }
            set { this[nameof(FirstStartDate)] = value; }
        }
    }
}
