using QuasaRo.Client;

namespace QuasaRo.Import.Core.Models
{
    /// <summary>
    /// The connection that the user gives: server API URL and client credentials.
    /// </summary>
    public class LoginDataModel
    {
        public string ApiUrl { get; set; }
        public string ClientIdentity { get; set; }
        public string ClientPassword { get; set; }
    }

    /// <summary>
    /// The one logged-in connection, shared by every job; it is also read as its LoginDataModel.
    /// </summary>
    public class LoginModel : LoginDataModel
    {
        public static readonly LoginModel Instance = new LoginModel();

        private QuasaRoClient _client;
        private string _clientKey;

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
