using System;
using System.IO;
using System.Linq;
using PdfSharp.Fonts;

namespace Nyquist.Pdf
{
    /// <summary>
    /// Gives PDFsharp, which embeds the fonts it writes, the TrueType files of the machine: the
    /// Windows font folder or the usual Unix font folders. A family that is not installed falls
    /// back to DejaVu Sans, then Arial; a missing bold or italic face is simulated.
    /// </summary>
    internal class FontResolver : IFontResolver
    {
        // File name endings of the regular, bold, italic and bold italic faces, Unix and Windows style.
        private static readonly string[][] StyleEndings =
        {
            new[] { "", "-regular", "regular" },
            new[] { "-bold", "bd", "b" },
            new[] { "-oblique", "-italic", "i" },
            new[] { "-boldoblique", "-bolditalic", "bi", "z" },
        };

        private readonly string[] files;

        internal static void Install()
        {
            if (GlobalFontSettings.FontResolver == null)
                GlobalFontSettings.FontResolver = new FontResolver();
        }

        private FontResolver()
        {
            string[] folders =
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                "/usr/share/fonts", "/usr/local/share/fonts",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts"),
            };
            files = folders.Where(folder => !string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                .SelectMany(folder => Directory.GetFiles(folder, "*.ttf", SearchOption.AllDirectories)).ToArray();
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            return Resolve(familyName, isBold, isItalic) ?? Resolve("DejaVu Sans", isBold, isItalic) ?? Resolve("Arial", isBold, isItalic);
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes(faceName);
        }

        private FontResolverInfo Resolve(string familyName, bool isBold, bool isItalic)
        {
            string face = Find(familyName, (isBold ? 1 : 0) + (isItalic ? 2 : 0));
            if (face != null)
                return new FontResolverInfo(face);
            face = Find(familyName, 0);
            return face == null ? null : new FontResolverInfo(face, isBold, isItalic);
        }

        private string Find(string familyName, int style)
        {
            string family = familyName.Replace(" ", "").ToLowerInvariant();
            return files.FirstOrDefault(file => StyleEndings[style].Any(ending =>
                Path.GetFileNameWithoutExtension(file).Replace(" ", "").ToLowerInvariant() == family + ending));
        }
    }
}
