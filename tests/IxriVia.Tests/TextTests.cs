using IxriVia.UI;
using IxriVia.UI.Localization;
using Xunit;

namespace IxriVia.Tests
{
    public class TextTests : World
    {
        public override void Dispose()
        {
            LocalizationTable.SetLanguage("en");
            base.Dispose();
        }

        [Fact]
        public void LookupUsesTheCurrentLanguageElseTheBracketedKey()
        {
            LocalizationTable.SetLanguage("ru");
            Assert.Equal("НАСТРОЙКИ", LocalizationTable.Get("menu.settings"));
            string ability = LocalizationTable.Get("ability.Bambi.name");
            LocalizationTable.SetLanguage("en");
            Assert.Equal("SETTINGS", LocalizationTable.Get("menu.settings"));
            // The ability name has a Russian entry but no English one, so English falls back to
            // the bracketed key. A null key gives an empty string.
            Assert.NotEqual("[ability.Bambi.name]", ability);
            Assert.Equal("[ability.Bambi.name]", LocalizationTable.Get("ability.Bambi.name"));
            Assert.Equal("", LocalizationTable.Get(null));
        }

        [Fact]
        public void UnknownLanguageSelectsEnglishAndBlankIsIgnored()
        {
            LocalizationTable.SetLanguage("fr");
            LocalizationTable.SetLanguage("");
            // "fr" is accepted, a blank code leaves it in place, and "pt-BR" switches to English.
            Assert.Equal("fr", LocalizationTable.CurrentLanguage);
            LocalizationTable.SetLanguage("pt-BR");
            Assert.Equal("en", LocalizationTable.CurrentLanguage);
        }

        [Fact]
        public void FormatFillsTheTemplateOrReturnsItWhenArgumentsAreMissing()
        {
            Assert.Equal("Kills: 3 / 10", LocalizationTable.Format("hud.kills", 3, 10));
            // With too few arguments the raw template comes back. An unknown scene id uses the
            // fallback, or the id itself when the fallback is empty.
            Assert.Equal("Kills: {0} / {1}", LocalizationTable.Format("hud.kills", 3));
            Assert.Equal("The impossible virus", LocalizationTable.GetStoryName("Scene_2_2_3", "x"));
            Assert.Equal("Fallback", LocalizationTable.GetStoryName("Scene_none", "Fallback"));
            Assert.Equal("Scene_none", LocalizationTable.GetStoryName("Scene_none", ""));
        }

        [Fact]
        public void BigNumbersAreCompactedWithAboutThreeDigits()
        {
            Assert.Equal("999", BigNumberFormatter.Format(999));
            // About three significant digits: 1234 gives 1.23K, 9999 rounds up to 10.0K, and
            // 999999 rounds into the next unit as 1.00M.
            Assert.Equal("1.23K", BigNumberFormatter.Format(1234));
            Assert.Equal("10.0K", BigNumberFormatter.Format(9999));
            Assert.Equal("100K", BigNumberFormatter.Format(99999));
            Assert.Equal("1.00M", BigNumberFormatter.Format(999999));
            Assert.Equal("2.50B", BigNumberFormatter.Format(2500000000));
            Assert.Equal("-12.3M", BigNumberFormatter.Format(-12345678));
            Assert.Equal("1,234,567", BigNumberFormatter.FormatExact(1234567));
        }
    }
}
