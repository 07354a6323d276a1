using System;
using System.Collections;
using System.Collections.Generic;

namespace VirtualValidationAddOnInstaller
{
    /// <summary>
    /// Logical structure of txt description file
    /// </summary>
    public class Section
    {
        // Name of the section
        private string m_SectionName = String.Empty;

        // Dictionary of settings, with key being setting name and
        // value is list of its value(s)
        private Dictionary<string, IList<string>> m_Settings = new Dictionary<string, IList<string>>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name"></param>
        public Section(string name)
        {
            // Represents one section of a text description file: a name plus settings that can
            // each hold several values.
            m_SectionName = name;
        }

        /// <summary>
        /// Name of the section
        /// </summary>
        public string Name
        {
            get { return m_SectionName; }
        }

        /// <summary>
        /// Add new setting or add value to existing setting
        /// </summary>
        /// <param name="name">Key, name of setting</param>
        /// <param name="value">Value of setting</param>
        public void AddSetting(string name, string value)
        {
            // A repeated setting name appends another value instead of replacing the first, so
            // values keep the order they were added.
            if (ContainsSetting(name))
            {
                IList<string> values = m_Settings[name];
                // add value to existing settings
                values.Add(value);
            }
            else
            {
                // add a new setting
                IList<string> new_values = new List<string>();
                new_values.Add(value);

                m_Settings.Add(name, new_values);
            }
        }

        /// <summary>
        /// Checks if section contains setting.
        /// </summary>
        /// <param name="name">Key, name of setting</param>
        public bool ContainsSetting(string name)
        {
            return m_Settings.ContainsKey(name);
        }

        /// <summary>
        /// Attribute. All settings as dictionary.
        /// </summary>
        public Dictionary<string, IList<string>> Settings
        {
            get { return m_Settings; }
        }

        /// <summary>
        /// Returns the first found value for given key (setting name).
        /// </summary>
        /// <param name="name">Key, name of setting</param>
        /// <returns>Value of setting.</returns>
        public string Setting(string name)
        {
            if (ContainsSetting(name))
            {
                // Each stored list has at least one entry because a setting is only created with
                // its first value.
                return m_Settings[name][0];
            }

            // A missing setting returns null here, while AllSettings returns an empty list.
            return null;
        }

        /// <summary>
        /// Returns all values for given key (setting name).
        /// </summary>
        /// <param name="name">Key, name of setting</param>
        /// <returns>List of all values.</returns>
        public IList<string> AllSettings(string name)
        {
            if (ContainsSetting(name))
            {
                // This returns the stored list itself, so changes made by the caller change the
                // section.
                return m_Settings[name];
            }

            return new List<string>();
        }

        /// <summary>
        /// Returns an enumerator that iterates through the setting's names.
        /// </summary>
        /// <returns>Enumerator</returns>
        public IEnumerator<string> GetKeyEnumerator()
        {
            return m_Settings.Keys.GetEnumerator();
        }

        /// <summary>
        /// Returns an enumerator that iterates through the setting's values.
        /// </summary>
        /// <returns>Enumerator</returns>
        public IEnumerator<IList<string>> GetAllSettingsEnumerator()
        {
            return m_Settings.Values.GetEnumerator();
        }

    }
}
