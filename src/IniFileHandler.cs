/*
 * Parses INI-style text into a Sections collection and writes it back out. ReadFile loads a whole
 * file and passes its text to FromString. FromString walks the lines, opens a section at each
 * bracketed header and adds each name=value pair to the section opened most recently. ToString
 * serialises the collection in insertion order, and WriteFile saves that text as UTF-8. All
 * parsing adds to one Sections instance that is never cleared, so reading twice merges both
 * inputs, and a parse that stops on an error keeps what it added before the faulty line.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;


namespace VirtualValidationAddOnInstaller
{
   public class IniFileHandler
   {
      private Sections m_Sections = new Sections();
      /// <summary>
      /// "\r\n" comes first so Split takes a Windows line break as one separator rather than "\r"
      /// then "\n", which would produce extra empty lines; element 0 is also the line break that
      /// ToString writes.
      /// </summary>
      readonly string[] LineEndings = { "\r\n", "\n", "\r"}; 

      public IniFileHandler()
      {
      }

      public Sections Sections
      {
         get { return m_Sections; }
      }

      public Section GetSection(string name)
      {
         return Sections.GetSection(name);
      }

      public Section GetSection(int index)
      {
         return Sections.GetSection(index);
      }

      public bool ReadFile(string strINIFile,
                           Logger logger)
      {
         logger.WriteLog("Read ini file: \"" + strINIFile + "\"");
         bool rval;
         try
         {
            StreamReader sr = File.OpenText(strINIFile);
            string fileString = sr.ReadToEnd();
            sr.Close();
            sr.Dispose();
            // FromString rethrows any exception after logging it, and the catch below turns that
            // into false, so callers of ReadFile get a bool rather than an exception.
            rval = FromString(fileString, logger);
         }
         catch (Exception e)
         {
            logger.WriteLog("Error reading ini file: \"" + strINIFile +
                            "\", exception: \"" + e.Message + "\".");
            rval = false;
         }
         logger.WriteLog("Finished reading ini file.");
         return rval;
      }

      public bool FromString(string iniFileString,
                             Logger logger)
      {
         logger.WriteLog("Decode ini file from string");
         bool rval = true;
         int lineCounter = 0;
         try
         {
            string[] lines = iniFileString.Split(LineEndings, StringSplitOptions.None);
            string currentSectionName = string.Empty;
            foreach (string line in lines)
            {
               // Counted before the skip checks, so error messages give the 1-based physical line
               // number, with blank and comment lines included.
               lineCounter++;
               string pLine = line.Trim();
               // Blank lines and lines whose first non-space character is ';' are ignored.
               if (pLine.Length > 0 && !pLine.StartsWith(";"))
               {
                  if (pLine.StartsWith("["))
                  {
                     // Takes the text between the first and last characters, e.g. "[ GUI ]" gives
                     // " GUI ", which the next line trims to "GUI".
                     currentSectionName = pLine.Substring(1, pLine.Length - 2);
                     currentSectionName = currentSectionName.Trim();
                     if (0 < currentSectionName.Length)
                     {
                        m_Sections.AddSection(currentSectionName);
                     }
                     else
                     {
                        logger.WriteLog("Error in line " + lineCounter + ": empty section name.");
                        rval = false;
                        // The first error ends parsing, and the lines after it are not read.
                        break;
                     }
                  }
                  else
                  {
                     // line does not start with "["
                     if (0 < currentSectionName.Length)
                     {
                        string name = string.Empty;
                        string value = string.Empty;

                        // Only the first '=' splits the line, so "path = a=b" gives name "path"
                        // and value "a=b"; an empty value such as "x=" is accepted.
                        int pos = pLine.IndexOf("=");
                        if (-1 != pos)
                        {
                           name = pLine.Substring(0, pos).Trim();
                           value = pLine.Substring(pos + 1, pLine.Length - (pos + 1)).Trim();
                           if (0 < name.Length)
                           {
                              // Goes into the section added last, which is why a pair before any
                              // header is rejected below.
                              m_Sections.AddSetting(name, value);
                           }
                           else
                           {
                              logger.WriteLog("Error in line " + lineCounter + ": empty name in name = value pair.");
                              rval = false;
                              break;
                           }
                        }
                        else
                        {
                           logger.WriteLog("Error in line " + lineCounter + ": no '=' found.");
                           rval = false;
                           break;
                        }
                     }
                     else
                     {
                        logger.WriteLog("Error in line " + lineCounter + ": name = value not allowed without preceding section header.");
                        rval = false;
                        break;
                     }
                  }
               }
            }
         }
         catch (Exception e)
         {
            logger.WriteLog("Error decoding ini file string, exception: \"" + e.Message + "\".");
            rval = false;
            // After logging, the exception is passed on, so a failure shows both in the log and as
            // an exception to the caller.
            throw e;
         }
         logger.WriteLog("Finished decoding ini file from string. " +
                         lineCounter + " lines read");
         return rval;
      }

      public void WriteFile(string fileName,
                            Logger logger)
      {
         try
         {
            string txt = ToString();
            // If there are no sections or ToString failed, the text is empty and nothing is
            // written, so no file is created or truncated.
            if ((null != txt) && (txt.Length > 0))
            {
               // FileMode.Create replaces any existing content of the file.
               using (FileStream fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
               {
                  // Encoding.UTF8 writes a byte order mark at the start of the file.
                  using (StreamWriter streamWriter = new StreamWriter(fileStream, Encoding.UTF8))
                  {
                     streamWriter.Write(txt);
                  }
               }
            }
         }
         catch (Exception e)
         {
            logger.WriteLog("Can't write ini file \"" + fileName +
                           "\": Exception: \"" + e.Message + "\".");
            throw;
         }
      }

      public override string ToString()
      {
         string txt = string.Empty;
         try
         {
            StringBuilder sb = new StringBuilder();
            // Sections are written in index order, which is the order they were added.
            for (int i = 0; i < Sections.Count; i++)
            {
               Section pSection = Sections.GetSection(i);
               sb.Append("[");
               sb.Append(pSection.Name);
               sb.Append("]");
               sb.Append(LineEndings[0]);
               // A name with several stored values is written as one name=value line per value.
               foreach (string nameKey in pSection.Settings.Keys)
               {
                  IList<string> valueList = pSection.Settings[nameKey];
                  foreach (string value in valueList)
                  {
                     sb.Append(nameKey);
                     sb.Append("=");
                     sb.Append(value);
                     sb.Append(LineEndings[0]);
                  }
               }
               // A blank line follows each section; e.g. section GUI with a=x.exe gives "[GUI]",
               // "a=x.exe" and an empty line, each ended by "\r\n".
               sb.Append(LineEndings[0]);
            }
            txt = sb.ToString();
         }
         catch (Exception)
         {
            // Any failure gives an empty string rather than partial text.
            txt = string.Empty;
         }

         return txt;
      }
   }
}
