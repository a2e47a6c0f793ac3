/*
 * Runs a TFTP server through which one device, chosen by IP address, fetches firmware images and
 * uploads status files while an update window is open. StartUpdate sets the target address and
 * opens the window, and requests from any other address or outside the window are refused. Reads
 * are served from embedded byte arrays or from files under the server folder. Writes put
 * model_info.csv into memory, data.zip into a new file and checkpoint names into throwaway
 * streams. Accepted transfers are tracked in a static list so StopUpdate can cancel them;
 * progress, completion and errors go to a CallbackTftpServer, and a finished model_info.csv is
 * parsed and its model reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using IPHornV2Updater;
using Tftp.Net;
using Tftp.Net.Trace;

namespace IPHornV2Updater
{
    class TftpServerHander : IDisposable
    {
        TftpServer server;

        /// <summary>
        /// Holds the body of the most recent model_info.csv upload; each new upload replaces it,
        /// and ParseModel reads it once that transfer finishes.
        /// </summary>
        static MemoryStream memStreamModelInfoCsv = null;

        /// <summary>
        /// Accepted transfers still running, so CancelAll can reach them; each is removed when it
        /// finishes, fails or is cancelled.
        /// </summary>
        static List<ITftpTransfer> listTransfer = new List<ITftpTransfer>();
        /// <summary>
        /// Used as a flag: set while an update window is open, and read without blocking by
        /// IsUpdating.
        /// </summary>
        static ManualResetEvent eventUpdating = new ManualResetEvent(false);
        /// <summary>
        /// Device address as text; a request is accepted only when its endpoint address prints
        /// exactly the same.
        /// </summary>
        static string targetAddress = null;

        /// <summary>
        /// Static like the callback below, so all instances share them and the last constructor
        /// call sets both.
        /// </summary>
        static string ServerDirectory;
        static CallbackTftpServer internalCallback;

        /// <summary>
        /// Initial capacity only; the memory streams grow as data arrives.
        /// </summary>
        const int bufferSize = 100;

        //
        //  private resource
        static byte[] bytes_file_IP_A1_SERIES_v2_1_0 = Properties.Resources.file_IP_A1_SERIES_v2_1_0;
        static byte[] bytes_file_imx6ull_var_dart_6ulcustomboard_nand_sd_card = Properties.Resources.file_imx6ull_var_dart_6ulcustomboard_nand_sd_card;
        static byte[] bytes_file_imx6ull_var_dart_ipa1sc15_nand_sd_card = Properties.Resources.file_imx6ull_var_dart_ipa1sc15_nand_sd_card;
        static byte[] bytes_file_meldaria_nwpa_initramfs_image_imx6ul_var_dart_cpio = Properties.Resources.file_meldaria_nwpa_initramfs_image_imx6ul_var_dart_cpio;
        static byte[] bytes_file_zImage = Properties.Resources.file_zImage;

        /// <summary>
        /// Only disposes the server; static state such as the transfer list and the update flag is
        /// left as it is.
        /// </summary>
        public void Dispose()
        {
            if ( server != null )
            {
                server.Dispose();
                server = null;
            }
        }

        /// <summary>
        /// Registers the static request handlers; nothing listens until Start is called.
        /// </summary>
        public TftpServerHander(string serverDirectory, CallbackTftpServer callback)
        {
            ServerDirectory = serverDirectory;

            server = new TftpServer();
            internalCallback = callback;

            server.OnReadRequest += new TftpServerEventHandler(server_OnReadRequest);
            server.OnWriteRequest += new TftpServerEventHandler(server_OnWriteRequest);
        }

        public void Start()
        {
            server.Start();
        }

        /// <summary>
        /// The folder is wiped and recreated before the window opens, so a data.zip from an earlier
        /// run can't get the new upload refused. The target address is stored before the event is
        /// set, so it is already in place when requests start being accepted.
        /// </summary>
        public void StartUpdate(string ipaddress)
        {
            WorkDir.Removedir(ServerDirectory);
            Directory.CreateDirectory(ServerDirectory);
            targetAddress = ipaddress;
            eventUpdating.Set();
        }

        /// <summary>
        /// The window is closed before cancelling, so no new request is accepted while running
        /// transfers are cancelled with an access-violation error. Removedir ignores failures, so a
        /// file still open may leave the folder in place.
        /// </summary>
        public void StopUpdate()
        {
            WorkDir.Removedir(ServerDirectory);
            eventUpdating.Reset();
            targetAddress = null;
            CancelAll(TftpErrorPacket.AccessViolation);
        }

        public static bool IsUpdating()
        {
            return eventUpdating.WaitOne(0);
        }

        /// <summary>
        /// Handles uploads from the device. The filename decides where the data goes, and anything
        /// unlisted is refused, as are the names of the images this server hands out.
        /// </summary>
        private static void server_OnWriteRequest(ITftpTransfer transfer, EndPoint client)
        {
            IPEndPoint ipEndPoint = client as IPEndPoint;
            //  Reject if we are not updating.
            if (IsUpdating() == false || ipEndPoint == null || targetAddress != ipEndPoint.Address.ToString())
            {
                CancelTransfer(transfer, TftpErrorPacket.AccessViolation);
                return;
            }

            string filename = transfer.Filename;

            switch (filename)
            {
                case "model_info.csv":
                    // A fresh stream per upload, so a second model_info.csv does not append to the
                    // first.
                    memStreamModelInfoCsv = new MemoryStream(bufferSize);
                    StartTransfer(transfer, memStreamModelInfoCsv, Direction.Write);
                    break;

                //  Reject device -->  PC upload.
                case "zImage":
                case "imx6ull-var-dart-ipa1sc15-nand-sd-card.dtb":
                case "imx6ull-var-dart-6ulcustomboard-nand-sd-card.dtb":
                case "meldaria-nwpa-initramfs-image-imx6ul-var-dart.cpio.gz":
                case "IP-A1_SERIES.bin":
                    CancelTransfer(transfer, TftpErrorPacket.AccessViolation);
                    break;

                //  Prepare to download data.zip
                case "data.zip":
                    //  Unable to overwrite files.
                    string filePath = Path.Combine( ServerDirectory, transfer.Filename);
                    // Refusing here, together with FileMode.CreateNew below, keeps an existing
                    // data.zip from being overwritten.
                    if (File.Exists(filePath))
                    {
                        CancelTransfer(transfer, TftpErrorPacket.AccessViolation);
                        return;
                    }
                    OutputTransferStatus(transfer, "Accepting write request from " + client?.ToString() );
                    // The sharing flags let other code read or delete the file while the device is
                    // still writing it.
                    Stream streamDataZip = new FileStream(filePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read | FileShare.Delete);
                    StartTransfer(transfer, streamDataZip, Direction.Write);
                    break;

                //  Define check points.
                case "download1":
                case "rebooting":
                case "download2":
                case "extract_start":
                case "extract_end":
                case "convert_start":
                case "convert_end":
                case "write":
                case "done":
                case "abort":
                    // The content is discarded; the stage is signalled by the filename reaching
                    // the callback through OnStart and OnFinished.
                    Stream streamCheckPoint = new MemoryStream(bufferSize);
                    StartTransfer(transfer, streamCheckPoint, Direction.Write);
                    break;

                default:
                    CancelTransfer(transfer, TftpErrorPacket.AccessViolation);
                    break;
            }
        }

        /// <summary>
        /// Handles downloads by the device. Five fixed image names are served from embedded bytes,
        /// whatever ServerDirectory holds. Any other name is looked up as a file under
        /// ServerDirectory, and refused with FileNotFound if it is absent.
        /// </summary>
        private static void server_OnReadRequest(ITftpTransfer transfer, EndPoint client)
        {
            IPEndPoint ipEndPoint = client as IPEndPoint;
            //  Reject if we are not updating.
            if (IsUpdating() == false || ipEndPoint == null || targetAddress != ipEndPoint.Address.ToString())
            {
                CancelTransfer(transfer, TftpErrorPacket.AccessViolation);
                return;
            }

            if (transfer.Filename == "IP-A1_SERIES.bin")
            {
                OutputTransferStatus(transfer, "Accepting request from " + client?.ToString());
                // Each request gets its own MemoryStream over the shared array, so concurrent
                // reads keep separate positions.
                var updaterStream = new MemoryStream(bytes_file_IP_A1_SERIES_v2_1_0);
                StartTransfer(transfer, updaterStream, Direction.Read);
                return;
            }

            if (transfer.Filename == "imx6ull-var-dart-6ulcustomboard-nand-sd-card.dtb")
            {
                OutputTransferStatus(transfer, "Accepting request from " + client?.ToString());
                var imageStream = new MemoryStream(bytes_file_imx6ull_var_dart_6ulcustomboard_nand_sd_card);
                StartTransfer(transfer, imageStream, Direction.Read);
                return;
            }

            if (transfer.Filename == "imx6ull-var-dart-ipa1sc15-nand-sd-card.dtb")
            {
                OutputTransferStatus(transfer, "Accepting request from " + client?.ToString());
                var imageStream = new MemoryStream(bytes_file_imx6ull_var_dart_ipa1sc15_nand_sd_card);
                StartTransfer(transfer, imageStream, Direction.Read);
                return;
            }

            if (transfer.Filename == "meldaria-nwpa-initramfs-image-imx6ul-var-dart.cpio.gz")
            {
                OutputTransferStatus(transfer, "Accepting request from " + client?.ToString());
                var imageStream = new MemoryStream(bytes_file_meldaria_nwpa_initramfs_image_imx6ul_var_dart_cpio);
                StartTransfer(transfer, imageStream, Direction.Read);
                return;
            }

            if (transfer.Filename == "zImage")
            {
                OutputTransferStatus(transfer, "Accepting request from " + client?.ToString());
                var imageStream = new MemoryStream(bytes_file_zImage);
                StartTransfer(transfer, imageStream, Direction.Read);
                return;
            }

            // Path.Combine returns a rooted Filename as is; the prefix check below refuses that
            // too. The separator keeps a sibling folder whose name starts with the same name out.
            var file = new FileInfo(Path.Combine(ServerDirectory, transfer.Filename));

            //  Directory traversal prevention
            if (!file.FullName.StartsWith(ServerDirectory + Path.DirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase))
            {
                // Example: with ServerDirectory C:\srv, the name ..\srv2\a resolves to C:\srv2\a,
                // which lacks the C:\srv\ prefix and is refused. The comparison ignores case, as
                // Windows paths do.
                CancelTransfer(transfer, TftpErrorPacket.AccessViolation);
                return;
            }

            if (file.Exists)
            {
                OutputTransferStatus(transfer, "Accepting request from " + client?.ToString());
                var fileStream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                StartTransfer(transfer, fileStream, Direction.Read);
            }
            else
            {
                CancelTransfer(transfer, TftpErrorPacket.FileNotFound);
            }
        }

        /// <summary>
        /// Handlers are attached and the callback is stored in UserContext before Start, so the
        /// static handlers can find it. OnStart runs before any data moves, and the transfer joins
        /// listTransfer so CancelAll can reach it.
        /// </summary>
        private static void StartTransfer(ITftpTransfer transfer, Stream stream, Direction direction)
        {
            transfer.OnProgress += new TftpProgressHandler(transfer_OnProgress);
            transfer.OnError += new TftpErrorHandler(transfer_OnError);
            transfer.OnFinished += new TftpEventHandler(transfer_OnFinished);

            transfer.UserContext = internalCallback;
            ((CallbackTftpServer)transfer.UserContext).OnStart(transfer, direction);

            listTransfer.Add(transfer);
            transfer.Start(stream);
        }

        /// <summary>
        /// Also used for requests that were never started; for those, Remove simply returns false.
        /// </summary>
        private static void CancelTransfer(ITftpTransfer transfer, TftpErrorPacket reason)
        {
            OutputTransferStatus(transfer, "Cancelling transfer: " + reason.ErrorMessage);
            listTransfer.Remove(transfer);
            transfer.Cancel(reason);
        }
        /// <summary>
        /// Works on a copy because CancelTransfer removes entries from listTransfer, which would
        /// break a foreach over the list itself. Clearing first leaves those removals with nothing
        /// to do.
        /// </summary>
        public static void CancelAll(TftpErrorPacket reason)
        {
            ITftpTransfer[] arrayTransCopy = listTransfer.ToArray();
            listTransfer.Clear();
            foreach( var t in arrayTransCopy )
            {
                CancelTransfer(t, reason);
            }
        }

        /// <summary>
        /// Drops the failed transfer from tracking and reports the error to the callback that
        /// StartTransfer stored.
        /// </summary>
        private static void transfer_OnError(ITftpTransfer transfer, TftpTransferError error)
        {
            var callback = transfer.UserContext as CallbackTftpServer;
            listTransfer.Remove(transfer);
            callback.OnError(transfer, error);
            OutputTransferStatus(transfer, "Error: " + error);
        }

        /// <summary>
        /// Reads the third comma-separated field of the uploaded CSV as UTF-8: "x,y,M10" gives M
        /// and "x,y,Q5" gives Q. Any other first letter gives Unknown. Fewer than three fields, or
        /// no upload yet (a null stream), also gives Unknown, through the catch.
        /// </summary>
        static ModelType ParseModel()
        {
            try
            {
                byte[] bytes = memStreamModelInfoCsv.ToArray();
                string strCsv = System.Text.Encoding.UTF8.GetString(bytes);
                var items = strCsv.Split(new char[] { ',' });
                string strModel = items[2];
                if (strModel.StartsWith("M"))  return ModelType.M;
                if (strModel.StartsWith("Q"))  return ModelType.Q;
            }
            catch( Exception )
            {
                return ModelType.Unknown;
            }
            return ModelType.Unknown;
        }

        /// <summary>
        /// The callback hears OnFinished before OnNotifyModel, and the model is parsed only after
        /// the whole CSV has arrived.
        /// </summary>
        private static void transfer_OnFinished(ITftpTransfer transfer)
        {
            var callback = transfer.UserContext as CallbackTftpServer;
            listTransfer.Remove(transfer);
            callback.OnFinished(transfer);
            if (transfer.Filename == "model_info.csv")
            {
                ModelType modelType = ParseModel();
                callback.OnNotifyModel( modelType );
            }
            OutputTransferStatus(transfer, "Finished");
        }

        /// <summary>
        /// Forwards progress to the callback that StartTransfer stored in UserContext.
        /// </summary>
        private static void transfer_OnProgress(ITftpTransfer transfer, TftpTransferProgress progress)
        {
            ((CallbackTftpServer)transfer.UserContext).OnProgress(transfer, progress);
        }

        /// <summary>
        /// Every status message in this class passes through here; the body is empty, so they have
        /// no effect.
        /// </summary>
        private static void OutputTransferStatus(ITftpTransfer transfer, string message)
        {
            //  Debug only
        }

    }
}
