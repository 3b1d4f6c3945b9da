using System;
using System.IO;


namespace Com.Jalsarix.AudioCore.Impl.Audio
{
    /// <summary>
    /// A fixed-size ring buffer. bufBytes counts the unread bytes. Callers lock on the instance for
    /// thread safety.
    /// </summary>
    internal class CircularBufferStream
    {
        private int posWrite = 0;
        private int posRead = 0;
        private int bufSize;
        private int bufBytes = 0;
        private Byte[] bufCircular;

        public CircularBufferStream(int bufSize)
        {
            bufCircular = new Byte[bufSize];
            this.bufSize = bufSize;
        }

        public void BufReset()
        {
            posWrite = 0;
            posRead = 0;
            bufBytes = 0;
        }

        /// <summary>
        /// Replaces the storage and discards any unread data.
        /// </summary>
        public void BufReset( int bufSize )
        {
            bufCircular = new Byte[bufSize];
            this.bufSize = bufSize;
            BufReset();
        }

        public int GetAvailableBytes()
        {
            return bufBytes;
        }

        public int GetWritableBytes()
        {
            return bufSize - bufBytes;
        }

        public int Read(Byte[] bufSource, int dataLength)
        {
            int dataLengthRead = 0;
            int availableToLast = posWrite - posRead;
            int toLastRange = this.bufSize - posRead;
            // If writes have run past the capacity, the content cannot be trusted, so it is
            // discarded and nothing is returned.
            if (bufBytes > bufSize)
            {
                BufReset();
                return 0;
            }
            //if the buffer is empty, there is nothing to read
            if (bufBytes == 0)
            {
                return 0;
            }
            //if there is more data to read that we need, read up to the requested size
            if (availableToLast >= dataLength && availableToLast > 0)
            {
                dataLengthRead = dataLength;
            }
            //if there is something to read, but it's less than our needs, we read all the data available
            else if (availableToLast < dataLength && availableToLast > 0)
            {
                dataLengthRead = availableToLast;
            }
            //if there is no more data to be read
            else if (availableToLast <= 0)
            {
                //if the bytes requested is bigger than the available ranges, we read all
                if (dataLengthRead > dataLength)
                {
                    dataLengthRead = dataLength;
                }
                else
                {
                    //if something was written just before, but is not yet finished being written
                    //we only read up to the current available position
                    dataLengthRead = toLastRange;
                    if (posWrite > dataLength - dataLengthRead)
                    {
                        dataLengthRead = dataLength;
                    }
                    else
                    {
                        // else we read up to the available range
                        dataLengthRead += posWrite;
                    }
                }
            }

            try
            {
                //if we can read without circular turnaround
                if (dataLengthRead < toLastRange)
                {
                    Array.Copy(bufCircular, posRead, bufSource, 0, dataLengthRead);
                    posRead += dataLengthRead;
                }
                //if we just finished the last range available, we just set posRead to 0
                else if (dataLengthRead == toLastRange)
                {
                    Array.Copy(bufCircular, posRead, bufSource, 0, dataLengthRead);
                    posRead = 0;
                }
                else
                {
                    //special case, we have to turnaround and restdataLengthRead
                    Array.Copy(bufCircular, posRead, bufSource, 0, toLastRange);
                    Array.Copy(bufCircular, 0, bufSource, toLastRange, dataLengthRead - toLastRange);
                    posRead = dataLengthRead - toLastRange;
                }
                // Each branch above leaves posRead below bufSize; reaching the end exactly resets
                // it to 0.
                bufBytes -= dataLengthRead;
            }
            catch (Exception ex)
            {
                throw new IOException("Buffer Error");
            }

            return dataLengthRead;
        }
        public void Write(Byte[] bufSource, int offset, int dataLength)
        {
            int toLastRange = this.bufSize - posWrite;
            if (dataLength == 0) return;
            try
            {
                // A strict comparison means a write that exactly reaches the end takes the split
                // path, so posWrite wraps to 0.
                if (toLastRange > dataLength)
                {
                    Array.Copy(bufSource, offset, bufCircular, posWrite, dataLength);
                    posWrite += dataLength;
                }
                else
                {
                    Array.Copy(bufSource, offset, bufCircular, posWrite, toLastRange);
                    Array.Copy(bufSource, offset + toLastRange, bufCircular, 0, dataLength - toLastRange);
                    posWrite = dataLength - toLastRange;
                }
                // There is no check against the free space; the reader detects bufBytes > bufSize
                // and resets.
                bufBytes += dataLength;
            }
            catch (Exception ex)
            {
                throw new IOException("Buffer Error");
            }
        }
    }
}
