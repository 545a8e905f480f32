/*
 * Copies one application certificate, the first *.der file that fops lists in applicationCertPath,
 * into the kepserverUaCertPath folder under the same file name, unless a file of that name is
 * already there. Calls on one instance run one at a time under a lock, and any exception is logged
 * and rethrown as InvalidOperationException.
 */
using common;
using Serilog;
using System;
using System.IO;
using System.Linq;

namespace kepserver_ua_connection
{
    public class MelvilinUAServer : IMelvilinUAServer
    {
        private readonly string applicationCertPath;
        private readonly IFileOps fops;
        private readonly string kepserverUaCertPath;
        /// <summary>
        /// Guards UpdateCertificate so that concurrent calls on this instance never check and copy
        /// at the same time.
        /// </summary>
        private readonly object lock_updateCertificate = new();

        public MelvilinUAServer(IFileOps fops, string applicationCertPath, string kepserverUaCertPath)
        {
            this.applicationCertPath = applicationCertPath;
            this.fops = fops;
            this.kepserverUaCertPath = kepserverUaCertPath;
        }


        public void UpdateCertificate()
        {
            try
            {
                lock (lock_updateCertificate)
                {
                    var files = fops.GetFiles(applicationCertPath, "*.der");
                    // A null or empty list, or a null first entry, only logs a warning and returns
                    // without raising an exception.
                    if (files == null || files.Count() == 0 || files[0] == null)
                    {
                        Log.Warning($"[{nameof(UpdateCertificate)}] Certificate not found.");
                        return;   
                    }
                    string originCertificate = files[0];
                    // Keeps the source file name, so app.der becomes kepserverUaCertPath/app.der.
                    string destinationCertificate = Path.Combine(kepserverUaCertPath, Path.GetFileName(originCertificate));
                    // An existing file of that name is left as it is, because the contents are
                    // never compared.
                    if (!fops.Exists(destinationCertificate))
                    {
                        fops.CreateDirectory(kepserverUaCertPath);
                        fops.Copy(originCertificate, destinationCertificate);
                        Log.Debug($"[{nameof(UpdateCertificate)}] Copied {originCertificate} to {destinationCertificate} - {files.Count()} found");
                    }
                    else
                    {
                        Log.Debug($"[{nameof(UpdateCertificate)}] Certificate exists");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"[{nameof(UpdateCertificate)}] Failed due to " + e.ToString());
                throw new InvalidOperationException("Application Instance Certificate cannot be copied to Melvilin UA Server trust store", e);
            }
        }
    }
}
