using System;
using System.Runtime.InteropServices;

namespace Gatitles.Core
{
    /// <summary>
    /// Windows'un yerleşik imla denetimini (ISpellCheckerFactory) çağıran ince COM kabuğu.
    /// API COM arayüzü tabanlıdır; denetçi, belgelenmiş CLSID üzerinden oluşturulur.
    /// </summary>
    internal sealed partial class WinSpellChecker
    {
        // 803E3BD4-2828-4410-8290-418D1D73C762
        [ComImport, Guid("803E3BD4-2828-4410-8290-418D1D73C762")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IEnumSpellingError
        {
            /// <summary>
            /// Returns S_OK when an error exists and S_FALSE when the enumeration is empty, so the
            /// HRESULT is read directly instead of being thrown.
            /// </summary>
            [PreserveSig] int Next(out ISpellingError value);
        }

        // B6FD0B71-E2BC-4653-8D05-F197E412770B
        [ComImport, Guid("B6FD0B71-E2BC-4653-8D05-F197E412770B")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ISpellChecker
        {
            [PreserveSig] int get_LanguageTag(out IntPtr value);
            [PreserveSig] int Check([MarshalAs(UnmanagedType.LPWStr)] string text, out IEnumSpellingError value);
        }

        // 8E018A9D-2415-4677-BF08-794EA61F94BB
        [ComImport, Guid("8E018A9D-2415-4677-BF08-794EA61F94BB")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ISpellCheckerFactory
        {
            [PreserveSig] int get_SupportedLanguages(out IntPtr value);
            [PreserveSig] int IsSupported([MarshalAs(UnmanagedType.LPWStr)] string languageTag, out int value);
            /// <summary>
            /// The PreserveSig methods return the raw HRESULT. Zero is S_OK, and any other value is
            /// treated as failure by the callers.
            /// </summary>
            [PreserveSig] int CreateSpellChecker([MarshalAs(UnmanagedType.LPWStr)] string languageTag, out ISpellChecker value);
        }

        private readonly ISpellChecker _checker;

        private WinSpellChecker(ISpellChecker checker) { _checker = checker; }

        /// <summary>
        /// Verilen dil etiketi için denetçiyi oluşturur. Başarısız olursa
        /// null döner ve çağıran kendi sözlüğüne düşer.
        /// </summary>
        public static WinSpellChecker TryCreate(string languageTag)
        {
            try
            {
                Type t = Type.GetTypeFromCLSID(new Guid("7AB36653-1796-484B-BDFA-E74F1DB7C1DC"), false);
                if (t == null) return null;
                var factory = (ISpellCheckerFactory)Activator.CreateInstance(t);
                // Both a failing HRESULT and a "not supported" answer make this return null.
                if (factory.IsSupported(languageTag, out int supported) != 0 || supported == 0)
                    return null;
                if (factory.CreateSpellChecker(languageTag, out ISpellChecker sc) != 0 || sc == null)
                    return null;
                var checker = new WinSpellChecker(sc);
                // Sağlamlık kontrolü: en-* dillerde "house"u kabul etmeyen ya da
                // "hcuose"u kabul eden bir denetçi kullanılmaz.
                if (languageTag.StartsWith("en", StringComparison.OrdinalIgnoreCase))
                {
                    // IsCorrect returns false when a check fails, so a checker that cannot check
                    // anything is rejected here by the "house" test.
                    if (!checker.IsCorrect("house") || checker.IsCorrect("hcuose"))
                        return null;
                }
                return checker;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Kelime doğruysa true döner; denetim başarısız olursa false döner.
        /// </summary>
        public bool IsCorrect(string word)
        {
            try
            {
                if (_checker.Check(word, out IEnumSpellingError err) != 0 || err == null) return false;
                try
                {
                    int r = err.Next(out ISpellingError first);
                    // Only whether a first error exists matters. The error object is released at
                    // once.
                    if (first != null) Marshal.ReleaseComObject(first);
                    return r != 0; // S_OK = bir hata bulundu; aksi halde kelime doğru
                }
                finally
                {
                    // Runs even if Next throws, so the enumerator is always released.
                    Marshal.ReleaseComObject(err);
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
