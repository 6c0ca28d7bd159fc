/*
 * Accumulates incoming bytes in a FIFO queue and splits them into delimiter-terminated messages.
 * Add appends bytes, and each Extract call removes the first complete message and its delimiter
 * and returns the message text, or null while no delimiter has arrived yet.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Norvilin.Robobase.Component.Common
{
    public class ByteBuffer
    {
        private readonly ConcurrentQueue<byte> buffer;

        private string delimiter;
        private readonly byte[] delimiterBytes;

        public ByteBuffer(string delimiter= "\r\n")
        {
            buffer = new ConcurrentQueue<byte>();
            this.delimiter = delimiter;
            // The delimiter is matched as its UTF-8 bytes, so the default CR LF becomes the two
            // bytes 13 and 10.
            this.delimiterBytes = Encoding.UTF8.GetBytes(delimiter);
        }

        public void Add(byte[] data)
        {
            foreach (var b in data)
            {
                buffer.Enqueue(b);
            }
        }

        public string Extract()
        {
            var bytes = new byte[buffer.Count];

            // The search runs on a copy, so the queue is left untouched when no delimiter has
            // arrived. For example, queued "ab\r\nc" gives index 2, returns "ab" and leaves "c"
            // for a later call.
            buffer.CopyTo(bytes, 0);

            int index = IndexOf(bytes, delimiterBytes);

            if (index < 0)
                return default(string);

            var str = new byte[index];

            for (int i = 0; i < index; i++)
            {
                buffer.TryDequeue(out var x);
                str[i] = x;
            }

            for (int i = 0; i < delimiterBytes.Length; i++)
            {
                buffer.TryDequeue(out var x);
            }

            return Encoding.ASCII.GetString(str);
        }

        private static int IndexOf(byte[] array, byte[] pattern)
        {
            
            // Tries each start offset in turn and returns the first at which every pattern byte
            // matches. An array shorter than the pattern gives -1.
            for (int i = 0; i <= array.Length - pattern.Length; i++)
            {
                if (pattern.Where((t, j) => array[i+j] != t).Any())
                    continue;
                return i;
            }
            return -1;      
        }

    }
    
}
