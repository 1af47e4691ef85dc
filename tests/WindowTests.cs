/*
 * Launches the built patcher's window against a TestServer under a display and checks what it
 * produces. One test checks that a shown window downloads the game files without any click; the
 * other checks that screenshot mode renders the form with the default or a preview banner.
 */
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

namespace Pelveno.Tests
{
    /// <summary>The window's jobs, through the built Pelveno.exe under the display (xvfb-run).</summary>
    public class WindowTests
    {
        [Fact]
        public void WindowBringsTheGameUpToDate()
        {
            using (var server = new TestServer())
            {
                server.Files["pack/a.epk"] = new byte[100000];
                server.Publish();
                string game = server.Game(), file = Path.Combine(game, "pack", "a.epk");
                using (var window = TestServer.Start(game, ""))
                {
                    // A file appears only after its download has been verified and moved into
                    // place; the loop waits up to 30 s.
                    for (int i = 0; i < 300 && !File.Exists(file); i++) Thread.Sleep(100);
                    window.Kill();
                }
                Assert.Equal(server.Files["pack/a.epk"], File.ReadAllBytes(file));
            }
        }

        [Fact]
        public void ScreenshotDrawsTheFormWithThePreviewBanner()
        {
            string game;
            using (var server = new TestServer()) game = server.Game();
            string png = Path.Combine(game, "out.png"), gif = Path.Combine(game, "blue.gif");
            using (var blue = new Bitmap(40, 10))
            {
                using (var g = Graphics.FromImage(blue)) g.Clear(Color.Blue);
                blue.Save(gif, System.Drawing.Imaging.ImageFormat.Gif);
            }
            foreach (string args in new[] { "--screenshot out.png", "--screenshot out.png blue.gif" })
            {
                using (var p = TestServer.Start(game, args)) Assert.True(p.WaitForExit(60000));
                using (var shot = new Bitmap(new MemoryStream(File.ReadAllBytes(png))))
                using (var form = new MainForm())
                {
                    // The form created here gets its size from the same constructor, so the image
                    // must match the whole form.
                    Assert.Equal(form.Size, shot.Size);
                    // the banner's corner: the default red, or the preview's blue
                    Color corner = shot.GetPixel(5, 5);
                    // Pixel (5, 5) lies inside the banner area. The default accent fill has more
                    // red than blue, while the preview image is pure blue.
                    Assert.Equal(args.EndsWith(".gif"), corner.B > corner.R);
                }
            }
        }
    }
}
