/*
 * These tests build a set of pages and PNG images in a fresh temporary folder, start the built
 * ImgTagSynchronizer.exe on that folder as a separate process, and check its exit code, its
 * printed output and the rewritten pages. xUnit creates a new instance for each test, so the
 * constructor and Dispose give every test its own folder and remove it afterwards. Make, Page and
 * Picture build the input files, Run starts the program, and Read returns a page's text for the
 * assertions.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace ImgTagSynchronizer.Tests
{
    /// <summary>
    /// Starts the built ImgTagSynchronizer.exe on a folder of pages and images made for each test,
    /// then reads its exit code, its output and the pages.
    /// </summary>
    public class ImgTagSynchronizerTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form has no hyphens, and it keeps folders from tests that run at the
        /// same time apart.
        /// </summary>
        readonly string sRoot = Path.Combine(Path.GetTempPath(), "imgtags-" + Guid.NewGuid().ToString("N"));

        public ImgTagSynchronizerTests()
        {
            Directory.CreateDirectory(sRoot);
        }

        public void Dispose()
        {
            Directory.Delete(sRoot, true);
        }

        #region "Helpers"

        /// <summary>
        /// Creates only the parent folders, so names such as "sub/c.png" work; the file itself is
        /// written by the caller.
        /// </summary>
        string Make(string sName)
        {
            string sPath = Path.Combine(sRoot, sName);
            Directory.CreateDirectory(Path.GetDirectoryName(sPath));
            return sPath;
        }

        void Page(string sName, string sText)
        {
            File.WriteAllText(Make(sName), sText);
        }

        string Read(string sName)
        {
            return File.ReadAllText(Path.Combine(sRoot, sName));
        }

        /// <summary>
        /// A blank bitmap is enough, because the tests check only the width and height the program
        /// writes into the pages.
        /// </summary>
        void Picture(string sName, int iWidth, int iHeight)
        {
            using (Bitmap bmp = new Bitmap(iWidth, iHeight))
            {
                bmp.Save(Make(sName), ImageFormat.Png);
            }
        }

        int Run(out string sOutput, params string[] args)
        {
            // Each argument is wrapped in double quotes, so (root, "", "-noexisting") becomes
            // "root" "" "-noexisting" and the empty string still fills its place.
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImgTagSynchronizer.exe"),
                                                        "\"" + string.Join("\" \"", args) + "\"");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe.
                sOutput = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        #endregion

        [Fact]
        public void LocalImagesInRootAndSubFolderAreSized()
        {
            Picture("img/a.png", 30, 20);
            Picture("sub/c.png", 12, 9);
            // Three cases: no size attributes, so both are inserted; upper-case tag and attribute
            // names with mixed quotes, where the values are replaced in place; and only a height,
            // so a width is inserted and the height corrected.
            Page("index.html", "<p><img src=\"img/a.png\" alt=\"a\"></p>\n<IMG SRC='img/a.png' height=\"1\" width='2' >\n<img src=\"img/a.png\" height=\"1\"/>");
            // The src is relative to the page, so it points to sub/c.png, and the unquoted
            // height=4 must become 9.
            Page("sub/page.htm", "<img src=\"c.png\" height=4 >");

            string sOutput;
            Assert.Equal(0, Run(out sOutput, sRoot));

            Assert.Contains("<p><img width=\"30\"  height=\"20\"  src=\"img/a.png\" alt=\"a\"></p>\n<IMG SRC='img/a.png' height=\"20\" width='30' >\n<img width=\"30\"  src=\"img/a.png\" height=\"20\"/>", Read("index.html"));
            Assert.Contains("<img width=\"12\"  src=\"c.png\" height=9 >", Read("sub/page.htm"));
        }

        [Fact]
        public void RemoteImageIsDownloadedAndSized()
        {
            Picture("served/b.png", 7, 5);
            byte[] abImage = File.ReadAllBytes(Path.Combine(sRoot, "served/b.png"));

            // Binding to port 0 lets the system pick a free port; the listener is stopped so
            // HttpListener can take that port.
            TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int iPort = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + iPort + "/");
            listener.Start();
            // Serves exactly one request with the PNG bytes and then closes the response.
            Task.Run(() =>
            {
                HttpListenerContext ctx = listener.GetContext();
                ctx.Response.OutputStream.Write(abImage, 0, abImage.Length);
                ctx.Response.Close();
            });
            try
            {
                Page("index.html", "<img src=\"http://localhost:" + iPort + "/b.png\" width=\"1\">");

                string sOutput;
                Assert.Equal(0, Run(out sOutput, sRoot));
                // The height is inserted and the wrong width of 1 is replaced with 7.
                Assert.Contains("<img height=\"5\"  src=\"http://localhost:" + iPort + "/b.png\" width=\"7\">", Read("index.html"));
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void FileFilterChangesOnlyMatchingFiles()
        {
            Picture("a.png", 3, 2);
            Page("a.txt", "<img src=\"a.png\">");
            Page("b.tpl", "<img src=\"a.png\">");
            Page("c.html", "<img src=\"a.png\">");

            string sOutput;
            // The second argument is a semicolon-separated file filter; c.html is processed when
            // no filter is given, but must stay unchanged here.
            Assert.Equal(0, Run(out sOutput, sRoot, "*.txt;*.tpl"));

            Assert.Contains("<img width=\"3\"  height=\"2\"  src=\"a.png\">", Read("a.txt"));
            Assert.Contains("<img width=\"3\"  height=\"2\"  src=\"a.png\">", Read("b.tpl"));
            Assert.Equal("<img src=\"a.png\">", Read("c.html"));
        }

        [Fact]
        public void NoSubDirectoriesLeavesSubFolderPages()
        {
            Picture("a.png", 3, 2);
            Picture("sub/a.png", 3, 2);
            Page("index.html", "<img src=\"a.png\">");
            Page("sub/index.html", "<img src=\"a.png\">");

            string sOutput;
            Assert.Equal(0, Run(out sOutput, sRoot, "-nosubdirectories"));

            Assert.Contains("<img width=\"3\"  height=\"2\"  src=\"a.png\">", Read("index.html"));
            Assert.Equal("<img src=\"a.png\">", Read("sub/index.html"));
        }

        [Fact]
        public void NoExistingKeepsValuesAndAddsMissingOnes()
        {
            Picture("a.png", 3, 2);
            Page("index.html", "<img src=\"a.png\" height=\"50\">");

            string sOutput;
            // The empty filter argument keeps "-noexisting" in third place; the existing height of
            // 50 must survive while the missing width is added.
            Assert.Equal(0, Run(out sOutput, sRoot, "", "-noexisting"));

            Assert.Contains("<img width=\"3\"  src=\"a.png\" height=\"50\">", Read("index.html"));
        }

        [Fact]
        public void ErrorsArePrintedWithUsageAndNonZeroExit()
        {
            string sOutput;
            // A missing folder must give a non-zero exit, the error message and the usage text.
            Assert.NotEqual(0, Run(out sOutput, Path.Combine(sRoot, "nothing")));
            Assert.Contains("The directory specified does not exist !", sOutput);
            Assert.Contains("Usage :", sOutput);

            Picture("a.png", 3, 2);
            Page("index.html", "<img src=\"missing.png\"> <img src=\"a.png\">");
            // A page that cannot be opened, here a link to nothing, is reported and the others go on.
            using (Process p = Process.Start("ln", "-s \"" + Path.Combine(sRoot, "none.html") + "\" \"" + Path.Combine(sRoot, "gone.html") + "\""))
            {
                // Waiting ensures the broken link exists before the program runs.
                p.WaitForExit();
            }

            // The missing image and the unreadable page are each reported, yet the other tag is
            // still sized, and the run ends with a non-zero exit code.
            Assert.NotEqual(0, Run(out sOutput, sRoot));
            Assert.Contains("Error occured for item :" + Path.Combine(sRoot, "index.html") + " <img src=\"missing.png\">", sOutput);
            Assert.Contains("Could not read file " + Path.Combine(sRoot, "gone.html"), sOutput);
            Assert.Contains("Usage :", sOutput);
            Assert.Contains("<img src=\"missing.png\"> <img width=\"3\"  height=\"2\"  src=\"a.png\">", Read("index.html"));
        }
    }
}
