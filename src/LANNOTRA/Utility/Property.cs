/*
 * Reads, edits and writes an INI-style text file held in memory as an ordered list of sections.
 * INI is a collection of SectionGroup objects, and each holds a Property list of Pair key/value
 * entries. The constructor parses the file if it exists. ReadINI and WriteINI then search sections
 * and keys linearly by exact string match. When updating at once is enabled, WriteINI rewrites the
 * whole file through Save after every change, so comments and blank lines in the original are not
 * kept.
 */
using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace LANNOTRA
{
    public class Pair
    {
        /// <summary>
        /// Plain key and value strings; the split happens at the first '=', so the value may itself
        /// contain '='.
        /// </summary>
        public string key, val;

        public Pair() { }
    }

    public class Property : CollectionBase
    {
        /// <summary>
        /// Returns the new count as a short, so counts above 32767 would wrap.
        /// </summary>
        public short Add(Pair pI)
        {
            base.List.Add(pI);
            return (short)List.Count;
        }


        /// <summary>
        /// Returns -1 when the index is past the end; a negative index reaches the underlying list,
        /// which throws.
        /// </summary>
        public short RemoveAt(short index)
        {
            if (index >= base.List.Count) return -1;
            base.List.RemoveAt(index);
            return (short)List.Count;
        }

        public Pair this[short index]
        {
            get
            {
                return (Pair)base.List[index];
            }
            set
            {
                base.List[index] = value;
            }
        }
    }

    public class SectionGroup
    {
        private string sectionID;
        public Property pairList;

        public SectionGroup(string id)
        {
            sectionID = id;
            pairList = new Property();
        }

        /// <summary>
        /// Clears the section name as well as its pairs, so Section() returns an empty string
        /// afterwards.
        /// </summary>
        public void Clear()
        {
            sectionID = string.Empty;
            pairList.Clear();
        }

        public string Section()
        {
            return sectionID;
        }

        public short PairCount()
        {
            return (short)this.pairList.Count;
        }
    }

    public class INI : CollectionBase
    {
        string iniFile = string.Empty;
        bool m_bExist = false;
        /// <summary>
        /// When true, every WriteINI call rewrites the whole file immediately.
        /// </summary>
        bool updateAtOnce = true;

        /// <summary>
        /// A missing file leaves the collection empty with m_bExist false, and the first save
        /// creates the file.
        /// </summary>
        public INI(string strFile, bool updateRightAway)
        {
            updateAtOnce = updateRightAway;

            iniFile = strFile;
            FileInfo theFI = new FileInfo(this.iniFile);
            if (theFI.Exists == false)
            {
                m_bExist = false;
                return;
            }
            else
            {
                m_bExist = true;
                LoadINI(iniFile);
            }
        }

        bool LoadINI(string file)
        {
            bool retVal = false;

            string strLine;
            string section, key;
            string val;

            char[] theEqual = { '=' };

            if (!m_bExist)
                return false;			//ini文件都不存在，怎么读？

            if (this.iniFile.Length == 0)
                return false;		//读取的文件名不对啊

            val = string.Empty;

            StreamReader inFile = new StreamReader(this.iniFile, Encoding.Default);

            while (inFile.EndOfStream != true)
            {
                strLine = inFile.ReadLine().Trim();
                strLine = Regex.Replace(strLine, @"^[ \t]+|[ \t]+$", "");		//去掉头上和尾上的空格和TAB。

                // Lines of three characters or fewer are skipped, as are lines starting with '/',
                // ';' or '*', so a short pair such as "a=1" is dropped.
                if (strLine.Length > 3 && strLine.Substring(0, 1) != "/" && strLine.Substring(0, 1) != ";" && strLine.Substring(0, 1) != "*")
                {

                    if (Regex.IsMatch(strLine, @"\[[^\]]*\]") == true)
                    {
                        // Any bracketed text makes the line a section header; the name keeps
                        // everything except brackets, spaces and tabs, so "[ Com 1 ]" becomes
                        // "Com1".
                        section = Regex.Replace(strLine, @"\[|\]| |	", "");

                        //添加分组
                        SectionGroup theGroup = new SectionGroup(section);
                        Add(theGroup);
                    }
                    else if (strLine.IndexOf("=") != -1)
                    {
                        String[] pair = strLine.Split(theEqual, 2);
                        key = Regex.Replace(pair[0], @"^[ \t]+|[ \t]+$", "");
                        val = Regex.Replace(pair[1], @"^[ \t]+|[ \t]+$", "");

                        // An empty value continues onto the following lines: each non-blank line
                        // is appended until a blank line or the end of file. For example "Cmds="
                        // followed by "AB", "CD" and an empty line gives "ABCD". These lines are
                        // consumed even if they look like sections.
                        if (val == "")
                        {
                            for (string next = ""; inFile.EndOfStream == false; )
                            {
                                next = inFile.ReadLine().Trim();
                                if (next.Length > 0) val += next;
                                else
                                    break;
                            }
                        }

                        Pair thePair = new Pair();

                        thePair.key = key;
                        thePair.val = val;

                        // The pair joins the most recently added section, so each pair must come
                        // after at least one header.
                        Property thePairList = this[(short)(Count - 1)].pairList;

                        //把键＝值对加到分组中去。找这工夫，我都能写个Hash Table了^_^
                        thePairList.Add(thePair);
                    }
                }
            }
            inFile.Close();

            return retVal;
        }

        public bool ReadINI(String secStr, String keyStr, String defaultStr, ref String valStr)
        {
            bool retVal = false;
            Property theProperty;

            short groupIndex, propertyIndex;

            // All sections and keys are scanned without stopping early, so with duplicates the
            // last match wins.
            for (groupIndex = 0; groupIndex < this.Count; groupIndex++)
            {
                SectionGroup theGroup = this[groupIndex];

                if (theGroup.Section() == secStr)
                {
                    theProperty = theGroup.pairList;
                    for (propertyIndex = 0; propertyIndex < theProperty.Count; propertyIndex++)
                    {
                        if (theProperty[propertyIndex].key == keyStr)
                        {
                            valStr = theProperty[propertyIndex].val;
                            retVal = true;
                        }
                    }
                }
            }

            // The default is used only when no match was found; otherwise valStr keeps the value
            // that was read.
            if (!retVal) valStr = defaultStr;

            return retVal;
        }

        public bool WriteINI(String secStr, String keyStr, String valStr)
        {
            bool retVal = false;

            bool foundSec = false;
            short foundSecIndex = -1;

            for (short groupIndex = 0; groupIndex < this.Count; groupIndex++)
            {
                SectionGroup theGroup = this[groupIndex];

                if (theGroup.Section() == secStr)
                {
                    foundSec = true;
                    foundSecIndex = groupIndex;

                    Property theProperty = theGroup.pairList;
                    for (short propertyIndex = 0; propertyIndex < theProperty.Count; propertyIndex++)
                    {
                        // Every matching key in every matching section is replaced with a new
                        // Pair.
                        if (theProperty[propertyIndex].key == keyStr)
                        {
                            Pair thePair = new Pair();
                            thePair.key = keyStr;
                            thePair.val = valStr;
                            this[groupIndex].pairList[propertyIndex] = thePair;
                            retVal = true;
                        }
                    }
                }
            }

            if (!foundSec)		//如果找不到Section，说明ini文件里没有这一段，创建一个吧～
            {
                SectionGroup newGroup = new SectionGroup(secStr);
                Pair thePair = new Pair();
                thePair.key = keyStr;
                thePair.val = valStr;
                newGroup.pairList.Add(thePair);
                Add(newGroup);
            }
            else
            {
                // The missing key is appended to the last section whose name matched.
                if (!retVal)	//如果找不到关键字，那么就创建一个，放到Section的最后
                {
                    Pair thePair = new Pair();
                    thePair.key = keyStr;
                    thePair.val = valStr;
                    this[foundSecIndex].pairList.Add(thePair);
                }
            }

            if (updateAtOnce) Save(iniFile);

            // True only when an existing key was overwritten; adding a new section or key returns
            // false, although the value is still stored and saved.
            return retVal && foundSec;
        }

        public bool RemoveSection(string secStr)
        {
            bool retVal = false;

            for (short i = 0; i < this.Count; i++)
            {
                if (this[i].Section() == secStr)
                {
                    this.RemoveAt(i);
                    retVal = true;
                }
            }

            return retVal;
        }

        public short Add(SectionGroup pI)
        {
            base.List.Add(pI);
            return (short)List.Count;
        }

        public short RemoveAt(short index)
        {
            if (index >= base.List.Count) return -1;
            base.List.RemoveAt(index);
            return (short)List.Count;
        }

        /// <summary>
        /// A negative index or one past the end throws from the underlying list.
        /// </summary>
        public SectionGroup this[short index]
        {
            get
            {
                return (SectionGroup)base.List[index];
            }
            set
            {
                base.List[index] = value;
            }
        }

        /// <summary>
        /// Overwrites the target file completely, writing each section followed by its key=value
        /// lines; a value joined from continuation lines is written back on a single line.
        /// </summary>
        public bool Save(string file)
        {
            if (string.IsNullOrEmpty(file)) file = iniFile;

            StreamWriter outFile = new StreamWriter(file, false, Encoding.Default);

            for (short groupIndex = 0; groupIndex < this.Count; groupIndex++)
            {
                SectionGroup theGroup = this[groupIndex];
                outFile.WriteLine("[" + theGroup.Section() + "]");

                for (short pairIndex = 0; pairIndex < theGroup.pairList.Count; pairIndex++)
                {
                    Pair thePair = theGroup.pairList[pairIndex];
                    outFile.WriteLine(thePair.key + "=" + thePair.val);
                }
            }
            outFile.Close();

            return true;
        }
    }
}
