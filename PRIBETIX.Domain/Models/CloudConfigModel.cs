/*
 * Groups the cloud, license and update settings under the one-letter keys c, l and u. It is stored
 * as a single string setting.
 */
using Newtonsoft.Json;
using System.Configuration;

namespace PRIBETIX.Domain.Models
{
    [SettingsSerializeAs(SettingsSerializeAs.String)]
    public class CloudConfigModel
    {
        public CloudConfigModel()
        {
            // Cloud and License are created here, but Update stays null until it is assigned or
            // deserialized.
            this.Cloud = new Cloud();
            this.License = new License();
        }

        [JsonProperty("c")]
        public Cloud Cloud { get; set; }

        [JsonProperty("l")]
        public License License { get; set; }

        [JsonProperty("u")]
        public Update Update { get; set; }
    }
}
