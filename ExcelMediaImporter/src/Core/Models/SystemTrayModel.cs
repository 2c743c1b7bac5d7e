using System;

namespace QuasaRo.Import.Core.Models
{
    /// <summary>
    /// What the jobs tell the user; the main form shows the latest text.
    /// </summary>
    public static class SystemTrayModel
    {
        public static event Action<string> UserInformed;

        public static void InformUser(string text)
        {
            UserInformed?.Invoke(text);
        }
    }
}
