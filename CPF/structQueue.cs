/*
 * Implements a fixed-capacity circular queue of log records. Each of its 4096 slots owns a
 * preallocated 2048-byte buffer, so enqueuing copies data instead of allocating. All state is
 * static, so every StructQueue instance shares one buffer, and constructing a new instance empties
 * it. Enqueue and Dequeue serialize on SQLock. When the queue is nearly full, Enqueue replaces the
 * incoming record with one overflow error record.
 */
namespace CPF {
    using System;
    using System.Collections;
    using System.IO.Ports;
    using System.Text;
    using Microsoft.SPOT;
    using Microsoft.SPOT.Hardware;
    using MissionClasses;
    using Microsoft.SPOT.IO;
    using SWModules;
    public class StructQueue {
        private static object SQLock = new object();

        private const int qDepth = 4096;
        public const int byteArrayWidth = 2048;

        public enum QRecordType {
            Optode = 0,
            SBE41,
            FLBB,
            ADC,
            PTH,
            InstrumentHandler,
            BTConsole,
            EVK7,
            IModem,
            StructQueue,
            WriteLog,
            PositionReport,
            MT_MessageArrived,
            FileReceived,
            FileSent,
            SedTrap,
            Error,
            MSC,
            OCR504
        };
        public struct qStruct {
            public QRecordType qRecordType;
            public int errorCode;
            public DateTime timeStamp;
            public CPFStates state;
            public byte[] byteArray;
        }
        static qStruct[] queue;
        static qStruct returnStruct;
        static qStruct qS = new qStruct() { byteArray = new byte[byteArrayWidth] };
        static StringBuilder sbEnqueueErrorMsg = new StringBuilder("Enqueue Error: Queue full");

        static int head;
        static int tail;
        static int count;

        public StructQueue() {
            queue = new qStruct[qDepth];
            head = 0;
            tail = 0;
            count = 0;
            for (int i = 0; i < qDepth; i++)
                queue[i].byteArray = new byte[byteArrayWidth];
        }
        public int Count {
            get { return count; }
        }
        public void Clear() {
            count = 0;
            tail = head;
        }

        public void Enqueue(qStruct inStruct) {
            lock (SQLock) {
                // With qDepth 4096, at count 4095 a normal record is dropped. The error record,
                // typed StructQueue, goes to Program.sQueue.Enqueue, and that type skips this
                // check here, so it fills the last slot and count becomes 4096. After that, normal
                // records only increment the error counter, because count < qDepth is false.
                if (count >= qDepth - 1 && inStruct.qRecordType != QRecordType.StructQueue) {   // the last place is kept for the error record
                    ErrorHandler.incrEnqueueErrors();
                    qS.timeStamp = DateTime.Now;
                    qS.state = Program.CurrentState;
                    Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                    // Copies as many bytes as the message has characters, which matches because
                    // the text is ASCII.
                    Array.Copy(UTF8Encoding.UTF8.GetBytes(sbEnqueueErrorMsg.ToString()), qS.byteArray, sbEnqueueErrorMsg.Length);
                    qS.qRecordType = QRecordType.StructQueue;
                    if (count < qDepth) Program.sQueue.Enqueue(qS);
                }
                else {
                    queue[head].qRecordType = inStruct.qRecordType;
                    queue[head].timeStamp = inStruct.timeStamp;
                    queue[head].state = inStruct.state;
                    queue[head].errorCode = inStruct.errorCode;
                    if (inStruct.byteArray != null) {// bytearray is null if there is no data to save
                        // Only inStruct.byteArray.Length bytes are copied, so bytes past that keep
                        // the slot's earlier contents. An array longer than byteArrayWidth throws.
                        Array.Copy(inStruct.byteArray, queue[head].byteArray, inStruct.byteArray.Length);
                    }
                    head = (head + 1) % qDepth;
                    count++;
                }
            }
        }

        public qStruct Dequeue() {
            lock (SQLock) {
                if (count == 0) {
                    throw new InvalidOperationException("Queue is empty");
                }
                // The returned struct's byteArray refers to the slot's own buffer, so a later
                // Enqueue that wraps around to this slot overwrites data the caller still holds.
                returnStruct = queue[tail];
                tail = (tail + 1) % qDepth;
                count--;
                return returnStruct;
            }
        }

    };
}
