/*
 * Wraps one HttpListenerContext behind IHttpListenerContextWrapper, setting response status, type,
 * length and headers, and reading the request's method and URL. WriteGetResponseToFile streams a
 * file from disk as a download attachment. Headers must be set before it is called, since they go
 * out with the first body bytes.
 */
using System.Net;
using MeshServersCommon.code.FileManagement;
using System.IO;

namespace MeshServersCommon.code.HttpWrapper
{
    public class HttpListenerContextWrapper : IHttpListenerContextWrapper
    {
        private readonly HttpListenerContext _context;
        private readonly IFileSystemUtils _fileSystemUtils = new FileSystemUtils();
        

        public HttpListenerContextWrapper(HttpListenerContext context)
        {
            _context = context;
        }

        public void SetContentLength64(long value)
        {
            _context.Response.ContentLength64 = value;
        }

        public void SetContentType(string value)
        {
            _context.Response.ContentType = value;
        }

        public void SetStatusCode(int value)
        {
            _context.Response.StatusCode = value;
        }

        public string GetHttpMethod()
        {
            return _context.Request.HttpMethod;
        }

        public string[] GetRequestUrlSegments()
        {
            return _context.Request.Url.Segments;
        }

        public void WriteGetResponseToFile(string filePath, string fileName)
        {
            using (var input = _fileSystemUtils.FileOpenRead(filePath))
            {
                // The response goes out unchunked, with a Content-disposition header naming the
                // file, so a browser saves it under fileName instead of displaying it.
                _context.Response.SendChunked = false;
                _context.Response.AddHeader("Content-disposition", "attachment; filename=" + fileName);
                WriteToBuffer(input);
                _context.Response.OutputStream.Close();
            }
        }

        public void SetAppendHeader(string name, string value)
        {
            _context.Response.AppendHeader(name, value);
        }

        public string GetRequestUrlLocalPath()
        {
            return _context.Request.Url.LocalPath;
        }

        public void Close()
        {
            _context.Response.Close();
        }

        public void Close(byte[] responseEntity, bool willBlock)
        {
            _context.Response.Close(responseEntity, willBlock);
        }

        private void WriteToBuffer(FileStream fileStream)
        {
            // The file is copied in 64 KiB (65,536-byte) pieces, each flushed to the client at
            // once; a 150 KiB file goes out as 64, 64 and 22 KiB.
            const int bufferSize = 64*1024; //64Kb chunks
            var buffer = new byte[bufferSize];
            // Disposing the BinaryWriter also closes the response output stream.
            using (var writer = new BinaryWriter(_context.Response.OutputStream))
            {
                int bytesRead;
                while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    writer.Write(buffer, 0, bytesRead);
                    writer.Flush();
                }
                writer.Close();
            }
        }
    }
}
