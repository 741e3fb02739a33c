using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Drawing;
using System.Net;


namespace ImgTagSynchronizer
{
    /// <summary>
    /// Console entry logic that finds img tags in page files and writes the real image height and
    /// width into them.
    /// </summary>
    class CommandHelper
    {
        /// <summary>
        /// This must be set before Update runs. Update also changes it, removing the quotes around
        /// arguments.
        /// </summary>
        public static string[] args = null;
        static string Directory = "";
        static ArrayList alImgTagsIndex = null;

        /// <summary>
        /// Parses the arguments, collects the matching files, lists every img tag in them, then
        /// rewrites each tag in place. It always ends the process through Environment.Exit.
        /// </summary>
        public static void Update()
        {
            List<string> imgTags = new List<string>();
            ArrayList files = new ArrayList();            
            string strFileFilter = "";
            bool bNoSubDirectories = false;
            bool bNoExisting = false;

            for (int i = 0; i < args.Length; i++)
            {
                // A quoted argument loses its outer quotes only if something is left inside, so a
                // bare "" is left as it is.
                if ((args[i].Length >= 3) && (args[i].Substring(0, 1) == "\"") && (args[i].Substring(args[i].Length - 1, 1) == "\""))
                {
                    args[i] = args[i].Substring(1, args[i].Length - 2);
                }

                if (args[i].ToLower().Trim() == "-nosubdirectories")
                {
                    bNoSubDirectories = true;
                }
                else if (args[i].ToLower().Trim() == "-noexisting")
                {
                    bNoExisting = true;
                }
                else if (i == 0)
                {
                    Directory = args[0];
                }
                else if (i == 1)
                {
                    strFileFilter = args[1];
                }
            }

            alImgTagsIndex = new ArrayList();

            #region "Check Folder"

            try
            {
                // The existence check reads args[0] after its quotes have been stripped. Any
                // exception from the path, such as bad characters, is reported as an invalid
                // directory.
                if (System.IO.Directory.Exists(args[0]) == false)
                {
                    ShowError("The directory specified does not exist !");
                    ShowUsage();
                    Environment.Exit(-1);
                    return;
                }
            }
            catch
            {
                ShowError("Invalid directory");
                ShowUsage();
                Environment.Exit(-1);
                return;
            }

            #endregion            

            #region "Create Regular Expression"

            Regex rx = null;

            try
            {
                //this pattern is to find image tags
                //check this  to see how \s+ work >>  http://www.codeproject.com/dotnet/RE.asp
                string strPattern = @"<img\s[^>]+?>";

                //Create a new Regex to find any matches in that string.
                rx = new Regex(strPattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
            }
            catch (Exception ex)
            {
                ShowError("Invalid regex pattern", ex);
                ShowUsage();
                Environment.Exit(-1);
                return;
            }

            #endregion


            string[] paths = null;

            #region "Get all File Extension Filter"
            string files_to_search = "*.html;*.htm;*.php;*.aspx;*.asp;*.phtml;*.jsp";
            // An empty filter argument keeps the default list of page extensions.
            if (strFileFilter != "")
            {
                files_to_search = strFileFilter;
            }

            string[] fileFilter = null;

            if (files_to_search == "")
            {
                fileFilter = new string[] { "*.*" };
            }
            else
            {
                // Empty pieces are dropped, so "*.htm;;" gives one filter.
                fileFilter = files_to_search.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            }
            #endregion

            #region "Get all files in the folder filter by each file extension"
            try
            {
                for(int q = 0; q <= fileFilter.GetUpperBound(0); q++)
                {
                    if (bNoSubDirectories == false)
                    {
                        paths = System.IO.Directory.GetFiles(Directory, fileFilter[q], SearchOption.AllDirectories);
                    }
                    else
                    {
                        paths = System.IO.Directory.GetFiles(Directory, fileFilter[q]);
                    }

                    for (int i = 0; i <= paths.GetUpperBound(0); i++)
                    {
                        // A filter with a three-character extension such as *.htm also returns
                        // .html files on Windows, so the same path can come back from several
                        // filters. Those duplicates are dropped here, otherwise a file would be
                        // scanned twice and its tags listed twice.
                        if (files.IndexOf(paths[i]) < 0)
                        {
                            files.Add(paths[i]);
                        }
                    }
                }
                

            }
            catch (Exception ex)
            {
                ShowError("Could not get files", ex);
                ShowUsage();
                Environment.Exit(-1);
                return;
            }
            #endregion


            #region "Find all Img Tags from all document files"
            string sError = "";

            //Read all document files
            for (int i = 0; i < files.Count; i++)
            {
                StreamReader reader = null;
                try{
                string sFileText = "";

                try
                {
                    // Passing true lets the reader detect the encoding from a byte order mark.
                    reader = new StreamReader(files[i].ToString(), true);
                    //Read the whole text from file
                    sFileText = reader.ReadToEnd();

                }
                catch (Exception ex)
                {
                    // Open and read failures are collected rather than stopping, so the other
                    // files are still scanned.
                    sError += "Could not read file " + files[i].ToString();
                }

                #region "Loop through Regex matches"
                try
                {
                    //check each match
                    MatchCollection matches = rx.Matches(sFileText);
                    for (int n = 0; n < matches.Count; n++)
                    {
                        // alImgTagsIndex runs parallel to imgTags, so entry i of each describes
                        // the same tag and both lists must always be added to together.
                        alImgTagsIndex.Add(n);
                        imgTags.Add(files[i].ToString() + " " + matches[n].Value);
                    }
                }
                catch(Exception ex)
                {
                    sError += "Invalid regular expression " + paths[i];
                }
                #endregion
                }
                finally {
                if (reader != null) reader.Dispose();
                }
                
            }
            #endregion



            #region "Update Height And Width Attributes from IMG Tags"

            // This must keep the exact pattern used to build the list, or the stored positions
            // would select different tags.
            Regex rxImgTags = new Regex(@"<img\s[^>]+?>", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
            Regex rxSrc = new Regex("\\s+src\\s*=\\s*[\"']{0,1}(?<val>.*?)[\"']{0,1}(?:[\\s>]|/>)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            Regex rxHeight = new Regex("\\s+height\\s*=\\s*[\"']{0,1}(?<val>.*?)[\"']{0,1}(?:[\\s>]|/>)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            Regex rxWidth = new Regex("\\s+width\\s*=\\s*[\"']{0,1}(?<val>.*?)[\"']{0,1}(?:[\\s>]|/>)", RegexOptions.IgnoreCase | RegexOptions.Multiline);

            for (int i = 0; i < imgTags.Count; i++)
            {
                try
                {
                 
                    //imgTags[i] is a string that contains the file and the img tag
                    //alImgTagsIndex tracks the position of the img tag among the img tags of its file
                    
                    int iIndexOfImgTag = imgTags[i].ToLower().LastIndexOf(" <img");
                    
                    if (iIndexOfImgTag < 0)
                    {
                        sError += "Error. Could not find img tag for item " + imgTags[i];
                        continue;
                    }
                    
                    string sFile = imgTags[i].Substring(0, iIndexOfImgTag);
                    
                    // The number stored for this item is the tag's position among the matches of
                    // its own file. It only picks the same tag because rxImgTags uses the same
                    // pattern as the first scan. Every item rereads its file, and a rewrite
                    // changes the tag's text but not how many tags there are, so later positions
                    // in the same file still point at the same tags.
                    int iIndex = (int)alImgTagsIndex[i];
                    
                    int iLastSlash = sFile.LastIndexOf(Path.DirectorySeparatorChar);
                    string sOriginalPathLocation = sFile.Substring(0, iLastSlash + 1);

                    

                    string sFileText = "";

                    // This default is kept only if reading fails, and that path continues without
                    // writing anything.
                    Encoding enc = Encoding.Default;

                    //Read the file to get all its text
                    StreamReader reader = new StreamReader(sFile, true);

                    try{

                    try
                    {
                        sFileText = reader.ReadToEnd();
                        enc = reader.CurrentEncoding;
                    }
                    catch (Exception ex)
                    {
                        sError += "Could not read file " + sFile;
                        continue;
                    }

                    }
                        finally {
                    if (reader != null) reader.Dispose();
                    }

                    //Get all img matches in item file
                    MatchCollection imgMatches = rxImgTags.Matches(sFileText);

                    //The item is not found if there are fewer matches than the img tag index
                    if (imgMatches.Count < iIndex)
                    {
                        sError += "Error. Item was not found : " + imgTags[i];
                        continue;
                    }


                    Match imgMatch = imgMatches[iIndex];
                    
                    string imgText = imgMatch.Value;

                    //Get src value from the img tag
                    Match matchSrc = rxSrc.Match(imgText);
                    string srcVal = matchSrc.Groups["val"].Value;

                    Image image = null;

                    if (srcVal.StartsWith("http://"))
                    {
                        //Get the actual image from the web
                        WebClient webc = new WebClient();

                        //Save the image to a temp file
                        string sTempPath = Path.GetTempPath();
                        // Every remote image goes to the same temp file name, so each download
                        // replaces the previous one.
                        webc.DownloadFile(srcVal, sTempPath + "\\temp.bmp");
                        image = Image.FromFile(sTempPath + "\\temp.bmp");
                    }
                    else
                    {
                        // Relative src values are resolved against the current directory, so it is
                        // set to the folder of the page being processed. The separator is kept at
                        // the end, so "C:\site\a.html" gives "C:\site\".
                        Environment.CurrentDirectory = sOriginalPathLocation;

                        //Get the image already on local disk
                        image = Image.FromFile(srcVal);
                    }

                    // Both sizes are read before Dispose, which releases the image and its hold on
                    // the file.
                    int srcImageHeight = image.Height;
                    int srcImageWidth = image.Width;
                    image.Dispose();

                    //Check the img tag if it had height and width attribute before
                    //check this http://stackoverflow.com/questions/792030/c-sharp-regex-group-index-question?rq=1
                    Match matchHeight = rxHeight.Match(imgText);

                    if (!matchHeight.Success)
                    {
                        //If it didn't have height attribute, add the new height attribute

                        //add it right after img word
                        //the img tag should start with <img directly so we use imgText.Substring(0, 4)
                        imgText = imgText.Substring(0, 4) + " height=\"" + srcImageHeight.ToString() + "\" " + imgText.Substring(4);
                    }
                    else if (!bNoExisting)
                    {
                        //Replace the existing height value
                        int iValIndex = matchHeight.Groups["val"].Index;
                        int iValLength = matchHeight.Groups["val"].Value.Length;
                        // Only the value text is swapped and the quotes around it are kept. With
                        // height="10" and an image 20 high, the result is height="20".
                        imgText = imgText.Substring(0, iValIndex) + srcImageHeight.ToString() + imgText.Substring(iValIndex + iValLength);
                    }

                    // Width is matched against the text after the height edit, so its group index
                    // is relative to the updated tag.
                    Match matchWidth = rxWidth.Match(imgText);

                    if (!matchWidth.Success)
                    {
                        //If it didn't have width attribute, add the new width attribute

                        //add it right after img word
                        //the img tag should start with <img directly so we use imgText.Substring(0, 4)
                        imgText = imgText.Substring(0, 4) + " width=\"" + srcImageWidth.ToString() + "\" " + imgText.Substring(4);
                    }
                    else if (!bNoExisting)
                    {
                        //Replace the existing width value
                        int iValIndex = matchWidth.Groups["val"].Index;
                        int iValLength = matchWidth.Groups["val"].Value.Length;
                        imgText = imgText.Substring(0, iValIndex) + srcImageWidth.ToString() + imgText.Substring(iValIndex + iValLength);
                    }

                    #region "Have to Overwrite the existing IMG Tag with new Attribute value"
                    // The whole file is rewritten in the encoding the reader detected. Passing
                    // false truncates the file instead of appending to it.
                    StreamWriter writer = new StreamWriter(sFile, false, enc);

                    try{
                    string sBefore = "";
                    //Get text from the file from the beginning til the match index
                    //imgMatch.Index is a position of img tag in the whole file content
                    if (imgMatch.Index != 0)
                    {
                        sBefore = sFileText.Substring(0, imgMatch.Index);
                    }
                    
                    //Get the file text from the match index til the end
                    string sAfter = sFileText.Substring(imgMatch.Index + imgMatch.Value.Length);

                    //Overwrite the file with this
                    writer.Write(sBefore + imgText + sAfter);
                    }
                    finally {
                    if (writer != null) writer.Dispose();
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    sError += "Error occured for item :" + imgTags[i] + "\n\n" + ex.ToString();
                }


            }

            // All errors are reported together after every item has been tried. The exit code is
            // -1 if anything failed and 0 otherwise.
            if (sError != "")
            {
                ShowError(sError);
                ShowUsage();
                Environment.Exit(-1);
            }

            

            #endregion


            Environment.Exit(0);
        }

        /// <summary>
        /// Prints the command-line syntax after any error.
        /// </summary>
        public static void ShowUsage()
        {
            ShowMessage("Updates the width and height attributes of IMG tags in webpage documents.\n" +
                        "\nUsage :\n" +
                        "ImgTagSynchronizer.exe [Folder Path] [File Filter] [-nosubdirectories] [-noexisting]\n" +
                        "\n" +
                        "e.g. ImgTagSynchronizer.exe \"c:\\projects\\mywebpage\" \"*.html;*.htm;*.php;*.aspx\" -noexisting\n" +
                        "\n" +
                        "Folder Path : Path of folder where the webpage documents are.\n" +
                        "File Filter : Filter of files to examine.\n" +
                        "-nosubdirectories : If specified, changes webpage documents of root folder only.\n" +
                        "-noexisting : If specified, does not change existing height and width attributes of IMG tags.\n" +
                        "");
        }

        public static void ShowError(string msg)
        {
            Console.WriteLine("Error" + "\n\n" + msg);
        }

        public static void ShowError(string msg, Exception ex)
        {
            Console.WriteLine("Error" + "\n\n" + msg + "\n\n" + ex.ToString());
        }

        public static void ShowError(Exception ex)
        {
            Console.WriteLine(ex.ToString());
        }

        public static void ShowMessage(string msg)
        {
            Console.WriteLine(msg);
        }
    }
}
