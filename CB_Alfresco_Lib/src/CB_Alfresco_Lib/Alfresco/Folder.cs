/*
 * Records a folder's name, link and slash-joined path; for example, parent "A/B" and name "C" give
 * "A/B/C".
 */
namespace CB_Alfresco_Lib.Alfresco {
   public class Folder {
      internal string Name;
      internal string Link;
      internal string Path;

      internal Folder(string name, string link, string parentPath) {
         Name = name;
         Link = link;
         Path = string.IsNullOrEmpty(parentPath) ? Name : parentPath +"/" + Name;
      }
   }
}
