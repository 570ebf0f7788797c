/*
 * Updates a connected decoder from firmware files kept in a TombstoneFirmware folder beside the
 * application. Execute lists the files whose version is newer than the decoder's, uploads them all
 * over FTP and installs the first .tgz file. It then reboots, reads the new version back, checks
 * that nothing newer remains, validates the install and updates the FTP password.
 * FindAvailableFirmwareUpdates runs both before and after the install, so the decoder's
 * FirmwareVersion must be refreshed in between. Every failure leaves Execute as a DecoderException
 * or a DecoderOperationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

using GalaSoft.MvvmLight.Messaging;

using libTucson;
using Dranetia.Phoenix.Common.Constants;
using Dranetia.Phoenix.Common.Logging;
using Dranetia.Phoenix.Common.Messages;
using Dranetia.Phoenix.UI.Tucson.Exceptions;
using Dranetia.Phoenix.UI.Tucson.Decoders;

namespace Dranetia.Phoenix.UI.Tucson.Core.Update
{
    public class DecoderUpdater
    {
        /// <summary>
        /// Decoders reporting a version below this are never offered updates.
        /// </summary>
        private static readonly TombstoneVersion MIN_VERSION_TO_UPGRADE = new TombstoneVersion("0.0.0.63");
        private readonly string _tombstoneFirmwareLocation;
        private const string _firmwareExtension = ".tgz";

        public DecoderUpdater()
        {
            _tombstoneFirmwareLocation = Path.Combine(CommonDirectories.AppDirectory, "TombstoneFirmware");
            Log.InfoFormat1("Looking for firmware in {0}.", _tombstoneFirmwareLocation);
        }

        /// <summary>
        /// When set, every file in the folder counts as an update and the post-install check for
        /// remaining updates is skipped.
        /// </summary>
        private static bool ForceUpdate => Properties.Settings.Default.ForceUpdate;

        public async Task Execute(Decoder decoder)
        {
            try
            {
                if (decoder.IsConnected)
                {
                    var firmwareUpdates = FindAvailableFirmwareUpdates(decoder);
                    if (!firmwareUpdates.Any())
                    {
                        Log.DebugFormat1("No firmware update available for {0}.", decoder.IP);
                        return;
                    }

                    // The start message is sent only once there is something to upload.
                    Messenger.Default.Send<SystemUpdatesStartedMessage>(new SystemUpdatesStartedMessage());

                    await UploadFirmware(decoder, firmwareUpdates);

                    // FileInfo.Extension includes the dot, so only a file ending in ".tgz" is
                    // installed; other files are uploaded but not installed.
                    var fwInfo = firmwareUpdates.FirstOrDefault(x => x.Extension == _firmwareExtension);
                    if (fwInfo != null && fwInfo.Extension != null)
                    {
                        await decoder.FileInstall(fwInfo.FileName);
                        await decoder.Reboot();
                        // Status is read after the reboot so that FirmwareVersion reflects the
                        // installed build before the next search.
                        var status = await decoder.GetStatus();
                        decoder.FirmwareVersion = new TombstoneVersion(status.SysVersion);
                        Log.Info($"Decoder updated to {decoder.FirmwareVersion}");

                        // A file still newer than the refreshed version means the install did not
                        // take. For example, a decoder now at 2.1.0-12 with a 2.1.0-15 file in the
                        // folder fails here.
                        var moreUpdates = FindAvailableFirmwareUpdates(decoder);
                        if (!ForceUpdate && moreUpdates.Any())
                        {
                            throw new DecoderOperationException($"Decoder {decoder.MonitorConfig.IPAddress} update failed");
                        }
                        await decoder.InstallValidate();

                        if (!await decoder.TryUpdateFtpPassword())
                        {
                            throw new DecoderOperationException($"Could not update FTP password after update");
                        }
                    }
                    else
                    {
                        throw new DecoderOperationException("Unable to update Decoder. Check firmware files.");
                    }
                }
            }
            catch (DecoderException)
            {
                // A DecoderException passes through unchanged; any other exception is wrapped with
                // its message and kept as the inner exception.
                throw;
            }
            catch (Exception dex)
            {
                throw new DecoderOperationException(dex.Message, dex);
            }
        }

        /// <summary>
        /// Checks if firmware is available on the local machine
        /// </summary>
        /// <param name="decoder">Decoder whose firmware version the available files are compared against</param>
        /// <returns>List of available firmware updates</returns>
        private List<FirmwareInfo> FindAvailableFirmwareUpdates(Decoder decoder)
        {
            // Directory.GetFiles throws when the folder is missing, and Execute wraps that as a
            // DecoderOperationException.
            string[] filePaths = Directory.GetFiles(_tombstoneFirmwareLocation);
            var availableUpdates = new List<FirmwareInfo>();

            if (filePaths == null || !filePaths.Any() || decoder.FirmwareVersion.CompareTo(MIN_VERSION_TO_UPGRADE) < 0)
            {
                return availableUpdates;
            }

            foreach (var filePath in filePaths)
            {
                // Every file in the folder is parsed, so its name needs a version that
                // TombstoneVersion accepts; FirmwareInfo shows the expected form.
                var fInfo = new FirmwareInfo(filePath);
                // Only strictly newer files qualify: a file at 2.1.0-12 is skipped for a decoder
                // already at 2.1.0-12.
                if (ForceUpdate || (fInfo.Version.CompareTo(decoder.FirmwareVersion) > 0))
                {
                    availableUpdates.Add(fInfo);
                }
            }

            return availableUpdates;
        }

        /// <summary>
        /// Builds an FTP MKD request that uses FTPS when the decoder asks for it, along with the
        /// decoder's current FTP password.
        /// </summary>
        private FtpWebRequest BuildMakeDirectoryRequest(Decoder decoder, Uri link)
        {
            var request = WebRequest.Create(link) as FtpWebRequest;
            request.EnableSsl = decoder.UsesFtps;
            request.Method = "MKD";
            request.Credentials = new NetworkCredential("phoenix", decoder.GetFtpPassword());
            return request;
        }

        private async Task UploadFirmware(Decoder decoder, IList<FirmwareInfo> firmwareInfo)
        {
            try
            {
                if (firmwareInfo != null || firmwareInfo.Count == 2)
                {
                    bool firmwareFolderCreated = false;

                    foreach (var fInfo in firmwareInfo)
                    {
                        string folder = fInfo.FileName.Remove(fInfo.FileName.Length - 4);
                        FtpWebRequest ftpClient;

                        // Clearing old copies and creating the folder repeat on each pass until an
                        // MKD reply reports PathnameCreated. After that, later files go straight
                        // to upload under folders derived from their own names.
                        if (!firmwareFolderCreated)
                        {
                            var link = new Uri(string.Format("ftp://{0}/{1}", decoder.MonitorConfig.IPAddress.ToString(), folder));
                            try
                            { 
                                // Errors while removing earlier copies are ignored so that the
                                // upload still proceeds.
                                RemoveFirmwareFilesFromDecoder(decoder, firmwareInfo);
                            }
                            catch (Exception)
                            {
                            }

                            // An FTP error reply surfaces as an exception from GetResponseAsync
                            // and is wrapped by the outer catch.
                            using (var resp = await BuildMakeDirectoryRequest(decoder, link).GetResponseAsync() as FtpWebResponse)
                            {
                                if (resp.StatusCode == FtpStatusCode.PathnameCreated)
                                {
                                    firmwareFolderCreated = true;
                                }
                            }
                        }

                        Uri uri = new Uri(string.Format("ftp://{0}/{1}/{2}", decoder.MonitorConfig.IPAddress.ToString(), folder, fInfo.FileName));
                        ftpClient = WebRequest.Create(uri) as FtpWebRequest;
                        // A binary STOR in active mode without keep-alive, using the same
                        // credentials as the folder request.
                        ftpClient.Method = "STOR";
                        ftpClient.EnableSsl = decoder.UsesFtps;
                        ftpClient.UseBinary = true;
                        ftpClient.UsePassive = false;
                        ftpClient.KeepAlive = false;
                        ftpClient.Credentials = new NetworkCredential("phoenix", decoder.GetFtpPassword());

                        using (FileStream fs = File.OpenRead(Path.Combine(_tombstoneFirmwareLocation, fInfo.FileName)))
                        {
                            // The whole file is read into memory and written to the request stream
                            // in one call.
                            var buffer = new byte[fs.Length];
                            fs.Read(buffer, 0, buffer.Length);
                            using (Stream requestStream = await ftpClient.GetRequestStreamAsync())
                            {
                                await requestStream.WriteAsync(buffer, 0, buffer.Length);
                                await requestStream.FlushAsync();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every upload failure, including folder creation, becomes a
                // DecoderOperationException prefixed with "Upload update failed: ".
                throw new DecoderOperationException("Upload update failed: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Deletes each listed file from its folder on the decoder, then removes the folder of the
        /// last file it tried. Errors in the deletion loop are swallowed, so deletion stops at the
        /// first failure; a failed directory removal, by contrast, throws to the caller.
        /// </summary>
        private void RemoveFirmwareFilesFromDecoder(Decoder decoder, IList<FirmwareInfo> firmwareInfo)
        {
            if (firmwareInfo != null)
            {
                string dirLocation = string.Empty;
                string fileToRemove = string.Empty;
                try
                {
                    foreach (var fInfo in firmwareInfo)
                    {
                        // Entries without a name, an extension or a parsed version are skipped and
                        // never set the folder to remove.
                        if (!string.IsNullOrEmpty(fInfo.FileName) && !string.IsNullOrEmpty(fInfo.Extension) && fInfo.Version != null)
                        {
                            dirLocation = fInfo.FileName.Remove(fInfo.FileName.Length - 4);
                            fileToRemove = fInfo.FileName;
                            FtpWebRequest ftpClient = (FtpWebRequest)WebRequest.Create(new Uri(string.Format("ftp://{0}/{1}/{2}", decoder.MonitorConfig.IPAddress.ToString(), dirLocation, fileToRemove)));
                            ftpClient.Method = "DELE";
                            ftpClient.EnableSsl = decoder.UsesFtps;
                            ftpClient.Credentials = new NetworkCredential("phoenix", decoder.GetFtpPassword());
                            using (FtpWebResponse resp = (FtpWebResponse)ftpClient.GetResponse())
                            {
                                // Anything other than FileActionOK throws, which ends the loop
                                // through the empty catch.
                                if (resp.StatusCode != FtpStatusCode.FileActionOK)
                                {
                                    throw new DecoderOperationException("Unable to delete " + fileToRemove + " from decoder");
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

                // Runs only if at least one deletion was attempted, and targets the folder of that
                // last attempt.
                if (!string.IsNullOrEmpty(dirLocation) && !string.IsNullOrEmpty(fileToRemove))
                {
                    FtpWebRequest ftpDelDir = (FtpWebRequest)WebRequest.Create(new Uri(string.Format("ftp://{0}/{1}", decoder.MonitorConfig.IPAddress.ToString(), dirLocation)));
                    ftpDelDir.Method = "RMD";
                    ftpDelDir.EnableSsl = decoder.UsesFtps;
                    ftpDelDir.Credentials = new NetworkCredential("phoenix", decoder.GetFtpPassword());
                    using (FtpWebResponse resp = (FtpWebResponse)ftpDelDir.GetResponse())
                    {
                        if (resp.StatusCode != FtpStatusCode.FileActionOK)
                        {
                            throw new DecoderOperationException("Unable to remove directory " + dirLocation + " from decoder");
                        }
                    }
                }
            }
        }
    }
}
