/*
 * Stand-in for the settings library (MCMv5): its module class, the fluent builder that mods use to
 * describe global settings over references to their own values, and the registry of registered
 * settings. Values live where the references point; ScreenSet changes one as the settings screen
 * would, within the property's range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MCM.Abstractions.Base.Global;
using MCM.Common;
using TaleWorlds.MountAndBlade;

namespace MCM
{
    public sealed class SettingsLibrarySubModule : MBSubModuleBase { }
}

namespace MCM.Common
{
    public interface IRef { Type Type { get; } object Value { get; set; } }

    public sealed class ProxyRef<T> : IRef
    {
        readonly Func<T> _getter; readonly Action<T> _setter;
        public ProxyRef(Func<T> getter, Action<T> setter) { _getter = getter; _setter = setter; }
        public Type Type { get { return typeof(T); } }
        public object Value { get { return _getter(); } set { _setter((T)Convert.ChangeType(value, typeof(T))); } }
    }
}

namespace MCM.Abstractions.FluentBuilder
{
    public sealed class SettingsProperty
    {
        internal SettingsProperty(string group, string id, IRef reference, decimal min, decimal max) { Group = group; Id = id; Ref = reference; Min = min; Max = max; }
        public string Group { get; }
        public string Id { get; }
        public IRef Ref { get; }
        public decimal Min { get; }
        public decimal Max { get; }
        // No screen shows the hint here, so it is not kept.
        public SettingsProperty SetHintText(string hintText) { return this; }
    }

    public static class BaseSettingsBuilder
    {
        /// <summary>
        /// The id is dropped here and only the display name is kept, unlike MCM, where the id
        /// identifies the settings object.
        /// </summary>
        public static ISettingsBuilder Create(string id, string displayName) { return new SettingsBuilder(displayName); }
    }

    public interface ISettingsBuilder
    {
        ISettingsBuilder CreateGroup(string name, Action<ISettingsPropertyGroupBuilder> builder);
        FluentGlobalSettings BuildAsGlobal();
    }

    public interface ISettingsPropertyGroupBuilder
    {
        ISettingsPropertyGroupBuilder AddBool(string id, string name, IRef @ref, Action<SettingsProperty> builder);
        ISettingsPropertyGroupBuilder AddInteger(string id, string name, int minValue, int maxValue, IRef @ref, Action<SettingsProperty> builder);
        ISettingsPropertyGroupBuilder AddFloatingInteger(string id, string name, float minValue, float maxValue, IRef @ref, Action<SettingsProperty> builder);
    }

    sealed class SettingsBuilder : ISettingsBuilder
    {
        readonly string _displayName;
        readonly List<SettingsProperty> _properties = new List<SettingsProperty>();
        internal SettingsBuilder(string displayName) { _displayName = displayName; }
        public ISettingsBuilder CreateGroup(string name, Action<ISettingsPropertyGroupBuilder> builder) { builder(new SettingsPropertyGroupBuilder(name, _properties)); return this; }
        public FluentGlobalSettings BuildAsGlobal() { return new FluentGlobalSettings(_displayName, _properties); }
    }

    sealed class SettingsPropertyGroupBuilder : ISettingsPropertyGroupBuilder
    {
        readonly string _name; readonly List<SettingsProperty> _properties;
        internal SettingsPropertyGroupBuilder(string name, List<SettingsProperty> properties) { _name = name; _properties = properties; }
        public ISettingsPropertyGroupBuilder AddBool(string id, string name, IRef @ref, Action<SettingsProperty> builder) { return Add(id, @ref, 0, 1, builder); }
        public ISettingsPropertyGroupBuilder AddInteger(string id, string name, int minValue, int maxValue, IRef @ref, Action<SettingsProperty> builder) { return Add(id, @ref, minValue, maxValue, builder); }
        public ISettingsPropertyGroupBuilder AddFloatingInteger(string id, string name, float minValue, float maxValue, IRef @ref, Action<SettingsProperty> builder) { return Add(id, @ref, (decimal)minValue, (decimal)maxValue, builder); }
        /// <summary>
        /// The name passed to AddBool, AddInteger and AddFloatingInteger never reaches this method,
        /// so this stub keeps no label for the property, unlike MCM, which shows that name on the
        /// settings screen.
        /// </summary>
        ISettingsPropertyGroupBuilder Add(string id, IRef reference, decimal min, decimal max, Action<SettingsProperty> builder)
        {
            var property = new SettingsProperty(_name, id, reference, min, max);
            builder?.Invoke(property);
            _properties.Add(property);
            return this;
        }
    }
}

namespace MCM.Abstractions.Base.Global
{
    using MCM.Abstractions.FluentBuilder;

    public sealed class FluentGlobalSettings
    {
        static readonly List<FluentGlobalSettings> Active = new List<FluentGlobalSettings>();
        internal FluentGlobalSettings(string displayName, List<SettingsProperty> properties) { DisplayName = displayName; Properties = properties; }
        public static IReadOnlyList<FluentGlobalSettings> Registered { get { return Active; } }
        public string DisplayName { get; }
        public IReadOnlyList<SettingsProperty> Properties { get; }
        public void Register() { if (!Active.Contains(this)) Active.Add(this); }
        public void Unregister() { Active.Remove(this); }

        /// <summary>What the settings screen does when the player changes a value: it is kept within the property's range.</summary>
        public void ScreenSet(string propertyId, object value)
        {
            SettingsProperty property = Properties.Single(p => p.Id == propertyId);
            if (property.Ref.Type != typeof(bool)) value = Math.Max(property.Min, Math.Min(property.Max, Convert.ToDecimal(value)));
            property.Ref.Value = value;
        }
    }
}
