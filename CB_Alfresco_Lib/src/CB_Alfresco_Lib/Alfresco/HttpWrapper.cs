/*
 * Sends HTTP requests through HttpWebRequest: JSON posts that return text, XML gets, deletes, Atom
 * puts, and Atom entry posts that stream a file as Base64. Each call builds its own request with
 * keep-alive off for every method except Delete. When credentials text is given, it adds a Basic
 * Authorization header. Before sending, it sets the process-wide
 * ServicePointManager.SecurityProtocol from the allowed TlsVersion flags. Replies go through Reply
 * or XmlReply, which read the whole body as text or parse it into an XmlDocument.
 */
namespace CB_Alfresco_Lib.Alfresco {
   using System;
   using System.IO;
   using System.Net;
   using System.Text;
   using System.Xml;

   internal class HttpWrapper {
      /// <summary>
      /// ORs in one protocol for each set flag from SSL30 to TLS12, and None gives 0; for example,
      /// TLS11|TLS12 gives Tls11|Tls12.
      /// </summary>
      internal static SecurityProtocolType Security(TlsVersion sslAllowedVersions) {
         return (sslAllowedVersions.HasFlag(TlsVersion.SSL30) ? SecurityProtocolType.Ssl3 : 0)
            | (sslAllowedVersions.HasFlag(TlsVersion.TLS10) ? SecurityProtocolType.Tls : 0)
            | (sslAllowedVersions.HasFlag(TlsVersion.TLS11) ? SecurityProtocolType.Tls11 : 0)
            | (sslAllowedVersions.HasFlag(TlsVersion.TLS12) ? SecurityProtocolType.Tls12 : 0);
      }

      /// <summary>
      /// Posts JSON as UTF-8 without an Authorization header and returns the reply body as text; a
      /// non-success status throws from GetResponse.
      /// </summary>
      internal static string Post(string command, string jsonRequest, TlsVersion sslAllowedVersions) {
         byte[] data = Encoding.UTF8.GetBytes(jsonRequest);
         HttpWebRequest request = (HttpWebRequest)WebRequest.Create(command);
         request.KeepAlive = false;
         request.ContentType = "application/json";
         request.Method = "Post";
         request.ContentLength = data.Length;
         // The setting is static, so it applies to every request in the process and not just to
         // this one.
         ServicePointManager.SecurityProtocol = Security(sslAllowedVersions);
         using (Stream stream = request.GetRequestStream()) { stream.Write(data, 0, data.Length); }
         return Reply(request, sslAllowedVersions);
      }

      internal static XmlDocument Get(string command, string authorization, TlsVersion sslAllowedVersions) {
         HttpWebRequest request = (HttpWebRequest)WebRequest.Create(command);
         if (!string.IsNullOrEmpty(authorization)) {
            // The credentials text is UTF-8 encoded and then Base64 encoded, so the header carries
            // exactly the string that was passed in.
            request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(authorization));
         }
         request.KeepAlive = false;
         request.ContentType = "text/xml";
         request.Method = "GET";
         ServicePointManager.SecurityProtocol = Security(sslAllowedVersions);
         return XmlReply(request, sslAllowedVersions);
      }

      internal static HttpStatusCode Delete(string command, string authorization, TlsVersion sslAllowedVersions) {
         HttpWebRequest request = (HttpWebRequest)WebRequest.Create(command);
         if (!string.IsNullOrEmpty(authorization)) {
            request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(authorization));
         }
         request.Method = "DELETE";
         ServicePointManager.SecurityProtocol = Security(sslAllowedVersions);
         try {
            using (WebResponse response = request.GetResponse()) { return ((HttpWebResponse)response).StatusCode; }
         } catch (Exception) {
            return HttpStatusCode.BadRequest;
         }
      }

      /// <summary>
      /// Unlike Delete, errors from GetResponse propagate to the caller, so only a success code is
      /// returned.
      /// </summary>
      internal static HttpStatusCode Put(string command, string xmlRequest, string authorization, TlsVersion sslAllowedVersions) {
         byte[] data = Encoding.UTF8.GetBytes(xmlRequest);
         HttpWebRequest request = (HttpWebRequest)WebRequest.Create(command);
         if (!string.IsNullOrEmpty(authorization)) {
            request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(authorization));
         }
         request.KeepAlive = false;
         request.ContentType = "application/atom+xml; type=entry";
         request.Method = "PUT";
         request.ContentLength = data.Length;
         ServicePointManager.SecurityProtocol = Security(sslAllowedVersions);
         using (Stream stream = request.GetRequestStream()) { stream.Write(data, 0, data.Length); }
         using (WebResponse response = request.GetResponse()) { return ((HttpWebResponse)response).StatusCode; }
      }

      /// <summary>
      /// Posts an atom entry made of head, the file's content as Base64 (none when fileName is
      /// null) and tail, and returns the reply entry. Chunked transfer sends chunkSize bytes of the
      /// file a piece, noChunk one body with its Content-Length; timeout is in seconds, 0 keeps the
      /// default. Errors surface from GetResponse.
      /// </summary>
      internal static XmlDocument PostEntry(string command, string head, string fileName, string tail, bool noChunk, int chunkSize, int timeout, string authorization, TlsVersion sslAllowedVersions) {
         byte[] first = Encoding.UTF8.GetBytes(head);
         byte[] last = Encoding.UTF8.GetBytes(tail);
         // A null fileName means there is no file part, so only head and tail are sent.
         long length = fileName == null ? 0 : new FileInfo(fileName).Length;
         HttpWebRequest request = (HttpWebRequest)WebRequest.Create(command);
         if (!string.IsNullOrEmpty(authorization)) {
            request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(authorization));
         }
         request.KeepAlive = false;
         request.ContentType = "application/atom+xml;type=entry";
         request.Method = "POST";
         if (timeout > 0) {
            // Seconds become milliseconds, both for getting the stream and response and for stream
            // reads and writes.
            request.Timeout = request.ReadWriteTimeout = timeout * 1000;
         }
         if (noChunk) {
            // Base64 of n bytes is 4*ceil(n/3) characters, written here as (n+2)/3*4. For example,
            // a 100-byte head, a 10-byte file and a 20-byte tail give 100+16+20 = 136.
            request.ContentLength = first.Length + (length + 2) / 3 * 4 + last.Length;
         } else {
            request.SendChunked = true;
            // Without buffering, each piece goes out as it is written instead of the whole body
            // being held in memory.
            request.AllowWriteStreamBuffering = false;
         }
         ServicePointManager.SecurityProtocol = Security(sslAllowedVersions);
         using (Stream stream = request.GetRequestStream()) {
            stream.Write(first, 0, first.Length);
            if (fileName != null) {
               // The buffer has room for up to two carried bytes plus a full read of chunkSize
               // bytes.
               chunkSize = Math.Max(chunkSize, 3);
               byte[] buffer = new byte[chunkSize + 2];
               int kept = 0, read;
               using (FileStream file = File.OpenRead(fileName)) {
                  // Up to two bytes wait for the next piece, so that the Base64 pieces join up.
                  while ((read = file.Read(buffer, kept, chunkSize)) > 0) {
                     // Example with chunkSize 1000: a first read of 1000 bytes encodes 999 and
                     // carries 1. The next read lands after the carried byte, giving 1001 bytes;
                     // it encodes 999 and carries 2. Multiples of 3 encode with no padding, so the
                     // pieces join into the Base64 of the whole file.
                     int whole = (kept + read) / 3 * 3;
                     // An empty write would end a chunked body early.
                     if (whole > 0) {
                        byte[] piece = Encoding.ASCII.GetBytes(Convert.ToBase64String(buffer, 0, whole));
                        stream.Write(piece, 0, piece.Length);
                     }
                     kept = kept + read - whole;
                     // The carried bytes move to the front so that the next read appends after
                     // them.
                     Array.Copy(buffer, whole, buffer, 0, kept);
                  }
               }
               // Only these last 1 or 2 bytes get '=' padding, which matches a single Base64
               // encoding of the whole file.
               if (kept > 0) {
                  byte[] rest = Encoding.ASCII.GetBytes(Convert.ToBase64String(buffer, 0, kept));
                  stream.Write(rest, 0, rest.Length);
               }
            }
            if (last.Length > 0) {
               stream.Write(last, 0, last.Length);
            }
         }
         return XmlReply(request, sslAllowedVersions);
      }

      /// <summary>
      /// Reads the whole reply as text; StreamReader decodes it as UTF-8 unless a byte order mark
      /// says otherwise.
      /// </summary>
      private static string Reply(HttpWebRequest request, TlsVersion sslAllowedVersions) {
         ServicePointManager.SecurityProtocol = Security(sslAllowedVersions);
         using (WebResponse response = request.GetResponse()) {
            using (Stream stream = response.GetResponseStream()) {
               using (StreamReader reader = new StreamReader(stream)) { return reader.ReadToEnd(); }
            }
         }
      }

      /// <summary>
      /// HTTP failures surface from GetResponse, and a body that is not well-formed XML becomes an
      /// Exception with a fixed message.
      /// </summary>
      private static XmlDocument XmlReply(HttpWebRequest request, TlsVersion sslAllowedVersions) {
         ServicePointManager.SecurityProtocol = Security(sslAllowedVersions);
         using (WebResponse response = request.GetResponse()) {
            using (Stream stream = response.GetResponseStream()) {
               using (XmlTextReader reader = new XmlTextReader(stream)) {
                  XmlDocument xmlDoc = new XmlDocument();
                  try {
                     xmlDoc.Load(reader);
                  } catch (Exception) {
                     throw new Exception("Invalid xml server reply.");
                  }
                  return xmlDoc;
               }
            }
         }
      }
   }
}
