/*
 * Declares a combinable flag set of SSL/TLS protocol versions, and a choice between ticket and
 * basic authorization.
 */
namespace CB_Alfresco_Lib {
   using System;

   [Flags]
   public enum TlsVersion {
      None = 0,
      SSL30 = 1 << 0,
      TLS10 = 1 << 1,
      TLS11 = 1 << 2,
      TLS12 = 1 << 3,
      TLS13 = 1 << 4,
   }

   public enum AuthorizationMode {
      Ticket,
      BasicAuthentication
   }
}
