using System;
using System.IO;
using System.Net;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	/// <summary>
	/// Wraps a file or web stream so that Position can move backward by reopening the source from
	/// the start.
	/// </summary>
	public class URLRandomAccessByteInputStream : Stream
	{
        private Uri url;
		private Stream inputStream;
		private bool endOfStream = false;

        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return false; } }
        public override bool CanSeek { get { return url.IsFile; } }
        public override long Length { get { return inputStream.Length; } }
        public override long Position
        {
            get { return inputStream.Position; }
            set
            {
				// Once the stream has ended or been closed, and whenever a non-seekable source is
				// asked to move, the source is reopened before the position is set. A non-seekable
				// source knows no position, so it is read forward from the start up to value.
				if ((endOfStream) || (!inputStream.CanSeek))
				{
				    Rewind();
				}
				if (inputStream.CanSeek)
				{
					inputStream.Position = value;
				}
				else
				{
					byte[] skipped = new byte[4096];
					int read = 1;
					for (long left = value; left > 0 && read > 0; left -= read)
					{
						read = inputStream.Read(skipped, 0, (int)Math.Min(skipped.Length, left));
					}
				}
            }
        }

        public override void Flush()
		{
			throw new System.NotSupportedException("Flush not supported");
		}

        public override void Close()
		{
			// Close only marks the end. A later Position set reopens the source.
			SetEndOfStream();
		}
		private void SetEndOfStream()
		{
			if (!endOfStream)
			{
				inputStream.Close();
				endOfStream = true;
			}
		}
        public override void SetLength(long value)
        {
            throw new System.NotSupportedException("SetLength not supported");
        }
		public override int ReadByte()
		{
			int res = - 1;
			
			if (!endOfStream)
			{
				res = inputStream.ReadByte();
				
				if (res == - 1)
				{
					SetEndOfStream();
				}
			}
			return res;
		}

        public override int Read(byte[] buffer, int offset, int count)
        {
			int res = 0;
			
			if (!endOfStream)
			{
				res = inputStream.Read(buffer, offset, count);
				// Reaching the length (or, for a non-seekable source, a read of nothing) counts as
				// end, so the next read returns 0 without touching the closed source.
				if (inputStream.CanSeek ? inputStream.Position >= inputStream.Length : (res == 0 && count > 0))
				{
                    SetEndOfStream();
				}
			}
			return res;
        }

        public override void WriteByte(byte value)
        {
            throw new System.NotSupportedException("WriteByte not supported");
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new System.NotSupportedException("Write not supported");
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            throw new System.NotSupportedException("Seek not supported");
        }

        public URLRandomAccessByteInputStream(Uri anURL)
        {
            url = anURL;
			Rewind();
        }

        private void Rewind()
        {
            if (inputStream != null)
            {
                inputStream.Close();
            }
			
			if (url.IsFile)
			{
				// The fragment is added back because LocalPath leaves out anything after '#'.
				inputStream = File.OpenRead(url.LocalPath + url.Fragment);
			}
			else
            {
				WebClient webClient = new WebClient();
				inputStream = webClient.OpenRead(url.AbsoluteUri);
			}
            endOfStream = false;
		}
    }
}
