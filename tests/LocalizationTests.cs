/*
 * Saves a two-chapter localization catalogue as tabbed text and loads it back, and builds a
 * storage from an object by running its BeforLocalization method.
 */
using System.Globalization;
using System.IO;
using LocalizeMe;
using Xunit;

namespace Tests
{
    public class LocalizationTests
    {
        /// <summary>
        /// DeriveLocStorageFromClass uses the class name as the chapter and calls the method marked
        /// BeforLocalization to fill in the messages.
        /// </summary>
        public class Lokalisierbar
        {
            [BeforLocalization]
            public void Texte(LocalizationStorage storage)
            {
                storage.AddLocalMessage("frage", "Wirklich löschen?\nJa oder nein");
            }
        }

        [Fact]
        public void CatalogeInTabbedTextIsLoadedAgain()
        {
            var cat = new LocalizationStorageCataloge();
            var a = new LocalizationStorage("Kapitel1", new CultureInfo("en-GB"));
            // The embedded newline must survive the tabbed text round trip.
            a.AddLocalMessage("gruss", "Hallo\nWelt");
            var b = new LocalizationStorage("Kapitel2", new CultureInfo("en-GB"));
            b.AddLocalMessage("ende", "Tschüss");
            cat.AddCataloge(a);
            cat.AddCataloge(b);
            var file = Path.GetTempFileName();
            cat.WriteToFile(file, LocalizationStorageCataloge.LocalizationStorageCatalogeFormat.lsf_TabbedText);

            var r = LocalizationStorageCataloge.LoadFromFile(file, LocalizationStorageCataloge.LocalizationStorageCatalogeFormat.lsf_TabbedText);
            File.Delete(file);
            // The loaded catalogue reports its language by the culture's native name.
            Assert.Equal(new CultureInfo("en-GB").NativeName, r.LanguageName);
            Assert.Equal("Hallo\nWelt", r.getCataloge("Kapitel1").GetLocalMessage("gruss"));
            Assert.Equal("Tschüss", r.getCataloge("Kapitel2").GetLocalMessage("ende"));
            // Each chapter keeps the culture it was created with.
            Assert.Equal("en-GB", r.getCataloge("Kapitel2").getLanguage().Name);
        }

        [Fact]
        public void DeriveLocStorageFromClassCallsBeforLocalization()
        {
            var s = Localizer.DeriveLocStorageFromClass(new Lokalisierbar());
            Assert.Equal("Lokalisierbar", s.Chapter);
            Assert.Equal("Wirklich löschen?\nJa oder nein", s.GetLocalMessage("frage"));
        }
    }
}
