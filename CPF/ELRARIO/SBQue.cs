using System;
using System.Text;

namespace ELRARIO
{
    //Ring queue class.
    //This class does not define any exceptions.
    //It throws InvalidOperationException when the queue is full or empty.
    //Note that this class does not allocate memory when an entry is added.
    //Because internal StringBuilder[] was created to allocate the memory needed in advance.
    //This is done by calling init().
    //When enqueue occurs, the string is copied to the internal StringBuilder's StringBuilder.
    //When dequeue occurs, the internal StringBuilder's string is copied to the output parameter.
    public static class SBQue
    {
        private static StringBuilder[] que = new StringBuilder[defaultCapacity];
        private static StringBuilder sbTemp = new StringBuilder(defaultMessageLength);

        private static int i = 0;
        private static int head = 0;
        private static int tail = 0;

        private static int count = 0;
        private static int capacity = defaultCapacity;
        private const int defaultCapacity = 512;
        private const int defaultMessageLength = 256;

        //Allocate arrays in advance
        //The StringBuilder[] will allocate enough memory in advance, so that when enqueueing occurs, 
        //the StringBuilder.Append() method does not need to allocate the memory.
        public static void init()
        {
            i = 0;
            // Enqueue needs these buffers, so init() must run before the first Enqueue.
            for (; i < defaultCapacity; i++) que[i] = new StringBuilder(defaultMessageLength);
        }

        //Append
        public static void Enqueue(StringBuilder sbIn)
        {
            if (count >= capacity)
            { 
                throw new InvalidOperationException("Queue is full"); 
            }
            que[head].Clear();
            que[head].Append((object)sbIn);
            // head is the write slot and tail the read slot; both wrap, e.g. 511 becomes 0 when
            // capacity is 512.
            head = (head + 1) % capacity;
            count++;
        }

        //Pull
        public static StringBuilder Dequeue()
        {
            if (count == 0) 
            { 
                throw new InvalidOperationException("Queue is empty"); 
            }
            sbTemp.Clear();
            sbTemp.Append((object)que[tail]);
            tail = (tail + 1) % capacity;
            count--;
            // The same buffer is returned on every call, so the next Dequeue overwrites it; copy
            // the text out before dequeuing again.
            return sbTemp;
        }

        //Count
        public static int Count
        {
            get { return count; }
        }
        //Full clear of queue
        public static void Clear() { count = 0; tail = head; }
    }
}
