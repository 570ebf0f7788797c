using System;
using System.IO;
using Dranetia.Phoenix.Common.Logging;
using Dranetia.Phoenix.UI.Tucson.Decoders;
using System.Net;
using System.Threading.Tasks;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Pulls one decoder's compressed system log over FTP or FTPS and then removes it from the
    /// decoder. One instance serves one decoder.
    /// </summary>
    public class DecoderLogDownload
    {
        private readonly Decoder _decoder;

        /// <summary>
        /// The constructor requires a target Decoder.
        /// </summary>
        /// <param name="decoder"></param>
        public DecoderLogDownload(Decoder decoder)
        {
            _decoder = decoder;
        }

        /// <summary>
        /// Will copy the log file from the Tucson decoder to the
        /// localDestinationPath (designed to be a client machine).
        /// </summary>
        /// <param name="localDestinationPath"></param>
        public async Task GetZippedDecoderLog(string localDestinationPath)
        {
            // The decoder reports the path of the log it produced. A null or empty path means
            // there is nothing to fetch, so no file is written and nothing is deleted.
            string remoteFile = await _decoder.GetSysLog();

            if (string.IsNullOrEmpty(remoteFile))
            {
                return;
            }

            // Only the file name is kept, so the FTP URL is resolved against the login folder
            // rather than the full path the decoder reported.
            string remoteFilename = Path.GetFileName(remoteFile);

            string host = _decoder.MonitorConfig.IPAddress.ToString();
            // The local file is named after the decoder address, e.g. "10.0.0.5.log.gz" in the
            // destination folder. A second download for the same address overwrites it.
            string localFile = $"{localDestinationPath}\\{host}.log.gz";

            // A failed download throws, so the log is only deleted from the decoder once copied.
            Download(host, remoteFilename, localFile);
            delete(host, remoteFilename);
        }

        /// <summary>
        /// Copies the remote file to localFile in 2048-byte chunks. Any failure is logged at debug
        /// level and rethrown.
        /// </summary>
        public void Download(string host, string remoteFile, string localFile)
        {
            FileStream localStream = null;
            Stream ftpStream = null;
            FtpWebResponse response = null;

            try
            {
                var request = (FtpWebRequest)FtpWebRequest.Create($"ftp://{host}/" + remoteFile);
                // FTPS is used only when the decoder says it supports it. The user name is fixed
                // and the password comes from the decoder.
                request.EnableSsl = _decoder.UsesFtps;
                request.Credentials = new NetworkCredential("phoenix", _decoder.GetFtpPassword());
                request.UseBinary = true;
                request.UsePassive = true;
                // Binary mode keeps the gzip bytes intact. Without it, line-ending translation
                // could corrupt the archive.
                request.KeepAlive = true; 
                request.Method = WebRequestMethods.Ftp.DownloadFile;
                response = (FtpWebResponse)request.GetResponse();
                ftpStream = response.GetResponseStream();
                // FileMode.Create truncates any existing file, and it is opened only after the
                // server has answered.
                localStream = new FileStream(localFile, FileMode.Create);

                const int bufferSize = 2048;
                byte[] buffer = new byte[bufferSize];

                // A read of zero bytes marks the end of the stream. An empty remote file leaves an
                // empty local file.
                int bytesRead = ftpStream.Read(buffer, 0, bufferSize);
                while (bytesRead > 0)
                {
                    localStream.Write(buffer, 0, bytesRead);
                    bytesRead = ftpStream.Read(buffer, 0, bufferSize);
                }
            }
            catch (Exception ex)
            {
                Log.DebugException(ex);
                throw;
            }
            finally
            {
                // The streams are closed in reverse order of opening, and each is null-checked
                // because an early throw leaves the later ones unset.
                localStream?.Close();
                ftpStream?.Close();
                response?.Close();
            }
        }

        /// <summary>
        /// Remove the file from the decoder
        /// </summary>
        /// <param name="host">IP address of the decoder.</param>
        /// <param name="deleteFile">filename of the file to delete, relative to the decoder storage folder.</param>
        public void delete(string host, string deleteFile)
        {
            FtpWebResponse response = null;

            try
            {
                var request = (FtpWebRequest)WebRequest.Create($"ftp://{host}/{deleteFile}");
                request.EnableSsl = _decoder.UsesFtps;
                request.Credentials = new NetworkCredential("phoenix", _decoder.GetFtpPassword());
                request.UseBinary = true;
                request.UsePassive = true;
                request.KeepAlive = true;
                request.Method = WebRequestMethods.Ftp.DeleteFile;
                response = (FtpWebResponse)request.GetResponse();
                // A delete that reports any status other than FileActionOK is only logged.
                // Exceptions are also logged and not rethrown.
                if (response.StatusCode != FtpStatusCode.FileActionOK)
                {
                    Log.DebugFormat2("Could not delete file {0} from {1}", deleteFile, host);
                }
            }
            catch (Exception ex)
            {
                Log.DebugException(ex);
            }
            finally
            {
                response?.Close();
            }
        }
    }
}
