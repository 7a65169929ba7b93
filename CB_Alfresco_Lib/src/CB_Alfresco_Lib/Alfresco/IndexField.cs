/*
 * Holds an index field's id, name and property type; ToString gives only the name.
 */
namespace CB_Alfresco_Lib.Alfresco {
   public class IndexField {
      internal readonly string Id;
      internal readonly string Name;
      internal readonly string PropertyType;

      internal IndexField(string id, string name, string propertyType) {
         Id = id;
         Name = name;
         PropertyType = propertyType;
      }

      public override string ToString() {
         return Name;
      }
   }
}
