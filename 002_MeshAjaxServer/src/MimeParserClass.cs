/*
 * Parses a multipart/form-data request body incrementally, handing back each part's content in
 * chunks as input arrives. ReadFetch first tries Fetch on bytes already buffered; only when that
 * yields nothing does it read up to 16 KB more from the request into the accumulator and try
 * again. Fetch is a state machine over that buffer: state 0 expects the opening boundary, state 1
 * reads a part's header block or the closing "--", and state 2 returns body bytes until the next
 * delimiter. Consumed bytes are cut from the front of the accumulator.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace MeshAjaxServer
{
    public class MimeParserClass
    {
        private HttpListenerRequest request;
        private byte[] boundary;
        private static byte[] boundary3 = UTF8Encoding.UTF8.GetBytes("--");
        private static byte[] boundary4 = UTF8Encoding.UTF8.GetBytes("\r\n\r\n");
        private byte[] boundary2;
        private MemoryStream accumulator = new MemoryStream();
        private byte[] readbuf = new byte[16384];
        private int part_readcount = 0;
        private int total_readcount = 0;
        private int state = 0;

        private string currentname = null;
        private string currentfilename = null;

        private bool completed = false;
        private bool error = false;

        public MimeParserClass(HttpListenerRequest request)
        {
            if (request.ContentType.StartsWith("multipart/form-data; boundary="))
            {
                this.request = request;
                // The boundary text follows the 30-character prefix tested above. boundary matches
                // the first delimiter, and boundary2 adds the preceding CRLF that separates a
                // part's content from the next delimiter, so that CRLF is not returned as data.
                boundary = UTF8Encoding.UTF8.GetBytes("--" + request.ContentType.Substring(30));
                boundary2 = UTF8Encoding.UTF8.GetBytes("\r\n--" + request.ContentType.Substring(30));
            }
        }

        /// <summary>
        /// Returns true with one chunk of a part. False with completed or error set means the body
        /// is done; false with neither set means more input is needed, so callers loop until a flag
        /// is set.
        /// </summary>
        public bool ReadFetch(out string name, out string filename, out long partptr, out Byte[] data, out bool completed, out bool error)
        {
            completed = this.completed;
            error = this.error;
            // Fetch's completed result goes straight into the field, so reaching the closing
            // delimiter stops further reads.
            if (Fetch(out name, out filename, out partptr, out data, out this.completed, out error) == true) return true;
            if ((this.completed == false) && (this.error == false))
            {
                try
                {
                    int readcount = request.InputStream.Read(readbuf, 0, readbuf.Length);
                    total_readcount += readcount;
                    // A zero-byte read means the request body has ended.
                    if (readcount == 0)
                    {
                        // Disconnected
                        this.completed = true;
                        completed = true;
                        return false;
                    }
                    accumulator.Write(readbuf, 0, readcount);
                }
                catch (Exception)
                {
                    this.error = true;
                    error = true;
                    return false;
                }
            }
            return Fetch(out name, out filename, out partptr, out data, out completed, out error);
        }

        /// <summary>
        /// Works only on bytes already buffered and never reads. Each call returns at most one
        /// chunk, so a part spread over many reads comes back as several chunks with increasing
        /// partptr.
        /// </summary>
        public bool Fetch(out string name, out string filename, out long partptr, out Byte[] data, out bool completed, out bool error)
        {
            name = null;
            filename = null;
            partptr = 0;
            data = null;
            completed = false;
            error = false;

            if (state == 0)
            {
                if (AccumulatorStartWith(boundary) == false) { error = true; return false; }
                AccumulatorEat(boundary.Length);
                state = 1;
            }
            if (state == 1)
            {
                if (AccumulatorStartWith(boundary3) == true) { completed = true; return false; }
                int i;
                if ((i = AccumulatorIndexOf(boundary4)) >= 0)
                {
                    string h = UTF8Encoding.UTF8.GetString(accumulator.ToArray()).Substring(0, i + 4);
                    AccumulatorEat(i + 4);
                    state = 2;
                    currentname = null;
                    currentfilename = null;
                    // The leading space keeps ' name="' from matching inside ' filename="'; for
                    // form-data; name="f"; filename="a.txt" the name is f and the filename a.txt.
                    int j = h.IndexOf(" name=\"");
                    if (j > 0)
                    {
                        currentname = h.Substring(j + 7);
                        j = currentname.IndexOf("\"");
                        if (j > 0) { currentname = currentname.Substring(0, j); }
                    }
                    // The filename is reset per part, so a part without one reports no filename.
                    j = h.IndexOf(" filename=\"");
                    if (j > 0)
                    {
                        currentfilename = h.Substring(j + 11);
                        j = currentfilename.IndexOf("\"");
                        if (j > 0) { currentfilename = currentfilename.Substring(0, j); }
                    }
                }
            }
            if (state == 2)
            {
                int i;
                if ((i = AccumulatorIndexOf(boundary2)) >= 0)
                {
                    if (i >= 0)
                    {
                        data = AccumulatorFetch(i);
                        AccumulatorEat(i + boundary.Length);
                        state = 1;
                        name = currentname;
                        filename = currentfilename;
                        // partptr is this chunk's offset within its part; the counter restarts for
                        // the next part.
                        partptr = part_readcount;
                        part_readcount = 0;
                        return true;
                    }
                }
                else
                {
                    // With no delimiter in view, all but the last boundary2.Length bytes are
                    // returned, keeping enough to recognise a delimiter split across two reads;
                    // 16384 buffered bytes and a 40-byte boundary2 yield 16344 bytes.
                    if (accumulator.Length > boundary2.Length)
                    {
                        data = AccumulatorFetch((int)(accumulator.Length - boundary2.Length));
                        AccumulatorEat((int)(data.Length));
                        name = currentname;
                        filename = currentfilename;
                        partptr = part_readcount;
                        part_readcount += (int)data.Length;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Removes the first count bytes by copying the rest into a new stream; consuming
        /// everything just starts an empty one.
        /// </summary>
        private void AccumulatorEat(int count)
        {
            if ((accumulator == null) || (count == 0)) return;
            if (count == accumulator.Length) { accumulator = new MemoryStream(); return; }
            MemoryStream newstream = new MemoryStream((int)accumulator.Length - count);
            newstream.Write(accumulator.ToArray(), count, (int)accumulator.Length - count);
            accumulator = newstream;
        }

        private bool AccumulatorStartWith(byte[] val)
        {
            if ((accumulator == null) || (val == null) || (accumulator.Length < val.Length)) return false;
            byte[] current = accumulator.ToArray();
            for (int i = 0; i < val.Length; i++) { if (current[i] != val[i]) { return false; } }
            return true;
        }

        /// <summary>
        /// Finds candidates by their first byte and compares the rest. Once a candidate would run
        /// past the end, no later one can fit either, so the search stops.
        /// </summary>
        private int AccumulatorIndexOf(byte[] val)
        {
            if ((accumulator == null) || (val == null) || (accumulator.Length < val.Length)) return -1;
            byte[] current = accumulator.ToArray();
            int p;
            int i = 0;
            while ((p = Array.IndexOf<byte>(current, val[0], i)) >= 0)
            {
                if ((p + val.Length) > current.Length) return -1;
                for (i = 0; i < val.Length; i++) { if (current[p + i] != val[i]) break; }
                if (i == val.Length) return p;
                i = p + 1;
            }
            return -1;
        }

        /// <summary>
        /// Copies the first count bytes without consuming them; callers follow with AccumulatorEat.
        /// </summary>
        private byte[] AccumulatorFetch(int count)
        {
            byte[] newarray = new byte[count];
            Array.Copy(accumulator.ToArray(), 0, newarray, 0, count);
            return newarray;
        }
    }
}
