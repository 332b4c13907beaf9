// A stand-in for the video sites used by tests and manual runs, serving a folder of files; not part of the program.
// This file makes its certificates with openssl: one CA, and one certificate per host signed by that CA.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace WebStandIn
{
    internal class Certificates
    {
        const string Password = "standin";
        static readonly object Gate = new object();
        readonly string folder;
        readonly Dictionary<string, X509Certificate2> byHost = new Dictionary<string, X509Certificate2>();

        public Certificates(string folder) { this.folder = Path.GetFullPath(folder); }

        public string CaPemPath => Path.Combine(folder, "ca.pem");
        string CaKeyPath => Path.Combine(folder, "ca.key");

        public X509Certificate2 CaCertificate => new X509Certificate2(CaPemPath);

        public void EnsureCa()
        {
            lock (Gate)
            {
                if (File.Exists(CaPemPath) && File.Exists(CaKeyPath)) return;
                Directory.CreateDirectory(folder);
                // The name differs from CA to CA, so that a trust store holding an older one takes this one too.
                string tmp = Path.Combine(folder, "ca." + Guid.NewGuid().ToString("N"));
                OpenSsl($"req -x509 -newkey rsa:2048 -nodes -days 3650 -subj \"/CN=WebStandIn CA {Path.GetFileName(tmp).Substring(3, 8)}\" -addext \"basicConstraints=critical,CA:true\" -addext \"keyUsage=critical,keyCertSign,cRLSign\" -keyout \"{tmp}.key\" -out \"{tmp}.pem\"");
                File.Delete(CaKeyPath);
                File.Delete(CaPemPath);
                File.Move(tmp + ".key", CaKeyPath);
                File.Move(tmp + ".pem", CaPemPath);
            }
        }

        public X509Certificate2 ForHost(string host)
        {
            lock (Gate)
            {
                if (byHost.TryGetValue(host, out var cert)) return cert;
                string pfx = Path.Combine(folder, host + ".pfx");
                if (!File.Exists(pfx))
                {
                    string tmp = Path.Combine(folder, host + "." + Guid.NewGuid().ToString("N"));
                    string san = IPAddress.TryParse(host, out _) ? "IP:" + host : "DNS:" + host;
                    try
                    {
                        OpenSsl($"req -x509 -newkey rsa:2048 -nodes -days 825 -subj \"/CN={host}\" -CA \"{CaPemPath}\" -CAkey \"{CaKeyPath}\" -addext \"subjectAltName={san}\" -addext \"basicConstraints=critical,CA:false\" -addext \"extendedKeyUsage=serverAuth\" -keyout \"{tmp}.key\" -out \"{tmp}.pem\"");
                        // Mono reads a PKCS#12 only when openssl made it with -legacy.
                        OpenSsl($"pkcs12 -export -legacy -inkey \"{tmp}.key\" -in \"{tmp}.pem\" -out \"{tmp}.pfx\" -passout pass:{Password}");
                        if (!File.Exists(pfx)) File.Move(tmp + ".pfx", pfx);
                    }
                    finally
                    {
                        foreach (string ext in new[] { ".key", ".pem", ".pfx" }) File.Delete(tmp + ext);
                    }
                }
                cert = new X509Certificate2(pfx, Password, X509KeyStorageFlags.Exportable);
                byHost[host] = cert;
                return cert;
            }
        }

        static void OpenSsl(string arguments)
        {
            var info = new ProcessStartInfo("/usr/bin/openssl", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new IOException("openssl " + arguments + " failed: " + output.Result + errors);
            }
        }
    }
}
