/*
 * Sends one file over a serial link with a YModem-style exchange. It waits for the receiver's 'C',
 * sends block 0 with the file name and length, then streams 1K blocks, waiting for an ACK after
 * each one. It ends with a double EOT and an empty block 0. After each acknowledged block, a
 * progress update is queued on ModelManager. The static IsStop flag is checked before each data
 * block.
 */
using System;
using System.IO;
using System.Threading.Tasks;

public class YModemSender
{
    /// <summary>
    /// Static, so one flag stops every instance; it is read only between data blocks, never during
    /// the end sequence.
    /// </summary>
    public static bool IsStop = false;
    private const byte SOH = 0x01; // Start of 128-byte data packet
    private const byte STX = 0x02; // Start of 1K data packet
    private const byte EOT = 0x04; // End of transmission
    private const byte ACK = 0x06; // Acknowledge
    private const byte NAK = 0x15; // Negative acknowledge
    private const byte C = 0x43;   // 'C' character

    private const int PacketSize = 128;
    private const int Packet1KSize = 1024;

    private SerialPortManager serial;
    private string PatchData = "";

    public YModemSender(SerialPortManager manager, string PatchData)
    {
        serial = manager;
        this.PatchData = PatchData;
    }

    public bool Send(string filePath)
    {
        byte blockNumber = 0;
        byte[] fileBytes = File.ReadAllBytes(filePath);
        string fileName = Path.GetFileName(filePath);
        int fileLength = fileBytes.Length;

        // 파일 정보 전송 (블록 0)
        if (!WaitReceiver(C)) return false; // 수신 측 준비 완료 대기
        byte[] fileInfo = new byte[PacketSize];
        // The block 0 payload is the name, a NUL, then the length in decimal, zero-padded to 128
        // bytes, e.g. "fw.bin", NUL, "2500".
        string fileNameAndLength = $"{fileName}\0{fileLength}";
        System.Text.Encoding.ASCII.GetBytes(fileNameAndLength, 0, fileNameAndLength.Length, fileInfo, 0);
        SendPacket(SOH, blockNumber, fileInfo);

        if (!WaitReceiver(ACK)) return false;
        if (!WaitReceiver(C)) return false; // 2차 타임아웃 'C' 수신 필요

        // 파일 데이터 전송
        int sent = 0;
        blockNumber = 1;
        while (sent < fileLength)
        {
            if(IsStop) return false;

            // For a 2500-byte file this sends 1024, 1024, then 452 bytes, with the last block
            // padded by 572 bytes of 0x1A; blockNumber is a byte, so it wraps to 0 after 255.
            int sizeToSend = Math.Min(Packet1KSize, fileLength - sent);
            byte[] packet = new byte[Packet1KSize];
            Array.Copy(fileBytes, sent, packet, 0, sizeToSend);
            for (int i = sizeToSend; i < packet.Length; i++) packet[i] = 0x1A; // Padding with CTRL+Z

            SendPacket(STX, blockNumber, packet);

            if (!WaitReceiver(ACK)) return false;

            sent += sizeToSend;
            blockNumber++;

            // Progress is handed to ModelManager's queue rather than set here, reporting
            // acknowledged bytes against the file length.
            Singleton<ModelManager>.Instance.Enqueue(() =>
            {
                ProgressData progress = new ProgressData();
                progress.Progress = sent;
                progress.TotalProgress = fileLength;
                progress.PatchData = PatchData;
                Singleton<ModelManager>.Instance.ProgressData.Set(progress);
            }
            );
        }

        // 파일 전송 완료
        serial.Write(new byte[] { EOT }, 0, 1);
        if (!WaitReceiver(NAK)) return false;
        serial.Write(new byte[] { EOT }, 0, 1);
        if (!WaitReceiver(ACK)) return false;

        // 파일 전송 종료 후 'C' 대기
        if (!WaitReceiver(C)) return false;

        // 종료 패킷 전송 (빈 파일 정보)
        byte[] endPacket = new byte[PacketSize];
        // An all-zero block 0 tells the receiver no further file follows.
        SendPacket(SOH, 0, endPacket);
        return WaitReceiver(ACK);
    }

    private void SendPacket(byte header, byte blockNum, byte[] data)
    {
        // The frame is the header, block number, its ones' complement, the payload, then the CRC
        // high byte and low byte, so a 128-byte payload gives 133 bytes and 1K gives 1029.
        byte[] packet = new byte[3 + data.Length + 2];
        packet[0] = header;
        packet[1] = blockNum;
        packet[2] = (byte)~blockNum;
        Array.Copy(data, 0, packet, 3, data.Length);

        // CRC16 값 계산
        ushort crc = CRC16.Compute(data, 0, data.Length);
        // The CRC covers only the payload, not the three header bytes.
        packet[packet.Length - 2] = (byte)(crc >> 8);
        packet[packet.Length - 1] = (byte)(crc & 0xFF);

        serial.Write(packet, 0, packet.Length);
    }

    /// <summary>
    /// Makes up to ten reads, blocking 100 ms after each mismatch; any other byte, even a NAK, just
    /// uses a try, and nothing is resent.
    /// </summary>
    private bool WaitReceiver(byte expected)
    {
        int count = 0;
        while (count< 10)
        {
            if (serial.ReadByte() == expected) return true;
            count++;
            Task.Delay(100).Wait();
        }
        return false;
    }

}
