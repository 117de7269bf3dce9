/*
 * Settings support shared by the gates. CfgData reads a gate's settings from an INI file of
 * [section] lines and key=value lines. ConfigSection fills each public writable property of a
 * settings class from the key made of its prefix and the property name, e.g. svk-TimeOut, and
 * leaves the property as it is when the key is absent. ComputerInformation gives the user agent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace obveza.Tools
{
    public class CfgData
    {
        private readonly Dictionary<string, Dictionary<string, string>> _sections = new Dictionary<string, Dictionary<string, string>>();

        public CfgData(string fileName)
        {
            Dictionary<string, string> section = null;

            foreach (string rawLine in File.ReadAllLines(fileName))
            {
                string line = rawLine.Trim();
                int p = line.IndexOf('=');

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = new Dictionary<string, string>();
                    _sections[line.Substring(1, line.Length - 2).Trim()] = section;
                }
                else if (section != null && p > 0)
                {
                    section[line.Substring(0, p).Trim()] = line.Substring(p + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Gives null when the section or the key is absent.
        /// </summary>
        public string Get(string sectionName, string key)
        {
            return _sections.TryGetValue(sectionName, out Dictionary<string, string> section) && section.TryGetValue(key, out string value) ? value : null;
        }
    }

    public abstract class ConfigSection
    {
        protected abstract string GetSubSectionPrefix();

        public void Load(CfgData cfgData, string sectionName)
        {
            foreach (PropertyInfo fi in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (fi.CanWrite)
                {
                    LoadPropertyValue(cfgData, fi, sectionName);
                }
            }
        }

        /// <summary>
        /// Sets a string, int, bool or enum property from its key; enum names ignore case.
        /// </summary>
        protected virtual void LoadPropertyValue(CfgData cfgData, PropertyInfo fi, string sectionName)
        {
            string value = cfgData.Get(sectionName, GetSubSectionPrefix() + fi.Name);

            if (value != null)
            {
                fi.SetValue(this, fi.PropertyType.IsEnum ? Enum.Parse(fi.PropertyType, value, true)
                                                         : Convert.ChangeType(value, fi.PropertyType, CultureInfo.InvariantCulture));
            }
        }
    }

    public static class ComputerInformation
    {
        private static readonly AssemblyName Library = typeof(ComputerInformation).Assembly.GetName();

        /// <summary>
        /// The library's name and version and the OS version, e.g. obveza.Transport/1.0.0.0 (Unix 6.1.0.0);
        /// made once, since every request carries it.
        /// </summary>
        public static string FullSoftwareVersion { get; } = $"{Library.Name}/{Library.Version} ({Environment.OSVersion})";
    }
}
