/*
 * Holds the parsed sections by name and in insertion order, and sends each new setting to the
 * section added most recently.
 */
using System.Collections.Specialized;


namespace VirtualValidationAddOnInstaller
{
   public class Sections : NameObjectCollectionBase
   {
      /// <summary>
      /// The last section added; AddSetting writes into it, so AddSection must be called first.
      /// </summary>
      private Section m_Section;

      public Sections() 
      {
      }

      public void AddSection(string name)
      {
         m_Section = new Section(name);
         // NameObjectCollectionBase accepts duplicate keys, so a repeated header adds a second
         // section, and GetSection by name returns the first one.
         BaseAdd(name, m_Section);
      }

      public void AddSetting(string name, string value)
      {
         m_Section.AddSetting(name, value);
      }

      public Section GetSection(string name)
      {
         return (Section)BaseGet(name);
      }

      public Section GetSection(int index)
      {
         return (Section)BaseGet(index);
      }
   }
}
