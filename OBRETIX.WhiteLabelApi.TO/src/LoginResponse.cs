using Newtonsoft.Json;

namespace OBRETIX.WhiteLabelApi.TO
{
    public class LoginResponse
    {
        /// <summary>
        /// The session token sent on every later call.
        /// </summary>
        [JsonProperty("token")]
        public string Token { get; set; }
        /// <summary>
        /// Identifies this device to the server on the next login.
        /// </summary>
        [JsonProperty("deviceToken")]
        public string DeviceToken { get; set; }
        /// <summary>
        /// True when the account must be validated before it can log in; Email then says where
        /// the validation was sent.
        /// </summary>
        [JsonProperty("validationRequired")]
        public bool ValidationRequired { get; set; }
        [JsonProperty("email")]
        public string Email { get; set; }
        [JsonProperty("currency")]
        public string Currency { get; set; }

        public LoginResponse() { }
    }
}
