/*
 * Exception with a fixed message saying that no Alfresco server was found at a URL.
 */
namespace CB_Alfresco_Lib.Alfresco.Exceptions {
   using System;

   internal class UrlIsNotAlfresco : Exception {
      internal UrlIsNotAlfresco() : base("No Alfresco server found at this URL.") {
      }
   }
}
