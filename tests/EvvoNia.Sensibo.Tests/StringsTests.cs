/*
 * Tests of the driver's texts in both languages.
 */
using EvvoNia.Sensibo.Core;
using Xunit;

namespace EvvoNia.Sensibo.Tests
{
    public sealed class StringsTests
    {
        [Fact]
        public void TextsFollowTheLanguage()
        {
            // "EN-gb" still resolves to English, and null falls back to Portuguese.
            Assert.Same(Strings.English, Strings.For("EN-gb"));
            Assert.Same(Strings.Portuguese, Strings.For(null));
            Assert.Equal("Ventilação", Strings.Portuguese.Label("lblFan"));
            // Unknown label keys come back unchanged. Mode and fan names are matched whatever
            // their case, and unknown ones are turned into text, so "some_mode" becomes "Some
            // mode".
            Assert.Equal("lblUnknown", Strings.English.Label("lblUnknown"));
            Assert.Equal("Frio", Strings.Portuguese.Mode("COOL"));
            Assert.Equal("Some mode", Strings.English.Mode("some_mode"));
            Assert.Equal("Medium low", Strings.English.FanLevel("MEDIUM_LOW"));
            Assert.Equal("Fixo em cima", Strings.Portuguese.Swing("fixedTop"));
            // The count picks the singular or plural form; in Portuguese, 0 takes the plural.
            Assert.Equal("Connected - 1 device", Strings.English.Connected(1));
            Assert.Equal("Conectado - 0 dispositivos", Strings.Portuguese.Connected(0));
        }
    }
}
