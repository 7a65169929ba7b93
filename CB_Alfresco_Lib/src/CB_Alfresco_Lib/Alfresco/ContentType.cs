/*
 * Holds a content type's id, name and XML definition. Only this assembly can create one, and
 * content types sort by their "Name (Id)" text.
 */
namespace CB_Alfresco_Lib.Alfresco {
   using System;
   using System.Xml;

   public class ContentType : IComparable {
      internal readonly string Id;
      internal readonly string Name;
      internal readonly XmlDocument Xml;

      internal ContentType(string id, string name, XmlDocument xml) {
         this.Id = id;
         this.Name = name;
         this.Xml = xml;
      }

      public override string ToString() {
         return Name + " (" + Id + ")";
      }

      /// <summary>
      /// obj must be non-null, and its ToString text is compared using the current culture.
      /// </summary>
      public int CompareTo(object obj) {
         return ToString().CompareTo(obj.ToString());
      }
   }
}
