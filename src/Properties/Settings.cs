/*
 * Keeps per-user values through ApplicationSettingsBase, which stores each one under its key
 * string; every property casts the stored object back to its declared type, and one shared
 * instance serves all callers.
 */
using System.Configuration;

namespace SPICE3PowerCalibrator.Properties
{
    /// <summary>
    /// The user settings: the last table and parameters, restored at the next start.
    /// </summary>
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single instance so that calls from several threads are
        /// serialized.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// When no user value is saved yet, the default text is parsed into the property type, so
        /// Size starts at 11.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("11")]
        public int Size
        {
            get { return (int)this["Size"]; }
            set { this["Size"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("100")]
        public double Power
        {
            get { return (double)this["Power"]; }
            set { this["Power"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("55")]
        public int SmoothingFactor
        {
            get { return (int)this["SmoothingFactor"]; }
            set { this["SmoothingFactor"] = value; }
        }

        /// <summary>
        /// An empty default makes Actual and Target start as empty strings until a value is saved.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Actual
        {
            get { return (string)this["Actual"]; }
            set { this["Actual"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Target
        {
            get { return (string)this["Target"]; }
            set { this["Target"] = value; }
        }
    }
}
