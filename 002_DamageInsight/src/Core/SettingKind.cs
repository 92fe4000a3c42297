namespace DamageInsight.Core
{
    /// <summary>The kinds of row the settings page shows.</summary>
    public enum SettingKind
    {
        /// <summary>A group's title: no value.</summary>
        Heading,
        /// <summary>On or off.</summary>
        Switch,
        /// <summary>One of a few steps (numbers or names), stepped through.</summary>
        Choice,
        /// <summary>A key, set by pressing it.</summary>
        Key,
        /// <summary>A line of text, typed in.</summary>
        Text,
        /// <summary>A button that does something (opens a window or a folder).</summary>
        Button,
    }
}
