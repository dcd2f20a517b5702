using FenneMex.Internet;
using FenneMex.U;
using System.Threading.Tasks.Dataflow;

namespace FenneMex.S7K
{
    // Strange beast, isn't it? As we don't have much data ATM, it's not really a connection,
    // but a dummy that exists only to be able to also send S7k RecordFrame's over the network.
    public class S7kConnection : GenericConnection
    {
        Formatter s7k_writer = new Formatter();
        public S7kConnection() : base()
        {
        }

        public void SendS7kRecordFrame(byte[] recordFrame)
        {
            var record = new RecordFrame(recordFrame, 0);
            record.time_stamp = SonarTime.UtcNow;
            record.device_identifier = s7k_writer.device_identifier;
            (var networkFrame, var s7krecord) = s7k_writer.AddRecordFrame(record);
            s7krecord.RecalculateChecksum();
            WriteQueue.Post(networkFrame.Buffer);
        }
    }
}
