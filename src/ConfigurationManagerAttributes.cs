using System;
using BepInEx.Configuration;

namespace SmartContainers
{
    /// <summary>
    /// The plug-in's own copy of the settings the configuration manager reads from a setting's tags;
    /// a null field leaves that setting's default behaviour.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? Browsable;
        public string DispName;
        public Action<ConfigEntryBase> CustomDrawer;
    }
}
