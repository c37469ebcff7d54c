/*
 * An event argument that carries one typed value, such as a received line.
 */
using System;

namespace CyvoLor
{
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T data)
        {
            Data = data;
        }
        public T Data { get; set; }
    }
}
