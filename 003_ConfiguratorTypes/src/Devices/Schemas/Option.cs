/*
 * Value-and-label pair offered by a catalog set; Clone returns a new Option with the same value
 * and text.
 */
namespace ConfiguratorTypes.Devices.Schemas
{
    /// <summary>
    /// Опции выбора задаваемые каталогом
    /// </summary>
    public class Option
    {
        public Option(ushort value, string text)
        {
            Value = value;
            Text = text;
        }

        public ushort Value { get; }
        public string Text { get; }

        public Option Clone() => new Option(Value, Text);
    }
}
