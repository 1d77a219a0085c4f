/*
 * Encodes and decodes a labelled message laid out as a 2-byte label length, the UTF-8 label, a
 * 4-byte message length and the message bytes, with BitConverter writing lengths in the machine's
 * byte order. A capsule is built from a label and message, which encodes at once, or from a whole
 * encoded buffer, which decodes at once. It can also start empty and be fed stream pieces through
 * ParseMessageByChunks until State reaches Complete or Error.
 */
using System;
using System.Text;

namespace MeshServersCommon.code.TcpStack
{
    public class MessageCapsule : IMessageCapsule
    {

        public enum MessageState
        {
            Empty,
            ReadingLabelSize,
            ReadingLabel,
            ReadingMessageSize,
            ReadingMessage,
            Complete,
            Error
        }

        /// <summary>
        /// These fields hold partial state for ParseMessageByChunks between calls: the two length
        /// fields, the label bytes so far and the message buffer. _pos is the write offset into
        /// whichever of these is being filled.
        /// </summary>
        private byte[] _tempLabelSizeBytes;
        private int _tempLabelSize;
        private byte[] _tempLabelBytes;
        private string _tempLabel;
        private byte[] _tempMessageSizeBytes;
        private int _tempMessageSize;
        private byte[] _tempMessageBytes;
        private int _pos;

        public MessageState State { get; private set; }

        public string Label { get; set; }

        public byte[] Message { get; set; }

        public byte[] CodedMessage { get; private set; }

        /// <summary>
        /// A null or empty label, or a null message, gives a capsule in Error with every property
        /// null, while an empty message array is accepted.
        /// </summary>
        public MessageCapsule(string label, byte[] message)
        {
            if (!string.IsNullOrEmpty(label) && message != null)
            {
                Label = label;
                Message = message;
                FormatMessage();
                State = MessageState.Complete;
            }
            else
            {
                Label = null;
                Message = null;
                CodedMessage = null;
                State = MessageState.Error;
            }
        }

        /// <summary>
        /// Any failure while decoding, including a buffer too short for the length fields, is
        /// rethrown as FormatException, so bad input yields no capsule.
        /// </summary>
        public MessageCapsule(byte[] codedMessage)
        {
            CodedMessage = codedMessage;
            try
            {
                ParseMessage();
                State = MessageState.Complete;
            }
            catch (Exception)
            {
                Label = null;
                Message = null;
                State = MessageState.Error;
                throw new FormatException("CodedMessage formatted improperly");
            }
        }

        public MessageCapsule()
        {
            State = MessageState.Empty;
        }

        /// <summary>
        /// On a little-endian machine, label "ab" with a 3-byte message gives 11 bytes: 02 00, the
        /// two label bytes, 03 00 00 00, then the message. The label length is stored as a short.
        /// </summary>
        private void FormatMessage()
        {
            byte[] labelBytes = Encoding.UTF8.GetBytes(Label);
            byte[] labelSizeBytes = BitConverter.GetBytes((short)labelBytes.Length);
            byte[] messageSizeBytes = BitConverter.GetBytes(Message.Length);

            byte[] codedMessage = new byte[labelBytes.Length + Message.Length + 6];

            Buffer.BlockCopy(labelSizeBytes, 0, codedMessage, 0, 2);
            Buffer.BlockCopy(labelBytes, 0, codedMessage, 2, labelBytes.Length);
            Buffer.BlockCopy(messageSizeBytes, 0, codedMessage, 2 + labelBytes.Length, 4);
            Buffer.BlockCopy(Message, 0, codedMessage, 6 + labelBytes.Length, Message.Length);

            CodedMessage = codedMessage;
        }

        private void ParseMessage()
        {
            byte[] labelSizeBytes = new byte[2];
            Buffer.BlockCopy(CodedMessage, 0, labelSizeBytes, 0, 2);
            short _labelSize = BitConverter.ToInt16(labelSizeBytes, 0);

            // These bounds checks keep each length inside the buffer, so BlockCopy cannot run past
            // its end. Trailing bytes after the message are ignored, and a zero-length label is
            // accepted here.
            if (_labelSize < 0 || _labelSize > CodedMessage.Length - 6)
                throw new FormatException("CodedMessage formatted improperly");

            byte[] labelBytes = new byte[_labelSize];
            Buffer.BlockCopy(CodedMessage, 2, labelBytes, 0, _labelSize);
            string label = Encoding.UTF8.GetString(labelBytes);

            byte[] messageSizeBytes = new byte[4];
            Buffer.BlockCopy(CodedMessage, 2 + _labelSize, messageSizeBytes, 0, 4);
            int messageSize = BitConverter.ToInt32(messageSizeBytes, 0);

            if (messageSize < 0 || messageSize > CodedMessage.Length - 6 - _labelSize)
                throw new FormatException("CodedMessage formatted improperly");

            byte[] message = new byte[messageSize];
            Buffer.BlockCopy(CodedMessage, 6 + _labelSize, message, 0, messageSize);

            Message = message;
            Label = label;
            State = MessageState.Complete;
        }

        /// <summary>
        /// Consumes one chunk of a stream. remainingBytes counts unread bytes, so chunk.Length -
        /// remainingBytes is the offset of the next one. Each state reads what it can and moves on,
        /// so a field split across chunks resumes on the next call.
        /// </summary>
        public void ParseMessageByChunks(byte[] chunk)
        {
            if (chunk == null)
                return;

            int remainingBytes = chunk.Length;

            // The second condition lets a zero-length message complete even when its size field
            // ended the chunk.
            while (remainingBytes > 0 || (State == MessageState.ReadingMessage && _tempMessageSize == 0))
            {
                switch (State)
                {
                    // Empty is seen only on the first call, so the size is read from offset 0. A
                    // label length of zero or less moves to Error, which the default case then
                    // treats as the end of input.
                    case MessageState.Empty:

                        _tempLabelSizeBytes = new byte[2] { 0, 0 };

                        if (remainingBytes >= 2)
                        {
                            Buffer.BlockCopy(chunk, 0, _tempLabelSizeBytes, 0, 2);
                            remainingBytes = remainingBytes - 2;
                            _tempLabelSize = BitConverter.ToInt16(_tempLabelSizeBytes, 0);
                            _pos = 0;
                            State = MessageState.ReadingLabel;
                            _tempLabelBytes = new byte[Math.Max(_tempLabelSize, 0)];
                            State = _tempLabelSize <= 0 ? MessageState.Error : MessageState.ReadingLabel;
                        }
                        else
                        {
                            Buffer.BlockCopy(chunk, 0, _tempLabelSizeBytes, 0, remainingBytes);
                            _pos = remainingBytes;
                            remainingBytes = 0;
                            State = MessageState.ReadingLabelSize;
                        }


                        break;

                    // This state is entered only when the previous chunk ended after one size
                    // byte, so _pos is 1 and the missing byte is the first of this chunk.
                    case MessageState.ReadingLabelSize:
                        Buffer.BlockCopy(chunk, 0, _tempLabelSizeBytes, _pos, 2 - _pos);
                        remainingBytes = remainingBytes - (2 - _pos);
                        _tempLabelSize = BitConverter.ToInt16(_tempLabelSizeBytes, 0);
                        _tempLabelBytes = new byte[Math.Max(_tempLabelSize, 0)];
                        _pos = 0;
                        State = _tempLabelSize <= 0 ? MessageState.Error : MessageState.ReadingLabel;
                        break;

                    // _tempLabelSize is reduced to the bytes still missing while _pos tracks where
                    // they go. A 5-byte label arriving as 3 and then 2 bytes leaves _pos 3 and
                    // _tempLabelSize 2 after the first chunk.
                    case MessageState.ReadingLabel:
                        if (remainingBytes >= _tempLabelSize)
                        {
                            Buffer.BlockCopy(chunk, chunk.Length - remainingBytes, _tempLabelBytes, _pos, _tempLabelSize);
                            _tempLabel = Encoding.UTF8.GetString(_tempLabelBytes);
                            remainingBytes = remainingBytes - _tempLabelSize;
                            _pos = 0;
                            State = MessageState.ReadingMessageSize;
                            _tempMessageSizeBytes = new byte[4];
                        }
                        else
                        {
                            Buffer.BlockCopy(chunk, chunk.Length - remainingBytes, _tempLabelBytes, _pos, remainingBytes);
                            _pos = _pos + remainingBytes;
                            _tempLabelSize = _tempLabelSize - remainingBytes;

                            remainingBytes = 0;
                        }
                        break;

                    // _pos counts the size bytes already gathered, so 4 - _pos are still needed,
                    // and a negative size moves to Error.
                    case MessageState.ReadingMessageSize:
                        if (remainingBytes >= 4 - _pos)
                        {
                            Buffer.BlockCopy(chunk, chunk.Length - remainingBytes, _tempMessageSizeBytes, _pos, 4 - _pos);
                            _tempMessageSize = BitConverter.ToInt32(_tempMessageSizeBytes, 0);
                            remainingBytes = remainingBytes - (4 - _pos);
                            _pos = 0;
                            State = _tempMessageSize < 0 ? MessageState.Error : MessageState.ReadingMessage;
                            _tempMessageBytes = new byte[0];
                        }
                        else
                        {
                            Buffer.BlockCopy(chunk, chunk.Length - remainingBytes, _tempMessageSizeBytes, _pos, remainingBytes);
                            _pos = _pos + remainingBytes;
                            remainingBytes = 0;
                        }
                        break;

                    // _tempMessageSize counts the bytes still missing. Once they arrive the
                    // capsule is complete, and any bytes after the message in this chunk are
                    // dropped because remainingBytes is set to 0.
                    case MessageState.ReadingMessage:
                        if (remainingBytes >= _tempMessageSize)
                        {
                            EnsureMessageCapacity(_pos + _tempMessageSize, _pos + _tempMessageSize);
                            Buffer.BlockCopy(chunk, chunk.Length - remainingBytes, _tempMessageBytes, _pos, _tempMessageSize);
                            remainingBytes = 0;
                            _pos = 0;
                            State = MessageState.Complete;

                            Label = _tempLabel;
                            Message = _tempMessageBytes;


                            // CodedMessage is rebuilt from the saved pieces, so it matches the
                            // bytes the stream carried for this message.
                            byte[] codedMessage = new byte[_tempLabelBytes.Length + _tempMessageBytes.Length + 6];

                            Buffer.BlockCopy(_tempLabelSizeBytes, 0, codedMessage, 0, 2);
                            Buffer.BlockCopy(_tempLabelBytes, 0, codedMessage, 2, _tempLabelBytes.Length);
                            Buffer.BlockCopy(_tempMessageSizeBytes, 0, codedMessage, 2 + _tempLabelBytes.Length, 4);
                            Buffer.BlockCopy(_tempMessageBytes, 0, codedMessage, 6 + _tempLabelBytes.Length, _tempMessageBytes.Length);

                            CodedMessage = codedMessage;

                        }
                        else
                        {
                            EnsureMessageCapacity(_pos + remainingBytes, _pos + _tempMessageSize);
                            Buffer.BlockCopy(chunk, chunk.Length - remainingBytes, _tempMessageBytes, _pos, remainingBytes);
                            _pos = _pos + remainingBytes;
                            _tempMessageSize = _tempMessageSize - remainingBytes;
                            remainingBytes = 0;

                        }
                        break;

                    default:
                        remainingBytes = 0;
                        break;
                }
            }
        }

        /// <summary>
        /// Grows the buffer to at least required, or to double its length when larger, but never
        /// past total, the full declared length. A 1000-byte message arriving as 100, 150 and 50
        /// bytes grows it to 100, 250 and then 500, and completion sizes it to exactly 1000. So
        /// Message always has the declared length.
        /// </summary>
        private void EnsureMessageCapacity(int required, int total)
        {
            if (_tempMessageBytes.Length < required)
                Array.Resize(ref _tempMessageBytes, Math.Max(required, (int)Math.Min((long)total, (long)_tempMessageBytes.Length * 2)));
        }



    }
}
