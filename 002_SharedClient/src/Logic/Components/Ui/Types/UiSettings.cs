/*
 * UI settings types: an empty settings object and a change notice with a numeric type and a
 * boolean value.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Ui.Types
{
    public class UiSettings
    {
        public UiSettings()
        {
        }
    }

    public class UiSettingsChanged
    {
        /// <summary>
        /// Left out of the JSON when 0; Value likewise when false.
        /// </summary>
        [JsonPropertyName("type")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int Type;

        [JsonPropertyName("value")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool Value;
    }
}
