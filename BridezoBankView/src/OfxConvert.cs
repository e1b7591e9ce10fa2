using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using log4net;

namespace Bridezo.BankView
{
    /// <summary>
    /// Helper Utilities for OFX Convert module
    /// </summary>
    public static class OfxConvert
    {
        #region Private Members
        private static readonly Encoding EncodeFlavor = Encoding.UTF8;

        #endregion

        #region Public Methods
        /// <summary>
        /// Translates and SGML file into an XML file.  Each closing SGML tag is
        /// is changed to a closing XML tag.  This effectively explicitly 
        /// tell the SGML file about the hierarchy of its elementws allowing
        /// it to be parsed as an XML file.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="outFileName"></param>
        /// <returns>absolute path of new XML formatted file</returns>
        public static string ConvertOfxSgmlToXml_File(string filename, string outFileName = null)
        {
            // Remove empty space above and below
            filename = BV_Utilities.TrimSpecial(filename);

            Tuple<int, int> sgmlHeader;
            var closetags = FindSgmlClosetags(filename, out sgmlHeader);

            string s = SGMLtoXML_FileToStr(filename, closetags, sgmlHeader);

            // Create output file name if not supplied
            if (string.IsNullOrEmpty(outFileName))
            {
                FileInfo info = new FileInfo(filename);
                outFileName = Path.Combine(info.DirectoryName, Path.GetFileNameWithoutExtension(info.Name) + "_XML.xml");
            }
            
            // Write String to file
            BV_Utilities.WriteFile(outFileName, s);

            return outFileName;
        }



        public static string ConvertOfxSgmlToXML_Str(string s , bool stripSgmlHeader = false)
        {
            // Remove empty space above and below
            s = BV_Utilities.TrimSpecial(s);
            Tuple<int, int> ofxIntroBlock = FindSgmlHeader(s);

            if (stripSgmlHeader)
            {
                s = StripSGMLHeader(s, ofxIntroBlock);
            }

            int startIndex = ofxIntroBlock.Item1;

            var closeTags = FindClosetagsEngine(s, startIndex);
            string returnXml = null;
            if(closeTags.Count > 0)
            {
                returnXml = SGMLtoXML_StrToStr(s, closeTags);
            }
            else
            {
                returnXml = s;
            }
            return returnXml;
        }

        /// <summary>
        /// Conversion for direct to string manipulation
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string ConvertStringSgmlToXml(string s)
        {
            // Remove empty space above and below
            s = BV_Utilities.TrimSpecial(s);

            // Find location of XML declaration
            int startIndex = locateXmlDecl(s);

            // Find the closing tags if any
            var closeTags = FindClosetagsEngine(s, startIndex);

            // Write string to string
            s =  SGMLtoXML_StrToStr(s, closeTags);

            return s;
        }

        public static bool isXmlFormat (string s)
        {
            Tuple<int, int> tplHeader = FindSgmlHeader(s);
            int startIndex = tplHeader.Item2;
            return (FindClosetagsEngine(s, startIndex).Count == 0);
        }
        #endregion

        #region Private Methods

        public static int locateXmlDecl(string s)
        {
            string pattern = @"<\s*\?xml.*?>";
            Match m = Regex.Match(s, pattern);
            if (!m.Success)
                // so start of file
                return 0;
            int endIndex = m.Index + m.Length;
            return endIndex;
        }
        /// <summary>
        /// Find the OFX ... /OFX text boundries
        /// </summary>
        /// <param name="s"></param>
        private static Tuple<int, int> FindSgmlHeader(string s)
        {
            string pattern = @"<\s*OFX\s*>";
            Match m = Regex.Match(s, pattern);
            if(!m.Success)
            {
                throw new Exception("No valid opening OFX element");
            }

            pattern = @"<\s*/{1}\s*OFX\s*?>";
            if (!Regex.Match(s, pattern).Success)
            {
                throw new Exception("No valid closing OFX element");
            }

            int startIndex = locateXmlDecl(s);
            int endIndex = m.Index > 0 ? m.Index - 1 : 0;
            return Tuple.Create<int, int>(startIndex, endIndex);
        }

        private static string StripSGMLHeader(string s, Tuple<int, int> ofxIntroBlock)
        {
            StringBuilder bldr = new StringBuilder();
            int start = ofxIntroBlock.Item1;
            int end = ofxIntroBlock.Item2;
            for (int i = 0; i < s.Length; i++)
            {
                if (i < start || i > end)
                    bldr.Append(s[i]);
            }
            return bldr.ToString();
        }
        /// <summary>
        /// Finds the missing closing tags needed to make SGML file XML formatted
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="sgmlHeader"></param>
        /// <returns></returns>
        private static List<Tuple<int, string>> FindSgmlClosetags(string filename, out Tuple<int, int> sgmlHeader)
        {
            // creates a Stream Reader with UTF8 encoding 
            // and reads the opening headder and returns the
            // tag strings

            StringBuilder bldr = new StringBuilder();
            int index;
            using (StreamReader textin = new StreamReader(filename, EncodeFlavor))
            {
                while ((index = textin.Read()) != -1)
                {
                    bldr.Append((char)index);
                }
            }
            string file = bldr.ToString();

            // Find SGML header block
            sgmlHeader = FindSgmlHeader(file);

             return FindClosetagsEngine(file, sgmlHeader.Item2);

        }

        private static List<Tuple<int, string>> FindClosetagsEngine(string file, int startIndex = 0)
        {
            int lastClosingBracketIndex = file.LastIndexOf(">");
            int index = startIndex;
            int prevIndex = index;
            Regex preg = new Regex("<([^/].*?)>");
            List<Tuple<int, string>> closetags = new List<Tuple<int, string>>();

            while (index < lastClosingBracketIndex)
            {

                prevIndex = index;

                // Grab next tag 
                // <
                //   Q   No '/' after <
                //   Q   NOT greedy (greedy is everything even an '/' )
                // >
                Match m1 = preg.Match(file, index);
                string tagname = m1.Groups[1].Value;

                int endOfOpenTagIndex = m1.Index + m1.Length;
                if (endOfOpenTagIndex < prevIndex)
                    break;

                // Find next instance of open tag
                Regex opreg = new Regex("<" + tagname + @"\b*?>");
                Match om = opreg.Match(file, endOfOpenTagIndex);

                // Find next instance of closing tag
                Regex clreg = new Regex(@"</{1}" + tagname + @"\b*?>");
                Match cm = clreg.Match(file, endOfOpenTagIndex);

                // Missing closing tag somewhere in middle
                if (!cm.Success || cm.Success && om.Success && om.Index < cm.Index)
                {
                    int startOfClosetag = file.IndexOf('<', endOfOpenTagIndex);
                    string correctedcl = "</" + tagname + ">";
                    closetags.Add(Tuple.Create<int, string>(startOfClosetag, correctedcl));
                    index = startOfClosetag;
                }
                else //Both tags found next to each other, no missing closing tag
                {
                    index = endOfOpenTagIndex;
                }

            }

            return closetags;
        }
         /// <summary>
        ///  Write the XML file
        /// </summary>
        /// <param name="sgml"></param>
        /// <param name="tags"></param>
        /// <param name="removeSpaces"></param>
        /// <returns></returns>
        private static string SGMLtoXML_StrToStr(string sgml
                                                 , List<Tuple<int, string>> tags
                                                 , bool removeSpaces = false)
        {
            StringBuilder bldr = new StringBuilder();
            int lastLocation = 0, count = 0;

            for (int i = 0; i < tags.Count; i++)
            {
                for (int j = 0; j < (tags[i].Item1 - lastLocation); j++)
                {
                    BV_Utilities.editedAppend(sgml[count], bldr, removeSpaces);
                    count++;
                }
                bldr.Append(tags[i].Item2);
                lastLocation = tags[i].Item1;
            }
            for (; count < sgml.Length; count++)
                BV_Utilities.editedAppend(sgml[count], bldr, removeSpaces);

            return bldr.ToString();

        }
        /// <summary>
        ///  Write the XML file
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="xmlclosetags"></param>
        /// <param name="skipIndexRange"></param>
        /// <param name="removeSpaces"></param>
        /// <returns></returns>
        private static string SGMLtoXML_FileToStr(string filename
                                                 , List<Tuple<int, string>> xmlclosetags
                                                 , Tuple<int, int> skipIndexRange
                                                 , bool removeSpaces = false)
        {
            StringBuilder bldr = new StringBuilder();
            using StreamReader infile = new StreamReader(filename, EncodeFlavor);
            int count = 0;

            // Move beyond OFX header Block

            int start = skipIndexRange.Item1;
            int end = skipIndexRange.Item2;

            for (; count < start; count++)
                BV_Utilities.editedAppend((char)infile.Read(), bldr, false);

            for (; count <= end; count++)
                infile.Read();

            int data;

            for (int i = 0; i < xmlclosetags.Count; i++)
            {
                //Now just reading the characters from the file minding the 
                //skip indices.
                for (; count < xmlclosetags[i].Item1; count++)
                    BV_Utilities.editedAppend((char)infile.Read(), bldr, removeSpaces);
                bldr.Append(xmlclosetags[i].Item2);

            }
            while ((data = infile.Read()) != -1)
                BV_Utilities.editedAppend((char)data, bldr, removeSpaces);

            return bldr.ToString();

        }



        #endregion
    }
}
