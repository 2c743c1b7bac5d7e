using QuasaRo.Client;
using QuasaRo.Import.Core.Models;

namespace QuasaRo.Import.Core
{
    /// <summary>
    /// A connection to the QuasaRo server through the logged-in client.
    /// </summary>
    public class Iv4Connection
    {
        private readonly LoginModel _login;

        public QuasaRoClient Client { get; private set; }

        public Iv4Connection(LoginModel login)
        {
            _login = login;
        }

        public void Open()
        {
            Client = _login.GetOrCreateClient();
        }
    }
}
