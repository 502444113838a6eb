/*
 * One choice of a settings ComboBox: the stored key (Value, bound as ValueMember) and the Chinese
 * label shown for it (DisplayText, bound as DisplayMember). SettingsDisplayOptions builds the lists.
 */
namespace ScanReceiver
{
    public sealed class SettingsDisplayOption
    {
        public SettingsDisplayOption(string value, string displayText)
        {
            Value = value;
            DisplayText = displayText;
        }

        public string Value { get; }

        public string DisplayText { get; }

        public override string ToString() => DisplayText;
    }
}
