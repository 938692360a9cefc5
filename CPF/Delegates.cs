/*
 * Declares two void callback signatures: one takes a StructQueue.qStruct, the other a
 * StringBuilder.
 */
using System.Text;

namespace CPF{
    public delegate void QueueItem(StructQueue.qStruct qs);
    public delegate void SendLineDelegate(StringBuilder sb);
}
