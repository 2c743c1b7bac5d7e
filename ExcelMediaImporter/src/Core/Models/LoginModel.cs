using QuasaRo.Client;

namespace QuasaRo.Import.Core.Models
{
    /// <summary>
    /// The one logged-in connection that the user gives, server API URL and client credentials,
    /// shared by every job.
    /// </summary>
    public class LoginModel
    {
        public static readonly LoginModel Instance = new LoginModel();

        private QuasaRoClient _client;
        private string _clientKey;

        public string ApiUrl { get; set; }
        public string ClientIdentity { get; set; }
        public string ClientPassword { get; set; }
        public bool IgnoreSslErrors { get; set; }

        /// <summary>
        /// Reuses the client until the URL or the credentials change.
        /// </summary>
        public QuasaRoClient GetOrCreateClient()
        {
            var key = ApiUrl + "\n" + ClientIdentity + "\n" + ClientPassword;
            if (_client == null || _clientKey != key)
            {
                _client = new QuasaRoClient(ApiUrl, ClientIdentity, ClientPassword);
                _clientKey = key;
            }
            return _client;
        }
    }
}
