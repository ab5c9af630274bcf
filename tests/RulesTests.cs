/*
 * Checks the rules the rest of the program relies on, through static APIs: how language packs are
 * parsed, looked up and formatted; how Store keeps presets, custom values and room curves apart
 * per profile; and how Prefs names a hotkey combination. A private pack is injected through the
 * private Add method and removed again in finally, so later tests see only the real packs.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace SesGuclendirici.Tests
{
    /// <summary>The rules the jobs rest on: language packs, stored settings, hotkey texts.</summary>
    public class RulesTests
    {
        public RulesTests() { Env.Reset(); }

        [Fact]
        public void LocalizerParsesPacksFallsBackAndFormatsSafely()
        {
            // The pack lines exercise each parse rule. Comments, blank lines, and lines without a
            // key or equals sign are dropped. The first = splits key from value, a repeated key
            // keeps its last value, \n becomes a line break, and {app} becomes the program name.
            typeof(Localizer).GetMethod("Add", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { "XX",
                "# comment\r\n@name = Test\n@rtl = 1\n\nno equals sign\n= no key\na.b = x = y\nc = first\nc = later\nd = line\\nnext {app}\nf.bad = {0} {1\nf.two = {0}-{1}\n" });
            try
            {
                // Codes are matched case-insensitively and stored in lower case.
                Localizer.Load("Xx");
                Assert.Equal("xx", Localizer.Code);
                Assert.True(Localizer.Rtl);
                Assert.Equal("Test", Localizer.All.Single(p => p.Code == "xx").Name);
                Assert.Equal("x = y", Localizer.T("a.b"));
                Assert.Equal("later", Localizer.T("c"));
                Assert.Equal("line\nnext Talrotix", Localizer.T("d"));
                Assert.Equal("Home", Localizer.T("nav.home"));          // from English
                Assert.Equal("no.such.key", Localizer.T("no.such.key"));
                // A broken template, or too few arguments, returns the template unformatted
                // instead of throwing.
                Assert.Equal("{0} {1", Localizer.F("f.bad", 1));
                Assert.Equal("{0}-{1}", Localizer.F("f.two", 1));
                Assert.Equal("1-2", Localizer.F("f.two", 1, 2));
                Assert.Equal("English", Localizer.All.First().Name);

                // An unknown code falls back to English and clears the right-to-left flag.
                Localizer.Load("zz");
                Assert.Equal("en", Localizer.Code);
                Assert.False(Localizer.Rtl);
            }
            finally
            {
                ((IDictionary)typeof(Localizer).GetField("packs", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Remove("xx");
                Localizer.Load("en");
            }
        }

        [Fact]
        public void StoreKeepsPresetsCustomValuesAndRoomPerProfile()
        {
            Assert.True(Store.Enabled);
            Assert.Equal(0, Store.GetPreset(1));
            Assert.Equal(1, Store.GetLevel(1));
            Store.Apply(1, 3, 2);
            Assert.Equal(Presets.Get(3, 2).ToArray(), Store.Current(1).ToArray());
            // Within one preset, a higher level raises the gain.
            Assert.True(Presets.Get(3, 3).Gain > Presets.Get(3, 0).Gain);

            // custom without saved values is preset 0 at that level
            Store.Apply(1, 6, 0);
            Assert.Equal(Presets.Get(0, 0).ToArray(), Store.Current(1).ToArray());
            var mine = new Params(Enumerable.Range(1, 11).Select(i => (double)i).ToArray());
            Store.SetCustom(1, mine);
            Assert.Equal(6, Store.GetPreset(1));
            Store.Apply(1, 2, 3);
            // Saved custom values come back unchanged after switching away, even at a different
            // level.
            Store.Apply(1, 6, 3);
            Assert.Equal(mine.ToArray(), Store.Current(1).ToArray());
            Assert.Equal(0, Store.GetPreset(0));

            bool on;
            Assert.Equal(new double[10], Store.GetRoom(0, out on));
            Assert.False(on);
            var room = Enumerable.Range(1, 10).Select(i => i / 10.0).ToArray();
            Store.SetRoom(0, room, true);
            // Passing null with false only switches the correction off; the stored curve stays.
            Store.SetRoom(0, null, false);
            Assert.Equal(room, Store.GetRoom(0, out on));
            Assert.False(on);
            Assert.Equal(new double[10], Store.GetRoom(1, out on));
        }

        [Fact]
        public void ComboTextNamesModifiersAndKeys()
        {
            Assert.Equal(Localizer.T("hk.none"), Prefs.ComboText(0));
            // 15 << 16 sets all four modifiers. They print in a fixed order, and D5 prints as 5.
            Assert.Equal("Ctrl + Alt + Shift + Win + 5", Prefs.ComboText(15 << 16 | (int)Keys.D5));
            Assert.Equal("Alt + F9", Prefs.ComboText(Prefs.MOD_ALT << 16 | (int)Keys.F9));
            Assert.Equal("Win + PageUp", Prefs.ComboText(Prefs.MOD_WIN << 16 | (int)Keys.PageUp));
        }
    }
}
