/*
 * Config supplies fixed settings for an updater: application and executable names, the install
 * folder, and the FTP host with its credentials. EmbeddedAssembly loads assemblies stored as
 * manifest resources of the running assembly and caches them by full name. Load must be called for
 * a resource before Get can return it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Net;

namespace MiriVel
{
    public static class Config
    {
        public static string AppName => "KiviERP Güncelleyici";
        public static string RemoteFolder => "KiviERPUpdate";
        public static string AppExe => "KiviERP.exe";
        public static string OldAppExe => "Garlenia TüpNET.exe";       
        public static string LocalPath => GetProFiles + @"\E-Muhasebe";
        /// <summary>
        /// Prefers the x86 Program Files folder when it exists, so LocalPath is C:\Program Files
        /// (x86)\Garlenia\E-Muhasebe there and C:\Program Files\Garlenia\E-Muhasebe otherwise.
        /// </summary>
        public static string GetProFiles => (Directory.Exists(@"C:\Program Files (x86)") ? @"C:\Program Files (x86)" : @"C:\Program Files") + @"\Garlenia";      
        public static string Host = "ftp://ftp.updates.example";
        public static NetworkCredential Credentials = new NetworkCredential("<FTP_USERNAME>", "<FTP_PASSWORD>");
    }

    public class EmbeddedAssembly
    {
        /// <summary>
        /// Shared cache keyed by Assembly.FullName and created on first Load; Dictionary.Add throws
        /// on a repeated name, so each assembly can be added only once.
        /// </summary>
        static Dictionary<string, Assembly> dic;

        public static void Load(string embeddedResource, string fileName)
        {
            if (dic == null)
                dic = new Dictionary<string, Assembly>();
            byte[] ba = null;
            Assembly asm = null;

            using (Stream stm = Assembly.GetExecutingAssembly().GetManifestResourceStream(embeddedResource))
            {
                if (stm == null)
                    throw new Exception(embeddedResource + " is not found in Embedded Resources.");

                ba = new byte[(int)stm.Length];
                stm.Read(ba, 0, (int)stm.Length);
                // Loading from the bytes is tried first; if that throws, the bytes are kept and
                // the code falls through to load from a temporary file.
                try
                {
                    asm = Assembly.Load(ba);
                    dic.Add(asm.FullName, asm);
                    return;
                }
                catch
                {
                    // ignored
                }
            }
            bool fileOk = false;
            string filePath = "";
            using (SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider())
            {               
                // Hashes are compared as hex text with BitConverter's dashes removed, so an
                // existing temp file is reused only when its SHA-1 matches the resource's.
                string fileHash = BitConverter.ToString(sha1.ComputeHash(ba)).Replace("-", string.Empty);
                filePath = Path.GetTempPath() + fileName;
                if (File.Exists(filePath))
                {
                    byte[] bb = File.ReadAllBytes(filePath);
                    string fileHash2 = BitConverter.ToString(sha1.ComputeHash(bb)).Replace("-", string.Empty);                    
                    fileOk = fileHash == fileHash2;                    
                }
                else { fileOk = false; }
            }
            if (!fileOk)
            {
                File.WriteAllBytes(filePath, ba);
            }
            // Whether it was rewritten or reused, the temp copy is what gets loaded and cached.
            asm = Assembly.LoadFile(filePath);
            dic.Add(asm.FullName, asm);
        }
        public static Assembly Get(string assemblyFullName)
        {
            // Returns null when nothing has been loaded or the name is not cached; lookup needs
            // the exact FullName, since the dictionary uses default string comparison.
            if (dic == null || dic.Count == 0) return null;
            if (dic.ContainsKey(assemblyFullName))
                return dic[assemblyFullName];
            return null;
        }
    }
}
