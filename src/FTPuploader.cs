/*
 * Sends one local file to an FTP directory through FtpWebRequest and reports the outcome as text
 * rather than by throwing. Both constructors make the URL end with a slash so upload can append
 * the bare file name, and credentials plus the TLS flag reach the request only when a username was
 * given.
 */
using System;
using System.IO;
using System.Net;

namespace SysVulnCheck
{
    class FTPuploader
    {
        string _ftp_url;
        string _username;
        string _password;
        /// <summary>
        /// The default of true also holds for the one-argument constructor, but has no effect there
        /// because its username is empty.
        /// </summary>
        bool _secure_connection = true;

        public FTPuploader(string ftp_url)
        {
            _ftp_url = normalize_url(ftp_url);
            _username = string.Empty;
            _password = string.Empty;
        }

        public FTPuploader(string ftp_url, string username, string password, bool secure_connection)
        {
            _ftp_url = normalize_url(ftp_url);
            _username = username;
            _password = password;
            _secure_connection = secure_connection;
        }

        public string upload(string filename)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(_ftp_url + Path.GetFileName(filename));
            request.Method = WebRequestMethods.Ftp.UploadFile;

            if (_username != string.Empty)
            {
                request.Credentials = new NetworkCredential(_username, _password);
                request.EnableSsl = _secure_connection;
            }

            Stream file_stream = null;

            string result;

            try
            {
                file_stream = File.OpenRead(filename);
                using (Stream ftp_stream = request.GetRequestStream())
                {
                    file_stream.CopyTo(ftp_stream);
                }

                FtpWebResponse response = (FtpWebResponse)request.GetResponse();

                result = response.StatusDescription;
                response.Close();
            }
            catch (Exception e)
            {
                // Failures become a "TypeName: message" string, so callers must read the returned
                // text to tell success from error.
                result = e.GetType().Name + ": " + e.Message;
            }

            // file_stream is null here only when OpenRead threw; otherwise it is closed on both
            // paths, since the catch never rethrows.
            file_stream?.Close();

            return result;
        }

        string normalize_url(string url)
        {
            string result = url.Trim();

            if (!result.EndsWith("/"))
            {
                result += "/";
            }

            return result;
        }
    }
}
