/*
 * Exposes the running platform's directory separator as a shared constant.
 */
using System.IO;

namespace QuasaRo.ContentTransfer.Common.Enviroment
{
    public static class PlatformIndependantConstants
    {
        public static readonly char DirectorySeparatorChar = Path.DirectorySeparatorChar;
    }
}
