/*
 * Loads the Launcher.xaml resource from the engine's assembly as plain XML. It checks that every
 * element the launcher looks up by name exists with the expected element type, that the root is a
 * Grid, and that the title, background and icon images are embedded resources.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace SyleVo.Tests {
    // WPF does not run here: this reads the view that Launcher's constructor loads and checks what it looks up.
    public class LauncherViewTests {
        [Fact]
        public void TheEmbeddedViewHoldsEveryNamedElementAndTheArtIsEmbedded() {
            var assembly = typeof(Engine).Assembly;
            XDocument view;
            using (var xaml = assembly.GetManifestResourceStream("Launcher.xaml")) view = XDocument.Load(xaml);
            // Maps each Name value to its element type; two elements with the same name make
            // ToDictionary throw.
            var named = view.Descendants().Where(e => e.Attribute("Name") != null).ToDictionary(e => e.Attribute("Name").Value, e => e.Name.LocalName);
            var expected = new[] { "Grid DragBar", "Button MinButton", "Button CloseButton", "Image HeroTitle", "Canvas Petals", "Ellipse ServerDot", "ProgressBar DownloadProgress" }
                .Concat(new[] { "Announcement", "ServerText", "StatusText", "ProgressText", "VersionText" }.Select(n => "TextBlock " + n))
                .Concat(new[] { "Home", "Account", "Register", "News", "Help", "Check", "Repair", "Folder", "Effects", "Play" }.Select(n => "Button " + n + "Button"));
            // Each expected entry is "Type Name"; a missing name throws KeyNotFoundException and
            // fails the test.
            foreach (string pair in expected) Assert.Equal(pair.Split(' ')[0], named[pair.Split(' ')[1]]);
            Assert.Equal("Grid", view.Root.Name.LocalName);
            foreach (string art in new[] { "title.png", "background.png", "launcher.ico" }) Assert.Contains(art, assembly.GetManifestResourceNames());
        }
    }
}
