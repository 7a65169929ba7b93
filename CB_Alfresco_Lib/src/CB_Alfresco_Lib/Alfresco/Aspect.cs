/*
 * Holds an aspect's id, name and XML definition; aspects sort by their "Name (Id)" text.
 */
namespace CB_Alfresco_Lib.Alfresco {
   using System;
   using System.Xml;

   public class Aspect : IComparable {
      public readonly string Id;
      public readonly string Name;
      public readonly XmlDocument Xml;

      public Aspect(string id, string name, XmlDocument xml) {
         this.Id = id;
         this.Name = name;
         this.Xml = xml;
      }

      public override string ToString() {
         return Name + " (" + Id + ")";
      }

      /// <summary>
      /// Compares against obj.ToString(), so obj must not be null and may be any type;
      /// string.CompareTo uses the current culture.
      /// </summary>
      public int CompareTo(object obj) {
         return this.ToString().CompareTo(obj.ToString());
      }
   }
}
