// Stand-in for the LethalConfig menu plug-in (LethalConfig, .ConfigItems, .ConfigItems.Options):
// it records the menu items that plug-ins add, and each item edits its setting as the menu would.
using BepInEx.Configuration;
using LethalConfig.ConfigItems;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LethalConfig
{
    public static class LethalConfigManager
    {
        public static List<BaseConfigItem> Items { get; } = new List<BaseConfigItem>();
        /// <summary>
        /// Only records the item. LethalConfig also shows it in its in-game settings menu.
        /// </summary>
        public static void AddConfigItem(BaseConfigItem configItem) => Items.Add(configItem);
    }
}

namespace LethalConfig.ConfigItems.Options
{
    public sealed class IntSliderOptions
    {
        public int Min { get; set; }
        public int Max { get; set; }
        public bool RequiresRestart { get; set; }
    }

    public sealed class FloatSliderOptions
    {
        public float Min { get; set; }
        public float Max { get; set; }
        public bool RequiresRestart { get; set; }
    }
}

namespace LethalConfig.ConfigItems
{
    using Options;

    public abstract class BaseConfigItem
    {
        protected BaseConfigItem(ConfigEntryBase entry) { Entry = entry; }
        public ConfigEntryBase Entry { get; }
        public abstract string Kind { get; }

        /// <summary>What the menu control does when the player sets it to the typed text.</summary>
        public virtual void Edit(string text) => Entry.BoxedValue = Entry.Parse(text);
    }

    public sealed class BoolCheckBoxConfigItem : BaseConfigItem
    {
        /// <summary>
        /// requiresRestart is ignored by every item here. LethalConfig uses it to mark a setting as
        /// taking effect only after a restart.
        /// </summary>
        public BoolCheckBoxConfigItem(ConfigEntry<bool> entry, bool requiresRestart) : base(entry) { }
        public override string Kind => "check box";
    }

    public sealed class TextInputFieldConfigItem : BaseConfigItem
    {
        public TextInputFieldConfigItem(ConfigEntry<string> entry, bool requiresRestart) : base(entry) { }
        public override string Kind => "text field";
    }

    public sealed class EnumDropDownConfigItem<T> : BaseConfigItem where T : Enum
    {
        public EnumDropDownConfigItem(ConfigEntry<T> entry, bool requiresRestart) : base(entry) { }
        public override string Kind => "drop-down (" + string.Join("/", Enum.GetNames(typeof(T))) + ")";
    }

    public sealed class IntSliderConfigItem : BaseConfigItem
    {
        private readonly IntSliderOptions options;
        public IntSliderConfigItem(ConfigEntry<int> entry, IntSliderOptions options) : base(entry) { this.options = options; }
        public override string Kind => $"slider {options.Min}..{options.Max}";
        // A slider cannot leave its range.
        public override void Edit(string text) =>
            Entry.BoxedValue = Math.Min(options.Max, Math.Max(options.Min, (int)Entry.Parse(text)));
    }

    public sealed class FloatSliderConfigItem : BaseConfigItem
    {
        private readonly FloatSliderOptions options;
        public FloatSliderConfigItem(ConfigEntry<float> entry, FloatSliderOptions options) : base(entry) { this.options = options; }
        public override string Kind => string.Format(CultureInfo.InvariantCulture, "slider {0}..{1}", options.Min, options.Max);
        public override void Edit(string text) =>
            Entry.BoxedValue = Math.Min(options.Max, Math.Max(options.Min, (float)Entry.Parse(text)));
    }
}
