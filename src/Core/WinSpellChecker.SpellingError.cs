using System.Runtime.InteropServices;

namespace Gatitles.Core
{
    internal sealed partial class WinSpellChecker
    {
        // B7C82D61-FBE8-4B47-9B27-6C0D2E0DE0A3
        // IEnumSpellingError.Next'in verdiği hata nesnesi. Yalnızca varlığına bakılıp bırakıldığı
        // için hiçbir üyesi çağrılmaz.
        [ComImport, Guid("B7C82D61-FBE8-4B47-9B27-6C0D2E0DE0A3")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ISpellingError
        {
        }
    }
}
