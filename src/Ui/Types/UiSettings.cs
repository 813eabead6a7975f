/*
 * Declares an empty settings type and a change record whose type and value fields are named in
 * JSON and left out of output when they hold 0 or false.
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
        [JsonPropertyName("type")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int Type;
        
        [JsonPropertyName("value")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool Value;
    }
}
